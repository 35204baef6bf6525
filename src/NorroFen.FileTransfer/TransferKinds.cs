namespace NorroFen.FileTransfer;

/// <summary>전송 방향 — 조종 PC 에서 본 방향이다.</summary>
public enum TransferDirection
{
    Upload,
    Download,
}

/// <summary>전송의 끝 상태.</summary>
public enum TransferStatus
{
    Completed,
    Failed,
    Cancelled,
}

/// <summary>목록 항목의 종류(바이트 배치).</summary>
public enum FileEntryKind : byte
{
    File,
    Directory,
    Drive,
}

/// <summary>파일 전송 메시지의 종류 바이트. 순서는 <see cref="FileCodec"/> 의 배치와 같다.</summary>
public enum FileMessageKind : byte
{
    ListRootsRequest = 1,
    ListDirRequest,
    MakeDirRequest,
    ListResponse,
    MakeDirResponse,
    RequestFailed,
    UploadRequest,
    DownloadRequest,
    DownloadManifest,
    TransferReady,
    Chunk,
    FileEnd,
    TransferEnd,
    Ack,
    TransferDone,
    TransferAbort,
}
