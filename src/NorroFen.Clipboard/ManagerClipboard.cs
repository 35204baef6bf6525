/*
 * Keeps this PC's clipboard and the remote PC's clipboard in step. Decoded frames arrive through
 * OnFrame and local changes through the Changed event, and both are handled as items on a serial
 * work queue. Text goes to the remote only when sharing is on, the remote reports itself
 * available, the local side owns the clipboard and the text differs from the last one exchanged.
 * Remote file offers are downloaded into a staging slot by a chain of background prefetch tasks,
 * then installed on the queue, guarded by a generation number that any newer remote change
 * invalidates. Local files travel the other way through PasteFilesAsync, which asks the remote for
 * a stage, uploads into it and then asks the remote to install it.
 */
namespace NorroFen.Clipboard;

using System.Collections.Concurrent;
using System.Globalization;
using System.Runtime.CompilerServices;
using NorroFen.FileTransfer;

/// <summary>
/// 관리자 PC 쪽 클립보드 공유 상태기계.
///
/// 핵심 안전장치는 ping-pong 방지다. 원격에서 받은 내용을 로컬 클립보드에 넣은 직후의
/// 변경은 클립보드 API 의 OwnWrite 표시로 식별해 무시하고, 로컬 해시 비교로 짐작하지
/// 않는다.
///
/// 이벤트와 프레임 처리는 SerialWork 로 직렬화한다.
/// </summary>
public sealed class ManagerClipboard : IAsyncDisposable
{
    /// <summary>
    /// Upper bound for how long disposal cleanup waits for the last prefetch before it clears the
    /// installed files anyway.
    /// </summary>
    private static readonly TimeSpan DisposePrefetchWait = TimeSpan.FromSeconds(5);

    private readonly SerialWork _work = new();
    private readonly IClipboardAccess _local;
    private readonly IClipboardTransfers _transfers;
    private readonly Func<ReadOnlyMemory<byte>, CancellationToken, Task> _send;
    private readonly LazyStaging _staging;
    private readonly ClipboardLimits _limits;
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Pending request waiters keyed by request id. RequestAsync adds and removes entries, and
    /// OnFrame completes them directly from the receive path, outside the queue.
    /// </summary>
    private readonly ConcurrentDictionary<int, TaskCompletionSource<ClipReply>> _requests = new();

    // 아래는 _gate 안에서만 읽고 쓴다.
    private readonly object _gate = new();
    /// <summary>
    /// The user's sharing setting. _sentSync is the value last sent in a ClipConfig and is set on
    /// the queue, so text pushes wait until that config has gone out in queue order.
    /// </summary>
    private bool _sync;
    private bool _remoteAvailable;
    /// <summary>
    /// True when the latest clipboard content came from the remote. It stops local reads from
    /// echoing that content back and hides the paste offer.
    /// </summary>
    private bool _remoteOwns;
    private string _remoteMessage = string.Empty;
    private IReadOnlyList<string>? _localFiles;           // 로컬이 직전 읽기에서 본 파일 목록
    /// <summary>
    /// Bumped by each external local change. A RefreshLocalAsync carrying an older number throws
    /// its read away.
    /// </summary>
    private int _localGeneration;
    /// <summary>
    /// Local generation whose files were last pasted successfully, or -1 for none. TryGetPasteFiles
    /// refuses while it equals _localGeneration, so one copy is not offered twice.
    /// </summary>
    private int _pastedGeneration = -1;
    private bool _pasting;
    /// <summary>
    /// Token of the download that can still be cancelled. It is taken out of the field under _gate
    /// and cancelled outside it.
    /// </summary>
    private CancellationTokenSource? _prefetch;
    /// <summary>
    /// Bumped by every remote change. An install whose generation no longer matches is treated as
    /// stale.
    /// </summary>
    private int _prefetchGeneration;
    /// <summary>
    /// Tail of the download chain. Each new PrefetchAsync awaits the previous task, so downloads
    /// never overlap.
    /// </summary>
    private Task _prefetchTask = Task.CompletedTask;
    /// <summary>
    /// Counts remote changes so that PasteFilesAsync can tell whether one happened while its upload
    /// was running.
    /// </summary>
    private int _remoteChanges;
    /// <summary>
    /// Token of the running paste, kept so that turning sharing off can cancel it.
    /// </summary>
    private CancellationTokenSource? _pasteCts;

    // Work-queue-only state.
    private bool _sentSync;
    private string? _lastText;
    private IReadOnlyList<string>? _installedFiles;
    /// <summary>
    /// Slot passed by reference to TextCoalescing.Supersede with each incoming ClipText.
    /// </summary>
    private StrongBox<ClipText>? _latestText;
    /// <summary>
    /// Incremented atomically per request, so the first id is 1.
    /// </summary>
    private int _nextRequestId;
    /// <summary>
    /// 0 while live and 1 after DisposeAsync. It is set once with Interlocked.Exchange and read
    /// with Volatile in the event and frame entry points.
    /// </summary>
    private int _disposed;

