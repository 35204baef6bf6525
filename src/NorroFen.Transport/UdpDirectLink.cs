using System.Net;
using System.Net.Sockets;
using NorroFen.Core;
using NorroFen.Security;

namespace NorroFen.Transport;

/// <summary>
/// 토큰으로 검증을 마친 UDP 상대와의 암호화된 연결 (ARCHITECTURE.md §5.3). 핸드셰이크도 같은
/// 소켓의 데이터그램으로 진행하고, 프레이밍은 암호문 프레임 하나를 조각으로 나눠 데이터그램마다
/// 한 조각씩 싣는다.
/// <para>
/// 핸드셰이크 메시지는 상대의 첫 프레임을 복호화하거나 confirm-grace가 지날 때까지 재전송하고,
/// 데이터 프레임은 조각마다 한 번만 보낸다 — 유실된 조각이 있으면 수신 쪽 재조립기가 프레임째 버린다.
/// </para>
/// </summary>
public sealed class UdpDirectLink : IDirectLink, IAsyncDisposable
{
    /// <summary>커널 소켓 버퍼 하한 — 데이터가 속도 조절 없이 흐르므로 (ARCHITECTURE.md §5.3).</summary>
    private const int SocketBufferBytes = 4 * 1024 * 1024;

    private readonly UdpClient _client;
    private readonly IPEndPoint _remote;
    private readonly SecureChannel _channel;
    private readonly byte[] _token;
    /// <summary>상대의 probe에 되돌려 보내는 probe-ack — 한 번 만들어 두고 재사용한다.</summary>
    private readonly byte[] _probeAck;
    private readonly UdpLinkOptions _options;
    private readonly UdpReassembler _reassembler = new();
    private readonly CancellationTokenSource _resendCts;
    private readonly CancellationTokenSource _cts = new();
    private readonly Task _resendLoop;
    private readonly Task _receiveLoop;
    private readonly Task _heartbeatLoop;
    private int _frameId;
    private long _lastSeenTicks;
    private int _peerConfirmed;
    private int _closing;
    private int _closed;
    private int _disposed;

    private UdpDirectLink(
        UdpClient client,
        IPEndPoint remote,
        SecureChannel channel,
        byte[] token,
        UdpLinkOptions options,
        CancellationTokenSource resendCts,
        Task resendLoop)
    {
        _client = client;
        _remote = remote;
        _channel = channel;
        _token = token;
        // The ack depends only on the token, so one buffer serves every reply for the link's
        // lifetime.
        _probeAck = UdpDatagram.Build(UdpDatagramType.ProbeAck, token);
        _options = options;
        _resendCts = resendCts;
        _resendLoop = resendLoop;
        // Starts the idle clock at construction, so a peer that never sends a data frame is closed
        // after IdleTimeout.
        _lastSeenTicks = Environment.TickCount64;

        // 핸드셰이크 재전송은 confirm-grace 후 멎는다 — 상대의 프레임이 끝내 오지 않아도
        // idle-timeout까지 무한히 보내지 않도록.
        _resendCts.CancelAfter(options.ConfirmGrace);

        // Buffers are grown after the handshake; the loops below start only once every field is
        // assigned.
        TryGrowBuffers(client);

        _receiveLoop = Task.Run(ReceiveLoopAsync);
        _heartbeatLoop = Task.Run(HeartbeatLoopAsync);
    }

    public event EventHandler<ChannelDataEventArgs>? FrameReceived;
    public event EventHandler? Closed;

    public bool IsConnected => Volatile.Read(ref _closing) == 0 && Volatile.Read(ref _disposed) == 0;

    public ConnectMode Mode => ConnectMode.Punch;

    public IPEndPoint RemoteEndPoint => _remote;

