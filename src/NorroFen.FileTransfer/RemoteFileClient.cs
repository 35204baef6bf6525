/*
 * Client side of a file transfer protocol, driven by a transport delegate for outgoing frames and
 * by `OnFrame` for incoming ones. Listing and directory creation are request/reply pairs, each
 * matched by request id through `_requests`. Uploads and downloads are built as delegates that
 * take a transfer id, a `ClientTransfer` and a token, and are handed to `RunQueuedAsync`.
 * `RouteTransfer` feeds frames that carry that transfer's id to its `Ready`, `Receiver` or
 * `Sender`. `DisposeAsync` cancels `_lifetime`, and the send and request paths use that
 * cancellation to report `Disconnected` rather than a bare cancellation.
 */
using System.Collections.Concurrent;

namespace NorroFen.FileTransfer;

/// <summary>
/// 조종 PC 쪽 파일 전송.
///
/// 세션 1개마다 인스턴스 1개. 호출자 (FileTransferSession) 가 상태바이트를 벗겨 남은 바이트를
/// <see cref="OnFrame"/> 에 넘긴다. 진행 중 전송 (<c>_active</c>) 의 읽기·쓰기는
/// 전부 <see cref="System.Threading.Volatile"/> 단일 읽기/대입 이다.
/// </summary>
public sealed partial class RemoteFileClient : IAsyncDisposable
{
    /// <summary>abort 전송에 쓰는 별도 짧은 타임아웃.</summary>
    private static readonly TimeSpan AbortSendTimeout = TimeSpan.FromSeconds(2);

    /// <summary>
    /// 세션 틴어다운 중 진행 전송의 작업이 <c>_lifetime</c> 취소로 멈출 것을 기다리는 시간.
    /// 안 돌아와도 틴어다운은 끝난다.
    /// </summary>
    private static readonly TimeSpan DisposeRunWaitTimeout = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Every outgoing frame goes through this delegate; `SendMessageAsync` turns its failures into
    /// `FileTransferException`, while `TrySendAbortAsync` swallows them.
    /// </summary>
    private readonly Func<ReadOnlyMemory<byte>, CancellationToken, Task> _send;
    private readonly TransferOptions _options;
    /// <summary>
    /// Called with the local paths and an item cap; the public constructor leaves it as
    /// `ManifestBuilder.Build`.
    /// </summary>
    private readonly Func<IReadOnlyList<string>, int, SourceManifest> _buildManifest;
    /// <summary>
    /// Pending replies keyed by request id; `OnFrame` completes entries and `RequestAsync` removes
    /// its own entry on every exit path.
    /// </summary>
    private readonly ConcurrentDictionary<int, TaskCompletionSource<FileMessage>> _requests = new();
    private readonly SemaphoreSlim _queue = new(1, 1);
    /// <summary>
    /// Cancelled only by `DisposeAsync`; its cancelled state is how the send and request paths tell
    /// teardown apart from a caller's own cancellation.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>진행 중 전송 — <see cref="System.Threading.Volatile"/> 단일 읽기/대입.</summary>
    private ClientTransfer? _active;
    /// <summary>
    /// Advanced only with `Interlocked.Increment`, so the first request id is 1 and concurrent
    /// callers never get the same id.
    /// </summary>
    private int _nextId;

    public RemoteFileClient(Func<ReadOnlyMemory<byte>, CancellationToken, Task> send,
                            TransferOptions? options = null)
        : this(send, options, null)
    {
    }

    /// <summary>매니페스트 구현부 주입 — 테스트의 결정적 대체 전용.</summary>
    internal RemoteFileClient(Func<ReadOnlyMemory<byte>, CancellationToken, Task> send,
                              TransferOptions? options,
                              Func<IReadOnlyList<string>, int, SourceManifest>? buildManifest)
    {
        ArgumentNullException.ThrowIfNull(send);
        _send = send;
        _options = options ?? TransferOptions.Default;
        // Runs on the default options as well as on supplied ones, so a bad `TransferOptions`
        // fails at construction, not mid-transfer.
        _options.Validate();
        _buildManifest = buildManifest ?? ManifestBuilder.Build;
    }

