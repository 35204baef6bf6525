namespace NorroFen.FileTransfer;

/** Discards all events. */
public sealed class NullTransferProgressSink : ITransferProgressSink
{
    /** Shared instance — the sink is stateless, so one instance serves every caller. */
    public static NullTransferProgressSink Instance { get; } = new();

    /// <summary>
    /// Private so callers share Instance instead of allocating.
    /// </summary>
    private NullTransferProgressSink() { }

    /// <summary>
    /// Ignores requestCancel, so a transfer reported here is never cancelled through this sink.
    /// </summary>
    public void Started(TransferInfo info, Action requestCancel) { }
    public void Progress(TransferProgress progress) { }
    public void Ended(TransferOutcome outcome) { }
}
