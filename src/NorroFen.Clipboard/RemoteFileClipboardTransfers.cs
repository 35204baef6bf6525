/*
 * Adapts a RemoteFileClient to IClipboardTransfers, so clipboard file uploads and downloads go
 * through the same file-stream client, with both calls passed straight through unchanged.
 */
using NorroFen.FileTransfer;
namespace NorroFen.Clipboard;

/// <summary>
/// <see cref="RemoteFileClient"/> 에 얹는 <see cref="IClipboardTransfers"/> 어댑터. 클립보드 파일 전송을 같은 파일 스트림
/// 클라이언트로 보낸다.
/// </summary>
public sealed class RemoteFileClipboardTransfers(RemoteFileClient files) : IClipboardTransfers
{
    /// <summary>
    /// Null is rejected at construction, so both forwarding methods can use the client without
    /// checking it.
    /// </summary>
    private readonly RemoteFileClient _files = files ?? throw new ArgumentNullException(nameof(files));

    public Task<TransferOutcome> UploadIfIdleAsync(
        IReadOnlyList<string> localPaths,
        string remoteDirectory,
        Action<TransferProgress>? onProgress,
        CancellationToken cancellationToken) => _files.UploadIfIdleAsync(localPaths, remoteDirectory, onProgress, cancellationToken);

    public Task<TransferOutcome> DownloadIfIdleAsync(
        IReadOnlyList<string> remotePaths,
        string localDirectory,
        Action<TransferProgress>? onProgress,
        CancellationToken cancellationToken) => _files.DownloadIfIdleAsync(remotePaths, localDirectory, onProgress, cancellationToken);
}
