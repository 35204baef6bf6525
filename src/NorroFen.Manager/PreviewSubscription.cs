namespace NorroFen.Manager;

using NorroFen.Client;
using NorroFen.Core;
using NorroFen.Security;
using NorroFen.Transport;

/// <summary>한 자리의 프리뷰를 받는 관리 클라이언트 — 처음에는 서버 경유, 제안이 성립하면 직접 TCP.</summary>
/// <remarks>
/// 서버 경유 상태에서는 <see cref="_relay"/> 가 링크를 소유하고, 직접 경로로 옮기면 서버 경유 링크를 닫는다.
/// </remarks>
public sealed class PreviewSubscription : IAsyncDisposable
{
    /// <summary>제안에 대한 Agent 의 접속 대기.</summary>
    internal static readonly TimeSpan UpgradeWait = TimeSpan.FromSeconds(6);

    /// <summary>전환이 이뤄질 때까지 제안을 다시 보낼 간격.</summary>
    internal static readonly TimeSpan UpgradeRetryInterval = TimeSpan.FromSeconds(60);

    /// <summary>제안 전에 포트 매핑(공개 주소)을 기다리는 최대 시간.</summary>
    internal static readonly TimeSpan PortMapWait = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Optional, so the whole upgrade path is off when null and the subscription stays on the relay
    /// for its lifetime.
    /// </summary>
    private readonly PreviewDirectAcceptor? _acceptor;
    /// <summary>
    /// Cancelled first in DisposeAsync so the upgrade loop stops before either link is torn down.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    private readonly Action<string>? _log;

    /// <summary>
    /// Cleared by Interlocked.Exchange exactly once, either on switch to direct or on dispose, so
    /// only one path unsubscribes and disposes it.
    /// </summary>
    private RemoteLink? _relay;

    private IDirectLink? _direct;

    /// <summary>
    /// 1 while a request awaits its frame; any frame, close, route switch or send failure resets it
    /// to 0.
    /// </summary>
    private int _inFlight;

    private int _disposed;

    /// <summary>마지막 Request 를 연 시각(ms).</summary>
    private long _sentAtMs;

    /// <summary>응답이 오지 않은 요청을 다시 물은 적이 있는지.</summary>
    private int _legacyFloor;

    private PreviewSubscription(RemoteLink link, PreviewDirectAcceptor? acceptor, Action<string>? log)
    {
        _relay = link;
        _acceptor = acceptor;
        _log = log;
        link.FrameReceived += OnFrameReceived;
        link.Closed += OnClosed;
    }

    /// <summary>수신한 프레임.</summary>
    public event EventHandler<ScreenFrame>? FrameReceived;

    /// <summary>링크가 끊어졌다.</summary>
    public event EventHandler? Closed;

    /// <summary>직접 TCP 경로로 옮겨졌는가.</summary>
    public bool IsDirect => Volatile.Read(ref _direct) is not null;

    /// <summary>프리뷰 경로가 바뀌었다(서버 경유 → 직접 TCP).</summary>
    public event EventHandler? RouteChanged;

    /// <summary>아직 응답받지 못한 프리뷰 요청이 있는가.</summary>
    public bool IsRequestInFlight => Volatile.Read(ref _inFlight) != 0;

    /// <summary>응답이 오지 않은 요청을 다시 물은 적이 있는가 — 한 번 서면 내려가지 않는다.</summary>
    public bool NeedsLegacyFloor => Volatile.Read(ref _legacyFloor) != 0;

    /// <summary>요청이 <paramref name="reaskAfterMs"/> 이상 응답 없이 떠 있으면 <c>true</c> — 요청 상태를 내려놓고 표시를 세운다.</summary>
    /// <remarks>표시가 이미 서 있으면 다시 묻지 않는다.</remarks>
    public bool TryReaskDropped(long nowMs, long reaskAfterMs)
    {
        // Three gates: nothing outstanding, the flag already raised, or not yet late. With
        // reaskAfterMs 3000, a request sent at 10000 is re-asked only from nowMs 13000.
        if (!IsRequestInFlight || NeedsLegacyFloor || nowMs - Volatile.Read(ref _sentAtMs) < reaskAfterMs)
        {
            return false;
        }

        // The flag is written before the request is released, so a caller that sees the request
        // gone also sees the flag.
        Volatile.Write(ref _legacyFloor, 1);
        Volatile.Write(ref _inFlight, 0);
        return true;
    }

