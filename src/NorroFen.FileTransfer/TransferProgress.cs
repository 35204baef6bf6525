namespace NorroFen.FileTransfer;

/** Snapshot of a running transfer. */
public sealed record TransferProgress(
    int TransferId,
    TransferDirection Direction,
    string CurrentName,
    int FilesDone,
    int FileCount,
    long CurrentFileBytes,
    long CurrentFileLength,
    long BytesDone,
    long BytesTotal,
    double BytesPerSecond);
