namespace NorroFen.Transport;

/// <summary>Uses the signaling endpoint to observe the externally mapped endpoint of a local TCP port.</summary>
public sealed class ServerTcpReflexiveProbe : ITcpReflexiveProbe
{
    private readonly Uri _signalingUrl;
    public ServerTcpReflexiveProbe(Uri signalingUrl)
    {
        ArgumentNullException.ThrowIfNull(signalingUrl);
        _signalingUrl = signalingUrl;
    }
    public Task<string?> QueryAsync(int localPort, TimeSpan timeout, CancellationToken ct)
        => TcpReflexiveProbe.QueryAsync(_signalingUrl, localPort, timeout, ct);
}
