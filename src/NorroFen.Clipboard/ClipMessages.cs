using NorroFen.FileTransfer;

namespace NorroFen.Clipboard;

/// <summary>One clipboard datagram.</summary>
public abstract record ClipMessage;

/// <summary>Clipboard-sync enable/disable.</summary>
public sealed record ClipConfig(bool Sync) : ClipMessage;

/// <summary>Clipboard availability with a status message.</summary>
public sealed record ClipStatus(bool Available, string Message) : ClipMessage;

/// <summary>
/// Plain text copied on one side, sent as one UTF-8 string.
/// </summary>
public sealed record ClipText(string Text) : ClipMessage;

/// <summary>
/// File offer: paths plus the item count, total size and an over-limit flag.
/// </summary>
public sealed record ClipFilesOffer(
    IReadOnlyList<string> Paths,
    int ItemCount,
    long TotalBytes,
    bool OverLimit
) : ClipMessage;

/// <summary>Notice that the remote clipboard changed.</summary>
public sealed record ClipRemoteChanged(ClipChangeKind Kind) : ClipMessage;

/// <summary>
/// Request identified by RequestId; the answer is a ClipReply carrying the same id.
/// </summary>
public sealed record ClipStageRequest(int RequestId) : ClipMessage;

/// <summary>
/// Request with a staging directory path, answered by a ClipReply with the same RequestId.
/// </summary>
public sealed record ClipPutFilesRequest(int RequestId, string StagingDir) : ClipMessage;

/// <summary>
/// Reply to a request: a result code and a value.
/// </summary>
public sealed record ClipReply(int RequestId, FileErrorCode Code, string Value) : ClipMessage;
