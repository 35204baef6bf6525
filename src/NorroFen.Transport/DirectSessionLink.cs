using System.Diagnostics;
using System.Net.Sockets;
using NorroFen.Core;
using NorroFen.Security;

namespace NorroFen.Transport;

/// <summary>
/// 직접 IP 연결 링크. 핸드셰이크로 만든 SecureChannel 로 채널별 데이터를 보호하고
/// length-prefix 프레이밍으로 주고받는다.
/// </summary>
public sealed class DirectSessionLink : IDirectLink, IAsyncDisposable
{
    private readonly Stream _stream;
    private readonly SecureChannel _channel;
    private readonly CancellationTokenSource _cts = new();
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    private bool _disposed;
    private int _stalled;

    /// <summary>송신 쓰기가 멈춰 스트림을 닫은 적이 있는지.</summary>
    public bool WriteStalled => Volatile.Read(ref _stalled) != 0;

    /// <summary>
    /// 송신 쓰기가 이 시간 이상 끝나지 않으면 스트림을 닫는다.
    /// `0` 이하면 제한 없음.
    /// </summary>
    public TimeSpan WriteStallTimeout { get; set; } = TimeSpan.FromSeconds(5);

    /// <summary>링크 송수신 통계.</summary>
    public LinkStats Stats { get; } = new();

    /// <summary>복호화된 프레임 수신.</summary>
    public event EventHandler<ChannelDataEventArgs>? FrameReceived;

    /// <summary>수신 루프가 끝나 링크가 닫힘.</summary>
    public event EventHandler? Closed;

    /// <summary>해제되지 않았으면 연결 상태.</summary>
    public bool IsConnected => !_disposed;

    /// <summary>직접 연결 모드.</summary>
    public ConnectMode Mode => ConnectMode.Direct;

    /// <summary>네트워크 스트림이면 TcpInfo 조회를 통계에 붙인다.</summary>
    private void AttachTcpInfo()
    {
        if (_stream is NetworkStream ns)
            Stats.Extra = new TcpInfoProbe(ns.Socket).Describe;
    }

    private DirectSessionLink(Stream stream, SecureChannel channel,
        EventHandler<ChannelDataEventArgs>? firstSubscriber)
    {
        _stream = stream;
        _channel = channel;
        AttachTcpInfo();
        if (firstSubscriber is not null)
            FrameReceived += firstSubscriber;          // 수신 루프 시작 전에 등록
        _ = Task.Run(ReceiveLoopAsync, CancellationToken.None);
    }

    /// <summary>스트림 위에서 핸드셰이크를 수행해 링크를 만든다.</summary>
    public static Task<DirectSessionLink> EstablishAsync(
        Stream stream, IKeyExchange kx, IAeadCipher cipher, byte[] nonce, CancellationToken ct) =>
        EstablishAsync(stream, kx, cipher, nonce, firstSubscriber: null, ct);

    /// <summary>스트림 위에서 핸드셰이크를 수행해 링크를 만든다. 첫 수신 구독자를 수신 루프 시작 전에 등록.</summary>
    public static async Task<DirectSessionLink> EstablishAsync(
        Stream stream, IKeyExchange kx, IAeadCipher cipher, byte[] nonce,
        EventHandler<ChannelDataEventArgs>? firstSubscriber, CancellationToken ct)
    {
        // The handshake runs over the same framing as data, and a clean close mid-handshake
        // becomes an error instead of a null message.
        var session = await Security.Handshake.PerformAsync(
            kx, cipher,
            (data, c) => DirectFraming.WriteAsync(stream, data, c),
            async c => await DirectFraming.ReadAsync(stream, c).ConfigureAwait(false)
                ?? throw new EndOfStreamException("핸드셰이크 중 종료."),
            nonce, ct).ConfigureAwait(false);

        return new DirectSessionLink(stream, session, firstSubscriber);
    }

