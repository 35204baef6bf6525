/*
 * Connects a console-side peer to a host through the signaling WebSocket. ConnectAsync sends a
 * JSON hello, checks the server's first status, runs the key exchange over the same socket and
 * then starts a background receive loop. All writes, text or binary, pass through one semaphore,
 * so only one send is on the socket at a time. Server status messages can arrive at any point and
 * are folded into the view-only flag by ApplyStatus. The receive loop owns the end of the link and
 * raises Closed, and SendAsync works only after the handshake has set _secure.
 */
using System.Diagnostics;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using NorroFen.Core;
using NorroFen.Security;

namespace NorroFen.Transport;

/// <summary>
/// <see cref="AgentLink"/>의 관리 쪽 짝. 시그널링 서버에 한 자리로 붙으면 서버가 그 자리의 호스트에
/// 스트림 하나를 열어 주고, 호스트와 키 교환을 한 뒤 암호화된 페이로드를 주고받는다.
/// </summary>
public sealed class RemoteLink : IAsyncDisposable
{
    private static readonly TimeSpan CloseTimeout = TimeSpan.FromSeconds(3);

    private readonly Uri _signalingUrl;
    private readonly IKeyExchange _keyExchange;
    private readonly IAeadCipher _cipher;
    private readonly ClientWebSocket _socket = new();
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    private readonly CancellationTokenSource _cts = new();
    private SecureChannel? _secure;
    /// <summary>
    /// 1 while the server reports watch, 0 otherwise; kept as an int so it can be swapped with
    /// Interlocked.
    /// </summary>
    private int _viewOnly;
    private bool _ended;
    /// <summary>
    /// Set to 1 by the first DisposeAsync, so later calls return at once.
    /// </summary>
    private int _disposed;

    public RemoteLink(Uri signalingUrl, IKeyExchange keyExchange, IAeadCipher cipher)
    {
        _signalingUrl = signalingUrl ?? throw new ArgumentNullException(nameof(signalingUrl));
        _keyExchange = keyExchange ?? throw new ArgumentNullException(nameof(keyExchange));
        _cipher = cipher ?? throw new ArgumentNullException(nameof(cipher));
    }

    /// <summary>호스트가 보낸 복호화된 페이로드.</summary>
    public event EventHandler<ChannelDataEventArgs>? FrameReceived;

    /// <summary>링크가 닫혔다(서버·호스트가 끊음, 스트림 닫힘, 내가 닫음).</summary>
    public event EventHandler? Closed;

    /// <summary>서버가 이 스트림을 관전(watch)↔조종(control)으로 바꿨다. 인자는 새 <see cref="IsViewOnly"/>.</summary>
    public event EventHandler<bool>? ViewOnlyChanged;

    /// <summary>키 교환을 마쳤고 아직 닫히지 않았는지. <see cref="Closed"/> 뒤에는 false.</summary>
    public bool IsConnected => _secure is not null && !Volatile.Read(ref _ended) && _socket.State == WebSocketState.Open;

    /// <summary>다른 관리자가 조종 중인 자리에 붙어 보기만 하는 중인지.</summary>
    public bool IsViewOnly => Volatile.Read(ref _viewOnly) != 0;

    /// <summary>Link telemetry: send, receive and handler timings.</summary>
    public LinkStats Stats { get; } = new();

    /// <summary>
    /// 서버에 인사하고 스트림이 열리면 호스트와 키 교환을 마친다. 서버가 거부하면 그 상태의
    /// <see cref="SignalingException"/>.
    /// </summary>
    public async Task ConnectAsync(PeerRole role, int slot, string? authToken, string? installationId = null,
        string? appVersion = null, LinkMode linkMode = default, CancellationToken cancellationToken = default)
    {
        // Either the caller's token or disposal aborts the connect, the hello, the status read and
        // the handshake.
        using var connecting = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _cts.Token);
        var token = connecting.Token;
        await _socket.ConnectAsync(_signalingUrl, token).ConfigureAwait(false);

        // Role and link mode are sent as their enum names lowercased, and a null token goes out as
        // an empty string.
        var hello = new ConsoleHello(AgentLink.ProtocolVersion, role.ToString().ToLowerInvariant(), slot, authToken ?? "",
            installationId, appVersion, linkMode.ToString().ToLowerInvariant());
        await WriteAsync(JsonSerializer.SerializeToUtf8Bytes(hello), WebSocketMessageType.Text, token).ConfigureAwait(false);

        var (bytes, type) = await AgentLink.ReceiveMessageAsync(_socket, token).ConfigureAwait(false);
        // A binary reply, a close, or text that parses to no status all count as the server
        // closing without an answer.
        var status = type == WebSocketMessageType.Text ? AgentLink.ParseStatus(bytes) : null;
        if (status is null)
            throw new SignalingException("서버가 응답 없이 연결을 닫았습니다.");
        if (status.Status is not ("paired" or "control" or "preview" or "watch"))
            throw SignalingException.FromStatus(status.Status, status.Message);
        // Accepting watch here flips the view-only flag and raises ViewOnlyChanged(true) before
        // the handshake starts; paired and preview leave the flag at false.
        ApplyStatus(status.Status);

        // The handshake writes through WriteAsync, so its binary messages share the write lock.
        _secure = await Handshake.PerformAsync(
            _keyExchange, _cipher,
            (data, c) => WriteAsync(data, WebSocketMessageType.Binary, c),
            ReceiveHandshakeAsync,
            cancellationToken: token).ConfigureAwait(false);

