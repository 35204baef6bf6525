namespace NorroFen.Transport;

/// <summary>
/// A live port mapping that owns its renewal loop and tears the mapping down on dispose. Renews
/// at half the granted lifetime; when the mapper returns nothing the previous mapping is kept and
/// renewal continues.
/// </summary>
public sealed class PortMapLease : IAsyncDisposable
{
    private readonly IPortMapper _mapper;
    private readonly int _internalPort;
    private readonly string _description;
    private readonly int _lifetimeSeconds;
    private readonly TimeSpan _mapTimeout;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    private readonly CancellationTokenSource _cts = new();
    private readonly Task _renewLoop;
    private PortMapping _mapping;
    private bool _disposed;

    private PortMapLease(IPortMapper mapper, PortMapping mapping, int internalPort, string description,
        int lifetimeSeconds, TimeSpan mapTimeout, Func<TimeSpan, CancellationToken, Task> delay)
    {
        _mapper = mapper; _mapping = mapping; _internalPort = internalPort; _description = description;
        _lifetimeSeconds = lifetimeSeconds; _mapTimeout = mapTimeout; _delay = delay;
        // The renewal loop starts immediately, before the constructor returns. The first wait is
        // based on the initial mapping's granted lifetime.
        _renewLoop = Task.Run(() => RenewLoopAsync(_cts.Token));
    }

    /// <summary>The most recent successful mapping (renewals may change the granted lifetime).</summary>
    public PortMapping Mapping => Volatile.Read(ref _mapping);

    /// <summary>
    /// Acquires a mapping and starts keeping it alive; null when the gateway offers nothing.
    /// The caller owns the returned lease and disposes it to release the mapping.
    /// </summary>
    public static async Task<PortMapLease?> AcquireAsync(IPortMapper mapper, int internalPort, string description,
        int lifetimeSeconds, TimeSpan mapTimeout, CancellationToken ct,
        Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        var mapping = await mapper.MapAsync(internalPort, description, lifetimeSeconds, mapTimeout, ct).ConfigureAwait(false);
        // A null mapping means no lease and no background loop, so there is nothing to dispose.
        return mapping is null ? null : new PortMapLease(mapper, mapping, internalPort, description,
            lifetimeSeconds, mapTimeout, delay ?? ((d, c) => Task.Delay(d, c)));
    }

    /// <summary>Renewal cadence: half the granted lifetime; an infinite wait when the mapper reports none.</summary>
    public static TimeSpan NextRenewalDelay(int lifetimeSeconds)
        => lifetimeSeconds > 0 ? TimeSpan.FromSeconds(lifetimeSeconds / 2.0) : Timeout.InfiniteTimeSpan;

    private async Task RenewLoopAsync(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                // Uses the lifetime the gateway granted, not the requested one. A grant of 3600
                // seconds gives a 1800-second wait.
                var wait = NextRenewalDelay(_mapping.LifetimeSeconds);
                // A zero or negative lifetime means the mapping never expires, so the loop exits
                // instead of renewing.
                if (wait == Timeout.InfiniteTimeSpan) return;
                await _delay(wait, ct).ConfigureAwait(false);
                // Each renewal re-requests the originally asked lifetime, which keeps the cadence
                // tied to what the gateway actually grants.
                var renewed = await _mapper.MapAsync(_internalPort, _description, _lifetimeSeconds, _mapTimeout, ct).ConfigureAwait(false);
                if (renewed is not null) Volatile.Write(ref _mapping, renewed);
                // A failed renewal keeps the previous mapping on file.
            }
        }
        catch (Exception) { } // cancelled or device vanished mid-renew: stop quietly
    }

    public async ValueTask DisposeAsync()
    {
        if (_disposed) return;
        _disposed = true;
        // The loop must be cancelled and awaited first, so a renewal cannot re-create the mapping
        // after it is removed.
        _cts.Cancel();
        try { await _renewLoop.ConfigureAwait(false); } catch (Exception) { }
        using var unmapCts = new CancellationTokenSource(TimeSpan.FromSeconds(3)); // exit must not hang on a sick router
        // Unmaps whichever mapping was last recorded. Errors and the three-second timeout are
        // swallowed, so disposal always completes.
        try { await _mapper.UnmapAsync(_mapping, unmapCts.Token).ConfigureAwait(false); } catch (Exception) { }
        _cts.Dispose();
    }
}

public sealed record PortMapping(string ExternalIp, int ExternalPort, int InternalPort, int LifetimeSeconds);
