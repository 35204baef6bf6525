namespace NorroFen.Clipboard;

/// <summary>클립보드 메시지의 종류 바이트. 순서는 <see cref="ClipCodec"/> 의 배치와 같다.</summary>
public enum ClipMessageKind : byte
{
    Config = 1,
    Status,
    Text,
    FilesOffer,
    RemoteChanged,
    StageRequest,
    PutFilesRequest,
    Reply,
}

/// <summary>원격 클립보드가 값 없이 바뀐 사유.</summary>
public enum ClipChangeKind : byte
{
    /// <summary>텍스트·파일이 아닌 내용으로 바뀌었다.</summary>
    Cleared,
    /// <summary>텍스트가 한도를 넘어 값을 보내지 않았다.</summary>
    TextTooLarge,
    /// <summary>파일이 자동으로 가져올 수 없는 위치에 있다.</summary>
    FilesUnsupported,
}

/// <summary>클립보드 내용의 종류.</summary>
public enum ClipboardContentKind
{
    Empty,
    Text,
    Files,
    Other,
}

/// <summary>알림의 종류 — 표시 색과 유지 시간이 다르다.</summary>
public enum ClipNoticeKind
{
    Info,
    Warning,
    Progress,
    Success,
}
