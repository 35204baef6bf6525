namespace NorroFen.FileTransfer;

/// <summary>
/// 파일 전송 실패 사유. 바이트 하나로 오가므로(<see cref="FileCodec"/>) 값을 바꾸면 양쪽을 같이 바꾼다.
/// 문구는 <see cref="FileErrors.Describe"/>.
/// </summary>
public enum FileErrorCode : byte
{
    None,
    InvalidPath,
    NotFound,
    AccessDenied,
    DiskFull,
    IoError,
    HashMismatch,
    Cancelled,
    Busy,
    Protocol,
    Timeout,
    Disabled,
    TooMany,
    Disconnected,
    InUse,
    Refused,
    ClipboardBusy,
    RemoteError,
}

/// <summary>실패 사유 코드를 담은 예외. 사용자에게 보일 문구는 <see cref="Exception.Message"/>.</summary>
public sealed class FileTransferException : Exception
{
    public FileTransferException(FileErrorCode code, string message) : base(message) => Code = code;

    public FileTransferException(FileErrorCode code, string message, Exception innerException)
        : base(message, innerException) => Code = code;

    public FileErrorCode Code { get; }
}
