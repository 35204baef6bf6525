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

/// <summary>파일 <paramref name="ItemIndex"/> 의 다음 조각. <paramref name="Seq"/> 는 전송 안의 일련번호.</summary>
public sealed record ChunkMessage(int TransferId, long Seq, int ItemIndex, ReadOnlyMemory<byte> Data) : FileMessage;

/// <summary>파일 <paramref name="ItemIndex"/> 의 끝 — 보낸 길이와 SHA-256.</summary>
public sealed record FileEndMessage(int TransferId, long Seq, int ItemIndex, long Length, ReadOnlyMemory<byte> Sha256)
    : FileMessage;

/// <summary>보낼 파일을 다 보냈다. 받는 쪽은 <see cref="TransferDone"/> 로 답한다.</summary>
public sealed record TransferEndMessage(int TransferId, long Seq) : FileMessage;

/// <summary>받는 쪽이 <paramref name="Seq"/> 까지 받아 썼다.</summary>
public sealed record AckMessage(int TransferId, long Seq) : FileMessage;

/// <summary>받는 쪽이 모든 파일을 확인하고 제자리에 두었다.</summary>
public sealed record TransferDone(int TransferId) : FileMessage;

/// <summary>어느 쪽이든 전송을 멈춘다 — 사유와 사용자용 문구.</summary>
public sealed record TransferAbort(int TransferId, FileErrorCode Code, string Message) : FileMessage;

/// <summary>전송 메시지가 속한 전송을 찾는다.</summary>
internal static class FileMessageRouting
{
    /// <summary>전송 메시지의 transfer-id. 요청/응답 메시지는 <c>null</c>.</summary>
    public static int? TransferIdOf(FileMessage message) => message switch
    {
        UploadRequest m => m.TransferId,
        DownloadRequest m => m.TransferId,
        DownloadManifest m => m.TransferId,
        TransferReady m => m.TransferId,
        ChunkMessage m => m.TransferId,
        FileEndMessage m => m.TransferId,
        TransferEndMessage m => m.TransferId,
        AckMessage m => m.TransferId,
        TransferDone m => m.TransferId,
        TransferAbort m => m.TransferId,
        _ => null,
    };
}