    public ManagerClipboard(
        IClipboardAccess local,
        IClipboardTransfers transfers,
        Func<ReadOnlyMemory<byte>, CancellationToken, Task> send,
        Func<ClipboardStaging> stagingFactory,
        ClipboardLimits? limits = null)
    {
        ArgumentNullException.ThrowIfNull(local);
        ArgumentNullException.ThrowIfNull(transfers);
        ArgumentNullException.ThrowIfNull(send);
        ArgumentNullException.ThrowIfNull(stagingFactory);
        _local = local;
        _transfers = transfers;
        _send = send;
        _staging = new LazyStaging(stagingFactory);
        _limits = limits ?? ClipboardLimits.Default;
    }

    /// <summary>
    /// 사용자에게 보여야 하는 알림
    /// </summary>
    public event EventHandler<ClipNotice>? Notice;

    /// <summary>사이드바 라벨 갱신용</summary>
    public event EventHandler? StatusChanged;

    public bool SyncEnabled { get { lock (_gate) { return _sync; } } }
    public bool RemoteAvailable { get { lock (_gate) { return _remoteAvailable; } } }
    public string RemoteMessage { get { lock (_gate) { return _remoteMessage; } } }
    public bool IsPasting { get { lock (_gate) { return _pasting; } } }

    /// <summary>
    /// 공유를 시작한다. 로컬 클립보드를 한 번 읽고 공유 설정을 원격에 보낸다.
    /// </summary>
    public Task StartAsync(bool sync)
    {
        // The handler is subscribed before the generation is read, so any change from here on
        // bumps the generation and supersedes the initial read.
        _local.Changed += OnLocalChanged;
        int generation;
        lock (_gate)
        {
            generation = _localGeneration;
        }
        // The initial read only records local files (pushText false). Text goes out later, when a
        // status frame reports the remote as available.
        _work.Post(
            () => RefreshLocalAsync(generation, pushText: false, userChange: false, enabling: false));
        // force sends the ClipConfig even if _sync already holds the requested value, for example
        // false on a first start with sharing off.
        return ApplySyncAsync(sync, force: true);
    }

    /// <summary>공유를 켜거나 끈다</summary>
    public Task SetSyncAsync(bool sync) => ApplySyncAsync(sync, force: false);

    private Task ApplySyncAsync(bool sync, bool force)
    {
        CancellationTokenSource? paste;
        CancellationTokenSource? prefetch;
        lock (_gate)
        {
            // Without force, a repeated call with the same value sends nothing and completes at
            // once.
            if (!force && _sync == sync)
            {
                return Task.CompletedTask;
            }
            _sync = sync;
            if (!sync)
            {
                // Only turning sharing off takes the prefetch and paste tokens. They are cancelled
                // after the lock is released, because Cancel runs registered callbacks
                // synchronously.
                prefetch = TakePrefetchLocked();
                paste = _pasteCts;
            }
            else
            {
                prefetch = null;
                paste = null;
            }
        }
        // 끄는 순간 진행 중 받기와 붙여넣기를 멈춘다.
        CancelQuietly(prefetch);
        CancelQuietly(paste);
        // Runs on the queue so that _sentSync and _lastText change in order with the other queued
        // handlers. The returned task completes when the send attempt is done.
        return RunInQueueAsync(() =>
        {
            // _sentSync is still false only after sharing was off, so switching back on clears
            // _lastText and the same text is sent again.
            if (sync && !_sentSync)
            {
                // 다시 켜면 같은 텍스트라도 한 번 더 보낸다.
                _lastText = null;
            }
            _sentSync = sync;
            return TrySendAsync(new ClipConfig(sync));
        });
    }

    /// <summary>
    /// IClipboardEndpoint 의 FrameReceived 진입점. 응답은 기다리는 요청에 바로 넘기고,
    /// 나머지 처리는 직렬 작업 큐로 보낸다.
    /// </summary>
    public void OnFrame(ReadOnlyMemory<byte> payload)
    {
        // Frames arriving after disposal are ignored, as are frames the codec cannot decode.
        if (Volatile.Read(ref _disposed) != 0 || !ClipCodec.TryDecode(payload.Span, out var message))
        {
            // 미지의 형식과 손상 프레임은 폐기한다. 연결을 끊지 않는다.
            return;
        }
        if (message is ClipReply reply)
        {
            // A reply whose id is no longer registered, because its request timed out or finished,
            // is dropped. TrySetResult also ignores a second reply for the same id.
            if (_requests.TryGetValue(reply.RequestId, out var waiter))
            {
                waiter.TrySetResult(reply);
            }
            return;
        }
        if (message is ClipText latest)
        {
            // Text frames go through TextCoalescing.Supersede. Every other message is posted as
            // its own queue item.
            _work.Post(TextCoalescing.Supersede(ref _latestText, latest, OnRemoteTextAsync));
            return;
        }
        _work.Post(() => HandleAsync(message));
    }

    // --- 원격 → 로컬 ---

    private async Task HandleAsync(ClipMessage message)
    {
        // Message types without a case here are ignored.
        switch (message)
        {
            case ClipStatus status:
                await OnStatusAsync(status).ConfigureAwait(false);
                break;
            case ClipRemoteChanged changed:
                OnRemoteChanged(changed);
                break;
            case ClipFilesOffer offer:
                OnFilesOffer(offer);
                break;
        }
    }