    //=========================================================================
    // 요청/응답 op
    //=========================================================================

    public async Task<DirectoryListing> ListRootsAsync(CancellationToken cancellationToken = default)
    {
        // `ToListing` throws a Protocol error when the reply matching this id is anything other
        // than a `ListResponse`.
        var reply = await RequestAsync(id => new ListRootsRequest(id), cancellationToken).ConfigureAwait(false);
        return ToListing(reply);
    }

    public async Task<DirectoryListing> ListAsync(string path, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(path);
        var reply = await RequestAsync(id => new ListDirRequest(id, path), cancellationToken).ConfigureAwait(false);
        return ToListing(reply);
    }

    public async Task<string> MakeDirectoryAsync(string parentPath, string name,
                                                 CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(parentPath);
        ArgumentNullException.ThrowIfNull(name);
        var reply = await RequestAsync(id => new MakeDirRequest(id, parentPath, name), cancellationToken).ConfigureAwait(false);
        // `RequestAsync` has already turned `RequestFailed` into an exception, so reaching here
        // means the peer answered this id with some other message type.
        if (reply is not MakeDirResponse response)
        {
            throw new FileTransferException(FileErrorCode.Protocol, FileErrors.Describe(FileErrorCode.Protocol));
        }
        return response.CreatedPath;
    }

    //=========================================================================
    // 전송
    //=========================================================================

