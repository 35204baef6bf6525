using System.Collections.Generic;

namespace NorroFen.FileTransfer;

/// <summary>
/// Viewer → agent: "send these agent-side paths" — one or many.
/// </summary>
public sealed record DownloadRequest(int TransferId, IReadOnlyList<string> Paths) : FileMessage;
