using System.Security.Cryptography;

namespace NorroFen.FileTransfer;

/// <summary>
/// 보내는 쪽. 파일마다 <see cref="TransferOptions.ChunkSize"/> 조각을 보내고 길이·SHA-256 을 담은 FileEnd 로 닫는다.
/// 확인받지 못한 메시지는 <see cref="TransferOptions.Window"/> 개까지만 둔다. 다 보내면 TransferEnd 를 보내고
/// 상대의 TransferDone 을 기다린다. 폴더 항목은 받는 쪽이 매니페스트로 미리 만든다.
/// </summary>
internal sealed class TransferSender : TransferEndpoint
{
    private readonly IReadOnlyList<string> _sourcePaths;
    private long _nextSeq;
    private long _acked = -1;
    private volatile bool _done;

    public TransferSender(int transferId, TransferDirection direction, IReadOnlyList<TransferItem> items,
        IReadOnlyList<string> sourcePaths, Func<FileMessage, CancellationToken, Task> send, TransferOptions options,
        Action<TransferProgress>? onProgress, Action<TransferOutcome>? onEnded)
        : base(transferId, direction, items, send, options, onProgress, onEnded)
    {
        _sourcePaths = sourcePaths;
    }

    /// <summary>상대가 <paramref name="seq"/> 까지 받았다(누적).</summary>
    public void OnAck(long seq)
    {
        if (seq > Volatile.Read(ref _acked))
        {
            Volatile.Write(ref _acked, seq);
        }
        Signal.Pulse();
    }

    public void OnDone()
    {
        _done = true;
        Signal.Pulse();
    }

    protected override async Task RunCoreAsync(CancellationToken cancellationToken)
    {
        var buffer = new byte[Options.ChunkSize];
        for (int index = 0; index < Items.Count; index++)
        {
            TransferItem item = Items[index];
            if (item.IsDirectory)
            {
                continue;
            }
            Progress.BeginFile(NameOf(item), item.Length);
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            long length = 0;
            await using (var file = new FileStream(_sourcePaths[index], FileMode.Open, FileAccess.Read, FileShare.Read,
                             Options.ChunkSize, useAsync: true))
            {
                int read;
                while ((read = await file.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
                {
                    int itemIndex = index;
                    // The codec copies the data while encoding, so the buffer is reused for the next chunk.
                    await SendInWindowAsync(seq => new ChunkMessage(TransferId, seq, itemIndex, buffer.AsMemory(0, read)),
                        cancellationToken).ConfigureAwait(false);
                    hash.AppendData(buffer, 0, read);
                    length += read;
                    Progress.AddBytes(read);
                }
            }
            byte[] sha256 = hash.GetHashAndReset();
            int endIndex = index;
            await SendInWindowAsync(seq => new FileEndMessage(TransferId, seq, endIndex, length, sha256),
                cancellationToken).ConfigureAwait(false);
            Progress.EndFile();
        }
        await SendInWindowAsync(seq => new TransferEndMessage(TransferId, seq), cancellationToken).ConfigureAwait(false);
        await WaitUntilAsync(() => _done, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>확인받지 못한 메시지가 Window 보다 적어질 때까지 기다린 뒤 다음 일련번호로 보낸다.</summary>
    private async Task SendInWindowAsync(Func<long, FileMessage> build, CancellationToken cancellationToken)
    {
        await WaitUntilAsync(() => _nextSeq - Volatile.Read(ref _acked) - 1 < Options.Window, cancellationToken)
            .ConfigureAwait(false);
        await SendAsync(build(_nextSeq++), cancellationToken).ConfigureAwait(false);
    }
}
