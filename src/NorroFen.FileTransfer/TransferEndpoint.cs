namespace NorroFen.FileTransfer;

/// <summary>
/// 전송 한 건의 한쪽 끝(<see cref="TransferSender"/>·<see cref="TransferReceiver"/>) 공통부.
/// 도착 스레드는 <see cref="OnPeerAbort"/> 등으로 상태만 바꾸고 <see cref="Signal"/> 을 울린다. 실행은
/// <see cref="RunAsync"/> 하나이고, 어떤 실패도 던지지 않고 결과로 돌려준다 — 슬롯을 쥔 쪽이 끝을 놓치지 않게.
/// </summary>
internal abstract class TransferEndpoint
{
    private static readonly TimeSpan AbortSendTimeout = TimeSpan.FromSeconds(2);

    private readonly Func<FileMessage, CancellationToken, Task> _send;
    private readonly Action<TransferOutcome>? _onEnded;
    private TransferAbort? _peerAbort;

    protected TransferEndpoint(int transferId, TransferDirection direction, IReadOnlyList<TransferItem> items,
        Func<FileMessage, CancellationToken, Task> send, TransferOptions options,
        Action<TransferProgress>? onProgress, Action<TransferOutcome>? onEnded)
    {
        TransferId = transferId;
        Items = items;
        Options = options;
        _send = send;
        _onEnded = onEnded;
        Progress = new ProgressTracker(transferId, direction, items, onProgress, options.ProgressInterval);
    }

    protected int TransferId { get; }
    protected IReadOnlyList<TransferItem> Items { get; }
    protected TransferOptions Options { get; }
    protected ProgressTracker Progress { get; }
    protected AsyncSignal Signal { get; } = new();

    /// <summary>상대가 전송을 멈췄다 — 기다리던 실행이 그 사유로 끝난다.</summary>
    public void OnPeerAbort(FileErrorCode code, string message)
    {
        Volatile.Write(ref _peerAbort, new TransferAbort(TransferId, code, message));
        Signal.Pulse();
    }

    public async Task<TransferOutcome> RunAsync(CancellationToken cancellationToken)
    {
        TransferOutcome outcome;
        try
        {
            await RunCoreAsync(cancellationToken).ConfigureAwait(false);
            outcome = Outcome(TransferStatus.Completed, FileErrorCode.None, FileErrors.Describe(FileErrorCode.None));
        }
        catch (Exception ex)
        {
            Cleanup();
            var peer = Volatile.Read(ref _peerAbort);
            // A cancel maps to Cancelled and a stall (TimeoutException) to Timeout.
            FileErrorCode code = peer?.Code ?? FileErrors.Classify(ex);
            string message = peer?.Message ?? (ex is FileTransferException ? ex.Message : FileErrors.Describe(code));
            // 상대가 멈춘 것이면 되돌려 알리지 않는다. 링크가 끊긴 것이면 알릴 길이 없다.
            if (peer is null && code != FileErrorCode.Disconnected)
            {
                await TrySendAbortAsync(code, message).ConfigureAwait(false);
            }
            outcome = Outcome(code == FileErrorCode.Cancelled ? TransferStatus.Cancelled : TransferStatus.Failed, code, message);
        }
        _onEnded?.Invoke(outcome);
        return outcome;
    }

    protected abstract Task RunCoreAsync(CancellationToken cancellationToken);

    /// <summary>실패로 끝날 때 열린 파일 등을 치운다.</summary>
    protected virtual void Cleanup()
    {
    }

    /// <summary>
    /// <paramref name="ready"/> 가 참이 될 때까지 기다린다. 상대가 멈추면 예외, <see cref="TransferOptions.StallTimeout"/>
    /// 동안 아무 소식이 없으면 <see cref="TimeoutException"/>.
    /// </summary>
    protected async Task WaitUntilAsync(Func<bool> ready, CancellationToken cancellationToken)
    {
        while (true)
        {
            // The wait is taken before the checks, so a pulse between the checks and the await is not lost.
            Task wake = Signal.WaitAsync();
            if (Volatile.Read(ref _peerAbort) is { } abort)
            {
                throw new FileTransferException(abort.Code, abort.Message);
            }
            if (ready())
            {
                return;
            }
            await wake.WaitAsync(Options.StallTimeout, cancellationToken).ConfigureAwait(false);
        }
    }

    protected Task SendAsync(FileMessage message, CancellationToken cancellationToken) => _send(message, cancellationToken);

    protected static string NameOf(TransferItem item) => item.RelativePath[(item.RelativePath.LastIndexOf('/') + 1)..];

    private TransferOutcome Outcome(TransferStatus status, FileErrorCode code, string message) =>
        new(TransferId, status, code, message, Progress.FilesDone);

    private async Task TrySendAbortAsync(FileErrorCode code, string message)
    {
        using var timeout = new CancellationTokenSource(AbortSendTimeout);
        try
        {
            await _send(new TransferAbort(TransferId, code, message), timeout.Token).WaitAsync(timeout.Token)
                .ConfigureAwait(false);
        }
        catch (Exception)
        {
            // best effort
        }
    }
}