    /// <summary>
    /// probe 교환으로 경로를 찾은 뒤 한 번 호출한다. 같은 소켓으로 핸드셰이크를 진행하며, 그동안
    /// 상대가 계속 보내는 probe에는 probe-ack로 응답한다. 핸드셰이크 실패와 취소는 예외이며,
    /// 그 경우 호출부는 Relay로 내려간다(ARCHITECTURE.md §3.4).
    /// </summary>
    public static async Task<UdpDirectLink> EstablishAsync(
        UdpClient client,
        IPEndPoint remote,
        byte[] nonce,
        IKeyExchange kx,
        IAeadCipher cipher,
        UdpLinkOptions options,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(client);
        ArgumentNullException.ThrowIfNull(remote);
        ArgumentNullException.ThrowIfNull(nonce);
        ArgumentNullException.ThrowIfNull(kx);
        ArgumentNullException.ThrowIfNull(cipher);
        ArgumentNullException.ThrowIfNull(options);

        // Both sides derive the same token from the shared nonce; only datagrams carrying it count
        // as probes for this session.
        var token = PunchToken.Derive(nonce);
        var probeAck = UdpDatagram.Build(UdpDatagramType.ProbeAck, token);
        // 핸드셰이크 재전송기는 핸드셰이크가 실패하면 여기서 멈추고 정리해야 한다.
        var resendCts = new CancellationTokenSource();
        // Stays null if the handshake fails before its first send, so the catch must check before
        // awaiting it.
        Task? resendLoop = null;

        SecureChannel channel;
        try
        {
            channel = await Handshake.PerformAsync(
                kx,
                cipher,
                sendRaw: (data, c) =>
                {
                    var datagram = UdpDatagram.Build(UdpDatagramType.Handshake, data);
                    // Each outgoing handshake message starts a new resender on the same token, so
                    // a later message replaces an earlier one only when the grace cancel fires or
                    // the link cancels.
                    resendLoop = ResendLoopAsync(client, datagram, remote, options.HandshakeResendInterval, resendCts.Token);
                    return Task.CompletedTask;
                },
                receiveRaw: async c =>
                {
                    while (true)
                    {
                        UdpReceiveResult result;
                        try
                        {
                            result = await client.ReceiveAsync(c).ConfigureAwait(false);
                        }
                        catch (SocketException)
                        {
                            // Windows: 이미 사라진 상대가 남긴 ICMP 포트-도달 불가가 다음 수신을
                            // 던진다 — 비치명적이다.
                            c.ThrowIfCancellationRequested();
                            // The cancellation check above turns a caller cancel into an exception
                            // instead of spinning on socket errors.
                            continue;
                        }

                        // 상대 endpoint가 아닌 source와 해석할 수 없는 데이터그램은 버린다 —
                        // 여기서는 아직 인증 전이다.
                        if (!remote.Equals(result.RemoteEndPoint)
                            || !UdpDatagram.TryParse(result.Buffer, out var type, out var payload))
                        {
                            continue;
                        }

                        // Probes from the peer still arrive here because it may not yet have seen
                        // our probe-ack from the punch phase.
                        if (type == UdpDatagramType.Probe && PunchToken.Matches(payload.Span, token))
                        {
                            // 상대가 아직 경로를 확인하지 못했으므로 probe-ack로 응답한다.
                            await TrySendAsync(client, probeAck, remote, c).ConfigureAwait(false);
                            continue;
                        }

                        // An empty handshake payload is ignored, so the handshake never receives a
                        // zero-length message.
                        if (type == UdpDatagramType.Handshake && payload.Length > 0)
                        {
                            return payload.ToArray();
                        }
                    }
                },
                binding: nonce,
                ct).ConfigureAwait(false);
        }
        catch
        {
            // Stop the resender before rethrowing; otherwise it keeps sending on a socket the
            // caller is about to reuse or close.
            await resendCts.CancelAsync().ConfigureAwait(false);

            if (resendLoop is not null)
            {
                await resendLoop.ConfigureAwait(false);
            }

            resendCts.Dispose();
            throw;
        }

        // If no message was ever sent, a completed task stands in so DisposeAsync can always await
        // the resend loop.
        return new UdpDirectLink(client, remote, channel, token, options, resendCts, resendLoop ?? Task.CompletedTask);
    }

