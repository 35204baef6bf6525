namespace NorroFen.Transport;

/// <summary>
/// 서버가 보내는 <c>tcpPunchPeer</c> 프레임 페이로드 — 세션 nonce와 피어의 후보 엔드포인트 목록.
/// </summary>
public sealed record TcpPunchPeerMessage(string Type, string Nonce, IReadOnlyList<string> Endpoints);
