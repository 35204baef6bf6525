namespace NorroFen.Transport;

/// <summary>#21: TCP 펀치 시그널 — 서버 왕복(P2P-request)에 실려 옴. {"type":"tcp-punch-peer","publicEndpoint":...}. OBJ에 훤히 보이나 중계이므로 무해.</summary>
public static class TcpPunchSignal
{
    /// <summary>
    /// This must match exactly the type the server relays to the other peer.
    /// </summary>
    public const string PeerType = "tcp-punch-peer";
}
