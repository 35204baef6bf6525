using System.Collections.Generic;

namespace NorroFen.FileTransfer;

/// <summary>
/// Agent → viewer: the file list for a <see cref="DownloadRequest"/>.
/// </summary>
public sealed record DownloadManifest(int TransferId, IReadOnlyList<TransferItem> Items) : FileMessage;