    /// <summary>채널 데이터를 보호해 한 프레임으로 송신. 송신은 직렬화된다.</summary>
    public async Task SendAsync(ChannelType channel, ReadOnlyMemory<byte> payload, CancellationToken ct = default)
    {
        // 대기 시간과 쓰기 시간을 따로 기록
        var queued = Stopwatch.GetTimestamp();
        await _sendLock.WaitAsync(ct).ConfigureAwait(false);
        var locked = Stopwatch.GetTimestamp();
        int protectedLength = 0;
        try
        {
            var protectedFrame = _channel.Protect(channel, payload.Span);
            protectedLength = protectedFrame.Length;
            // The write ignores the caller's token so a frame is never cut off halfway; only the
            // stall timer can abort it.
            var write = DirectFraming.WriteAsync(_stream, protectedFrame, CancellationToken.None);
            var stallLimit = WriteStallTimeout;
            if (!write.IsCompleted && stallLimit > TimeSpan.Zero)
            {
                using var timer = new CancellationTokenSource();
                // Racing the write against a delay limits how long a blocked peer can hold the
                // send lock and stall all senders.
                if (await Task.WhenAny(write, Task.Delay(stallLimit, timer.Token)).ConfigureAwait(false) != write)
                {
                    Volatile.Write(ref _stalled, 1);
                    // Disposing the stream also ends the receive loop, which raises Closed; the
                    // link stays marked stalled from then on.
                    _stream.Dispose();   // 멈춘 write 를 예외로 끝내고 수신 루프가 Closed 를 낸다
                }
                // Cancelling the timer stops the delay task once the write has finished first.
                await timer.CancelAsync().ConfigureAwait(false);
            }
            // Surfaces the write's own exception, including the one caused by a stall disposal, to
            // the caller.
            await write.ConfigureAwait(false);
        }
        finally
        {
            _sendLock.Release();
            // Records wait time (queued to locked) apart from write time (locked to now);
            // protected length stays 0 if Protect threw.
            Stats.RecordSend(Stopwatch.GetElapsedTime(queued, locked).TotalMilliseconds,
                Stopwatch.GetElapsedTime(locked).TotalMilliseconds, protectedLength, channel);
        }
    }

    private async Task ReceiveLoopAsync()
    {
        try
        {
            var handled = Stopwatch.GetTimestamp();
            while (!_cts.IsCancellationRequested)
            {
                var frame = await DirectFraming.ReadAsync(_stream, _cts.Token).ConfigureAwait(false);
                if (frame is null)
                    break; // 상대가 연결을 닫음
                var received = Stopwatch.GetTimestamp();
                // The gap measured runs from when the last handler returned to when this frame
                // arrived, so handler time is not counted.
                Stats.RecordReceive(Stopwatch.GetElapsedTime(handled, received).TotalMilliseconds, frame.Length);

                var (channel, payload) = _channel.Unprotect(frame);
                // Handlers run on the receive loop, so a slow handler delays reading every later
                // frame.
                FrameReceived?.Invoke(this, new ChannelDataEventArgs(channel, payload));
                handled = Stopwatch.GetTimestamp();
                // 핸들러 처리 시간 기록
                Stats.RecordHandler(Stopwatch.GetElapsedTime(received, handled).TotalMilliseconds, channel);
            }
        }
        catch (Exception)
        {
            // 수신 중 예외는 링크 종료로 본다
        }
        finally
        {
            // Raised exactly once per link, whether the peer closed it, an error occurred or the
            // link was disposed.
            Closed?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>수신 루프를 멈추고 스트림을 닫는다.</summary>
    public async ValueTask DisposeAsync()
    {
        // The guard is not atomic, so concurrent calls to DisposeAsync may both get past it.
        if (_disposed) return;
        _disposed = true;
        Stats.Dispose();
        await _cts.CancelAsync().ConfigureAwait(false);
        _stream.Dispose();
        _cts.Dispose();
    }
}
