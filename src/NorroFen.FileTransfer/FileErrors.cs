namespace NorroFen.FileTransfer;

/// <summary>
/// 파일 전송 실패 사유의 분류와 설명(CLR 예외 → 실패 사유 코드, 코드 → 사용자용 문구).
/// </summary>
public static class FileErrors
{
    /// <summary>0x80070020 — 다른 프로세스가 공유 없이 열어 둔 파일을 열려 할 때 난다.</summary>
    private const int ErrorSharingViolation = unchecked((int)0x80070020);

    /// <summary>0x80070021 — 다른 프로세스가 잠근 파일 영역에 접근하려 할 때 난다.</summary>
    private const int ErrorLockViolation = unchecked((int)0x80070021);

    /// <summary>0x80070027 = 39 — 디스크 공간이 모자라 더 쓰지 못할 때 난다.</summary>
    private const int ErrorHandleDiskFull = unchecked((int)0x80070027);

    /// <summary>0x80070070 = 112 — 대상 볼륨에 빈 공간이 없을 때 난다.</summary>
    private const int ErrorDiskFull = unchecked((int)0x80070070);

    /// <summary>파일 시스템 계열 예외면 <c>true</c>.</summary>
    public static bool IsFileSystemError(Exception exception) =>
        exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException
            or System.Security.SecurityException;

    /// <summary>예외를 실패 사유 코드로 분류한다(<see cref="FileTransferException"/> 은 담은 코드 그대로).</summary>
    public static FileErrorCode Classify(Exception exception)
    {
        ArgumentNullException.ThrowIfNull(exception);
        // Arm order matters: the specific IOException subtypes (not-found and path-too-long) must
        // come before the HResult checks and the plain IOException arm. ArgumentException must
        // come after PathTooLongException too.
        return exception switch
        {
            FileTransferException e => e.Code,
            UnauthorizedAccessException or System.Security.SecurityException => FileErrorCode.AccessDenied,
            DirectoryNotFoundException or FileNotFoundException or DriveNotFoundException => FileErrorCode.NotFound,
            PathTooLongException => FileErrorCode.InvalidPath,
            IOException e when e.HResult is ErrorHandleDiskFull or ErrorDiskFull => FileErrorCode.DiskFull,
            IOException e when e.HResult is ErrorSharingViolation or ErrorLockViolation => FileErrorCode.InUse,
            IOException => FileErrorCode.IoError,
            ArgumentException or NotSupportedException => FileErrorCode.InvalidPath,
            OperationCanceledException => FileErrorCode.Cancelled,
            TimeoutException => FileErrorCode.Timeout,
            _ => FileErrorCode.IoError,
        };
    }

    /// <summary>사용자에게 보여 줄 한국어 설명.</summary>
    public static string Describe(FileErrorCode code) => code switch
    {
        FileErrorCode.None => "완료",
        FileErrorCode.InvalidPath => "경로가 올바르지 않습니다.",
        FileErrorCode.NotFound => "파일이나 폴더를 찾을 수 없습니다.",
        FileErrorCode.AccessDenied => "접근 권한이 없습니다.",
        FileErrorCode.DiskFull => "디스크 공간이 부족합니다.",
        FileErrorCode.IoError => "파일을 읽거나 쓰지 못했습니다.",
        FileErrorCode.HashMismatch => "받은 파일이 원본과 다릅니다(무결성 검사 실패).",
        FileErrorCode.Cancelled => "전송이 취소되었습니다.",
        FileErrorCode.Busy => "다른 전송이 진행 중입니다.",
        FileErrorCode.Protocol => "전송 규약 오류가 발생했습니다.",
        FileErrorCode.Timeout => "상대가 응답하지 않습니다.",
        FileErrorCode.Disabled => "이 PC 에서는 지금 파일 전송을 쓸 수 없습니다.",
        FileErrorCode.TooMany => "항목이 너무 많습니다. 나눠서 보내 주세요.",
        FileErrorCode.Disconnected => "연결이 끊겼습니다.",
        FileErrorCode.InUse => "다른 프로그램이 파일을 사용 중입니다.",
        FileErrorCode.Refused => "보내거나 받을 수 없는 항목입니다.",
        FileErrorCode.ClipboardBusy => "클립보드를 다른 프로그램이 쓰고 있습니다.",
        FileErrorCode.RemoteError => "원격 PC 에서 오류가 발생했습니다.",
        _ => "알 수 없는 오류입니다.",
    };
}
