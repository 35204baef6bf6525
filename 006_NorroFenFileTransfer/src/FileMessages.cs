namespace NorroFen.FileTransfer;

/// <summary>한 항목의 요약. 이름, 풀 경로, 종류, 크기(폴더 0), 수정 시각(UTC).</summary>
public sealed record FileEntry(string Name, string FullPath, FileEntryKind Kind, long Length, DateTime LastWriteUtc);

/// <summary>보낼(또는 보낼 수 있는) 항목 하나. 경로는 <c>/</c> 구분 상대 경로, 폴더는 길이 0.</summary>
public sealed record TransferItem(string RelativePath, bool IsDirectory, long Length);

/// <summary>
/// 파일 전송 채널 메시지. 종류 값은 게이트웨이 <c>FileMessageKind</c> 와 같아야 한다(바이트 배치).
/// 바이트 배치를 바꾸면 양쪽을 같이 바꾸고 대칭 테스트가 그 사실을 지켜본다.
/// </summary>
public abstract record FileMessage;

/// <summary>요청 <paramref name="RequestId"/> 로 PC 의 드라이브 목록을 요청한다.</summary>
public sealed record ListRootsRequest(int RequestId) : FileMessage;
