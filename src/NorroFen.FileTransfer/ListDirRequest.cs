namespace NorroFen.FileTransfer;

/// <summary>Viewer → agent: "give me Path".</summary>
public sealed record ListDirRequest(int RequestId, string Path) : FileMessage;

/// <summary>Viewer → agent: create a folder named Name inside ParentPath.</summary>
public sealed record MakeDirRequest(int RequestId, string ParentPath, string Name) : FileMessage;
