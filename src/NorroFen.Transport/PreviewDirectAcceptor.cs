/*
 * Lets a peer open a direct connection by presenting a ticket. Prepare starts one listener on
 * first use, stores a random ticket and secret nonce in _pending, and returns a serialized offer
 * listing local, port-mapped public and extra endpoints. The accept loop passes each connection to
 * HandleAsync. HandleAsync reads the ticket, uses its nonce to establish a link, and completes
 * that ticket's task only after a preview-channel hello arrives. Port mapping runs once in the
 * background, and offers made before it settles carry no public endpoint unless the caller first
 * awaits WaitForPortMapAsync.
 */
using System.Collections.Concurrent;
using System.Net.Sockets;
using NorroFen.Security;

namespace NorroFen.Transport;

/// <summary>
/// 직접 수신기를 열고 표를 내준다. Agent는 표를 받아 이 수신기에 걸어오고, 이쪽은 그 접속의 핸드셰이크와
/// hello 를 확인한 뒤 <see cref="DirectSessionLink"/>을 내준다.
/// </summary>
public sealed class PreviewDirectAcceptor : IAsyncDisposable
{
    private const string PortMapDescription = "LandaRia Manager preview";

    private const int PortMapLifetimeSeconds = 3600;

    /// <summary>
    /// HandleAsync drops connections past this count at once: with 64 handshakes running, the 65th
    /// is disposed before anything is read.
    /// </summary>
    private const int MaxConcurrentHandshakes = 64;

    /// <summary>핸드셰이크 하나가 붙드는 몫.</summary>
    private static readonly TimeSpan HandshakeBudget = TimeSpan.FromSeconds(8);

    /// <summary>공유기가 UPnP에 오래 걸리면 기다리지 않는다 — 기다림의 값은 공인 주소 후보뿐이다.</summary>
    private static readonly TimeSpan PortMapTimeout = TimeSpan.FromSeconds(5);

    private readonly IKeyExchange _keyExchange;

    private readonly IAeadCipher _cipher;

    private readonly IPortMapper _portMapper;

    private readonly ILocalAddressSource _addresses;

    /// <summary>수신기 포트로 만드는 추가 후보.</summary>
    private readonly Func<int, IReadOnlyList<string>> _extraEndpoints;

    private readonly Action<string>? _log;

    /// <summary>
    /// Keyed by the uppercase hex of the ticket bytes. An entry lives until a handoff, the ticket's
    /// Dispose or DisposeAsync removes it, so each ticket yields at most one link.
    /// </summary>
    private readonly ConcurrentDictionary<string, Pending> _pending = new();

    /// <summary>
    /// DisposeAsync cancels this to stop the accept loop, the lease acquisition and every
    /// handshake, since each handshake links its budget to this token.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();

    private readonly object _startGate = new();

    /// <summary>포트 매핑 시도가 끝나면(성공·실패 무관) 완료된다.</summary>
    private readonly TaskCompletionSource _portMapSettled =
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    private DirectListener? _listener;

    /// <summary>
    /// Written under _startGate but read without it through Volatile. It stays null while mapping
    /// is pending or after it fails.
    /// </summary>
    private PortMapLease? _lease;

    /// <summary>진행 중인 핸드셰이크 수.</summary>
    private int _handshakes;

    private bool _disposed;

    public PreviewDirectAcceptor(
        IKeyExchange keyExchange,
        IAeadCipher cipher,
        IPortMapper portMapper,
        ILocalAddressSource addresses,
        Func<int, IReadOnlyList<string>>? extraEndpoints = null,
        Action<string>? log = null)
    {
        _log = log;
        // A missing source yields no extras.
        _extraEndpoints = extraEndpoints ?? (_ => []);
        _keyExchange = keyExchange ?? throw new ArgumentNullException(nameof(keyExchange));
        _cipher = cipher ?? throw new ArgumentNullException(nameof(cipher));
        _portMapper = portMapper ?? throw new ArgumentNullException(nameof(portMapper));
        _addresses = addresses ?? throw new ArgumentNullException(nameof(addresses));
    }

    private void Log(string message)
    {
        // A throwing log callback is swallowed so it cannot abort the accept loop or a handshake.
        try { _log?.Invoke(message); } catch { }
    }

    /// <summary>수신 포트. 시작 전이면 0.</summary>
    public int Port => _listener?.Port ?? 0;

