namespace NorroFen.Clipboard;

using NorroFen.FileTransfer;

/// <summary>요청에 대한 응답.</summary>
public sealed record ClipReply(int RequestId, FileErrorCode Code, string Value) : ClipMessage;