    private async Task OnStatusAsync(ClipStatus status)
    {
        bool enabling;
        lock (_gate)
        {
            _remoteAvailable = status.Available;
            _remoteMessage = status.Message;
            // Status is stored whatever its value. The local content is pushed only if sharing is
            // on and the ClipConfig saying so has already been sent.
            enabling = status.Available && _sync && _sentSync;
        }
        try
        {
            StatusChanged?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception)
        {
            // UI 핸들러 오류가 상태기계의 실패로 새지 않게 한다
        }
        if (enabling)
        {
            // 원격이 사용 가능해졌고 공유가 켜져 있다 — 로컬 내용을 바로 보낸다.
            int generation;
            lock (_gate)
            {
                generation = _localGeneration;
            }
            // enabling lets the push go through even when _remoteOwns is true, because the remote
            // just became available and may not have the current content.
            await RefreshLocalAsync(generation, pushText: true, userChange: false, enabling: true)
                .ConfigureAwait(false);
        }
    }

    private async Task OnRemoteTextAsync(ClipText text)
    {
        // Remote text is dropped while sharing is off or when its UTF-8 size is over the limit.
        if (!SyncEnabled ||
            System.Text.Encoding.UTF8.GetByteCount(text.Text) > _limits.MaxTextBytes)
        {
            return;
        }

        // Marked before the write. This claims ownership for the remote, invalidates any pending
        // file install and cancels a running download. The write's own Changed event carries
        // OwnWrite and is ignored.
        MarkRemoteChange();
        try
        {
            await _local.SetTextAsync(text.Text).ConfigureAwait(false);
            // Recorded only after the write, so after a failed write the same text copied here is still sent.
            _lastText = text.Text;
            // 텍스트가 설치한 파일 묶음을 대신했으니 닫을 때 정리할 대상이 없다.
            _installedFiles = null;
        }
        catch (ClipboardUnavailableException)
        {
            // A busy clipboard leaves _lastText unchanged, so the text is not recorded as
            // exchanged.
            Raise(ClipNoticeKind.Warning,
                "이 PC 의 클립보드를 다른 프로그램이 쓰고 있어 원격에서 복사한 텍스트를 넣지 못했습니다.");
        }
    }

    // --- 공유 활성 동안의 원격 클립보드 변경 통지 ---

    private void OnRemoteChanged(ClipRemoteChanged changed)
    {
        if (!SyncEnabled)
        {
            return;
        }
        MarkRemoteChange();
        // 원격 클립보드가 바뀌었으니 직전에 주고받은 텍스트 기록을 지운다.
        _lastText = null;
        // Other change kinds only record the remote change, which clears ownership and cancels a
        // running download.
        switch (changed.Kind)
        {
            case ClipChangeKind.TextTooLarge:
                Raise(
                    ClipNoticeKind.Warning,
                    string.Create(CultureInfo.InvariantCulture,
                        $"원격에서 복사한 텍스트가 너무 커서({TransferFormat.Size(_limits.MaxTextBytes)} 초과) 가져오지 않았습니다."));
                break;
            case ClipChangeKind.FilesUnsupported:
                RaiseFilesUnsupported();
                break;
        }
    }

    private void OnFilesOffer(ClipFilesOffer offer)
    {
        if (!SyncEnabled)
        {
            return;
        }
        // Example: if _prefetchGeneration was 3, this offer gets 4. A text frame handled before
        // the install would bump it to 5 and make the download of offer 4 stale.
        int generation = MarkRemoteChange();
        _lastText = null;
        // Limits are checked against the remote's declared totals and against the actual number of
        // paths, so an offer that understates its count is still rejected.
        if (offer.OverLimit || offer.ItemCount > _limits.MaxFileItems ||
            offer.TotalBytes > _limits.MaxFileBytes || offer.Paths.Count > _limits.MaxFileItems)
        {
            RaiseFilesOverLimit();
            return;
        }
        // An empty offer still counts as a remote change; it only has nothing to download.
        if (offer.Paths.Count == 0)
        {
            return;
        }
        // 로컬 절대경로 형태가 아니면 받아오지 않는다 — 원격이 보낸 값을 그대로
        // 믿지 않는다.
        if (!offer.Paths.All(static p =>
                FileNames.TryNormalizeLocalPath(p, out _)))
        {
            RaiseFilesUnsupported();
            return;
        }

        // 그사이 다른 변경이 세대를 올렸으면 이 오퍼를 위해 만든 토큰만 버리고
        // 받기는 시작하지 않는다.
        var cts = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        lock (_gate)
        {
            if (generation != _prefetchGeneration)
            {
                cts.Dispose();
                return;
            }
            _prefetch = cts;
        }

        // _prefetchTask is read and replaced only on the queue, so the chain stays linear: each
        // download awaits the one started before it.
        var previous = _prefetchTask;
        _prefetchTask = Task.Run(() => PrefetchAsync(offer, generation, cts, previous),
            CancellationToken.None);
    }

