using System.Collections.Concurrent;

namespace NorroFen.FileTransfer;

/// <summary>
/// 원격 PC 의 파일 작업 한 세션을 관장한다.
///
/// 역할은 둘로 나뉜다.
/// - 요청 처리 (목록/폴더 만들기): 바로 답한다. 상태가 없어 동시=1 제한 밖이며 블로킹
///   syscall 이라 스레드 풀에서 돌린다 — 도착 스레드(Transport 수신 루프) 를 막지 않는다.
/// - 전송 (업로드/다운로드): 최대 1개. 패킷은 도착 스레드에서 넘기고, 실제 파일 I/O 는
///   한 백그라운드에서 돌린다.
/// </summary>
public sealed partial class RemoteFileService : IAsyncDisposable
{
    private readonly Func<ReadOnlyMemory<byte>, CancellationToken, Task> _send;
    private readonly ITransferProgressSink _sink;
    private readonly RemoteFileServiceOptions _options;
    private readonly CancellationTokenSource _lifetime = new();
    private readonly object _gate = new();
    private ActiveTransfer? _active;
    private bool _disposed;

    // 종료 시 보내는 Abort 가 오래 걸리면 기다리지 않고 끝낸다.
    private static readonly TimeSpan AbortSendTimeout = TimeSpan.FromSeconds(2);

    /// <param name="send">파일 패킷 전송.</param>
    /// <param name="sink">진행/종료 보고 대상.</param>
    /// <param name="options">전송 튜닝. 미지정이면 기본값.</param>
    public RemoteFileService(
        Func<ReadOnlyMemory<byte>, CancellationToken, Task> send,
        ITransferProgressSink? sink = null,
        RemoteFileServiceOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(send);
        _send = send;
        _sink = sink ?? NullTransferProgressSink.Instance;
        _options = options ?? RemoteFileServiceOptions.Default;
        _options.Transfer.Validate();
    }

    /// <summary>
    /// 파일 프레임 하나 — Transport 수신 루프(도착 스레드)에서 부른다.
    /// 요청은 풀에 넘기고, 전송 패킷은 진행 중인 전송에 넘길 뿐이다.
    /// </summary>
    public void OnFrame(ReadOnlyMemory<byte> payload)
    {
        // Once disposed, frames are dropped without reply, and undecodable frames are ignored
        // rather than answered, since there is no request id to answer to.
        if (Volatile.Read(ref _disposed) || !FileCodec.TryDecode(payload.Span, out FileMessage? message))
        {
            return;
        }

        switch (message)
        {
            case ListRootsRequest or ListDirRequest or MakeDirRequest:
                // Listing and folder creation block on the file system, so they run on the pool
                // and the receive loop keeps reading frames.
                _ = Task.Run(() => HandleRequestAsync(message));
                break;
            case UploadRequest upload:
                StartUpload(upload);
                break;
            case DownloadRequest download:
                StartDownload(download);
                break;
            default:
                // Everything else belongs to a running transfer and is matched by transfer id in
                // Route.
                Route(message);
                break;
        }
    }

    /// <summary>진행 중인 전송을 멈춘다 (사용자가 취소). 없으면 아무 일도 않는다.</summary>
    public void CancelActive()
    {
        ActiveTransfer? transfer;
        lock (_gate)
        {
            transfer = _active;
        }
        // Cancel runs outside the lock because it can run token callbacks, which must not run
        // while _gate is held.
        transfer?.Cancel();
    }

