using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;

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

/// <summary>
/// Picks up to <see cref="MaxTargets"/> public IPv4 candidates as simultaneous-connect targets.
/// </summary>
public static class TcpPunchTargets
{
    public const int MaxTargets = 4;

    public static IReadOnlyList<System.Net.IPEndPoint> FromPublicCandidates(IReadOnlyList<string> endpoints)
    {
        ArgumentNullException.ThrowIfNull(endpoints);
        var targets = new List<System.Net.IPEndPoint>();
        foreach (var candidate in endpoints)
        {
            // Unparseable, private, loopback and non-IPv4 entries are skipped silently. Input
            // order sets priority, so the first four public entries win.
            if (!UdpSockets.TryParseEndpoint(candidate, out var endpoint) || !IsPublic(endpoint.Address)) continue;
            targets.Add(endpoint);
            // Stops at the cap, so an empty or all-private list yields an empty result rather than
            // null.
            if (targets.Count == MaxTargets) break;
        }
        return targets;
    }

    private static bool IsPublic(IPAddress ip)
    {
        if (IPAddress.IsLoopback(ip) || ip.AddressFamily != AddressFamily.InterNetwork) return false;
        var b = ip.GetAddressBytes();
        if (b[0] == 10 || (b[0] == 172 && b[1] >= 16 && b[1] <= 31) ||
            (b[0] == 192 && b[1] == 168) || (b[0] == 169 && b[1] == 254) || (b[0] == 100 && b[1] >= 64 && b[1] <= 127))
            return false;
        return true;
    }
}
