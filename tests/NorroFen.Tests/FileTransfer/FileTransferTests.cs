/*
 * Runs browsing, uploads and downloads end to end through FilePair, which joins the manager and
 * agent ends in memory, against a temporary folder made per test and deleted by Dispose. Tests
 * rewrite or drop messages in flight through ToAgent and ToManager to force a hash mismatch, a
 * stall or a cancellation. They then check both ends' outcomes and that nothing partial is left in
 * the destination. Other tests check that the agent refuses unsafe relative paths and that a
 * second transfer is turned away while one runs.
 */
using System.Collections.Concurrent;
using NorroFen.FileTransfer;

namespace NorroFen.Tests;

public class FileTransferTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own root folder.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("norrofen-files-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    /// <summary>src/a.bin (50 000 bytes, many chunks), src/sub/empty.txt (0 bytes), src/sub/inner/ (empty folder).</summary>
    private string[] MakeSources()
    {
        string src = Path.Combine(_root, "src");
        Directory.CreateDirectory(Path.Combine(src, "sub", "inner"));
        // Casting i * 7 to a byte gives a varying pattern, so a chunk written in the wrong place
        // shows up in the byte comparison; 50 000 bytes at the pair's 4096-byte chunks makes 13
        // chunks.
        File.WriteAllBytes(Path.Combine(src, "a.bin"), Enumerable.Range(0, 50_000).Select(i => (byte)(i * 7)).ToArray());
        File.WriteAllBytes(Path.Combine(src, "sub", "empty.txt"), []);
        // Returns the file and the sub folder but not src itself, so both land at the top of the
        // destination; the two files under them give the FilesCompleted of 2 seen in the tests.
        return [Path.Combine(src, "a.bin"), Path.Combine(src, "sub")];
    }

    private string Dest(string name) => Directory.CreateDirectory(Path.Combine(_root, name)).FullName;

    private void AssertArrived(string dest)
    {
        Assert.Equal(File.ReadAllBytes(Path.Combine(_root, "src", "a.bin")), File.ReadAllBytes(Path.Combine(dest, "a.bin")));
        Assert.Equal(0, new FileInfo(Path.Combine(dest, "sub", "empty.txt")).Length);
        Assert.True(Directory.Exists(Path.Combine(dest, "sub", "inner")));
        // No *.part file may remain anywhere under the destination once the transfer has ended.
        Assert.Empty(Directory.GetFiles(dest, "*.part", SearchOption.AllDirectories));
    }

    [Fact]
    public async Task BrowseListsRootsAndFolderMakesFolderAndAnswersErrors()
    {
        await using var pair = new FilePair();
        MakeSources();
        Assert.NotNull((await pair.Client.ListRootsAsync()).Entries);
        var listing = await pair.Client.ListAsync(Path.Combine(_root, "src"));
        // The listing puts the folder sub ahead of the file a.bin.
        Assert.Equal(["sub", "a.bin"], listing.Entries.Select(e => e.Name));
        Assert.Equal(Path.Combine(_root, "새 폴더"), await pair.Client.MakeDirectoryAsync(_root, "새 폴더"));
        // Asking again for a name that already exists gives that name with " (2)" appended instead
        // of an error.
        Assert.Equal(Path.Combine(_root, "새 폴더 (2)"), await pair.Client.MakeDirectoryAsync(_root, "새 폴더"));

        var missing = await Assert.ThrowsAsync<FileTransferException>(() => pair.Client.ListAsync(Path.Combine(_root, "none")));
        Assert.Equal(FileErrorCode.NotFound, missing.Code);
        // A relative path is answered with InvalidPath, a separate code from NotFound.
        var relative = await Assert.ThrowsAsync<FileTransferException>(() => pair.Client.ListAsync("relative"));
        Assert.Equal(FileErrorCode.InvalidPath, relative.Code);
    }

    [Fact]
    public async Task UploadSendsFilesAndFoldersWithProgress()
    {
        await using var pair = new FilePair();
        var reports = new ConcurrentQueue<TransferProgress>();
        var outcome = await pair.Client.UploadAsync(MakeSources(), Dest("dest"), reports.Enqueue);

        Assert.Equal((TransferStatus.Completed, 2), (outcome.Status, outcome.FilesCompleted));
        Assert.Equal(TransferStatus.Completed, (await pair.AgentEnded.Task).Status);
        AssertArrived(Path.Combine(_root, "dest"));
        // The last progress report counts all 50 000 bytes and both files; the empty file adds no
        // bytes.
        Assert.Equal((50_000, 2), (reports.Last().BytesDone, reports.Last().FilesDone));
    }

    [Fact]
    public async Task UploadKeepsAFileNamedLikeItsPart()
    {
        await using var pair = new FilePair();
        string dest = Dest("dest");
        // The upload must finish without overwriting or removing this existing file, and no third
        // file may remain.
        File.WriteAllText(Path.Combine(dest, "a.bin.part"), "mine");
        var outcome = await pair.Client.UploadAsync(MakeSources()[..1], dest);

        Assert.Equal(TransferStatus.Completed, outcome.Status);
        Assert.Equal("mine", File.ReadAllText(Path.Combine(dest, "a.bin.part")));
        Assert.Equal(["a.bin", "a.bin.part"], Directory.GetFiles(dest).Select(Path.GetFileName).Order());
    }

    [Fact]
    public async Task DownloadFetchesFilesAndFolders()
    {
        await using var pair = new FilePair();
        var outcome = await pair.Client.DownloadAsync(MakeSources(), Dest("dest"));

        Assert.Equal((TransferStatus.Completed, 2), (outcome.Status, outcome.FilesCompleted));
        AssertArrived(Path.Combine(_root, "dest"));
    }

    [Fact]
    public async Task HashMismatchFailsAndLeavesNoFile()
    {
        await using var pair = new FilePair();
        // Replacing the end message's hash with a different 32-byte value makes the agent's check
        // fail.
        pair.ToAgent = m => m is FileEndMessage end ? end with { Sha256 = new byte[32] } : m;
        var outcome = await pair.Client.UploadAsync(MakeSources()[..1], Dest("dest"));

        Assert.Equal((TransferStatus.Failed, FileErrorCode.HashMismatch), (outcome.Status, outcome.Code));
        Assert.Equal(FileErrorCode.HashMismatch, (await pair.AgentEnded.Task).Code);
        // The file that failed its check is removed, leaving the destination empty.
        Assert.Empty(Directory.EnumerateFileSystemEntries(Path.Combine(_root, "dest")));
    }

    [Fact]
    public async Task StalledTransferTimesOut()
    {
        await using var pair = new FilePair(stall: TimeSpan.FromMilliseconds(300));
        // Dropping every ack toward the manager keeps the sender's four-chunk window full, so the
        // 300 ms stall timeout fails the upload.
        pair.ToManager = m => m is AckMessage ? null : m;
        var outcome = await pair.Client.UploadAsync(MakeSources()[..1], Dest("dest"));

        Assert.Equal((TransferStatus.Failed, FileErrorCode.Timeout), (outcome.Status, outcome.Code));
        // Awaited so the agent end has finished before the destination folder is checked.
        await pair.AgentEnded.Task;
        Assert.Empty(Directory.EnumerateFileSystemEntries(Path.Combine(_root, "dest")));
    }

    [Fact]
    public async Task CancelStopsBothEndsAndLeavesNoPart()
    {
        await using var pair = new FilePair();
        using var cancel = new CancellationTokenSource();
        // The first ack sets off the cancellation; Task.Run keeps Cancel and its callbacks out of
        // this delivery call.
        pair.ToManager = m =>
        {
            if (m is not AckMessage) return m;
            _ = Task.Run(cancel.Cancel); // acks are held back, so the upload cannot finish first
            return null;
        };
        var outcome = await pair.Client.UploadAsync(MakeSources()[..1], Dest("dest"), null, cancel.Token);

        Assert.Equal(TransferStatus.Cancelled, outcome.Status);
        Assert.Equal(TransferStatus.Cancelled, (await pair.AgentEnded.Task).Status);
        Assert.Empty(Directory.EnumerateFileSystemEntries(Path.Combine(_root, "dest")));
    }

    [Fact]
    public async Task UnsafeRelativePathIsRefused()
    {
        var replies = new ConcurrentQueue<FileMessage>();
        await using var service = new RemoteFileService((frame, _) =>
        {
            replies.Enqueue(FileCodec.Decode(frame.Span));
            return Task.CompletedTask;
        });
        // Sent straight to a lone service: the item's path climbs out of the destination, so the
        // one reply must be a Refused abort.
        service.OnFrame(FileCodec.Encode(new UploadRequest(7, _root, [new TransferItem("../evil.txt", false, 1)])));
        // The reply arrives asynchronously, so the test polls for it for up to five seconds.
        await Poll.Until(() => !replies.IsEmpty);

        Assert.Equal(FileErrorCode.Refused, Assert.IsType<TransferAbort>(Assert.Single(replies)).Code);
        Assert.True(FileNames.IsSafeRelativePath("폴더/a.txt"));
        // Each is refused: parent steps, rooted paths, backslashes, a drive prefix, an empty
        // segment, a segment ending in a dot and the empty string.
        foreach (string bad in new[] { "..", "a/../b", "/etc/x", @"a\b", "C:x", "a//b", "a./b", "" })
        {
            Assert.False(FileNames.IsSafeRelativePath(bad), bad);
        }
    }

    [Fact]
    public async Task OnlyOneTransferRunsAtATime()
    {
        await using var pair = new FilePair();
        // Every frame toward the agent is dropped, so the first upload stays in progress until it
        // is cancelled.
        pair.ToAgent = _ => null; // the first upload never hears back
        using var cancel = new CancellationTokenSource();
        string[] sources = MakeSources();
        // Not awaited, so the first upload is still running when the second transfer is asked for.
        var first = pair.Client.UploadAsync(sources, _root, null, cancel.Token);

        // The idle check turns the download away as Busy instead of queueing it behind the first
        // transfer.
        var second = await pair.Client.DownloadIfIdleAsync(sources, Dest("dest"));
        Assert.Equal((TransferStatus.Failed, FileErrorCode.Busy), (second.Status, second.Code));
        cancel.Cancel();
        // Cancelling the token then ends the stuck upload as Cancelled.
        Assert.Equal(TransferStatus.Cancelled, (await first).Status);
    }
}