    /// <summary>프리뷰 링크를 열고, 수락기가 있으면 직접 연결 제안 루프를 시작한다.</summary>
    /// <param name="acceptor">
    /// 직접 연결 수락기. null 이면 서버 경유로만 받는다.
    /// </param>
    public static async Task<PreviewSubscription> OpenAsync(
        Uri signalingUrl,
        int slot,
        string authToken,
        IKeyExchange keyExchange,
        IAeadCipher cipher,
        PreviewDirectAcceptor? acceptor = null,
        Action<string>? log = null,
        CancellationToken cancellationToken = default)
    {
        var link = new RemoteLink(signalingUrl, keyExchange, cipher);
        try
        {
            await link.ConnectAsync(
                    PeerRole.Console, slot, authToken, linkMode: LinkMode.Preview,
                    appVersion: UpdateService.ResolveAppVersion(), cancellationToken: cancellationToken)
                .ConfigureAwait(false);
        }
        catch
        {
            // A failed handshake must not leak the link, and no subscription exists yet to own it.
            await link.DisposeAsync().ConfigureAwait(false);
            throw;
        }

        // Every log line gets its slot prefix, so logs from several seats can be told apart.
        var subscription = new PreviewSubscription(link, acceptor, log is null ? null : message => log($"[자리 {slot}] {message}"));
        if (acceptor is not null)
        {
            // Not awaited. The loop catches its own failures, so the relay preview keeps working
            // whatever it does.
            _ = subscription.RunUpgradeLoopAsync(subscription._lifetime.Token);
        }
        return subscription;
    }

    /// <summary>프리뷰 크기·품질을 요청한다. 응답은 <see cref="FrameReceived"/> 로 온다.</summary>
    public async Task RequestAsync(int width, int height, int quality, CancellationToken cancellationToken = default)
    {
        // 응답을 받기 전에는 다음 요청을 보내지 않는다.
        if (Interlocked.CompareExchange(ref _inFlight, 1, 0) != 0)
        {
            return;
        }

        // Stamped before the send, so TryReaskDropped measures from when the request was opened.
        Volatile.Write(ref _sentAtMs, Environment.TickCount64);
        try
        {
            var request = new PreviewRequest(width, height, quality, 1);
            var payload = request.Serialize();

            // The direct link is preferred once it exists. The relay is read second because it is
            // cleared only after the direct link is published.
            if (Volatile.Read(ref _direct) is { } direct)
            {
                await direct.SendAsync(ChannelType.Preview, payload, cancellationToken).ConfigureAwait(false);
                return;
            }

            if (Volatile.Read(ref _relay) is { } relay)
            {
                await relay.SendAsync(ChannelType.Preview, payload, cancellationToken).ConfigureAwait(false);
                return;
            }

            // Both links are gone, which happens after dispose.
            throw new InvalidOperationException("프리뷰 링크가 닫혔습니다.");
        }
        catch
        {
            // A failed send clears the request, so the next RequestAsync can try again instead of
            // blocking forever.
            Volatile.Write(ref _inFlight, 0);
            throw;
        }
    }

