using System.Collections.Concurrent;
using System.Security.Cryptography;

namespace NorroFen.FileTransfer;

/// <summary>
/// 받는 쪽. 파일을 <c>&lt;이름&gt;.part</c> 로 쓰고 <see cref="TransferOptions.AckEvery"/> 개마다 확인을 보낸다.
/// FileEnd 에서 길이와 SHA-256 을 맞춰 본 뒤(다르면 HashMismatch) 이름을 바꾸고, TransferEnd 에 TransferDone 으로 답한다.
/// 같은 이름의 파일(<c>.part</c> 도)이 있으면 덮지 않고 <see cref="FileNames.UniqueName"/> 으로 피한다.
/// </summary>
internal sealed class TransferReceiver : TransferEndpoint
{
    private readonly string _destination;
    private readonly ConcurrentQueue<FileMessage> _inbox = new();
    /// <summary>
    /// -1 means no file has been opened yet, so item 0 passes the itemIndex &lt;= _current check in
    /// Open.
    /// </summary>
    private int _current = -1;
    private FileStream? _file;
    private string? _partPath;
    private IncrementalHash? _hash;
    private long _written;

    public TransferReceiver(int transferId, TransferDirection direction, string destination,
        IReadOnlyList<TransferItem> items, Func<FileMessage, CancellationToken, Task> send, TransferOptions options,
        Action<TransferProgress>? onProgress, Action<TransferOutcome>? onEnded)
        : base(transferId, direction, items, send, options, onProgress, onEnded)
    {
        _destination = destination;
    }

    /// <summary>항목 이름을 모두 검사하고 폴더 항목을 만든다. 받을 수 없는 이름이면 Refused.</summary>
    public void Prepare()
    {
        foreach (TransferItem item in Items)
        {
            if (!FileNames.IsSafeRelativePath(item.RelativePath))
            {
                throw new FileTransferException(FileErrorCode.Refused, $"받을 수 없는 이름입니다: {item.RelativePath}");
            }
        }
        // Every name was checked in the loop above before any folder is made, so a refused list
        // creates nothing on disk.
        foreach (TransferItem item in Items.Where(i => i.IsDirectory))
        {
            Directory.CreateDirectory(Path.Combine(_destination, item.RelativePath));
        }
    }

    /// <summary>도착 스레드: 조각·파일 끝·전송 끝·중단을 넘긴다.</summary>
    public void Post(FileMessage message)
    {
        // An abort skips the queue, so it takes effect at once even with chunks still waiting
        // behind it.
        if (message is TransferAbort abort)
        {
            OnPeerAbort(abort.Code, abort.Message);
            return;
        }
        _inbox.Enqueue(message);
        Signal.Pulse();
    }

    protected override async Task RunCoreAsync(CancellationToken cancellationToken)
    {
        long expected = 0;
        int sinceAck = 0;
        while (true)
        {
            await WaitUntilAsync(() => !_inbox.IsEmpty, cancellationToken).ConfigureAwait(false);
            // Only this loop dequeues, so after the wait the queue is non-empty and TryDequeue
            // succeeds.
            _inbox.TryDequeue(out FileMessage? message);
            long seq = message switch
            {
                ChunkMessage m => m.Seq,
                FileEndMessage m => m.Seq,
                TransferEndMessage m => m.Seq,
                _ => -1,
            };
            // Sequence numbers must run 0, 1, 2, … with no gap or repeat; a message kind without a
            // Seq maps to -1 and always fails.
            if (seq != expected++)
            {
                throw ProtocolError();
            }
            switch (message)
            {
                case ChunkMessage chunk:
                    FileStream file = Open(chunk.ItemIndex);
                    await file.WriteAsync(chunk.Data, cancellationToken).ConfigureAwait(false);
                    _hash!.AppendData(chunk.Data.Span);
                    _written += chunk.Data.Length;
                    Progress.AddBytes(chunk.Data.Length);
                    break;
                case FileEndMessage end:
                    await FinishAsync(end).ConfigureAwait(false);
                    break;
                case TransferEndMessage:
                    // A TransferEnd that arrives while a file is still open, with no FileEnd for
                    // it, breaks the protocol.
                    if (_file is not null)
                    {
                        throw ProtocolError();
                    }
                    await SendAsync(new TransferDone(TransferId), cancellationToken).ConfigureAwait(false);
                    return;
            }
            // The ack carries the last applied seq and counts as cumulative. Example: with
            // AckEvery 4, acks go out after seq 3, 7, 11, …
            if (++sinceAck >= Options.AckEvery)
            {
                sinceAck = 0;
                await SendAsync(new AckMessage(TransferId, seq), cancellationToken).ConfigureAwait(false);
            }
        }
    }

