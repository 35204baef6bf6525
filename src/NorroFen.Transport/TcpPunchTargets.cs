/*
 * Filters candidate endpoint strings down to public IPv4 endpoints, keeping their input order and
 * stopping at MaxTargets; strings that fail to parse are skipped.
 */
using System.Net;
using System.Net.Sockets;

namespace NorroFen.Transport;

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
            if (!UdpSockets.TryParseEndpoint(candidate, out var endpoint) || !IsPublic(endpoint.Address)) continue;
            targets.Add(endpoint);
            // With six public candidates, only the first four are returned.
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