    /// <summary>수립될 때까지 일정 간격으로 직접 연결을 제안한다.</summary>
    private async Task RunUpgradeLoopAsync(CancellationToken ct)
    {
        try
        {
            // Stops on cancel, after the relay has been released, or once the route is direct.
            while (!ct.IsCancellationRequested && Volatile.Read(ref _relay) is not null && !IsDirect)
            {
                if (await TryUpgradeOnceAsync(ct).ConfigureAwait(false))
                {
                    return; // 수립됨 — 더는 불필요.
                }

                // Task.Delay throws OperationCanceledException on dispose. That is caught below
                // and not logged.
                await Task.Delay(UpgradeRetryInterval, ct).ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            if (ex is not OperationCanceledException)
            {
                Log($"직접 연결 제안 중단 — 서버 경유로 계속: {ex.GetType().Name} {ex.Message}");
            }
        }
    }

    private void Log(string message)
    {
        try { _log?.Invoke(message); }
        catch (Exception) { } // 로그 실패가 링크를 건드리면 안 된다.
    }

    /// <summary>직접 연결 제안을 한 번 보낸다 — 그 전에 포트 매핑을 기다린다.</summary>
    /// <returns>
    /// <c>true</c> 면 루프를 끝낸다: 직접 수립됨, 또는 제안할 링크·수락기가 없음.
    /// <c>false</c> 면 다시 제안한다: 접속 대기 초과, 제안 취소.
    /// </returns>
    private async Task<bool> TryUpgradeOnceAsync(CancellationToken ct)
    {
        if (Volatile.Read(ref _relay) is not { } relay || _acceptor is null)
        {
            // true ends the loop, because with no relay or acceptor there is nothing left to
            // upgrade.
            return true;
        }

        await _acceptor.WaitForPortMapAsync(PortMapWait, ct).ConfigureAwait(false);

        // The ticket is disposed at scope exit, which covers every outcome of the wait below.
        using var ticket = _acceptor.Prepare();
        await relay.SendAsync(ChannelType.DirectSignal, ticket.OfferPayload, ct).ConfigureAwait(false);
        Log(PreviewDirectSignal.TryParseOffer(ticket.OfferPayload, out _, out _, out var offeredCandidates)
            ? $"직접 연결 제안 전송 (후보 {string.Join(", ", offeredCandidates)})"
            : "직접 연결 제안 전송");

        try
        {
            // 수립됨·접속 대기 초과·취소 3-상태 신호(null=취소).
            var link = await ticket.LinkTask.WaitAsync(UpgradeWait, ct).ConfigureAwait(false);
            // null means the offer was cancelled. The loop treats that as retryable, not as the
            // end.
            if (link is null)
            {
                Log("제안이 취소되었다 — 서버 경유 유지");
                return false;
            }

            Log("직접 TCP 로 전환 — 서버 소켓을 닫는다");
            SwitchToDirect(link);
            return true;
        }
        catch (TimeoutException)
        {
            Log($"{UpgradeWait.TotalSeconds:0}초 안에 Agent 가 직접 접속하지 않음 — 서버 경유 유지, {UpgradeRetryInterval.TotalSeconds:0}초 뒤 다시 제안 (Agent 가 구버전이거나 후보 주소에 닿지 못했을 수 있다)");
            return false;
        }
    }

    /// <summary>직접 경로로 옮기고 서버 경유 링크를 닫는다.</summary>
    private void SwitchToDirect(IDirectLink link)
    {
        // Dispose may have won the race while the wait was pending. The late link is dropped so it
        // does not outlive the subscription.
        if (Volatile.Read(ref _disposed) != 0)
        {
            DisposeQuietlyAsync(link);
            return;
        }

        link.FrameReceived += OnFrameReceived;
        link.Closed += OnClosed;
        // Handlers are attached before the link is published, so no frame slips past once requests
        // start using it.
        Volatile.Write(ref _direct, link);

        // A request sent over the relay would never be answered after the relay closes, so it is
        // released here.
        Volatile.Write(ref _inFlight, 0);
        if (Interlocked.Exchange(ref _relay, null) is { } relay)
        {
            relay.FrameReceived -= OnFrameReceived;
            relay.Closed -= OnClosed;
            DisposeQuietlyAsync(relay);
        }

        RouteChanged?.Invoke(this, EventArgs.Empty);

        // 직접 링크가 이미 끊겼으면 닫힘을 알린다.
        if (!link.IsConnected)
        {
            // This covers a close that fired before the handlers were attached, which would
            // otherwise go unseen.
            OnClosed(link, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Callers do not await this task; any exception is swallowed inside it.
    /// </summary>
    private static async Task DisposeQuietlyAsync(IAsyncDisposable link)
    {
        try { await link.DisposeAsync().ConfigureAwait(false); }
        catch (Exception) { } // 원격이 이미 닫았을 수 있다.
    }

    private void OnFrameReceived(object? sender, ChannelDataEventArgs e)
    {
        // Other channels on the same link are not preview frames.
        if (e.Channel != ChannelType.Preview)
        {
            return;
        }

        // Cleared even if decoding fails, so a bad frame still lets the next request go out.
        Volatile.Write(ref _inFlight, 0);

        ScreenFrame frame;
        try
        {
            frame = ScreenFrame.Deserialize(e.Payload);
        }
        catch (ArgumentException)
        {
            return; // 손상된 프레임 하나가 수신 스레드를 내려뜨리지 않게 한다
        }

        FrameReceived?.Invoke(this, frame);
    }

    private void OnClosed(object? sender, EventArgs e)
    {
        Volatile.Write(ref _inFlight, 0);
        Closed?.Invoke(this, EventArgs.Empty);
    }

    /// <inheritdoc />
    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        await _lifetime.CancelAsync().ConfigureAwait(false);

        // The direct link goes first; the relay is usually already null after a switch.
        if (Interlocked.Exchange(ref _direct, null) is { } direct)
        {
            direct.FrameReceived -= OnFrameReceived;
            direct.Closed -= OnClosed;
            await DisposeQuietlyAsync(direct).ConfigureAwait(false);
        }

        if (Interlocked.Exchange(ref _relay, null) is { } link)
        {
            link.FrameReceived -= OnFrameReceived;
            link.Closed -= OnClosed;
            await link.DisposeAsync().ConfigureAwait(false);
        }

        _lifetime.Dispose();
    }
}
