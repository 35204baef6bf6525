namespace NorroFen.FileTransfer;

/** The terminal state of a transfer, with the number of files completed. */
public sealed record TransferOutcome(
    int TransferId,
    TransferStatus Status,
    FileErrorCode Code,
    string? Message,
    int FilesCompleted);