    /// <summary>표 하나를 적는다. 반납(Dispose)하면 대기 중인 표를 지운다.</summary>
    public PreviewDirectTicket Prepare()
    {
        // The first call starts everything, and any call after disposal throws
        // ObjectDisposedException.
        var listener = EnsureStarted();

        // nonce 는 비밀값으로 쓰이고, 표를 고르는 이름은 따로 뽑은 난수다.
        var nonce = System.Security.Cryptography.RandomNumberGenerator.GetBytes(PreviewDirectSignal.NonceLength);
        var ticketBytes = System.Security.Cryptography.RandomNumberGenerator.GetBytes(PreviewDirectSignal.TicketLength);
        var ticket = Convert.ToHexString(ticketBytes);

        var pending = new Pending(nonce);
        // Registered before the offer is returned, so a peer that dials immediately still finds
        // its ticket.
        _pending[ticket] = pending;

        var local = DirectEndpoints.GatherLocal(listener.Port, _addresses);
        var publicEndpoints = PublicEndpoints();
        var extras = _extraEndpoints(listener.Port);
        // Public candidates come first, then extras. With a mapped lease and two extras the array
        // holds three entries, which are combined with the local list.
        var endpoints = new string[publicEndpoints.Count + extras.Count];
        var index = 0;

        foreach (var endpoint in publicEndpoints) endpoints[index++] = endpoint;
        foreach (var ext in extras) endpoints[index++] = ext;
        var candidates = DirectEndpoints.Combine(local, endpoints);

        // The dispose action removes the ticket and resolves its task with null. If a handshake
        // already resolved it with a link, TrySetResult leaves that link in place.
        return new PreviewDirectTicket(
            PreviewDirectSignal.SerializeOffer(nonce, ticketBytes, candidates),
            pending.Completion.Task,
            () =>
            {
                _pending.TryRemove(ticket, out _);
                pending.Completion.TrySetResult(null);
            });
    }

    /// <summary>표를 내기 전에 포트 매핑 시도가 끝나기를 최대 <paramref name="max"/> 만큼 기다린다.</summary>
    public async Task WaitForPortMapAsync(TimeSpan max, CancellationToken cancellationToken)
    {
        EnsureStarted();
        try
        {
            // A timeout is swallowed, but cancellation still surfaces as
            // OperationCanceledException.
            await _portMapSettled.Task.WaitAsync(max, cancellationToken).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            // 공인 주소 후보 없이 LAN으로 간다.
        }
    }

    private DirectListener EnsureStarted()
    {
        lock (_startGate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // Later calls reuse this listener, so every ticket shares one port.
            if (_listener is not null) return _listener;

            var listener = new DirectListener();
            _listener = listener;
            Log($"직접 수신기 시작 (포트 {listener.Port})");

            // Passing CancellationToken.None lets both tasks start even if disposal cancels _cts
            // first. They then observe the token themselves.
            _ = Task.Run(() => AcceptLoopAsync(listener, _cts.Token), CancellationToken.None);
            _ = Task.Run(() => AcquireLeaseAsync(listener.Port, _cts.Token), CancellationToken.None);
            return listener;
        }
    }

    private IReadOnlyList<string> PublicEndpoints()
    {
        var lease = Volatile.Read(ref _lease);
        return lease is null
            ? []
            : [$"{lease.Mapping.ExternalIp}:{lease.Mapping.ExternalPort}"];
    }

    private async Task AcquireLeaseAsync(int port, CancellationToken ct)
    {
        try
        {
            var acquired = await PortMapLease.AcquireAsync(
                _portMapper,
                port,
                description: PortMapDescription,
                lifetimeSeconds: PortMapLifetimeSeconds,
                mapTimeout: PortMapTimeout,
                ct).ConfigureAwait(false);

            // Null means no mapping was obtained, so offers carry no public endpoint.
            if (acquired is null)
            {
                Log("UPnP 포트 매핑 안 됨(공유기 미지원·꺼짐) — 공인 주소 후보 없이 LAN 주소만 제안한다");
                return;
            }

            Log($"UPnP 포트 매핑 성공 ({acquired.Mapping.ExternalIp}:{acquired.Mapping.ExternalPort})");

            // This pairs with DisposeAsync's snapshot under the same lock. Either dispose sees the
            // lease and releases it, or this code sees _disposed and releases it below.
            lock (_startGate)
            {
                if (!_disposed)
                {
                    Volatile.Write(ref _lease, acquired);
                    return;
                }
            }

            await acquired.DisposeAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Log($"UPnP 포트 매핑 실패: {ex.GetType().Name} {ex.Message}");
        }
        finally
        {
            // Runs after success, null, failure and cancellation alike, so WaitForPortMapAsync
            // never outlasts a finished attempt.
            _portMapSettled.TrySetResult();
        }
    }

