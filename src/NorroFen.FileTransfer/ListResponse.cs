using System.Collections.Generic;

namespace NorroFen.FileTransfer;

/// <summary>
/// Agent → viewer: contents of Path. Truncated = the folder had more entries than were sent.
/// </summary>
public sealed record ListResponse(int RequestId, string Path, IReadOnlyList<FileEntry> Entries, bool Truncated) : FileMessage;

/// <summary>Agent → viewer: folder created at CreatedPath.</summary>
public sealed record MakeDirResponse(int RequestId, string CreatedPath) : FileMessage;

/// <summary>
/// Agent → viewer: a directory request (list/mkdir) failed. <see cref="Code"/> is the machine-branch;
/// <see cref="Message"/> is for humans.
/// </summary>
public sealed record RequestFailed(int RequestId, FileErrorCode Code, string Message) : FileMessage;
