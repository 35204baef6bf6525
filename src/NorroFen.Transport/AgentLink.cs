/*
 * Registers as a host on a signaling server over one WebSocket and carries many multiplexed
 * streams on it. ConnectAsync sends a hello, insists on a "waiting" reply, and then starts an
 * event pump task and a receive loop. Text messages go through HandleStatus, which opens, retypes
 * or closes per-stream state in _streams. Binary messages go through HandleBinary, which strips a
 * 4-byte big-endian stream id and queues the rest in that stream's inbox. Hello and data sends are
 * serialized by _writeLock. Subscriber events are queued by Emit and raised one at a time by the
 * pump, in the order the receive loop produced them.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using NorroFen.Core;
using NorroFen.Security;

namespace NorroFen.Transport;

/// <summary>시그널링 서버에 호스트로 등록하고, 서버가 여는 스트림마다 키 교환 후 암호화된 페이로드를 주고받는다.</summary>
public sealed partial class AgentLink : IAsyncDisposable
{
    /// <summary>시그널링 프로토콜 버전.</summary>
    public const int ProtocolVersion = 3;

    /// <summary>호스트가 등록할 때 항상 알리는 capability.</summary>
    public const string CoViewCapability = "co-view";

    /// <summary>
    /// Case-insensitive matching lets the server's JSON keys bind to the PascalCase properties of
    /// SignalStatus.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };
    /// <summary>
    /// Bounds how long DisposeAsync waits for the close handshake.
    /// </summary>
    private static readonly TimeSpan CloseTimeout = TimeSpan.FromSeconds(3);

    /// <summary>Bounded application-data handoff; stagnant media drops oldest frames instead of stretching delay.</summary>
    private const int InboxCapacity = 64;

    /// <summary>
    /// Per-stream state shared between the receive loop and handler tasks; its flags are read and
    /// written under lock(stream) in Open, OpenOrChange, Close and CloseAllStreams.
    /// </summary>
    private sealed class LinkStream
    {
        public LinkStream(int id)
        {
            Id = id;
            // With DropOldest, a write to a full inbox (64 unread payloads) discards the oldest
            // entry instead of failing, so HandleBinary's TryWrite does not lose the newest frame.
            Inbox = Channel.CreateBounded<byte[]>(new BoundedChannelOptions(InboxCapacity)
            {
                FullMode = BoundedChannelFullMode.DropOldest,
                SingleReader = true,
            });
        }

        public int Id { get; }
        /// <summary>
        /// Set once, under the lock, by the first Open for this id; it keeps a second handshake
        /// from starting.
        /// </summary>
        public bool HandshakeStarted { get; set; }
        public StreamKind Kind { get; set; }
        public Channel<byte[]> Inbox { get; }
        public SecureChannel? Secure { get; set; }
        /// <summary>
        /// Gates whether kind changes and closes are reported, so subscribers never hear about a
        /// stream that was never announced as opened.
        /// </summary>
        public bool IsOpened { get; set; }
        public bool IsClosed { get; set; }
    }

    private readonly Uri _serverUri;
    private readonly ClientWebSocket _socket = new();
    private readonly IKeyExchange _keyExchange;
    private readonly IAeadCipher _cipher;
    /// <summary>
    /// One permit, because a WebSocket allows only one send in flight at a time.
    /// </summary>
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    /// <summary>
    /// Keyed by positive stream id; an entry is created by whichever arrives first, a status
    /// message or a binary frame.
    /// </summary>
    private readonly ConcurrentDictionary<int, LinkStream> _streams = new();
    /// <summary>
    /// Unbounded, so Emit's TryWrite fails only after the writer is completed; PumpEventsAsync is
    /// the single reader.
    /// </summary>
    private readonly Channel<Action> _events = Channel.CreateUnbounded<Action>(
        new UnboundedChannelOptions { SingleReader = true });

    /// <summary>Link telemetry: send, receive, handler and queue-delay timings.</summary>
    public LinkStats Stats { get; } = new LinkStats();

    /// <summary>
    /// Linked to the caller's token and cancelled by DisposeAsync; both stop the receive loop.
    /// </summary>
    private CancellationTokenSource? _receiveCts;
    private bool _disposed;

    public AgentLink(Uri serverUri, IKeyExchange keyExchange, IAeadCipher cipher)
    {
        _serverUri = serverUri ?? throw new ArgumentNullException(nameof(serverUri));
        _keyExchange = keyExchange ?? throw new ArgumentNullException(nameof(keyExchange));
        _cipher = cipher ?? throw new ArgumentNullException(nameof(cipher));
    }

    /// <summary>스트림 하나의 협상이 끝나 열렸을 때 발생.</summary>
    public event EventHandler<StreamOpenedEventArgs>? StreamOpened;

    /// <summary>
    /// 열린 스트림의 종류가 바뀌었을 때 발생한다(예: watch→control 승격).
    /// 라이브 스트림에서는 게시된 <see cref="StreamOpened"/>의 종류와 이 이벤트 중 뒤의 것이 최종 상태다.
    /// </summary>
    public event EventHandler<StreamKindChangedEventArgs>? StreamKindChanged;

    /// <summary>스트림이 닫혔을 때 발생.</summary>
    public event EventHandler<int>? StreamClosed;

    /// <summary>스트림에서 복호화된 페이로드를 받았을 때 발생(채널은 <see cref="ChannelType"/>로 구분).</summary>
    public event EventHandler<StreamFrameEventArgs>? FrameReceived;

    /// <summary>앱-데이터 링크가 닫혔을 때(서버 끊김 등) 발생.</summary>
    public event EventHandler? Closed;

    public bool IsConnected => _socket.State == WebSocketState.Open;

    /// <summary>서버에 연결해 호스트로 등록하고, 대기(waiting) 응답을 받으면 이벤트 펌프와 수신 루프를 시작한다.</summary>
    public async Task ConnectAsync(int slot, string authToken, string installationId, string appVersion,
        IReadOnlyList<string>? capabilities = null,
        CancellationToken cancellationToken = default)
    {
        // The linked token covers the registration handshake and, later, the receive loop, so
        // cancelling the caller's token after connecting also ends the loop.
        _receiveCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var token = _receiveCts.Token;

        await _socket.ConnectAsync(_serverUri, token).ConfigureAwait(false);

        // 호스트는 항상 co-view를 알린다 — capabilities에 이미 있어도 한 번만 보낸다.
        var advertised = (capabilities ?? Array.Empty<string>()).Append(CoViewCapability).Distinct(StringComparer.Ordinal).ToArray();
        // advertised always ends up containing co-view exactly once, e.g. null gives ["co-view"]
        // and ["x","co-view"] stays ["x","co-view"].
        var hello = new SignalHello(ProtocolVersion, "host", slot, authToken, installationId, appVersion, advertised);
        await SendTextAsync(JsonSerializer.Serialize(hello), token).ConfigureAwait(false);

        // 첫 텍스트 응답을 기다린다. 바이너리는 건너뛰고, 서버가 닫아버리면 거부로 본다.
        SignalStatus status;
        // Only non-text, non-close messages are skipped; the first text message decides the
        // outcome.
        while (true)
        {
            var (bytes, messageType) = await ReceiveMessageAsync(_socket, token).ConfigureAwait(false);
            if (messageType == WebSocketMessageType.Close)
                throw new SignalingException("서버가 등록 전에 연결을 닫았습니다.");
            if (messageType != WebSocketMessageType.Text)
                continue;

            // Malformed JSON surfaces as InvalidOperationException, not SignalingException.
            status = ParseStatus(bytes) ?? throw new InvalidOperationException("서버 응답 파싱 실패.");
            break;
        }

        // Any status other than exactly "waiting" becomes a SignalingException built from the
        // server's status and message.
        if (status.Status != "waiting")
            throw SignalingException.FromStatus(status.Status, status.Message);

        // Both tasks run detached; the receive loop still observes the linked token, while the
        // pump runs until the event writer is completed.
        _ = Task.Run(PumpEventsAsync, CancellationToken.None);
        _ = Task.Run(() => ReceiveLoopAsync(token), CancellationToken.None);
    }

    /// <summary>Delivers lifecycle + media events in order on ONE dedicated task.</summary>
    private async Task PumpEventsAsync()
    {
        // Ends when the receive loop's finally block or DisposeAsync completes the writer and the
        // queued actions have drained.
        await foreach (var raiseEvent in _events.Reader.ReadAllAsync().ConfigureAwait(false))
        {
            try { raiseEvent(); }
            // A faulting subscriber must not stop further event delivery.
            catch (Exception) { }
        }
    }

    /// <summary>Queue a raise for the pump (preserves socket order) and record how long it waited in the queue.</summary>
    private void Emit(Action raise)
    {
        // Timestamp at enqueue time; if the pump runs the action 5 ms later, RecordQueueDelay gets
        // about 5.
        var queued = Stopwatch.GetTimestamp();
        // After the writer is completed, TryWrite returns false and the raise is silently dropped.
        _events.Writer.TryWrite(() =>
        {
            Stats.RecordQueueDelay(Stopwatch.GetElapsedTime(queued).TotalMilliseconds);
            raise();
        });
    }

    /// <summary>협상이 끝난 스트림으로 페이로드(<see cref="ChannelType"/>가 구분한 미디어)를 암호화해 보낸다.</summary>
    public async Task SendAsync(int streamId, ChannelType channel, ReadOnlyMemory<byte> payload, CancellationToken cancellationToken = default)
    {
        // Both lookups happen before waiting for the lock, so a missing or unnegotiated stream
        // fails without queuing.
        if (!_streams.TryGetValue(streamId, out var stream))
            throw new InvalidOperationException($"스트림 {streamId} 이 없습니다.");
        var secure = stream.Secure ?? throw new InvalidOperationException($"스트림 {streamId} 이 아직 협상되지 않았습니다.");

        var queued = Stopwatch.GetTimestamp();
        // The caller's token only governs waiting for the lock; the write itself uses
        // CancellationToken.None, so a frame is not abandoned half-sent.
        await _writeLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        var locked = Stopwatch.GetTimestamp();
        // Stays 0 if Protect throws, and the send is still recorded, with zero length.
        var protectedLength = 0;
        try
        {
            // Protecting inside the lock makes the order of protected frames match their order on
            // the wire when senders race on one stream.
            var protectedFrame = secure.Protect(channel, payload.Span);
            protectedLength = protectedFrame.Length;
            await WriteFramedLockedAsync(streamId, protectedFrame, CancellationToken.None).ConfigureAwait(false);
        }
        finally
        {
            _writeLock.Release();
            // The first value is the lock wait (queued to locked) and the second is the time from
            // taking the lock to now; e.g. a 2 ms wait and a 3 ms write record 2 and about 3.
            Stats.RecordSend(Stopwatch.GetElapsedTime(queued, locked).TotalMilliseconds,
                Stopwatch.GetElapsedTime(locked).TotalMilliseconds, protectedLength, channel);
        }
    }

    private async Task ReceiveLoopAsync(CancellationToken cancellationToken)
    {
        try
        {
            // Handler cost = time from the previous iteration's end to the current receipt.
            var handled = Stopwatch.GetTimestamp();
            // Also ends on a Close message, a cancellation, or a WebSocketException, all of which
            // lead to the finally block.
            while (!cancellationToken.IsCancellationRequested && _socket.State == WebSocketState.Open)
            {
                var (bytes, messageType) = await ReceiveMessageAsync(_socket, cancellationToken).ConfigureAwait(false);

                if (messageType == WebSocketMessageType.Close)
                    break;

                // Only binary messages are timed; for the first one, the interval starts when the
                // loop began.
                if (messageType == WebSocketMessageType.Binary)
                    Stats.RecordReceive(Stopwatch.GetElapsedTime(handled).TotalMilliseconds, bytes.Length);

                // Both handlers run inline on this loop and only queue work or start tasks, so the
                // next receive is not held up by stream processing.
                if (messageType == WebSocketMessageType.Text)
                    HandleStatus(bytes, cancellationToken);
                else
                    HandleBinary(bytes);

                handled = Stopwatch.GetTimestamp();
            }
        }
        catch (OperationCanceledException) { }
        catch (WebSocketException) { }
        finally
        {
            // Streams are marked closed first, then Closed is queued before the writer is
            // completed, so it is the last event the pump delivers.
            CloseAllStreams();
            Emit(() => Closed?.Invoke(this, EventArgs.Empty));
            _events.Writer.TryComplete();
        }
    }

    private void HandleStatus(byte[] bytes, CancellationToken cancellationToken)
    {
        var status = ParseStatus(bytes);
        // Messages without a positive stream id are ignored, e.g. a status reply that carries no
        // streamId.
        if (status?.StreamId is not { } id || id <= 0)
            return;

        switch (status.Status)
        {
            case "paired":
                // Only "paired" passes the support flag, and a missing flag counts as false.
                Open(id, StreamKind.Control, status.Support ?? false, cancellationToken);
                break;
            case "preview":
                // Preview is fixed at open time; OpenOrChange later refuses to change a Preview
                // stream's kind.
                Open(id, StreamKind.Preview, false, cancellationToken);
                break;
            case "watch":
                OpenOrChange(id, StreamKind.Watch, cancellationToken);
                break;
            case "control":
                OpenOrChange(id, StreamKind.Control, cancellationToken);
                break;
            case "stream-closed":
                Close(id);
                break;
        }
    }

    private void HandleBinary(byte[] bytes)
    {
        // Messages too short to hold the 4-byte id prefix are dropped.
        if (bytes.Length < 4)
            return;

        // For example, leading bytes 00 00 00 07 give stream 7, and the remaining bytes are queued
        // for it.
        int id = BinaryPrimitives.ReadInt32BigEndian(bytes);
        if (id <= 0)
            return;

        // A frame for an id with no entry creates one whose handshake has not started, and its
        // inbox buffers payloads until the stream is opened; this also happens after Close has
        // removed the id.
        var stream = _streams.GetOrAdd(id, static streamId => new LinkStream(streamId));
        // 스트림 단위의 순서 보장된 수신 핸들러 큐로 넘긴다.
        stream.Inbox.Writer.TryWrite(bytes[4..]);
    }

    private void Open(int streamId, StreamKind kind, bool isSupport, CancellationToken cancellationToken)
    {
        // Duplicate "paired" or "preview" messages for the same id find HandshakeStarted set and
        // return without a second handshake.
        var stream = _streams.GetOrAdd(streamId, static id => new LinkStream(id));
        lock (stream)
        {
            if (stream.HandshakeStarted)
                return;

            stream.HandshakeStarted = true;
            stream.Kind = kind;
        }

        // Started outside the lock on its own task, with the linked token, so the receive loop
        // keeps running during negotiation.
        _ = Task.Run(() => RunStreamAsync(stream, isSupport, cancellationToken), CancellationToken.None);
    }

    /// <summary>
    /// 서버의 watch ↔ control 전환 신호 처리. 이미 핸드셰이크가 끝났거나
    /// 진행 중인 스트림(승격 진행 중의 반대 신호 포함)은 종류만 갱신하고, 아직 시작하지 않은 스트림만 연다.
    /// </summary>
    private void OpenOrChange(int streamId, StreamKind kind, CancellationToken cancellationToken)
    {
        // Trace: a stream opened as Watch gets "control"; Kind becomes Control, and
        // StreamKindChanged is emitted only if IsOpened, otherwise the handshake in progress
        // simply sees the new Kind.
        var stream = _streams.GetOrAdd(streamId, static id => new LinkStream(id));
        lock (stream)
        {
            if (stream.HandshakeStarted)
            {
                if (stream.IsClosed || stream.Kind == kind)
                    return;
                // The local preview binding is browser-derived: never promote it from server JSON.
                if (stream.Kind == StreamKind.Preview)
                    return;

                stream.Kind = kind;
                if (stream.IsOpened)
                    Emit(() => StreamKindChanged?.Invoke(this, new StreamKindChangedEventArgs(streamId, kind)));
                return;
            }
        }

        // Called after leaving the lock; Open re-checks HandshakeStarted under the lock, so two
        // racing messages still start only one handshake.
        Open(streamId, kind, false, cancellationToken);
    }

    /// <summary>서버가 스트림을 닫았을 때 정리하고, 열린 스트림이었다면 <see cref="StreamClosed"/>를 알린다.</summary>
    private void Close(int streamId)
    {
        // Removing first makes a repeated "stream-closed" for the same id a no-op.
        if (!_streams.TryRemove(streamId, out var stream))
            return;

        lock (stream)
        {
            // Emitting inside the lock orders StreamClosed after any StreamKindChanged emitted for
            // the same stream.
            stream.IsClosed = true;
            if (stream.IsOpened)
                Emit(() => StreamClosed?.Invoke(this, streamId));
        }
        // Completing the inbox lets its reader finish after it drains any payloads already queued.
        stream.Inbox.Writer.TryComplete();
    }

    private void CloseAllStreams()
    {
        // Works on a snapshot of the keys; unlike Close, it raises no StreamClosed events.
        foreach (var id in _streams.Keys.ToArray())
        {
            if (_streams.TryRemove(id, out var stream))
            {
                lock (stream)
                    stream.IsClosed = true;
                stream.Inbox.Writer.TryComplete();
            }
        }
    }

    /// <summary>스트림 ID(4바이트 빅엔디언) 접두를 붙여 송신한다(한 연결에 여러 스트림 다중화). 쓰기 잠금으로 직렬화.</summary>
    private async Task SendFramedAsync(int streamId, byte[] payload, CancellationToken cancellationToken)
    {
        await _writeLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await WriteFramedLockedAsync(streamId, payload, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _writeLock.Release();
        }
    }

    private async Task WriteFramedLockedAsync(int streamId, byte[] payload, CancellationToken cancellationToken)
    {
        // Checked after the lock is held, so a closed link fails with InvalidOperationException
        // instead of a socket error.
        if (_socket.State != WebSocketState.Open)
            throw new InvalidOperationException("링크가 닫혔습니다.");

        // Layout: id 7 with a 3-byte payload gives 7 bytes, 00 00 00 07 followed by the payload.
        byte[] frame = new byte[4 + payload.Length];
        BinaryPrimitives.WriteInt32BigEndian(frame, streamId);
        payload.CopyTo(frame, 4);
        await _socket.SendAsync(frame, WebSocketMessageType.Binary, endOfMessage: true, cancellationToken).ConfigureAwait(false);
    }

    private async Task SendTextAsync(string text, CancellationToken cancellationToken)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        await _writeLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await _socket.SendAsync(bytes, WebSocketMessageType.Text, endOfMessage: true, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _writeLock.Release();
        }
    }

    /// <summary>
    /// Reassembles a fragmented message in 64 KB reads and reports the message type of the final
    /// fragment.
    /// </summary>
    internal static async Task<(byte[] bytes, WebSocketMessageType type)> ReceiveMessageAsync(WebSocket socket, CancellationToken cancellationToken)
    {
        using var ms = new MemoryStream();
        var buffer = new byte[64 * 1024];
        WebSocketReceiveResult result;
        do
        {
            result = await socket.ReceiveAsync(buffer, cancellationToken).ConfigureAwait(false);
            // A Close frame discards any fragments already gathered.
            if (result.MessageType == WebSocketMessageType.Close)
                return (Array.Empty<byte>(), WebSocketMessageType.Close);

            ms.Write(buffer, 0, result.Count);
        }
        while (!result.EndOfMessage);

        return (ms.ToArray(), result.MessageType);
    }

    /// <summary>
    /// Serialized with default options, so the lowercase parameter names become the JSON keys as
    /// written; caps is left out only when null.
    /// </summary>
    private sealed record SignalHello(
        int v,
        string role,
        int slot,
        string token,
        string installationId,
        string appVersion,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyList<string>? caps = null);

    /// <summary>
    /// Missing fields deserialize as null, which HandleStatus treats as "no stream".
    /// </summary>
    internal sealed record SignalStatus(string Status, string Message, int? StreamId, bool? Support = null);

    /// <summary>
    /// Returns null for malformed JSON, so callers decide whether that is fatal (ConnectAsync) or
    /// ignored (HandleStatus).
    /// </summary>
    internal static SignalStatus? ParseStatus(byte[] bytes)
    {
        try
        {
            return JsonSerializer.Deserialize<SignalStatus>(Encoding.UTF8.GetString(bytes), JsonOptions);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Guarded by _disposed so that a second call returns immediately.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_disposed)
            return;
        _disposed = true;

        try
        {
            _receiveCts?.Cancel();

            if (_socket.State == WebSocketState.Open)
            {
                using var closeCts = new CancellationTokenSource(CloseTimeout);
                // closeCts limits the wait to CloseTimeout; a timeout lands in the catch below.
                await _socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "bye", closeCts.Token).ConfigureAwait(false);
            }
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException or ObjectDisposedException or InvalidOperationException) { }
        finally
        {
            // Runs even if closing failed. If the receive loop finishes after this point, its
            // Closed emit is dropped because the writer is already completed.
            CloseAllStreams();
            _events.Writer.TryComplete();
            Stats.Dispose();
            _socket.Dispose();
            _receiveCts?.Dispose();
        }
    }
}