    /// <summary>
    /// 원격 변경을 기록하고 진행 중 받기를 취소한 뒤 새 받기 세대를 돌려준다.
    /// </summary>
    private int MarkRemoteChange()
    {
        CancellationTokenSource? prefetch;
        int generation;
        lock (_gate)
        {
            // Resetting _pastedGeneration lets the next local copy be offered for paste again,
            // even if it equals the one last pasted.
            _remoteOwns = true;
            _pastedGeneration = -1;
            _remoteChanges++;
            prefetch = TakePrefetchLocked();
            generation = ++_prefetchGeneration;
        }
        CancelQuietly(prefetch);
        return generation;
    }

    private void RaiseFilesOverLimit() => Raise(ClipNoticeKind.Warning,
        string.Create(CultureInfo.InvariantCulture,
            $"원격에서 복사한 파일이 너무 많거나 커서 자동으로 가져오지 않았습니다(한 번에 {_limits.MaxFileItems}개·{TransferFormat.Size(_limits.MaxFileBytes)}까지). [파일] 창을 써 주세요."));

    private void RaiseFilesUnsupported() => Raise(ClipNoticeKind.Warning,
        "원격에서 복사한 파일은 자동으로 가져올 수 없는 위치(네트워크 경로 등)입니다. [파일] 창을 써 주세요.");

    /// <summary>
    /// Caller must hold _gate. Nulling the field means only one caller gets the token to cancel.
    /// </summary>
    private CancellationTokenSource? TakePrefetchLocked()
    {
        var cts = _prefetch;
        _prefetch = null;
        return cts;
    }

    /// <summary>
    /// ObjectDisposedException appears when PrefetchAsync's finally has already disposed the token.
    /// </summary>
    private static void CancelQuietly(CancellationTokenSource? cts)
    {
        try
        {
            cts?.Cancel();
        }
        catch (ObjectDisposedException)
        {
            // 닫기가 먼저 끝난 경우
        }
    }

    private void RaisePrefetchCancelled() =>
        Raise(ClipNoticeKind.Info, "원격에서 받던 파일을 취소했습니다.");

    /// <summary>
    /// 원격 파일 묶음을 임시 폴더로 받는다. 묶음이 겹치지 않도록 이전 받기가 끝난 뒤에
    /// 시작하고, 다 받으면 클립보드 설치를 작업 큐에 넣는다. 토큰과 세대는 호출한 쪽에서
    /// 만들었다.
    /// </summary>
    private async Task PrefetchAsync(
        ClipFilesOffer offer, int generation, CancellationTokenSource cts, Task previous)
    {
        try
        {
            // Waits for the earlier download (and the install it posted) to be queued before this
            // one starts.
            await previous.ConfigureAwait(false);
            // Cancelled while waiting: returns silently, and the finally still releases the token.
            if (cts.IsCancellationRequested)
            {
                return;
            }
            Raise(ClipNoticeKind.Progress,
                string.Create(CultureInfo.InvariantCulture,
                    $"원격에서 복사한 파일을 받는 중… ({offer.ItemCount}개, {TransferFormat.Size(offer.TotalBytes)})"));

            ClipboardStaging staging;
            string slot;
            try
            {
                staging = _staging.Get();
                slot = staging.NewSlot();
            }
            catch (Exception)
            {
                Raise(ClipNoticeKind.Warning, "원격에서 복사한 파일을 받을 임시 폴더를 만들지 못했습니다.");
                return;
            }

            // Set to 1 by the progress callback the first time the transfer goes past a limit.
            // Interlocked.Exchange makes sure the cancel is scheduled only once.
            int overLimit = 0;
            var outcome = await _transfers.DownloadIfIdleAsync(
                offer.Paths, slot,
                progress =>
                {
                    // The declared totals were already checked in OnFilesOffer. This checks what
                    // actually arrives, which can exceed them.
                    if (progress.BytesTotal > _limits.MaxFileBytes ||
                        progress.BytesDone > _limits.MaxFileBytes ||
                        progress.FileCount > _limits.MaxFileItems)
                    {
                        if (Interlocked.Exchange(ref overLimit, 1) == 0)
                        {
                            // 진행 콜백 안에서 기다리지 않도록 취소는 따로 보낸다.
                            _ = Task.Run(() =>
                            {
                                try
                                {
                                    cts.Cancel();
                                }
                                catch (ObjectDisposedException)
                                {
                                }
                            });
                        }
                        return;
                    }
                    Raise(
                        ClipNoticeKind.Progress,
                        string.Create(CultureInfo.InvariantCulture,
                            $"원격에서 복사한 파일을 받는 중… {TransferFormat.Percent(progress.BytesDone, progress.BytesTotal)}% ({TransferFormat.Size(progress.BytesDone)} / {TransferFormat.Size(progress.BytesTotal)})"));
                },
                cts.Token).ConfigureAwait(false);

            // Checked before the status, because the cancellation it caused would otherwise be
            // reported as an ordinary cancel instead of an over-limit warning.
            if (Volatile.Read(ref overLimit) != 0)
            {
                staging.Delete(slot);
                RaiseFilesOverLimit();
                return;
            }
            if (outcome.Status != TransferStatus.Completed)
            {
                // 부분 묶음은 받은 것을 지운다.
                staging.Delete(slot);
                // Cancellation covers sharing turned off, a local change, a newer remote change or
                // disposal. All of them get the same cancelled notice; anything else is reported
                // as a failure.
                if (cts.IsCancellationRequested)
                {
                    RaisePrefetchCancelled();
                }
                else
                {
                    Raise(ClipNoticeKind.Warning,
                        outcome.Code == FileErrorCode.Busy
                            ? "[파일] 창의 전송이 진행 중이라 원격에서 복사한 파일을 가져오지 못했습니다. 전송이 끝난 뒤 원격에서 다시 복사해 주세요."
                            : $"원격에서 복사한 파일을 가져오지 못했습니다: {outcome.Message}");
                }
                return;
            }
            // 클립보드 쓰기와 정리는 받은 순서대로 큐에서 수행한다 — 그 사이에 온
            // 오퍼는 이 쓰기보다 나중에 처리된다.
            _work.Post(() => InstallPrefetchedAsync(staging, slot, generation));
        }
        finally
        {
            // 자기 토큰만 내린다 — 그사이 새 받기가 걸어 둔 토큰은 건드리지 않는다.
            lock (_gate)
            {
                // A newer offer may already have stored its own token in _prefetch. Only this
                // call's token is cleared.
                if (ReferenceEquals(_prefetch, cts))
                {
                    _prefetch = null;
                }
            }
            // Later Cancel calls on this disposed token are absorbed by CancelQuietly or by the
            // catch in the progress callback.
            cts.Dispose();
        }
    }