    public async Task SendAsync(ChannelType channel, ReadOnlyMemory<byte> payload, CancellationToken ct = default)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);

        var frame = _channel.Protect(channel, payload.Span);
        // Frame ids wrap around after uint.MaxValue; unchecked keeps the wrap from throwing under
        // checked builds.
        var frameId = unchecked((uint)Interlocked.Increment(ref _frameId));

        // Fragments are sent once with no retry; losing one drops the whole frame at the receiver.
        foreach (var fragment in UdpFragmenter.Split(frameId, frame))
        {
            var datagram = UdpDatagram.Build(UdpDatagramType.Data, fragment);
            await _client.SendAsync(datagram, _remote, ct).ConfigureAwait(false);
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Only the first call disposes; later calls return at once, even while the first is still
        // awaiting.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        Volatile.Write(ref _closing, 1);
        await _cts.CancelAsync().ConfigureAwait(false);
        await _resendCts.CancelAsync().ConfigureAwait(false);

        // 소켓을 먼저 닫아 수신·전송의 await를 전부 풀어 놓은 뒤 합류한다.
        _client.Dispose();

        // The receive loop raises Closed in its finally, so disposal also fires Closed once if it
        // had not fired yet.
        await Task.WhenAll(_receiveLoop, _heartbeatLoop, _resendLoop).ConfigureAwait(false);
        _cts.Dispose();
        _resendCts.Dispose();
    }

    // ---- 전송 ----------------------------------------------------------------

    private static async Task ResendLoopAsync(
        UdpClient client, byte[] datagram, IPEndPoint remote, TimeSpan interval, CancellationToken ct)
    {
        try
        {
            // The first send happens immediately, then one every interval until grace expiry or
            // confirmation.
            while (!ct.IsCancellationRequested)
            {
                await TrySendAsync(client, datagram, remote, ct).ConfigureAwait(false);
                await Task.Delay(interval, ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// 송신 오류를 삼키며 보낸다 — 상대가 사라진 쪽으로 보낸 데이터그램이 ICMP 오류로
    /// 되돌아오면 Windows의 다음 소켓 호출이 던져지는데, 이는 비치명적이다.
    /// </summary>
    private static async Task TrySendAsync(UdpClient client, byte[] datagram, IPEndPoint to, CancellationToken ct)
    {
        try
        {
            await client.SendAsync(datagram, to, ct).ConfigureAwait(false);
        }
        catch (SocketException)
        {
            // 비치명적이다 — 재전송이 계속된다.
        }
        catch (ObjectDisposedException)
        {
            // 퇴장이 진행 중 — 곧 취소된다.
        }
    }

    /// <summary>
    /// 기본 수신 버퍼는 데이터 프레임의 연속 조각을 모두 받지 못해 OS가 버린다. 커널이
    /// 허용하지 않으면 기본 버퍼로 계속한다 — 데이터는 속도 조절 없이 흐른다.
    /// </summary>
    private static void TryGrowBuffers(UdpClient client)
    {
        try
        {
            if (client.Client.ReceiveBufferSize < SocketBufferBytes)
            {
                client.Client.ReceiveBufferSize = SocketBufferBytes;
            }

            if (client.Client.SendBufferSize < SocketBufferBytes)
            {
                client.Client.SendBufferSize = SocketBufferBytes;
            }
        }
        catch (Exception)
        {
            // 비치명적이다 — 기본 버퍼로 계속 진행한다.
        }
    }

    // ---- 수신 ----------------------------------------------------------------

    private async Task ReceiveLoopAsync()
    {
        var ct = _cts.Token;

        try
        {
            while (!ct.IsCancellationRequested)
            {
                UdpReceiveResult result;
                try
                {
                    result = await _client.ReceiveAsync(ct).ConfigureAwait(false);
                }
                catch (SocketException)
                {
                    // Socket errors here are ICMP leftovers and do not end the link; cancellation
                    // and other errors still leave the loop.
                    continue;
                }

                // 확립된 상대 endpoint에서 온 데이터그램만 받는다.
                if (!_remote.Equals(result.RemoteEndPoint)
                    || !UdpDatagram.TryParse(result.Buffer, out var type, out var payload))
                {
                    continue;
                }

                switch (type)
                {
                    case UdpDatagramType.Probe:
                        // 연결이 선 뒤에도 상대의 probe에 응답한다 — 자신의 probe-ack가 유실된
                        // 쪽도 경로를 확인할 수 있게.
                        if (!PunchToken.Matches(payload.Span, _token))
                        {
                            continue;
                        }

                        await TrySendAsync(_client, _probeAck, _remote, ct).ConfigureAwait(false);
                        break;

                    case UdpDatagramType.Data:
                        // Data is handled inline on the receive loop, so a slow FrameReceived
                        // subscriber delays further receives.
                        OnData(payload.Span);
                        break;

                    // 핸드셰이크는 EstablishAsync가 소유한다 — 남은 재전송은 무시한다.
                    default:
                        break;
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception)
        {
            // 소켓 단위의 치명적 오류 — 닫힘으로 처리한다.
        }
        finally
        {
            RaiseClosed();
        }
    }

    private void OnData(ReadOnlySpan<byte> fragment)
    {
        var frame = _reassembler.Add(fragment);
        // A frame that fails to decrypt does not refresh the idle clock, so forged traffic cannot
        // keep the link alive.
        if (frame is null || !_channel.TryUnprotectDatagram(frame, out var channel, out var plaintext))
        {
            return;
        }

        Volatile.Write(ref _lastSeenTicks, Environment.TickCount64);
        // Exchange makes sure only the first successful frame cancels the resender.
        if (Interlocked.Exchange(ref _peerConfirmed, 1) == 0)
        {
            // 첫 복호화 성공으로 상대가 핸드셰이크를 마쳤음이 확인됐다 — 재전송을 멈춘다.
            _resendCts.Cancel();
        }

        // Keepalives count as liveness but are not passed to subscribers.
        if (channel == ChannelType.Heartbeat)
        {
            return;
        }

        try
        {
            FrameReceived?.Invoke(this, new ChannelDataEventArgs(channel, plaintext));
        }
        catch (Exception)
        {
            // 구독자의 예외가 수신 루프를 끊으면 안 된다.
        }
    }

    // ---- 하트비트 ------------------------------------------------------------

    private async Task HeartbeatLoopAsync()
    {
        var ct = _cts.Token;
        // 두 값 모두 최소 1ms로 묶는다 — 사용자가 zero를 넘기면 TimeSpan 변환과 절반
        // 나눗셈이 0이 되어 Task.Delay(0)이 초당 수천 번 도는 활성 루프가 된다.
        var heartbeatMs = Math.Max(1, (long)_options.HeartbeatInterval.TotalMilliseconds);
        var idleMs = Math.Max(1, (long)_options.IdleTimeout.TotalMilliseconds);
        // Ticks at least four times per idle window so the timeout is noticed promptly; e.g.
        // heartbeat 5000ms, idle 15000ms gives a 3750ms tick.
        var tick = TimeSpan.FromMilliseconds(Math.Max(1, Math.Min(heartbeatMs, idleMs / 4)));
        var nextHeartbeat = Environment.TickCount64;

        try
        {
            while (!ct.IsCancellationRequested)
            {
                var now = Environment.TickCount64;
                // TickCount64 is monotonic, so wall clock changes cannot trigger or delay the idle
                // close.
                if (now - Volatile.Read(ref _lastSeenTicks) >= idleMs)
                {
                    // 수신 유휴가 한도를 넘으면 연결을 닫는다.
                    BeginClose();
                    return;
                }

                if (now >= nextHeartbeat)
                {
                    nextHeartbeat = now + heartbeatMs;

                    try
                    {
                        // Cancellation and disposal exceptions from this send fall to the outer
                        // catch and end the heartbeat loop quietly.
                        await SendAsync(ChannelType.Heartbeat, ReadOnlyMemory<byte>.Empty, ct).ConfigureAwait(false);
                    }
                    catch (SocketException)
                    {
                        // 일시적인 송신 실패 — 닫힘 판정은 수신 유휴가 기준이다.
                    }
                }

                await Task.Delay(tick, ct).ConfigureAwait(false);
            }
        }
        catch (Exception)
        {
        }
    }

    // ---- 종료 ----------------------------------------------------------------

    private void BeginClose()
    {
        Volatile.Write(ref _closing, 1);
        // Cancelling ends the receive loop, whose finally raises Closed; the socket itself is left
        // to DisposeAsync.
        _cts.Cancel();
        _resendCts.Cancel();
    }

    private void RaiseClosed()
    {
        Volatile.Write(ref _closing, 1);

        // Closed fires at most once whether the loop ended from idle, disposal or socket failure.
        if (Interlocked.Exchange(ref _closed, 1) != 0)
        {
            return;
        }

        try
        {
            Closed?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception)
        {
        }
    }
}
