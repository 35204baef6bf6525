using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using NorroFen.FileTransfer;
namespace NorroFen.Clipboard;

/// <summary>
/// 클립보드 패스스루의 Agent 쪽. 별도 스트림 하나로 텍스트와 파일을 양방향으로 주고받으며, 공유는 Controller 의
/// <see cref="ClipConfig"/> 로 켜고 끈다. 끌 때는 넣은 값을 비우고 파일 스테이징도 지운다.
/// <para>파일은 <see cref="ClipboardStaging"/> 슬롯으로 받은 뒤 클립보드에 건다. 다른 프로그램이 클립보드를 잡고 있으면
/// 다시 시도하지 않고 <see cref="ClipReply.Code"/> 로 알린다. <see cref="OnFrame"/> 은 수신 경로에서 불리므로 여기서 클립보드를
/// 부르지 않고 작업을 직렬 채널 <c>_work</c> 로 보낸다(텍스트는 <see cref="TextCoalescing.Supersede"/> 로 합침).</para>
/// </summary>
public sealed class AgentClipboardService(
    Func<IClipboardAccess>? clipboardFactory,
    Func<ReadOnlyMemory<byte>, CancellationToken, Task> send,
    Func<ClipboardStaging?> stagingFactory,
    AgentClipboardOptions? options = null) : IAsyncDisposable
{
    /// <summary>
    /// A null factory is allowed; it makes every sync request answer off instead of opening a
    /// clipboard.
    /// </summary>
    private readonly Func<IClipboardAccess>? _clipboardFactory = clipboardFactory;
    private readonly Func<ReadOnlyMemory<byte>, CancellationToken, Task> _send = send ?? throw new ArgumentNullException(nameof(send));
    private readonly LazyStaging _staging = new(stagingFactory ?? throw new ArgumentNullException(nameof(stagingFactory)));
    private readonly AgentClipboardOptions _options = options ?? AgentClipboardOptions.Default;

    // 수신 루프 O(1)에 필요한 최신 텍스트 참조만 둔다.
    private StrongBox<ClipText>? _latestText;
    private readonly SerialWork _work = new();

    private IClipboardAccess? _clipboard; // 작업 루프 전용.
    private bool _sync;
    private string? _lastText;
    private string? _installedText;                      // 받아 넣은 값(되돌림 억제 참조).
    private IReadOnlyList<string>? _lastPutFiles;        // 내가 넣은 파일 목록(되돌아와도 반사하지 않음).
    private string? _pendingSlot;                        // 붙여넣기 요청의 다운로드 목적지.
    private int _disposed;

    /// <summary>프레임 하나를 디코드해 작업 루프로 보낸다.</summary>
    public void OnFrame(ReadOnlyMemory<byte> payload)
    {
        // 끈 뒤에 늦게 온 프레임은 처리하지 않는다.
        if (Volatile.Read(ref _disposed) != 0 || !ClipCodec.TryDecode(payload.Span, out var message))
            return;
        switch (message)
        {
            case ClipText text:
                // Text bypasses the serial queue's ordering: a newer text supersedes an older one
                // not yet applied, so a burst of text frames costs one clipboard write.
                _work.Post(TextCoalescing.Supersede(ref _latestText, text, OnTextAsync)); // Replace 정책, O(1).
                break;
            default: // 직렬 — 나머지 명령은 받은 순서대로 처리한다.
                // Config, stage and put-files messages must keep arrival order, because a
                // put-files request checks the slot that the preceding stage request created.
                _work.Post(() => HandleAsync(message));
                break;
        }
    }

    /// <summary>끌 때 값을 비우고, 파일 스테이징도 지운다(남은 것은 다음 세션의 정리 스윕).</summary>
    public async ValueTask DisposeAsync()
    {
        // Only the first dispose posts the teardown; later calls return at once without waiting
        // for it to finish.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;
        // Teardown runs on the work loop so it cannot interleave with a clipboard call already in
        // progress, and _clipboard is only ever touched from there.
        _work.Post(async () =>
        {
            var clipboard = _clipboard;
            _clipboard = null;
            try
            {
                if (clipboard is not null)
                {
                    // The handler is removed before clearing, so the clear's own change is not
                    // posted back as a local change.
                    clipboard.Changed -= OnClipboardChanged;
                    await ClearInstalledAsync(clipboard).ConfigureAwait(false);
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                try { clipboard?.Dispose(); } catch (Exception) { }
                // Staging is disposed even if clearing or disposing the clipboard throws.
                _staging.Dispose();
            }
        });
        // Posts made after completion are refused (IdleAsync relies on Post returning false), so
        // this waits for all queued work including teardown.
        await _work.CompleteAsync().ConfigureAwait(false);
    }

    /// <summary>넣은 텍스트나 파일이 아직 클립보드에 남아 있으면 지운다.</summary>
    private async Task ClearInstalledAsync(IClipboardAccess clipboard)
    {
        // If the clipboard still holds our own write it is cleared directly; the content
        // comparison below is only the fallback.
        if (await clipboard.ClearIfOwnedAsync().ConfigureAwait(false))
            return;
        var installedText = _installedText;
        var installedFiles = _lastPutFiles; // 넣은 값은 아직 남아 있을 때만 건드린다.
        if (installedText is null && installedFiles is null)
            return;
        var snapshot = await clipboard.ReadAsync().ConfigureAwait(false);
        var remains = snapshot.Kind switch
        {
            ClipboardContentKind.Text => installedText is not null
                && string.Equals(snapshot.Text, installedText, StringComparison.Ordinal),
            ClipboardContentKind.Files => installedFiles is not null
                && snapshot.Files.SequenceEqual(installedFiles, StringComparer.OrdinalIgnoreCase),
            _ => false,
        };
        // Content the user replaced after our install is left alone.
        if (!remains)
            return;
        // Overwriting with empty text first makes the following owned-clear succeed even though
        // the installed value came from an earlier write.
        await clipboard.SetTextAsync(string.Empty).ConfigureAwait(false);
        _ = await clipboard.ClearIfOwnedAsync().ConfigureAwait(false);
    }

    private async Task HandleAsync(ClipMessage message)
    {
        switch (message)
        {
            case ClipConfig config:
                await OnConfigAsync(config).ConfigureAwait(false);
                break;
            case ClipStageRequest stageRequest:
                await OnStageAsync(stageRequest).ConfigureAwait(false);
                break;
            case ClipPutFilesRequest putRequest:
                await OnPutFilesAsync(putRequest).ConfigureAwait(false);
                break;
        }
    }

    /// <summary>
    /// 공유 on/off. Agent 쪽의 게이트는 <see cref="AgentClipboardOptions"/> 이다.
    /// </summary>
    private async Task OnConfigAsync(ClipConfig config)
    {
        if (!_options.Enabled)
        {
            // 우리 정책으로 꺼져 있음 → off 로 응답해 Controller 가 '원격 미지원'과 구분해 알리게 한다.
            await TrySendAsync(new ClipStatus(false, _options.DisabledMessage)).ConfigureAwait(false);
            return;
        }
        // The clipboard is opened lazily on the first sync-on and kept across later off/on toggles
        // until dispose.
        if (config.Sync && _clipboard is null)
        {
            if (_clipboardFactory is null)
            {
                await TrySendAsync(new ClipStatus(false, "이 Agent 에서는 클립보드를 쓸 수 없습니다.")).ConfigureAwait(false);
                return;
            }
            try
            {
                _clipboard = _clipboardFactory();
            }
            catch (Exception)
            {
                await TrySendAsync(new ClipStatus(false, "원격 PC 의 클립보드를 열 수 없습니다.")).ConfigureAwait(false);
                return;
            }
            // Subscribed only after the factory succeeded; a failed open leaves _clipboard null so
            // the next sync-on tries again.
            _clipboard.Changed += OnClipboardChanged;
        }
        if (config.Sync && !_sync)
            _lastText = null; // 꺼졌다 켜지면 시드 기준선을 새로 잡는다.
        // Turning sharing off drops an unused paste slot so a later put-files request for it fails
        // with Protocol.
        if (!config.Sync && _pendingSlot is not null)
        {
            _staging.Created?.Delete(_pendingSlot);
            _pendingSlot = null;
        }
        _sync = config.Sync;
        // ack: 이 줄에 닿았다는 것이 곧 성공이다.
        await TrySendAsync(new ClipStatus(true, string.Empty)).ConfigureAwait(false);
    }

    /// <summary>받은 텍스트를 클립보드에 넣는다.</summary>
    private async Task OnTextAsync(ClipText text)
    {
        // Oversized incoming text is dropped silently, with no reply.
        if (!_sync || _clipboard is null || Encoding.UTF8.GetByteCount(text.Text) > _options.Limits.MaxTextBytes)
            return;
        if (string.Equals(text.Text, _lastText, StringComparison.Ordinal))
            return; // 되돌림 억제.
        try
        {
            await _clipboard.SetTextAsync(text.Text).ConfigureAwait(false);
            // _lastText is set only after a successful write, so the echo of this value from the
            // local clipboard is suppressed in OnLocalTextAsync.
            _lastText = text.Text;
            _installedText = text.Text;
            _lastPutFiles = null;
        }
        catch (ClipboardUnavailableException)
        {
            // 다른 프로그램이 잡고 있다 — _lastText 를 갱신하지 않아 같은 값이 다시 오면 다시 건다.
        }
        catch (Exception ex)
        {
            TraceUnexpected("받은 텍스트 넣기", ex);
        }
    }

    private async Task OnStageAsync(ClipStageRequest request)
    {
        if (!_options.Enabled)
            // 우리 정책으로 꺼져 있음 — 그 문구로 응답한다.
            await TrySendAsync(new ClipReply(request.RequestId, FileErrorCode.Disabled, _options.DisabledMessage)).ConfigureAwait(false);
        else if (!_sync || _clipboard is null)
            await TrySendAsync(new ClipReply(request.RequestId, FileErrorCode.Disabled, "클립보드 공유가 꺼져 있습니다.")).ConfigureAwait(false);
        else
        {
            // Only one paste can be pending; a new stage request discards the previous slot and
            // its partial download.
            if (_pendingSlot is not null) // 슬롯은 요청마다 새로 만든다 — 지나간 요청의 슬롯은 알리지 않고 지운다.
                _staging.Created?.Delete(_pendingSlot);
            _pendingSlot = null;
            try
            {
                _pendingSlot = _staging.Get().NewSlot();
            }
            catch (Exception ex)
            {
                // ObjectDisposedException means staging was torn down during shutdown, reported as
                // Cancelled rather than an I/O fault.
                var code = ex is ObjectDisposedException
                    ? FileErrorCode.Cancelled
                    : FileErrors.IsFileSystemError(ex) ? FileErrors.Classify(ex) : FileErrorCode.IoError;
                if (!FileErrors.IsFileSystemError(ex) && ex is not ObjectDisposedException)
                    TraceUnexpected("스테이징 만들기", ex);
                await TrySendAsync(new ClipReply(request.RequestId, code, FileErrors.Describe(code))).ConfigureAwait(false);
                return;
            }
            await TrySendAsync(new ClipReply(request.RequestId, FileErrorCode.None, _pendingSlot)).ConfigureAwait(false);
        }
    }

    private async Task OnPutFilesAsync(ClipPutFilesRequest request)
    {
        // Read before any await so the slot checked is the one current when this request was
        // dequeued.
        var expectedSlot = _pendingSlot;
        if (!_sync)
            // 스테이징이 오기 전에 공유를 끈 레이스도 같은 사유로 알린다.
            await TrySendAsync(new ClipReply(request.RequestId, FileErrorCode.Disabled, "클립보드 공유가 꺼져 있습니다.")).ConfigureAwait(false);
        else
        {
            var staging = _staging.Created;
            if (_clipboard is null || expectedSlot is null || staging is null
                || !string.Equals(expectedSlot, request.StagingDir, StringComparison.OrdinalIgnoreCase)
                || !staging.IsSlot(expectedSlot))
            {
                await TrySendAsync(new ClipReply(request.RequestId, FileErrorCode.Protocol, "붙여넣기 준비가 끝났거나 맞지 않습니다. 다시 붙여 넣어 주세요.")).ConfigureAwait(false);
                return;
            }

            // Cleared before any await: whatever the outcome, this slot cannot be used by a second
            // put-files request.
            _pendingSlot = null; // 나온 요청은 이 스테이징으로 본다.
            IReadOnlyList<string> entries;
            try
            {
                entries = ClipboardStaging.TopLevelEntries(expectedSlot);
            }
            catch (Exception ex) when (FileErrors.IsFileSystemError(ex))
            {
                entries = Array.Empty<string>(); // 읽기 실패면 빈 것으로 본다.
            }
            if (entries.Count == 0)
            {
                // An empty slot is deleted so it does not count as a live paste.
                staging.Delete(expectedSlot);
                await TrySendAsync(new ClipReply(request.RequestId, FileErrorCode.NotFound, "받은 파일이 없습니다.")).ConfigureAwait(false);
                return;
            }

            try
            {
                await _clipboard.SetFilesAsync(entries).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // A failed install deletes the received files; the Controller must stage and
                // upload again.
                staging.Delete(expectedSlot);
                var busy = ex is ClipboardUnavailableException;
                if (!busy)
                    TraceUnexpected("붙여넣기 파일 넣기", ex);
                await TrySendAsync(busy
                    ? new ClipReply(request.RequestId, FileErrorCode.ClipboardBusy, "원격 PC 의 클립보드를 다른 프로그램이 쓰고 있습니다. 잠시 뒤 다시 붙여 넣어 주세요.")
                    : new ClipReply(request.RequestId, FileErrorCode.IoError, "원격 PC 의 클립보드에 파일을 넣지 못했습니다.")).ConfigureAwait(false);
                return;
            }

            _lastPutFiles = entries;
            _lastText = null; // 파일이 올라 있는 사이 텍스트는 반사하지 않는다.
            _installedText = null;
            // Keeps only the slot now on the clipboard, since its paths must stay valid for
            // pasting; earlier slots are freed.
            staging.DeleteAllExcept(expectedSlot);
            await TrySendAsync(new ClipReply(request.RequestId, FileErrorCode.None, string.Empty)).ConfigureAwait(false);
        }
    }

    /// <summary>클립보드 변경 알림 → 직렬 작업 채널로(콜백에서 처리하지 않음).</summary>
    private void OnClipboardChanged(object? sender, ClipboardChangedEventArgs e)
    {
        // Our own writes are ignored here; echoes that still arrive are caught by the _lastText
        // and _lastPutFiles checks.
        if (e.OwnWrite || Volatile.Read(ref _disposed) != 0)
            return;
        _work.Post(OnLocalChangeAsync);
    }

    /// <summary>로컬 변경 처리(작업 루프 전용). 텍스트·파일 외는 Cleared 로 알린다.</summary>
    private async Task OnLocalChangeAsync()
    {
        var clipboard = _clipboard;
        if (!_sync || clipboard is null)
            return;
        ClipboardSnapshot snapshot;
        try
        {
            snapshot = await clipboard.ReadAsync().ConfigureAwait(false);
        }
        catch (ClipboardUnavailableException)
        {
            return; // 다른 프로그램이 잡고 있음 — 다음 변경 때 다시 본다.
        }
        // Any local change other than the same text means our installed text is gone, so dispose
        // must not clear it.
        if (snapshot.Kind != ClipboardContentKind.Text || !string.Equals(snapshot.Text, _installedText, StringComparison.Ordinal))
            _installedText = null;
        switch (snapshot.Kind)
        {
            case ClipboardContentKind.Text:
                await OnLocalTextAsync(snapshot.Text).ConfigureAwait(false);
                break;
            case ClipboardContentKind.Files:
                await OnLocalFilesAsync(snapshot.Files).ConfigureAwait(false);
                break;
            default:
                _lastText = null;
                _lastPutFiles = null;
                await TrySendAsync(new ClipRemoteChanged(ClipChangeKind.Cleared)).ConfigureAwait(false);
                break;
        }
    }

    private async Task OnLocalTextAsync(string text)
    {
        if (string.Equals(text, _lastText, StringComparison.Ordinal))
            return; // ABA 되돌림(A→B→A) 루프 억제.
        _lastPutFiles = null; // 텍스트로 옮겨 탔다 — 같은 파일을 다시 복사하면 새 사건이다.
        if (text.Length == 0)
        {
            _lastText = null;
            return; // 보낼 값이 없다.
        }
        if (Encoding.UTF8.GetByteCount(text) > _options.Limits.MaxTextBytes)
        {
            // 너무 크면 값 대신 TextTooLarge 로 알린다.
            _lastText = null;
            await TrySendAsync(new ClipRemoteChanged(ClipChangeKind.TextTooLarge)).ConfigureAwait(false);
        }
        else
        {
            var sent = await TrySendAsync(new ClipText(text)).ConfigureAwait(false);
            // On send failure the baseline is reset so the same text is offered again on the next
            // change.
            _lastText = sent ? text : null;
        }
    }

    private async Task OnLocalFilesAsync(IReadOnlyList<string> files)
    {
        // Example: after putting [a, b] from a slot, the clipboard reporting [A, B] counts as the
        // same list and is not offered back.
        if (_lastPutFiles is { } known && known.SequenceEqual(files, StringComparer.OrdinalIgnoreCase))
            return; // 넣은 값이 그대로 되돌아옴 — 되돌림 억제.
        _lastText = null;
        _lastPutFiles = null;
        if (files.Count == 0 || !files.All(f => FileNames.TryNormalizeLocalPath(f, out _)))
        {
            // 로컬 경로로 읽히지 않는 항목은 크기를 재지 않고 넘긴다.
            await TrySendAsync(new ClipRemoteChanged(ClipChangeKind.FilesUnsupported)).ConfigureAwait(false);
            return;
        }
        FileSelectionSize size;
        try
        {
            // 측정은 느려질 수 있어 별도 스레드에서 돌리고, 결과만 작업 루프로 돌아온다.
            var limits = _options.Limits; // 설정 불변 — 캡처한 빈틈은 없다.
            size = await Task.Run(() => FileSelectionMeasure.Measure(files, limits.MaxFileItems, limits.MaxFileBytes)).ConfigureAwait(false);
        }
        catch (Exception ex) when (FileErrors.IsFileSystemError(ex))
        {
            await TrySendAsync(new ClipRemoteChanged(ClipChangeKind.FilesUnsupported)).ConfigureAwait(false);
            return;
        }
        // Over the limit only counts and bytes are offered, never paths.
        var paths = size.OverLimit ? Array.Empty<string>() : files;
        var message = new ClipFilesOffer(paths, size.Items, size.Bytes, size.OverLimit);
        if (!ClipCodec.TryEncode(message, out _)) // 인코딩할 수 없으면(긴 경로 목록) 초과로 보낸다.
            message = new ClipFilesOffer(Array.Empty<string>(), size.Items, size.Bytes, true);
        await TrySendAsync(message).ConfigureAwait(false);
    }

    /// <summary>메시지 하나를 보낸다. 실패하면 <c>false</c>(연결 상태는 그대로).</summary>
    private async Task<bool> TrySendAsync(ClipMessage message)
    {
        // A message that cannot be encoded is reported as a failed send.
        if (!ClipCodec.TryEncode(message, out var frame))
            return false;
        try
        {
            // The send itself gets no cancellation; WaitAsync stops waiting after SendTimeout,
            // leaving the send running, so one stuck send cannot block the work loop.
            await _send(frame, CancellationToken.None).WaitAsync(_options.Limits.SendTimeout).ConfigureAwait(false);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    private static void TraceUnexpected(string what, Exception ex) => Trace.TraceWarning(
        "EvdeBex 클립보드(Agent): {0} 실패 — {1}", what, ex);

    internal Task IdleAsync()
    {
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // Completes when everything queued before it has run; if the queue is already closed it
        // completes at once.
        if (!_work.Post(() =>
        {
            done.TrySetResult();
            return Task.CompletedTask;
        }))
            done.TrySetResult();
        return done.Task;
    }
}
