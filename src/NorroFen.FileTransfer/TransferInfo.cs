namespace NorroFen.FileTransfer;

/** Emitted when a transfer starts. */
public sealed record TransferInfo(int TransferId, TransferDirection Direction, int FileCount, long BytesTotal);