    /// <summary>
    /// 세션 종료 — 큰 파일 전송이 끝날 때까지 기다리지 않고 끊는다.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        ActiveTransfer? active;
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }
            // The flag is set under the same lock that TryBegin checks, so no transfer can start
            // after disposal begins.
            _disposed = true;
            active = _active;
        }

        // 전송이 도는 동안 끝난 경우 — 상대에게 먼저 알린다.
        if (active is not null)
        {
            // The abort goes out before the lifetime token is cancelled, so the peer hears the
            // session ended and not a bare stop. The send waits at most two seconds.
            await TrySendAsync(new TransferAbort(active.TransferId, FileErrorCode.Cancelled,
                "원격 PC 의 세션이 끝났습니다."), AbortSendTimeout).ConfigureAwait(false);
        }

        // The transfer's token is linked to _lifetime, so this cancels the running transfer.
        await _lifetime.CancelAsync().ConfigureAwait(false);
        Task? run = active?.Run;
        if (run is not null)
        {
            // Awaiting the run before disposing _lifetime keeps the linked token source from
            // outliving its parent.
            await run.ConfigureAwait(false);
        }
        _lifetime.Dispose();
    }

    // ----- 요청/응답 -----

    private async Task HandleRequestAsync(FileMessage request)
    {
        // A request type without an id never reaches here, so 0 only guards the switch.
        int requestId = request switch
        {
            ListRootsRequest r => r.RequestId,
            ListDirRequest r => r.RequestId,
            MakeDirRequest r => r.RequestId,
            _ => 0,
        };

        FileMessage reply;
        if (!_options.Enabled)
        {
            reply = new RequestFailed(requestId, FileErrorCode.Disabled, _options.DisabledMessage);
        }
        else
        {
            try
            {
                reply = Answer(request);
            }
            catch (Exception ex)
            {
                // Any exception becomes a reply, so the phone always gets an answer to a request.
                reply = ToReply(requestId, ex);
            }
        }
        await TrySendAsync(reply).ConfigureAwait(false);
    }

    /// <summary>
    /// 예외를 실패 응답으로 — 사유가 있는 예외만 분류한다.
    /// 알 수 없는 예외는 원문 메시지를 노출하지 않고 Io 로 돌린다.
    /// </summary>
    internal static FileMessage ToReply(int requestId, Exception ex)
    {
        ArgumentNullException.ThrowIfNull(ex);
        if (ex is FileTransferException || FileErrors.IsFileSystemError(ex))
        {
            FileErrorCode code = FileErrors.Classify(ex);
            // Only FileTransferException messages are written by this code. File system errors get
            // the fixed text for their code, so paths or OS text from the exception are not sent.
            string detail = ex is FileTransferException ? ex.Message : FileErrors.Describe(code);
            return new RequestFailed(requestId, code, detail);
        }
        return new RequestFailed(requestId, FileErrorCode.IoError, FileErrors.Describe(FileErrorCode.IoError));
    }

    private FileMessage Answer(FileMessage request)
    {
        switch (request)
        {
            case ListRootsRequest r:
            {
                DirectoryListing listing = FileSystemBrowser.ListRoots();
                return new ListResponse(r.RequestId, listing.Path, listing.Entries, listing.Truncated);
            }
            case ListDirRequest r:
            {
                // The phone's path is normalized before use, and the entry count is capped by
                // MaxListEntries.
                DirectoryListing listing = FileSystemBrowser.List(RequireLocalPath(r.Path), _options.MaxListEntries);
                return new ListResponse(r.RequestId, listing.Path, listing.Entries, listing.Truncated);
            }
            case MakeDirRequest r:
            {
                string created = FileSystemBrowser.MakeDirectory(RequireLocalPath(r.ParentPath), r.Name);
                return new MakeDirResponse(r.RequestId, created);
            }
            default:
                throw new FileTransferException(FileErrorCode.Protocol, FileErrors.Describe(FileErrorCode.Protocol));
        }
    }

    /// <summary>
    /// 상대가 보낸 경로는 로컬 경로로 정규화해 쓴다. 정규화할 수 없으면 InvalidPath 로 실패한다.
    /// </summary>
    private static string RequireLocalPath(string? path)
    {
        if (!FileNames.TryNormalizeLocalPath(path, out string normalized))
        {
            throw new FileTransferException(FileErrorCode.InvalidPath,
                $"{FileErrors.Describe(FileErrorCode.InvalidPath)} ({path})");
        }
        return normalized;
    }

    // ----- 전송 시작·주기 -----

    private void StartUpload(UploadRequest request)
    {
        if (!_options.Enabled)
        {
            _ = TrySendAsync(new TransferAbort(request.TransferId, FileErrorCode.Disabled, _options.DisabledMessage));
            return;
        }
        // A bad destination is refused before any transfer slot is taken, so it never blocks
        // another transfer.
        if (!FileNames.TryNormalizeLocalPath(request.DestDir, out string dest))
        {
            _ = TrySendAsync(new TransferAbort(request.TransferId, FileErrorCode.InvalidPath,
                $"{FileErrors.Describe(FileErrorCode.InvalidPath)} ({request.DestDir})"));
            return;
        }

        var receiver = new TransferReceiver(request.TransferId, TransferDirection.Upload, dest,
            request.Items, SendMessageAsync, _options.Transfer, _sink.Progress, null);
        var info = new TransferInfo(request.TransferId, TransferDirection.Upload,
            ManifestBuilder.CountFiles(request.Items), ManifestBuilder.SumBytes(request.Items));

        // The receiver is attached in configure, before _active is published, so chunks routed
        // right after Begin already find it.
        TryBegin(request.TransferId, configure: active => active.Receiver = receiver,
            run: active => RunUploadAsync(active, receiver, info));
    }

    private async Task RunUploadAsync(ActiveTransfer active, TransferReceiver receiver, TransferInfo info)
    {
        // 디렉터리 만들기는 오래 걸릴 수 있어 도착 스레드가 아닌 풀에서 한다.
        try
        {
            receiver.Prepare();
        }
        catch (Exception ex) when (ex is FileTransferException || FileErrors.IsFileSystemError(ex))
        {
            FileErrorCode code = FileErrors.Classify(ex);
            await TrySendAsync(
                new TransferAbort(active.TransferId, code, ex is FileTransferException ? ex.Message : FileErrors.Describe(code)))
                .ConfigureAwait(false);
            // A failed Prepare never reaches RunWithSinkAsync, so it must free the slot itself.
            // Without this, every later transfer would wait and then answer Busy.
            End(active);
            return;
        }
        // Ready goes out only after the target folders exist, so the peer starts sending chunks
        // only once they can be written.
        await TrySendAsync(new TransferReady(active.TransferId)).ConfigureAwait(false);
        await RunWithSinkAsync(active, info, receiver.RunAsync).ConfigureAwait(false);
    }

    private void StartDownload(DownloadRequest request)
    {
        if (!_options.Enabled)
        {
            _ = TrySendAsync(new TransferAbort(request.TransferId, FileErrorCode.Disabled, _options.DisabledMessage));
            return;
        }
        TryBegin(request.TransferId, configure: null, run: active => RunDownloadAsync(active, request));
    }

    /// <summary>
    /// 폐기 중에는 Abort 를 보내지 않는다 — 폐기 경로가 직접 Abort 를 보낸다.
    /// </summary>
    private Task AbortIfNotDisposingAsync(ActiveTransfer active, FileErrorCode code)
    {
        // Otherwise the peer could get two aborts for one transfer, one from here and one from
        // DisposeAsync.
        return Volatile.Read(ref _disposed)
            ? Task.CompletedTask
            : TrySendAsync(new TransferAbort(active.TransferId, code, FileErrors.Describe(code)), AbortSendTimeout);
    }

    // ----- 동시=1 -----

    private void TryBegin(int transferId, Action<ActiveTransfer>? configure, Func<ActiveTransfer, Task> run)
    {
        ActiveTransfer? blocking;
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }
            if (_active is null)
            {
                Begin(transferId, configure, run);
                return;
            }
            // The same transfer id while active is a duplicate request. It is ignored and is not
            // answered Busy.
            if (_active.TransferId == transferId)
            {
                return; // 같은 요청을 두 번 — 이미 돌고 있다
            }
            blocking = _active;
        }

        // 직전 전송이 끝나는 사이에 새 요청이 닿을 수 있다 — 잠시 기다려 준다.
        _ = RetryBeginAsync(transferId, configure, run, blocking);
    }

    private async Task RetryBeginAsync(int transferId, Action<ActiveTransfer>? configure, Func<ActiveTransfer, Task> run, ActiveTransfer blocking)
    {
        // Run can still be null if Begin is running on another thread and has not yet assigned it.
        // In that case the retry checks again at once.
        Task? end = blocking.Run;
        if (end is not null)
        {
            try
            {
                // The wait is bounded by BusyRetryTimeout. A timeout or a faulted run falls
                // through to the re-check below.
                await end.WaitAsync(_options.BusyRetryTimeout, CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception)
            {
                // 못 끝났다 — 바쁨으로 답한다.
            }
        }

        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }
            if (_active is null)
            {
                Begin(transferId, configure, run);
                return;
            }
            if (_active.TransferId == transferId)
            {
                return;
            }
        }
        // This is reached only if a different transfer still holds the slot after the wait.
        _ = TrySendAsync(new TransferAbort(transferId, FileErrorCode.Busy, FileErrors.Describe(FileErrorCode.Busy)));
    }

    private void Begin(int transferId, Action<ActiveTransfer>? configure, Func<ActiveTransfer, Task> run)
    {
        var active = new ActiveTransfer(transferId,
            CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token));
        configure?.Invoke(active);
        _active = active;
        // Run is assigned while still under the caller's lock, so retries and DisposeAsync that
        // read _active see it, or see null only very briefly.
        active.Run = Task.Run(() => run(active));
    }

    private async Task RunWithSinkAsync(ActiveTransfer active, TransferInfo info, Func<CancellationToken, Task<TransferOutcome>> run)
    {
        SafeSink(() => _sink.Started(info, active.Cancel));
        TransferOutcome outcome = await run(active.Token).ConfigureAwait(false);
        // End comes before Ended, so the slot is already free when the UI hears the transfer
        // finished.
        End(active);
        SafeSink(() => _sink.Ended(outcome));
    }

    private void End(ActiveTransfer active)
    {
        lock (_gate)
        {
            // This check keeps a late End from clearing a newer transfer that already took the
            // slot.
            if (ReferenceEquals(_active, active))
            {
                _active = null;
            }
        }
        active.DisposeCancellation();
    }

    // ----- 도착 스레드: 전송 중이 아니면 무시 -----

    private void Route(FileMessage message)
    {
        ActiveTransfer? active;
        lock (_gate)
        {
            active = _active;
        }
        // Frames with a stale or foreign transfer id are dropped.
        if (active is null || FileMessageRouting.TransferIdOf(message) != active.TransferId)
        {
            return;
        }

        switch (message)
        {
            case ChunkMessage or FileEndMessage or TransferEndMessage:
                active.Receiver?.Post(message);
                break;
            case AckMessage ack: // 내가 보내는 중이고 상대가 확인했다
                active.Sender?.OnAck(ack.Seq);
                break;
            case TransferDone: // 내가 보내는 중이고 상대가 다 왔다고 했다
                active.Sender?.OnDone();
                break;
            case TransferReady:
                active.Ready.TrySetResult(message);
                break;
            case TransferAbort abort: // 상대가 먼저 멈췄다
                // An abort that arrives before Ready also completes the start wait, so a sender
                // waiting for Ready is released with a refusal.
                active.Ready.TrySetResult(abort);
                active.Receiver?.Post(abort);
                active.Sender?.OnPeerAbort(abort.Code, abort.Message);
                break;
        }
    }

    // ----- 보내기 -----

    private Task SendMessageAsync(FileMessage message, CancellationToken ct)
    {
        return _send(Encode(message), ct);
    }

    /// <remarks>목록이 인코드 한계를 넘으면 실제 인코드로 확인하며 두 배씩 줄인다(로그 비용). 빈 목록이
    /// 들어가지 않으면 길이 한계로 실패 응답을 보낸다.</remarks>
    private static byte[] EncodeShrunkList(ListResponse list)
    {
        int count = list.Entries.Count;
        while (true)
        {
            // The first try already halves the list. The caller is expected to use this only after
            // a full encode failed. For example, 1000 entries are tried as 500, then 250, and so
            // on.
            count /= 2;
            try
            {
                return FileCodec.Encode(list with { Entries = list.Entries.Take(count).ToArray(), Truncated = true });
            }
            catch (FileTransferException ex) when (ex.Code == FileErrorCode.TooMany)
            {
                // Even an empty list did not fit, so a failure reply is sent instead of looping
                // forever.
                if (count == 0)
                {
                    return FileCodec.Encode(new RequestFailed(list.RequestId, FileErrorCode.TooMany,
                        FileErrors.Describe(FileErrorCode.TooMany)));
                }
            }
        }
    }

    /// <summary>
    /// 상대가 보지 못해도 된다(완료/취소/실패 알림) — 보내기가 실패하면 그대로 포기한다.
    /// <paramref name="timeout"/> 이 있으면 그만큼만 기다린다.
    /// </summary>
    private async Task TrySendAsync(FileMessage message, TimeSpan? timeout = null)
    {
        try
        {
            // CancellationToken.None is passed so the send can finish after _lifetime is
            // cancelled. Only the timeout bounds the wait.
            Task send = SendMessageAsync(message, CancellationToken.None);
            if (timeout is { } limit)
            {
                // WaitAsync stops the waiting, not the send itself, which may keep running in the
                // background.
                await send.WaitAsync(limit).ConfigureAwait(false);
            }
            else
            {
                await send.ConfigureAwait(false);
            }
        }
        catch (Exception)
        {
            // 보내기 실패는 여기서 삼킬 뿐이다.
        }
    }

    /// <summary>진행 보고는 UI 쪽 코드라 어떤 예외도 전송을 멈추게 해선 안 된다.</summary>
    private static void SafeSink(Action call)
    {
        try
        {
            call();
        }
        catch (Exception)
        {
        }
    }

    /// <summary>한 번 정리를 보장하는 전송 세션(토큰·시작 대기·송수신 끝).</summary>
    private sealed class ActiveTransfer
    {
        private readonly CancellationTokenSource _cancellation;
        private TransferReceiver? _receiver;
        private TransferSender? _sender;
        private int _cancellationDisposed;

        public ActiveTransfer(int transferId, CancellationTokenSource cancellation)
        {
            _cancellation = cancellation;
            TransferId = transferId;
            Token = _cancellation.Token;
            Ready = new TaskCompletionSource<FileMessage>(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        public int TransferId { get; }
        public CancellationToken Token { get; }

        /// <summary>상대의 시작 승인(Ready) 또는 거절(Abort) 대기 — 도착 스레드가 완료한다.</summary>
        public TaskCompletionSource<FileMessage> Ready { get; }

        /// <summary>여러 스레드가 읽고 쓰는 연결 끝.</summary>
        public TransferReceiver? Receiver
        {
            get => Volatile.Read(ref _receiver);
            set => Volatile.Write(ref _receiver, value);
        }

        public TransferSender? Sender
        {
            get => Volatile.Read(ref _sender);
            set => Volatile.Write(ref _sender, value);
        }

        public Task? Run { get; set; }

        public void Cancel()
        {
            // After DisposeCancellation the source is gone. This check skips most cases, and the
            // catch below handles the race.
            if (Volatile.Read(ref _cancellationDisposed) != 0)
            {
                return;
            }
            try
            {
                _cancellation.Cancel();
            }
            catch (ObjectDisposedException)
            {
                // 멈추기 버튼 경로와 정리 경로가 겹친 찰나 — 이미 끝나는 중이다.
            }
        }

        public void DisposeCancellation()
        {
            // Interlocked makes End and any other caller dispose the source exactly once.
            if (Interlocked.Exchange(ref _cancellationDisposed, 1) == 0)
            {
                _cancellation.Dispose();
            }
        }
    }
}