    /// <summary>
    /// 원격에서 받은 파일을 로컬 클립보드에 넣는다. 큐 작업으로 실행된다.
    /// </summary>
    private async Task InstallPrefetchedAsync(
        ClipboardStaging staging, string slot, int generation)
    {
        bool current;
        lock (_gate)
        {
            // 그사이 공유가 꺼졌거나 로컬·원격 변경이 있었으면 이 묶음은 낡았다.
            current = _sync && _remoteOwns && generation == _prefetchGeneration;
        }

        // 받은 묶음의 위치는 로컬이 다시 확인한다 — 원격이 보낸 경로를 그대로
        // 클립보드에 넣지 않는다.
        IReadOnlyList<string> top = Array.Empty<string>();
        if (current)
        {
            try
            {
                // Only the slot's top-level entries go onto the clipboard, read back from the
                // local disk.
                top = ClipboardStaging.TopLevelEntries(slot);
            }
            catch (Exception ex) when (FileErrors.IsFileSystemError(ex))
            {
                top = Array.Empty<string>();
            }
        }
        // Handles both a stale bundle and an empty or unreadable slot: the slot is deleted either
        // way, and the notice tells which case it was.
        if (top.Count == 0)
        {
            staging.Delete(slot);
            if (current)
            {
                Raise(ClipNoticeKind.Warning, "원격에서 복사한 파일을 가져오지 못했습니다.");
            }
            else
            {
                RaisePrefetchCancelled();
            }
            return;
        }

        try
        {
            await _local.SetFilesAsync(top).ConfigureAwait(false);
        }
        catch (ClipboardUnavailableException)
        {
            staging.Delete(slot);
            Raise(ClipNoticeKind.Warning, "이 PC 의 클립보드를 다른 프로그램이 쓰고 있어 받은 파일을 넣지 못했습니다.");
            return;
        }

        // Remembered so that later reads recognise the installed set and disposal can clear it.
        _installedFiles = top;
        _lastText = null;
        // Removes every other slot, because the clipboard now refers only to files in this one.
        staging.DeleteAllExcept(slot);
        Raise(ClipNoticeKind.Info,
            string.Create(CultureInfo.InvariantCulture,
                $"원격에서 복사한 항목 {top.Count}개를 받았습니다 — 이 PC 에서 붙여 넣을 수 있습니다."));
    }

    private void OnLocalChanged(object? sender, ClipboardChangedEventArgs e)
    {
        // Writes made by this class are flagged OwnWrite and skipped. That flag is what prevents
        // ping-pong.
        if (e.OwnWrite || Volatile.Read(ref _disposed) != 0)
        {
            return;
        }
        int generation;
        CancellationTokenSource? prefetch;
        lock (_gate)
        {
            // A local change takes ownership back and forgets the local file list until the queued
            // read refreshes it.
            generation = ++_localGeneration;
            _remoteOwns = false;
            _localFiles = null;
            // 로컬에서 클립보드를 바꾸면 진행 중 받기보다 로컬 변경을 우선한다.
            prefetch = TakePrefetchLocked();
        }
        CancelQuietly(prefetch);
        _work.Post(() => RefreshLocalAsync(generation, pushText: true, userChange: true, enabling: false));
    }