    /// <summary>
    /// 업로드 시작. 앞 전송이 있으면 차례를 기다린다.
    /// </summary>
    public async Task<TransferOutcome> UploadAsync(IReadOnlyList<string> localPaths, string remoteDirectory,
                                                   Action<TransferProgress>? onProgress = null,
                                                   CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(localPaths);
        ArgumentNullException.ThrowIfNull(remoteDirectory);
        // `UploadRun` only builds the delegate; the manifest is built, and local paths are
        // checked, only when that delegate is invoked.
        return await RunQueuedAsync(UploadRun(localPaths, remoteDirectory, onProgress),
            waitForTurn: true, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// 업로드 시작 — 차례를 기다리지 않는다.
    /// </summary>
    public async Task<TransferOutcome> UploadIfIdleAsync(IReadOnlyList<string> localPaths, string remoteDirectory,
                                                         Action<TransferProgress>? onProgress = null,
                                                         CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(localPaths);
        ArgumentNullException.ThrowIfNull(remoteDirectory);
        return await RunQueuedAsync(UploadRun(localPaths, remoteDirectory, onProgress),
            waitForTurn: false, cancellationToken).ConfigureAwait(false);
    }

    private Func<int, ClientTransfer, CancellationToken, Task<TransferOutcome>> UploadRun(
        IReadOnlyList<string> localPaths, string remoteDirectory, Action<TransferProgress>? onProgress)
    {
        return async (id, transfer, ct) =>
        {
            SourceManifest manifestData;
            try
            {
                // The synchronous manifest walk runs on the thread pool; a failure here happens
                // before any frame is sent, so no abort goes to the peer.
                manifestData = await Task.Run(() => _buildManifest(localPaths, 20000))
                                         .ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is FileTransferException || FileErrors.IsFileSystemError(ex))
            {
                // A `FileTransferException` keeps its own message, while a raw file-system
                // exception is reported with the generic text for its classified code.
                var code = FileErrors.Classify(ex);
                return Outcome(id, TransferStatus.Failed, code,
                              ex is FileTransferException ? ex.Message : FileErrors.Describe(code));
            }

            var sender = new TransferSender(id, TransferDirection.Upload, manifestData.Items, manifestData.SourcePaths,
                                            SendMessageAsync, _options, onProgress, null);
            // Stored before the request goes out, so an Ack, TransferDone or TransferAbort routed
            // once the peer reacts already finds the sender.
            transfer.Sender = sender;

            await SendMessageAsync(new UploadRequest(id, remoteDirectory, manifestData.Items), ct).ConfigureAwait(false);

            // `WaitAsync` throws `TimeoutException` after `StallTimeout` and
            // `OperationCanceledException` on `ct`; neither is caught here, so both leave the
            // delegate.
            var first = await transfer.Ready.Task.WaitAsync(_options.StallTimeout, ct).ConfigureAwait(false);
            if (first is TransferAbort abortWhileWaiting)
            {
                return Outcome(id, TransferStatus.Failed, abortWhileWaiting.Code, abortWhileWaiting.Message);
            }
            // `Ready` accepts both `TransferReady` and `DownloadManifest`, so a manifest arriving
            // for an upload id lands here and the peer is told to abort.
            if (first is not TransferReady)
            {
                var message = FileErrors.Describe(FileErrorCode.Protocol);
                await TrySendAbortAsync(id, FileErrorCode.Protocol, message).ConfigureAwait(false);
                return Outcome(id, TransferStatus.Failed, FileErrorCode.Protocol, message);
            }

            // Only after the peer reports ready does the sender start streaming.
            return await sender.RunAsync(ct).ConfigureAwait(false);
        };
    }

    /// <summary>
    /// 다운로드 시작. 앞 전송이 있으면 차례를 기다린다.
    /// </summary>
    public async Task<TransferOutcome> DownloadAsync(IReadOnlyList<string> remotePaths, string localDirectory,
                                                     Action<TransferProgress>? onProgress = null,
                                                     CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(remotePaths);
        ArgumentNullException.ThrowIfNull(localDirectory);
        return await RunQueuedAsync(DownloadRun(remotePaths, localDirectory, onProgress),
            waitForTurn: true, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// 다운로드 시작 — 차례를 기다리지 않는다.
    /// </summary>
    public async Task<TransferOutcome> DownloadIfIdleAsync(IReadOnlyList<string> remotePaths, string localDirectory,
                                                           Action<TransferProgress>? onProgress = null,
                                                           CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(remotePaths);
        ArgumentNullException.ThrowIfNull(localDirectory);
        return await RunQueuedAsync(DownloadRun(remotePaths, localDirectory, onProgress),
            waitForTurn: false, cancellationToken).ConfigureAwait(false);
    }

    private Func<int, ClientTransfer, CancellationToken, Task<TransferOutcome>> DownloadRun(
        IReadOnlyList<string> remotePaths, string localDirectory, Action<TransferProgress>? onProgress)
    {
        return async (id, transfer, ct) =>
        {
            // Checked before any request goes out, so a bad local directory never makes the remote
            // side start a download; for example "   " fails here.
            if (!IsValidLocalDirectory(localDirectory))
            {
                return Outcome(id, TransferStatus.Failed, FileErrorCode.InvalidPath,
                              FileErrors.Describe(FileErrorCode.InvalidPath));
            }

            await SendMessageAsync(new DownloadRequest(id, remotePaths), ct).ConfigureAwait(false);
            var first = await transfer.Ready.Task.WaitAsync(_options.StallTimeout, ct).ConfigureAwait(false);
            if (first is TransferAbort abortWhileWaiting)
            {
                return Outcome(id, TransferStatus.Failed, abortWhileWaiting.Code, abortWhileWaiting.Message);
            }
            if (first is not DownloadManifest manifest)
            {
                var message = FileErrors.Describe(FileErrorCode.Protocol);
                await TrySendAbortAsync(id, FileErrorCode.Protocol, message).ConfigureAwait(false);
                return Outcome(id, TransferStatus.Failed, FileErrorCode.Protocol, message);
            }

            TransferReceiver receiver;
            try
            {
                receiver = new TransferReceiver(id, TransferDirection.Download, localDirectory, manifest.Items,
                                                SendMessageAsync, _options, onProgress, null);
                // `Prepare` sits inside the try so that a local failure aborts the remote side,
                // which has already sent its manifest and is waiting.
                receiver.Prepare();
            }
            catch (Exception ex) when (ex is FileTransferException || FileErrors.IsFileSystemError(ex))
            {
                var code = FileErrors.Classify(ex);
                var message = ex is FileTransferException ? ex.Message : FileErrors.Describe(code);
                await TrySendAbortAsync(id, code, message).ConfigureAwait(false);
                return Outcome(id, TransferStatus.Failed, code, message);
            }
            // `Receiver` stays null until preparation succeeds, and `RouteTransfer` drops chunk
            // frames while it is null.
            transfer.Receiver = receiver;

            // Sent only after `Receiver` is set, so the peer cannot send a chunk before there is a
            // receiver to post it to.
            await SendMessageAsync(new TransferReady(id), ct).ConfigureAwait(false);
            return await receiver.RunAsync(ct).ConfigureAwait(false);
        };
    }

    // 틴어다운 중이면 Disconnected, 아니면 Cancelled.
    private TransferOutcome Stopped(int id) => _lifetime.IsCancellationRequested
        ? Outcome(id, TransferStatus.Failed, FileErrorCode.Disconnected, FileErrors.Describe(FileErrorCode.Disconnected))
        : Outcome(id, TransferStatus.Cancelled, FileErrorCode.Cancelled, FileErrors.Describe(FileErrorCode.Cancelled));

    private static TransferOutcome Outcome(int id, TransferStatus status, FileErrorCode code, string message) =>
        new(id, status, code, message, 0);

    /// <summary>
    /// Only tests that the path is non-blank and that `Path.GetFullPath` accepts it; a directory
    /// that does not exist yet still passes.
    /// </summary>
    private static bool IsValidLocalDirectory(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }
        try
        {
            Path.GetFullPath(path);
            return true;
        }
        catch (Exception ex) when (ex is ArgumentException || ex is NotSupportedException || ex is PathTooLongException)
        {
            return false;
        }
    }

    //=========================================================================
    // 프레임 라우팅 (진입점)
    //=========================================================================

    /// <summary>
    /// 수신 프레임 1개를 라우팅한다. 요청/응답 op (<see cref="ListResponse"/>/<see cref="MakeDirResponse"/>/
    /// <see cref="RequestFailed"/>) 는 <see cref="_requests"/> 로, 전송 op 는 <see cref="ClientTransfer"/> 로.
    /// </summary>
    public void OnFrame(ReadOnlyMemory<byte> payload)
    {
        // Frames that fail to decode are dropped without any reply.
        if (!FileCodec.TryDecode(payload.Span, out var message))
        {
            return;
        }

        // The three reply types go to `Complete` by request id; every other decoded message falls
        // through to the transfer router.
        switch (message)
        {
            case ListResponse list:
                Complete(list.RequestId, list);
                return;
            case MakeDirResponse mkdir:
                Complete(mkdir.RequestId, mkdir);
                return;
            case RequestFailed failed:
                Complete(failed.RequestId, failed);
                return;
        }

        RouteTransfer(message);
    }

    //=========================================================================
    // 해제
    //=========================================================================

    /// <summary>
    /// 세션 틴어다운: 진행 중이던 전송에 <c>TransferAbort</c> 로 종료를 알리고, 대기 중 요청을
    /// <c>Disconnected</c> 로 끝낸 뒤 <c>_lifetime</c> 을 취소한다. 진행 전송 작업은
    /// <see cref="DisposeRunWaitTimeout"/> 만큼만 기다린다.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        // Read once, so the abort and the wait below use the same transfer even if `_active`
        // changes meanwhile.
        var active = Volatile.Read(ref _active);
        if (active is not null)
        {
            // Sent before `_lifetime` is cancelled and bounded by its own timeout, so the peer
            // hears the reason even while the run is being stopped.
            await TrySendAbortAsync(active.TransferId, FileErrorCode.Disconnected, "조종 PC 의 세션이 끝났습니다.")
                .ConfigureAwait(false);
        }
        // Faulting the pending replies makes each awaiting `RequestAsync` throw `Disconnected`;
        // the entries themselves are removed by that method's finally block.
        foreach (var request in _requests.Values)
        {
            request.TrySetException(new FileTransferException(FileErrorCode.Disconnected, FileErrors.Describe(FileErrorCode.Disconnected)));
        }
        // Cancels the linked tokens in `RequestAsync` and in-flight sends, which the catch filters
        // there map to `Disconnected`.
        await _lifetime.CancelAsync().ConfigureAwait(false);
        var run = active?.Run;
        if (run is not null)
        {
            // A timeout, or a faulted or cancelled run, both surface as exceptions from
            // `WaitAsync`, and both are swallowed.
            try { await run.WaitAsync(DisposeRunWaitTimeout).ConfigureAwait(false); }
            catch (Exception) { /* 막혀 있어도 틴어다운은 계속한다 */ }
        }
    }

    //=========================================================================
    // 요청/응답 내부
    //=========================================================================

    private async Task<FileMessage> RequestAsync(Func<int, FileMessage> build, CancellationToken cancellationToken)
    {
        var requestId = Interlocked.Increment(ref _nextId);
        // Asynchronous continuations keep `OnFrame`'s `TrySetResult` from running the caller's
        // code inline on the receive path.
        var reply = new TaskCompletionSource<FileMessage>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Registered before the request is sent, so a reply that arrives immediately still finds
        // its entry.
        _requests[requestId] = reply;
        try
        {
            // The linked token stops the send and the wait on either the caller's cancellation or
            // teardown.
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _lifetime.Token);
            // Teardown that already started gives the caller Disconnected rather than a bare
            // cancellation; the caller's own cancellation stays a cancellation.
            if (_lifetime.IsCancellationRequested)
            {
                // 이미 취소된 경우 — TaskCanceledException 대신 의미 있는 류
                throw new FileTransferException(FileErrorCode.Disconnected, FileErrors.Describe(FileErrorCode.Disconnected));
            }
            // A caller that is already cancelled gets `OperationCanceledException` before any
            // frame is sent.
            cancellationToken.ThrowIfCancellationRequested();
            await SendMessageAsync(build(requestId), linked.Token).ConfigureAwait(false);
            FileMessage response;
            try
            {
                // `RequestTimeout` bounds the whole wait; the resulting `TimeoutException` becomes
                // a Timeout error with a hint about the remote agent.
                response = await reply.Task.WaitAsync(_options.RequestTimeout, linked.Token).ConfigureAwait(false);
            }
            catch (TimeoutException)
            {
                throw new FileTransferException(FileErrorCode.Timeout,
                                                "원격 PC 가 응답하지 않습니다. 원격 PC 의 Agent 가 파일 전송을 지원하는 버전인지 확인해 주세요.");
            }
            catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
            {
                // 응답 대기 중 틴어다운 — 같은 Disconnected
                throw new FileTransferException(FileErrorCode.Disconnected, FileErrors.Describe(FileErrorCode.Disconnected));
            }
            if (response is RequestFailed failed)
            {
                // The remote side's own code and message are passed through unchanged to the
                // caller.
                throw new FileTransferException(failed.Code, failed.Message);
            }
            return response;
        }
        finally
        {
            // Runs on success, timeout and cancellation alike, so a reply that arrives late finds
            // no entry and `Complete` ignores it.
            _requests.TryRemove(requestId, out _);
        }
    }

    private void Complete(int requestId, FileMessage reply)
    {
        // Unknown or already removed ids are ignored, and `TrySetResult` ignores a second reply
        // for the same id.
        if (_requests.TryGetValue(requestId, out var pending))
        {
            pending.TrySetResult(reply);
        }
    }

    private static DirectoryListing ToListing(FileMessage reply)
    {
        if (reply is not ListResponse listing)
        {
            throw new FileTransferException(FileErrorCode.Protocol, FileErrors.Describe(FileErrorCode.Protocol));
        }
        return new DirectoryListing(listing.Path, listing.Entries, listing.Truncated);
    }

    //=========================================================================
    // 라우터 → 진행 중 전송
    //=========================================================================

    /// <summary>
    /// 진행 중 전송에 메시지를 나눠준다. 현재 전송(<see cref="_active"/>)이 없거나 transfer-id 가 어긋난 메시지는
    /// 버린다.
    /// </summary>
    private void RouteTransfer(FileMessage message)
    {
        // A single volatile read, so the id check and the dispatch below act on the same transfer.
        var active = Volatile.Read(ref _active);
        if (active is null)
        {
            return;
        }
        // Frames whose transfer id differs from the current transfer, such as leftovers of an
        // earlier one, are dropped.
        if (FileMessageRouting.TransferIdOf(message) != active.TransferId)
        {
            return;
        }

        switch (message)
        {
            case TransferReady:
            case DownloadManifest:
                // Only the first start reply counts, because `TrySetResult` ignores later ones;
                // the run delegate then checks which type it got.
                active.Ready.TrySetResult(message);
                return;
            case ChunkMessage:
            case FileEndMessage:
            case TransferEndMessage:
                // During an upload, or before a download is prepared, `Receiver` is null and these
                // frames are dropped.
                active.Receiver?.Post(message);
                return;
            case AckMessage ack:
                active.Sender?.OnAck(ack.Seq);
                return;
            case TransferDone:
                active.Sender?.OnDone();
                return;
            case TransferAbort abort:
                // An abort goes to every listener, so it ends the transfer whether it is still
                // starting, receiving or sending.
                active.Ready.TrySetResult(abort);  // 시작 응답을 기다리던 쪽도 깨운다
                active.Receiver?.Post(abort);
                active.Sender?.OnPeerAbort(abort.Code, abort.Message);
                return;
        }
    }

    //=========================================================================
    // 전송 — 송신/abort 조각
    //=========================================================================

    private async Task SendMessageAsync(FileMessage message, CancellationToken ct)
    {
        // Encoding happens outside the try, so an encoding failure propagates without being
        // wrapped.
        var frame = FileCodec.Encode(message);
        try
        {
            // The catch filters are tried in order: teardown wins even if `ct` is also cancelled,
            // the caller's cancellation is rethrown as is, and any other transport error becomes
            // `Disconnected` with the original as the inner exception.
            await _send(frame, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
        {
            // _lifetime.Cancel (해제) 가 하는 쓰기 취소 — 류 있는 결과
            throw new FileTransferException(FileErrorCode.Disconnected, FileErrors.Describe(FileErrorCode.Disconnected));
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;  // 이 전송/요청의 취소는 호출자가 처리
        }
        catch (Exception ex)
        {
            throw new FileTransferException(FileErrorCode.Disconnected, FileErrors.Describe(FileErrorCode.Disconnected), ex);
        }
    }

    /// <summary>
    /// 상대에게 abort 를 보낸다(최선 노력): 별도 <see cref="AbortSendTimeout"/> 짧은 타임아웃과 예외 차단.
    /// </summary>
    private async Task TrySendAbortAsync(int id, FileErrorCode code, string message)
    {
        // Its own short token, tied to neither `_lifetime` nor the caller, lets an abort still go
        // out during teardown or after the caller cancels.
        using var timeout = new CancellationTokenSource(AbortSendTimeout);
        try
        {
            // Calls `_send` directly rather than `SendMessageAsync`, so no error mapping applies
            // and every failure is swallowed below.
            await _send(FileCodec.Encode(new TransferAbort(id, code, message)), timeout.Token).ConfigureAwait(false);
        }
        catch (Exception)
        {
            // best effort
        }
    }

    /// <summary>
    /// Per-transfer state shared between the run delegate, which sets `Sender` and `Receiver`, the
    /// frame router, which reads them, and `DisposeAsync`, which reads `Run`; hence the volatile
    /// accessors.
    /// </summary>
    private sealed class ClientTransfer
    {
        private TransferReceiver? _receiver;
        private TransferSender? _sender;
        private Task<TransferOutcome>? _run;

        public ClientTransfer(int transferId)
        {
            TransferId = transferId;
            // Completed by the router with the first `TransferReady`, `DownloadManifest` or
            // `TransferAbort` carrying this id.
            Ready = new TaskCompletionSource<FileMessage>(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        public int TransferId { get; }

        public TaskCompletionSource<FileMessage> Ready { get; }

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

        public Task<TransferOutcome>? Run
        {
            get => Volatile.Read(ref _run);
            set => Volatile.Write(ref _run, value);
        }
    }
}
