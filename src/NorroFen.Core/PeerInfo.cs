namespace NorroFen.Core;

/// <summary>연결할 상대 피어.</summary>
public sealed record PeerInfo(string PeerId);