    protected override void Cleanup()
    {
        // The field is cleared before disposing, so nothing else can reach a disposed stream.
        FileStream? file = _file;
        _file = null;
        try
        {
            _hash?.Dispose();
            file?.Dispose();
            if (_partPath is not null)
            {
                File.Delete(_partPath);
            }
        }
        catch (Exception ex) when (FileErrors.IsFileSystemError(ex))
        {
        }
    }

    /// <summary>파일은 매니페스트 순서대로 하나씩만 열린다. 지금 열린 파일이면 그대로 쓴다.</summary>
    private FileStream Open(int itemIndex)
    {
        if (_file is not null && itemIndex == _current)
        {
            return _file;
        }
        // Files open one at a time, in strictly increasing index order, within range and never for
        // a folder item.
        if (_file is not null || itemIndex <= _current || itemIndex >= Items.Count || Items[itemIndex].IsDirectory)
        {
            throw ProtocolError();
        }
        _current = itemIndex;
        TransferItem item = Items[itemIndex];
        string path = Path.Combine(_destination, item.RelativePath);
        string directory = Directory.CreateDirectory(Path.GetDirectoryName(path)!).FullName;
        // The .part name is made unique in the target folder so an existing file is never
        // overwritten; CreateNew also throws if one appears meanwhile.
        _partPath = Path.Combine(directory, FileNames.UniqueName(directory, Path.GetFileName(path) + ".part", isDirectory: false));
        _file = new FileStream(_partPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, Options.ChunkSize, useAsync: true);
        _hash?.Dispose();
        _hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        _written = 0;
        Progress.BeginFile(NameOf(item), item.Length);
        return _file;
    }

    private async Task FinishAsync(FileEndMessage end)
    {
        // A file with no chunks (an empty file) is opened here.
        FileStream file = Open(end.ItemIndex);
        // The stream is closed before the check, so a mismatch lets Cleanup delete the .part and a
        // match lets it be moved.
        await file.DisposeAsync().ConfigureAwait(false);
        // Cleared so the next Open and the TransferEnd check see no open file; _partPath stays set
        // so a mismatch still removes the .part.
        _file = null;
        if (_written != end.Length || !_hash!.GetHashAndReset().AsSpan().SequenceEqual(end.Sha256.Span))
        {
            throw new FileTransferException(FileErrorCode.HashMismatch, FileErrors.Describe(FileErrorCode.HashMismatch));
        }
        string final = Path.Combine(_destination, Items[end.ItemIndex].RelativePath);
        string directory = Path.GetDirectoryName(final)!;
        // The final name is made unique at move time, so a file that took that name during the
        // transfer is kept.
        File.Move(_partPath!, Path.Combine(directory, FileNames.UniqueName(directory, Path.GetFileName(final), isDirectory: false)));
        // Cleared after the move so a later Cleanup does not delete the finished file.
        _partPath = null;
        Progress.EndFile();
    }

    private static FileTransferException ProtocolError() =>
        new(FileErrorCode.Protocol, FileErrors.Describe(FileErrorCode.Protocol));
}
