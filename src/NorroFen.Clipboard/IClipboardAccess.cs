using NorroFen.FileTransfer;

namespace NorroFen.Clipboard;

/// <summary>
/// 운영체제 클립보드. 호스트가 구현을 넘긴다. 열 수 없으면 <see cref="ClipboardUnavailableException"/>.
/// </summary>
public interface IClipboardAccess : IDisposable
{
    /// <summary>클립보드가 바뀌었다. 이 객체가 쓴 변경이면 <see cref="ClipboardChangedEventArgs.OwnWrite"/> 가 참.</summary>
    event EventHandler<ClipboardChangedEventArgs>? Changed;

    Task<ClipboardSnapshot> ReadAsync();

    Task SetTextAsync(string text);

    Task SetFilesAsync(IReadOnlyList<string> files);

    /// <summary>클립보드가 아직 이 객체가 마지막으로 쓴 내용이면 비우고 참.</summary>
    Task<bool> ClearIfOwnedAsync();
}

/// <summary>클립보드 파일을 옮기는 전송 — 다른 전송이 돌고 있으면 기다리지 않고 Busy 로 끝난다.</summary>
public interface IClipboardTransfers
{
    Task<TransferOutcome> UploadIfIdleAsync(IReadOnlyList<string> localPaths, string remoteDirectory,
        Action<TransferProgress>? onProgress, CancellationToken cancellationToken);

    Task<TransferOutcome> DownloadIfIdleAsync(IReadOnlyList<string> remotePaths, string localDirectory,
        Action<TransferProgress>? onProgress, CancellationToken cancellationToken);
}