        // The loop is started only after _secure is set, because it dereferences _secure for every
        // binary frame; it then ends only through _cts or the socket.
        _ = Task.Run(ReceiveLoopAsync, CancellationToken.None);
    }

    /// <summary>페이로드를 암호화해 호스트로 보낸다.</summary>
    public async Task SendAsync(ChannelType channel, ReadOnlyMemory<byte> payload, CancellationToken cancellationToken = default)
    {
        var secure = _secure ?? throw new InvalidOperationException("링크가 아직 연결되지 않았습니다.");
        var queued = Stopwatch.GetTimestamp();
        // Only the wait for the lock honours the caller's token.
        await _writeLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        var locked = Stopwatch.GetTimestamp();
        var protectedLength = 0;
        try
        {
            var frame = secure.Protect(channel, payload.Span);
            protectedLength = frame.Length;
            // Once the lock is held the frame is sent whole, whatever the caller's token does.
            await _socket.SendAsync(frame, WebSocketMessageType.Binary, endOfMessage: true, CancellationToken.None).ConfigureAwait(false);
        }
        finally
        {
            _writeLock.Release();
            // Records the time spent waiting for the lock and the time spent holding it;
            // protectedLength stays 0 if Protect threw.
            Stats.RecordSend(Stopwatch.GetElapsedTime(queued, locked).TotalMilliseconds,
                Stopwatch.GetElapsedTime(locked).TotalMilliseconds, protectedLength, channel);
        }
    }

    private async Task WriteAsync(byte[] data, WebSocketMessageType type, CancellationToken cancellationToken)
    {
        // Shared with SendAsync because a WebSocket allows one send at a time; without the lock,
        // handshake and frame writes could interleave.
        await _writeLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await _socket.SendAsync(data, type, endOfMessage: true, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _writeLock.Release();
        }
    }

    /// <summary>호스트의 공개키. 그 사이에 온 상태는 반영하고, 스트림이 닫히면 실패.</summary>
    private async Task<byte[]> ReceiveHandshakeAsync(CancellationToken cancellationToken)
    {
        while (true)
        {
            var (bytes, type) = await AgentLink.ReceiveMessageAsync(_socket, cancellationToken).ConfigureAwait(false);
            if (type == WebSocketMessageType.Binary)
                return bytes;
            // Text that parses to no status passes ApplyStatus as true, so it is skipped and the
            // wait for the key goes on.
            if (type == WebSocketMessageType.Close || !ApplyStatus(AgentLink.ParseStatus(bytes)?.Status))
                throw new SignalingException("키 교환 중에 스트림이 닫혔습니다.");
        }
    }

    /// <summary>서버 상태를 반영한다. 스트림이 닫혔으면 false.</summary>
    private bool ApplyStatus(string? status)
    {
        if (status == "stream-closed")
            return false;
        if (status is "watch" or "control")
        {
            var viewOnly = status == "watch";
            // Exchange returns the old value, so the event fires only on a change: watch then
            // control gives true then false, and a repeated watch gives nothing.
            if (Interlocked.Exchange(ref _viewOnly, viewOnly ? 1 : 0) != (viewOnly ? 1 : 0))
                ViewOnlyChanged?.Invoke(this, viewOnly);
        }
        return true;
    }

    private async Task ReceiveLoopAsync()
    {
        try
        {
            // The first receive gap is measured from the start of the loop and later ones from the
            // end of the previous handler, so RecordReceive times the wait between frames and
            // RecordHandler times the subscribers.
            var handled = Stopwatch.GetTimestamp();
            while (true)
            {
                var (bytes, type) = await AgentLink.ReceiveMessageAsync(_socket, _cts.Token).ConfigureAwait(false);
                if (type == WebSocketMessageType.Close)
                    break;
                if (type == WebSocketMessageType.Text)
                {
                    if (!ApplyStatus(AgentLink.ParseStatus(bytes)?.Status))
                        break;
                    continue;
                }

                var received = Stopwatch.GetTimestamp();
                Stats.RecordReceive(Stopwatch.GetElapsedTime(handled, received).TotalMilliseconds, bytes.Length);
                // A frame that fails to decrypt throws and ends the link, the same as a socket
                // error.
                var (channel, payload) = _secure!.Unprotect(bytes);
                FrameReceived?.Invoke(this, new ChannelDataEventArgs(channel, payload));
                handled = Stopwatch.GetTimestamp();
                Stats.RecordHandler(Stopwatch.GetElapsedTime(received, handled).TotalMilliseconds, channel);
            }
        }
        catch (Exception)
        {
            // 수신 중 예외는 링크 종료로 본다
        }
        finally
        {
            // _ended is set before Closed is raised, so handlers already see IsConnected as false.
            Volatile.Write(ref _ended, true);
            Closed?.Invoke(this, EventArgs.Empty);
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;
        try
        {
            // Cancelling first makes the receive loop leave its pending read.
            await _cts.CancelAsync().ConfigureAwait(false);
            // The close handshake is tried only on an open socket and is bounded by CloseTimeout,
            // so disposal waits at most three seconds for it.
            if (_socket.State == WebSocketState.Open)
            {
                using var closeCts = new CancellationTokenSource(CloseTimeout);
                await _socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "bye", closeCts.Token).ConfigureAwait(false);
            }
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException or ObjectDisposedException or InvalidOperationException) { }
        finally
        {
            // Stats and the socket are released even when the close fails or times out.
            Stats.Dispose();
            _socket.Dispose();
        }
    }

    /// <summary>
    /// The property names are lowercase because they are serialized as declared and become the wire
    /// field names.
    /// </summary>
    private sealed record ConsoleHello(
        int v, string role, int slot, string token, string? installationId, string? appVersion, string linkMode);
}
