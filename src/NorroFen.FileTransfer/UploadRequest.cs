using System.Collections.Generic;

namespace NorroFen.FileTransfer;

/// <summary>
/// Viewer → agent: "these local files, written into folder DestDir".
/// </summary>
public sealed record UploadRequest(int TransferId, string DestDir, IReadOnlyList<TransferItem> Items) : FileMessage;