    private async Task AcceptLoopAsync(DirectListener listener, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            Stream stream;
            // Any accept error, including cancellation on dispose, ends the loop.
            try { stream = await listener.AcceptAsync(ct).ConfigureAwait(false); }
            catch (Exception) { break; }

            _ = Task.Run(() => HandleAsync(stream, ct), CancellationToken.None);
        }
    }

    private async Task HandleAsync(Stream stream, CancellationToken sessionCt)
    {
        Log("Agent 접속 도착");
        // Incrementing first and undoing on overflow keeps the counter exact without a lock.
        if (Interlocked.Increment(ref _handshakes) > MaxConcurrentHandshakes)
        {
            Log("동시 핸드셰이크 상한 초과 — 접속을 끊는다");
            Interlocked.Decrement(ref _handshakes);
            stream.Dispose();
            return;
        }

        DirectSessionLink? link = null;
        var handedOff = false;
        try
        {
            using var budget = CancellationTokenSource.CreateLinkedTokenSource(sessionCt);
            // One budget covers reading the ticket, the key exchange and the wait for hello: eight
            // seconds in total.
            budget.CancelAfter(HandshakeBudget);

            // A close before all ticket bytes arrive gives null.
            var ticket = await ReadExactAsync(stream, PreviewDirectSignal.TicketLength, budget.Token).ConfigureAwait(false);
            if (ticket is null)
            {
                Log("표를 읽기 전에 접속이 끊겼다");
                return;
            }

            var key = Convert.ToHexString(ticket);
            // Only a lookup: the entry is removed after hello proves the nonce, so a connection
            // that fails the handshake does not consume the ticket.
            if (!_pending.TryGetValue(key, out var pending))
            {
                Log("모르는 표로 접속 — 이미 쓴 표이거나 취소된 제안이다");
                return;
            }

            var hello = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            link = await DirectSessionLink.EstablishAsync(
                stream,
                _keyExchange,
                _cipher,
                pending.Nonce,
                (_, e) =>
                {
                    if (PreviewDirectSignal.IsHello(e.Channel, e.Payload.Span)) hello.TrySetResult(true);
                },
                budget.Token).ConfigureAwait(false);

            // A close before hello resolves the wait as false instead of letting it run to the
            // budget.
            link.Closed += (_, _) => hello.TrySetResult(false);

            // When the budget expires, hello resolves as false rather than throwing.
            await using (budget.Token.Register(static s => ((TaskCompletionSource<bool>)s!).TrySetResult(false), hello).ConfigureAwait(false))
            {
                if (!await hello.Task.ConfigureAwait(false))
                {
                    Log("핸드셰이크 뒤 hello 가 오지 않았다(비밀값 불일치·시간 초과·끊김)");
                    return;
                }
            }

            // Both steps must succeed. If the ticket was withdrawn or another connection claimed
            // it first, the link is disposed in finally.
            handedOff = _pending.TryRemove(key, out _) && pending.Completion.TrySetResult(link);
            Log(handedOff ? "Agent 직접 연결 인정" : "표가 이미 소모됨 — 접속을 버린다");
        }
        catch (Exception ex)
        {
            Log($"핸드셰이크 실패: {ex.GetType().Name} {ex.Message}");
        }
        finally
        {
            Interlocked.Decrement(ref _handshakes);
            // Ownership passes to the ticket's awaiter only on handoff. Otherwise the link is
            // disposed, or the bare stream if no link was made.
            if (!handedOff)
            {
                if (link is null) stream.Dispose();
                else await link.DisposeAsync().ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Loops because a read may return fewer bytes than requested. End of stream gives null, and
    /// cancellation throws.
    /// </summary>
    private static async Task<byte[]?> ReadExactAsync(Stream stream, int count, CancellationToken ct)
    {
        var buffer = new byte[count];
        var read = 0;
        while (read < count)
        {
            var n = await stream.ReadAsync(buffer.AsMemory(read, count - read), ct).ConfigureAwait(false);
            if (n == 0) return null;
            read += n;
        }
        return buffer;
    }

    public async ValueTask DisposeAsync()
    {
        DirectListener? listener;
        PortMapLease? lease;
        lock (_startGate)
        {
            if (_disposed) return;
            _disposed = true;
            listener = _listener;
            lease = Volatile.Read(ref _lease);
        }

        // Cancel first so the loops stop, then resolve every outstanding ticket with null so
        // awaiters do not hang.
        await _cts.CancelAsync().ConfigureAwait(false);
        foreach (var pending in _pending.Values) pending.Completion.TrySetResult(null);
        _pending.Clear();

        // Listener errors are ignored so the lease is still released.
        try { listener?.Dispose(); } catch { }

        if (lease is not null)
        {
            await lease.DisposeAsync().ConfigureAwait(false);
        }

        _cts.Dispose();
    }

    /// <summary>
    /// Completion resolves once, either to the link or to null.
    /// </summary>
    private sealed class Pending(byte[] nonce)
    {
        public byte[] Nonce { get; } = nonce;

        public TaskCompletionSource<DirectSessionLink?> Completion { get; } =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
    }
}
