using System.Net.Sockets;

namespace NorroFen.Transport;

/// <summary>A reflexive probe that never discovers anything.</summary>
public sealed class NullReflexiveProbe : IReflexiveProbe
{
    private NullReflexiveProbe()
    {
    }

    public static NullReflexiveProbe Instance { get; } = new NullReflexiveProbe();

    public Task<string?> ProbeAsync(UdpClient client, TimeSpan timeout, CancellationToken ct)
    {
        return Task.FromResult<string?>(null);
    }
}

/// <summary>
/// One side's candidates: its <see cref="Endpoints"/> plus the discovered
/// <see cref="Reflexive"/> address, which stays null when none was found.
/// </summary>
public sealed record PunchCandidateSet(IReadOnlyList<string> Endpoints, string? Reflexive);

/// <summary>
/// Builds one side's candidate set: own local endpoints plus reflexive discovery via
/// an injected <see cref="IReflexiveProbe"/>, both on the caller's socket.
/// </summary>
public static class PunchCandidates
{
    /// <summary>
    /// Tolerant of failures: when local enumeration or the probe faults, that part is
    /// simply left out and the result may be local-only.
    /// </summary>
    public static async Task<PunchCandidateSet> GatherAsync(
        UdpClient client, ILocalAddressSource local, IReflexiveProbe probe, TimeSpan timeout, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(client);
        ArgumentNullException.ThrowIfNull(local);
        ArgumentNullException.ThrowIfNull(probe);

        IReadOnlyList<string> locals;
        try
        {
            // Local candidates use the port already bound on this socket, so the peer aims at the
            // same socket that sends the probe.
            locals = DirectEndpoints.GatherLocal(UdpSockets.LocalPort(client), local);
        }
        catch (Exception)
        {
            // A failed enumeration leaves the set empty instead of aborting, so a reflexive
            // address alone can still be offered.
            locals = Array.Empty<string>();
        }

        string? reflexive;
        try
        {
            reflexive = await probe.ProbeAsync(client, timeout, ct).ConfigureAwait(false);
        }
        catch (Exception)
        {
            reflexive = null;
        }

        // With no reflexive address the local list is returned unchanged.
        var endpoints = reflexive is null
            ? locals
            : DirectEndpoints.Combine(locals, [reflexive]);
        return new PunchCandidateSet(endpoints, reflexive);
    }
}
