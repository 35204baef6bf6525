namespace NorroFen.FileTransfer;

/** Receives the start, progress and end events of a transfer. */
public interface ITransferProgressSink {
    /// <summary>
    /// Called once before any progress; requestCancel lets the receiver stop the transfer.
    /// </summary>
    void Started(TransferInfo info, Action requestCancel);
    void Progress(TransferProgress progress);
    void Ended(TransferOutcome outcome);
}