    /// <summary>
    /// 로컬 클립보드를 읽되 오래된 세대는 버린다. 조건이 맞으면 텍스트를 원격에 보낸다.
    /// </summary>
    private async Task RefreshLocalAsync(
        int generation, bool pushText, bool userChange, bool enabling)
    {
        ClipboardSnapshot snapshot;
        try
        {
            snapshot = await _local.ReadAsync().ConfigureAwait(false);
        }
        catch (ClipboardUnavailableException)
        {
            return; // 포커스 경합 — 다음 변경 통지 때 다시 읽는다
        }

        bool push;
        lock (_gate)
        {
            // Another local change has happened since this read was queued, and its own read will
            // run later.
            if (generation != _localGeneration)
            {
                return; // 그사이 다른 변경이 있었다
            }
            // 원격에서 받아 설치한 묶음이 그대로면 원격 소유로 본다
            if (SameFiles(snapshot, _installedFiles))
            {
                if (userChange)
                {
                    _remoteOwns = true;
                }
                _localFiles = null;
                return;
            }
            _localFiles = snapshot.Kind == ClipboardContentKind.Files ? snapshot.Files : null;
            // 전송 자격도 이 락 안에서 함께 읽는다.
            push = pushText && _sentSync && _sync && _remoteAvailable && (enabling || !_remoteOwns);
        }

        if (userChange)
        {
            // After a real user change the clipboard no longer holds the installed set, so
            // disposal has nothing of ours to clear.
            _installedFiles = null;
        }
        // Empty text is never sent, and text equal to the last one sent or received is not sent
        // again (ordinal compare).
        if (!push || snapshot.Kind != ClipboardContentKind.Text || snapshot.Text.Length == 0 ||
            string.Equals(snapshot.Text, _lastText, StringComparison.Ordinal))
        {
            return;
        }
        if (System.Text.Encoding.UTF8.GetByteCount(snapshot.Text) > _limits.MaxTextBytes)
        {
            // 바이트로 잰다 — 문자 수로 재면 한글·이모지가 프레임 한계를 훌쩍 넘을 수 있다
            Raise(
                ClipNoticeKind.Warning,
                string.Create(CultureInfo.InvariantCulture,
                    $"복사한 텍스트가 너무 커서({TransferFormat.Size(_limits.MaxTextBytes)} 초과) 원격으로 보내지 않았습니다."));
            return;
        }
        var text = snapshot.Text;
        // _lastText is set only after a successful send, so a failed send is retried on the next
        // change with the same text.
        if (await TrySendAsync(
                new ClipText(text)).ConfigureAwait(false))
        {
            _lastText = text;
        }
    }

    /// <summary>
    /// 현재 로컬 클립보드가 파일을 담고 있고 원격 소유가 아니며 아직 붙여 넣지 않았으면
    /// 그 경로를 돌려준다. 아니면 거짓.
    /// </summary>
    public bool TryGetPasteFiles(out IReadOnlyList<string>? files)
    {
        lock (_gate)
        {
            // Files are offered only while sharing is on, the remote is available, the local side
            // owns the clipboard, no paste is running and this generation has not been pasted yet.
            if (!_sync || !_remoteAvailable || _remoteOwns || _pasting ||
                _localFiles is null || _pastedGeneration == _localGeneration)
            {
                // The false path returns an empty array, not null.
                files = Array.Empty<string>();
                return false;
            }
            files = _localFiles;
            return true;
        }
    }

    /// <summary>
    /// 로컬 파일을 원격 PC 로 올려 원격 PC 의 클립보드에 넣게 한다. 한 번에 하나만
    /// 진행하며, 공유를 끄거나 연결이 끊기면 취소된다.
    /// </summary>
    public async Task<PasteOutcome> PasteFilesAsync(
        IReadOnlyList<string> files, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(files);
        // Cancelled by the caller, by disposal through _lifetime, or through _pasteCts when
        // sharing is turned off.
        var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _lifetime.Token);
        int? generation;
        int remoteChanges;
        lock (_gate)
        {
            if (_pasting)
            {
                linked.Dispose();
                return new PasteOutcome(false, "이미 파일을 붙여 넣는 중입니다.");
            }
            if (!_sync)
            {
                linked.Dispose();
                return new PasteOutcome(false, "클립보드 공유가 꺼져 있습니다.");
            }
            _pasting = true;
            _pasteCts = linked;
            // The generation is recorded only if the caller pastes exactly the current local file
            // list (case-insensitive, in order). Otherwise a successful paste does not mark
            // anything as pasted.
            generation = _localFiles is not null && _localFiles.SequenceEqual(files, StringComparer.OrdinalIgnoreCase)
                ? _localGeneration
                : null;
            remoteChanges = _remoteChanges;
        }

