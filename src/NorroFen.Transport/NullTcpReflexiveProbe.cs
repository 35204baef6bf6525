namespace NorroFen.Transport;

/// <summary>No external-mapping capability was negotiated; the probe always reports nothing.</summary>
public sealed class NullTcpReflexiveProbe : ITcpReflexiveProbe
{
    public static NullTcpReflexiveProbe Instance { get; } = new();
    private NullTcpReflexiveProbe() { }
    /// <summary>
    /// Completes synchronously with null, so callers fall back to local and public candidates only.
    /// </summary>
    public Task<string?> QueryAsync(int localPort, TimeSpan timeout, CancellationToken ct) => Task.FromResult<string?>(null);
}
