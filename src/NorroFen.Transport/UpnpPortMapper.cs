/*
 * Asks the local gateway, found over UPnP or NAT-PMP, to forward a TCP port and later to remove
 * that forwarding, turning every failure into a null result or a silent return. MapAsync and
 * UnmapAsync share one discovery delegate, which by default takes the first device reported before
 * the timeout. The mapping uses the same port number inside and out, and the result pairs the
 * gateway's external IP with the port and lifetime the device returns.
 */
using Mono.Nat;

namespace NorroFen.Transport;

/// <summary>
/// IPortMapper 구현 — Mono.Nat(UPnP-IGD·NAT-PMP) 기반으로 실제 포트포워딩 요청.
/// 게이트웨이를 찾지 못하거나 요청이 실패하면 조용히 null을 돌려준다.
/// </summary>
public sealed class UpnpPortMapper : IPortMapper
{
    private readonly Func<TimeSpan, CancellationToken, Task<INatDevice?>> _discover;

    public UpnpPortMapper() : this(DiscoverAsync) { }

    /// <summary>discover 주입 가능(테스트용).</summary>
    public UpnpPortMapper(Func<TimeSpan, CancellationToken, Task<INatDevice?>> discover)
    {
        _discover = discover;
    }

    public async Task<PortMapping?> MapAsync(int internalPort, string description,
        int lifetimeSeconds, TimeSpan timeout, CancellationToken ct)
    {
        try
        {
            var device = await _discover(timeout, ct).ConfigureAwait(false);
            // No device within the timeout is handled like any exception below: the caller gets
            // null.
            if (device is null) return null;

            var externalIp = await device.GetExternalIPAsync().ConfigureAwait(false);
            // The result is built from the returned Mapping's PublicPort and Lifetime, not from
            // the requested values.
            var mapping = await device.CreatePortMapAsync(
                new Mapping(Protocol.Tcp, internalPort, internalPort,
                            lifetimeSeconds, description)).ConfigureAwait(false);

            return new PortMapping(externalIp.ToString(),
                                   mapping.PublicPort,
                                   internalPort,
                                   mapping.Lifetime);
        }
        catch (Exception)
        {
            return null;
        }
    }

    public async Task UnmapAsync(PortMapping mapping, CancellationToken ct)
    {
        try
        {
            // Removal uses a fixed two-second discovery window, independent of the timeout given
            // to MapAsync.
            var device = await _discover(TimeSpan.FromSeconds(2), ct).ConfigureAwait(false);
            if (device is null) return;
            await device.DeletePortMapAsync(
                new Mapping(Protocol.Tcp, mapping.InternalPort, mapping.ExternalPort))
                .ConfigureAwait(false);
        }
        catch (Exception) { }
    }

    private static async Task<INatDevice?> DiscoverAsync(TimeSpan timeout, CancellationToken ct)
    {
        var tcs = new TaskCompletionSource<INatDevice?>(
            TaskCreationOptions.RunContinuationsAsynchronously);

        // The first DeviceFound wins; TrySetResult ignores later devices and anything arriving
        // after cancellation.
        EventHandler<DeviceEventArgs> handler = (_, e) => tcs.TrySetResult(e.Device);
        NatUtility.DeviceFound += handler;

        try
        {
            NatUtility.StartDiscovery();   // UPnP + NAT-PMP 동시
            // Either the caller's cancellation or the timeout ends the wait the same way.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(timeout);
            using var reg = cts.Token.Register(() => tcs.TrySetCanceled());
            try
            {
                return await tcs.Task.ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // 타임아웃 = worst case 정상 시나리오 (장치 없음). 예외 없이 null.
                return null;
            }
        }
        finally
        {
            // Runs on every exit so the static event never keeps this handler after the call.
            NatUtility.DeviceFound -= handler;
            NatUtility.StopDiscovery();
        }
    }
}