        try
        {
            var result = await PasteCoreAsync(files, linked.Token).ConfigureAwait(false);
            // Example: local generation 7 is pasted while _remoteChanges stays at 2 and the local
            // side still owns the clipboard, so _pastedGeneration becomes 7 and the offer
            // disappears.
            if (result.Ready && generation is int g)
            {
                lock (_gate)
                {
                    // 넣는 동안 원격 변경이 있었으면 붙여 넣은 세대로 표시하지 않는다.
                    if (remoteChanges == _remoteChanges && !_remoteOwns)
                    {
                        _pastedGeneration = g;
                    }
                }
            }
            Raise(result.Ready ? ClipNoticeKind.Info : ClipNoticeKind.Warning, result.Message);
            return result;
        }
        finally
        {
            // Always cleared, even on failure, so a later paste can start.
            lock (_gate)
            {
                _pasting = false;
                _pasteCts = null;
            }
            linked.Dispose();
        }
    }

    private async Task<PasteOutcome> PasteCoreAsync(
        IReadOnlyList<string> files, CancellationToken ct)
    {
        Raise(ClipNoticeKind.Progress, "붙여 넣을 파일을 확인하는 중…");
        FileSelectionSize selection;
        try
        {
            // The measurement runs on the thread pool and is not cancellable.
            selection = await Task.Run(
                () => FileSelectionMeasure.Measure(
                    files, _limits.MaxFileItems, _limits.MaxFileBytes),
                CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex) when (FileErrors.IsFileSystemError(ex))
        {
            return new PasteOutcome(false,
                $"복사한 파일을 읽을 수 없습니다: {FileErrors.Describe(FileErrors.Classify(ex))}");
        }
        if (selection.OverLimit)
        {
            return new PasteOutcome(false,
                string.Create(CultureInfo.InvariantCulture,
                    $"복사한 파일이 너무 많거나 커서 붙여 넣지 않았습니다(한 번에 {_limits.MaxFileItems}개·{TransferFormat.Size(_limits.MaxFileBytes)}까지). [파일] 창을 써 주세요."));
        }

        try
        {
            // 원격에 올릴 자리를 먼저 받는다.
            var stage = await RequestAsync(
                static id => new ClipStageRequest(id), ct).ConfigureAwait(false);
            if (stage.Code != FileErrorCode.None)
            {
                return new PasteOutcome(false, stage.Value);
            }

            Raise(ClipNoticeKind.Progress,
                string.Create(CultureInfo.InvariantCulture,
                    $"원격 PC 로 파일을 올리는 중… ({selection.Items}개, {TransferFormat.Size(selection.Bytes)})"));
            var upload = await _transfers.UploadIfIdleAsync(
                files,
                stage.Value,
                progress => Raise(
                    ClipNoticeKind.Progress,
                    string.Create(CultureInfo.InvariantCulture,
                        $"원격 PC 로 파일을 올리는 중… {TransferFormat.Percent(progress.BytesDone, progress.BytesTotal)}% ({TransferFormat.Size(progress.BytesDone)} / {TransferFormat.Size(progress.BytesTotal)})")),
                ct).ConfigureAwait(false);

            if (upload.Status != TransferStatus.Completed)
            {
                return new PasteOutcome(false, upload.Code switch
                {
                    FileErrorCode.Cancelled => "붙여넣기를 취소했습니다.",
                    FileErrorCode.Busy => "[파일] 창의 전송이 진행 중입니다. 전송이 끝난 뒤 다시 붙여 넣어 주세요.",
                    _ => $"파일을 올리지 못했습니다: {upload.Message}",
                });
            }

            // 올린 묶음을 원격 클립보드에 넣게 한다.
            var install = await RequestAsync(
                id => new ClipPutFilesRequest(id, stage.Value), ct).ConfigureAwait(false);
            // The success count comes from the caller's list, not from what the remote installed.
            return install.Code != FileErrorCode.None
                ? new PasteOutcome(false, install.Value)
                : new PasteOutcome(true, string.Create(CultureInfo.InvariantCulture,
                    $"원격 PC 클립보드에 항목 {files.Count}개를 넣었습니다."));
        }
        catch (TimeoutException)
        {
            return new PasteOutcome(false,
                "원격 PC 가 응답하지 않습니다. 원격 PC 의 Agent 가 클립보드 공유를 지원하는 버전인지 확인해 주세요.");
        }
        catch (OperationCanceledException)
        {
            // 연결이 끊기며 수명 토큰이 취소된 경우와 사용자 취소를 구분한다
            return new PasteOutcome(false,
                _lifetime.IsCancellationRequested ? "연결이 끊겼습니다." : "붙여넣기를 취소했습니다.");
        }
        catch (Exception)
        {
            return new PasteOutcome(false, "연결이 끊겼습니다.");
        }
    }

    // --- 공통 ---

    private async Task<ClipReply> RequestAsync(
        Func<int, ClipMessage> build, CancellationToken ct)
    {
        // The waiter is registered before the frame is sent, so a reply that arrives at once still
        // finds it.
        var id = Interlocked.Increment(ref _nextRequestId);
        var reply = new TaskCompletionSource<ClipReply>(TaskCreationOptions.RunContinuationsAsynchronously);
        _requests[id] = reply;
        try
        {
            await _send(ClipCodec.Encode(build(id)), ct).ConfigureAwait(false);
            return await reply.Task.WaitAsync(_limits.RequestTimeout, ct).ConfigureAwait(false);
        }
        finally
        {
            // Removed on success, timeout or cancellation alike, so late replies are dropped in
            // OnFrame.
            _requests.TryRemove(id, out _);
        }
    }

    /// <summary>
    /// 작업을 직렬 큐에 넣는다. 작업이 끝나거나 큐가 닫혀 게시되지 않으면 완료된다.
    /// </summary>
    private Task RunInQueueAsync(Func<Task> work)
    {
        // The returned task always completes successfully, even if work throws, because the result
        // is set in a finally block.
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var posted = _work.Post(async () =>
        {
            try
            {
                await work().ConfigureAwait(false);
            }
            finally
            {
                done.TrySetResult();
            }
        });

        // If Post returns false, completing immediately keeps callers from waiting forever after
        // the queue has closed.
        if (!posted)
        {
            done.TrySetResult();
        }
        return done.Task;
    }

    private async Task<bool> TrySendAsync(ClipMessage message)
    {
        // A message the codec cannot encode counts as a failed send.
        if (!ClipCodec.TryEncode(message, out var frame))
        {
            return false;
        }
        try
        {
            // The send is started without a token. WaitAsync only stops waiting after SendTimeout,
            // and that timeout, like any send error, turns into false.
            await _send(frame, CancellationToken.None).WaitAsync(_limits.SendTimeout).ConfigureAwait(false);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Reading _prefetchTask inside a queue item gives its value after every earlier post. If it is
    /// still running, it is awaited and the loop checks again, since the install it posts can be
    /// followed by newer downloads.
    /// </summary>
    internal async Task IdleAsync()
    {
        // 큐가 비고 진행 중 받기가 모두 끝날 때까지 기다린다.
        while (true)
        {
            var prefetch = Task.CompletedTask;
            await RunInQueueAsync(() =>
            {
                prefetch = _prefetchTask;
                return Task.CompletedTask;
            }).ConfigureAwait(false);
            if (prefetch.IsCompleted)
            {
                return;
            }
            await prefetch.ConfigureAwait(false);
        }
    }

    private void Raise(ClipNoticeKind kind, string text)
    {
        try
        {
            Notice?.Invoke(this, new ClipNotice(kind, text));
        }
        catch (Exception)
        {
            // 핸들러 오류가 상태기계로 새지 않게 한다
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Only the first call does the work; later calls return at once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }
        // Unsubscribes first, then fails pending requests, cancels the download and cancels
        // _lifetime, which also cancels any paste's linked token.
        _local.Changed -= OnLocalChanged;
        foreach (var waiter in _requests.Values)
        {
            waiter.TrySetCanceled();
        }
        CancellationTokenSource? prefetch;
        lock (_gate)
        {
            prefetch = TakePrefetchLocked();
        }
        CancelQuietly(prefetch);
        await _lifetime.CancelAsync().ConfigureAwait(false);
        // 정리는 큐의 마지막 작업으로 한다 — 앞서 게시된 처리가 끝난 뒤에 실행된다.
        _work.Post(async () =>
        {
            try
            {
                try
                {
                    // Bounded by DisposePrefetchWait, so a stuck download cannot hold up disposal
                    // indefinitely.
                    await _prefetchTask
                        .WaitAsync(DisposePrefetchWait)
                        .ConfigureAwait(false);
                }
                catch (Exception)
                {
                    // 받기가 늦거나 실패해도 정리는 계속한다.
                }
                // Set only while the installed set is still assumed to be on the clipboard.
                if (_installedFiles is { } installed)
                {
                    await ClearInstalledAsync(installed).ConfigureAwait(false);
                }
            }
            catch (Exception)
            {
                // 정리에 실패하면 포기한다.
            }
            finally
            {
                try
                {
                    // _local and _staging are disposed in finally, whether or not the clipboard
                    // cleanup succeeded.
                    _local.Dispose();
                }
                catch (Exception)
                {
                }
                _staging.Dispose();
            }
        });
        // Disposal returns only after awaiting the queue's completion.
        await _work.CompleteAsync().ConfigureAwait(false);
    }

    private async Task ClearInstalledAsync(IReadOnlyList<string> installed)
    {
        // 원격에서 받아 넣은 파일 묶음이 클립보드에 남아 있으면 비운다. 사용자가
        // 그사이 클립보드를 바꿨으면 건드리지 않는다.
        try
        {
            // A true result ends here. Otherwise the clipboard is read again and cleared only if
            // it still holds exactly the installed set.
            if (await _local.ClearIfOwnedAsync().ConfigureAwait(false))
            {
                return;
            }
            if (!SameFiles(await _local.ReadAsync().ConfigureAwait(false), installed))
            {
                return; // 사용자가 클립보드를 바꿨다 — 지키지 않는다
            }
            // 빈 텍스트로 덮어 자기 쓰기로 만든 뒤 비운다.
            await _local.SetTextAsync(string.Empty).ConfigureAwait(false);
            await _local.ClearIfOwnedAsync().ConfigureAwait(false);
        }
        catch (ClipboardUnavailableException)
        {
            // 클립보드를 열 수 없으면 그대로 둔다
        }
    }

    private static bool SameFiles(ClipboardSnapshot snapshot, IReadOnlyList<string>? files)
    {
        // Null never matches. Comparison is case-insensitive and order-sensitive, so the same
        // files in a different order count as different.
        return files is not null && snapshot.Kind == ClipboardContentKind.Files &&
               snapshot.Files.SequenceEqual(files, StringComparer.OrdinalIgnoreCase);
    }
}
