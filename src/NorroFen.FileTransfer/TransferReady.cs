namespace NorroFen.FileTransfer;

/// <summary>
/// Agent → viewer: the transfer with TransferId is ready.
/// </summary>
public sealed record TransferReady(int TransferId) : FileMessage;
