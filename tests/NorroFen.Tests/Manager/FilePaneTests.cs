/*
 * Tests the file pane's logic without a window: building a selection from listed entries, and a
 * TransferRow that follows an upload's progress and then its final outcome. It also checks the
 * status and error texts shown for failed and cancelled transfers and for exceptions, plus the
 * path helpers for parents, comparison and typed-in input. Transfers run through FilePair against
 * a temporary folder made per test and deleted by Dispose.
 */
using NorroFen.FileTransfer;
using NorroFen.Manager;

namespace NorroFen.Tests;

public class FilePaneTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("norrofen-pane-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    [Fact]
    public async Task SelectionUploadsAndTheRowShowsProgressAndTheResult()
    {
        string src = Directory.CreateDirectory(Path.Combine(_root, "src")).FullName;
        File.WriteAllBytes(Path.Combine(src, "a.bin"), new byte[20_000]);
        File.WriteAllBytes(Path.Combine(src, "b.txt"), [1, 2, 3]);
        string dest = Directory.CreateDirectory(Path.Combine(_root, "dest")).FullName;
        await using var pair = new FilePair();

        // Both files of src become the selection, and its target text names the first entry and
        // counts the other one.
        var selection = FilePaneLogic.BuildSelection(FileSystemBrowser.List(src, 5000).Entries);
        Assert.Equal("a.bin 외 1개", selection.Target);
        var row = new TransferRow(TransferDirection.Upload, selection.Target);
        var progress = new List<TransferProgress>();
        // Reports may arrive off the test's thread, so the list is locked while adding.
        var outcome = await pair.Client.UploadAsync(selection.Paths, dest, p => { lock (progress) progress.Add(p); }, row.Cancellation.Token);
        // The last report applied before Finish still leaves the row showing its in-progress text.
        row.Apply(progress[^1]);
        Assert.Equal("전송 중", row.StatusText);
        row.Finish(outcome);
        row.Apply(progress[0]);                      // a late report does not repaint a finished row

        Assert.Equal(("완료", 100, false), (row.StatusText, row.OverallPercent, row.CanCancel));
        Assert.Equal([1, 2, 3], File.ReadAllBytes(Path.Combine(dest, "b.txt")));
    }

    [Fact]
    public async Task FailedAndCancelledTransfersAndErrorsReadPlainly()
    {
        await using var pair = new FilePair();
        var failed = new TransferRow(TransferDirection.Download, "none");
        // Downloading a missing path fails, and the row shows the failure prefix followed by a
        // non-empty reason.
        failed.Finish(await pair.Client.DownloadAsync([Path.Combine(_root, "none")], _root));
        Assert.StartsWith("실패: ", failed.StatusText);
        Assert.True(failed.StatusText.Length > "실패: ".Length);

        var cancelled = new TransferRow(TransferDirection.Upload, "x");
        // Cancelled before the upload is even called, so the outcome comes back as Cancelled.
        cancelled.Cancellation.Cancel();
        cancelled.Finish(await pair.Client.UploadAsync([_root], _root, null, cancelled.Cancellation.Token));
        Assert.Equal("취소됨", cancelled.StatusText);
        var row = new TransferRow(TransferDirection.Upload, "x");
        // A cancelled outcome with a message puts that message after the cancelled text; a failed
        // outcome with a null message falls back to the description of its code.
        row.Finish(new TransferOutcome(1, TransferStatus.Cancelled, FileErrorCode.Disconnected, "끊김", 0));
        Assert.Equal("취소됨: 끊김", row.StatusText);
        row = new TransferRow(TransferDirection.Upload, "x");
        row.Finish(new TransferOutcome(1, TransferStatus.Failed, FileErrorCode.DiskFull, null, 0));
        Assert.Equal("실패: " + FileErrors.Describe(FileErrorCode.DiskFull), row.StatusText);

        var missing = await Assert.ThrowsAsync<FileTransferException>(() => pair.Client.ListAsync(Path.Combine(_root, "none")));
        // A remote FileTransferException with a real message is shown as that message, while a
        // blank one falls back to its code's description.
        Assert.Equal(missing.Message, FilePaneLogic.DescribeError(missing, remote: true));
        Assert.Equal(FileErrors.Describe(FileErrorCode.Timeout),
            FilePaneLogic.DescribeError(new FileTransferException(FileErrorCode.Timeout, " "), remote: true));
        // Other exceptions map by kind: a remote IOException reads as RemoteError and a local
        // UnauthorizedAccessException reads as AccessDenied.
        Assert.Equal(FileErrors.Describe(FileErrorCode.RemoteError),
            FilePaneLogic.DescribeError(new IOException("x"), remote: true));
        Assert.Equal(FileErrors.Describe(FileErrorCode.AccessDenied),
            FilePaneLogic.DescribeError(new UnauthorizedAccessException(), remote: false));
    }

    [Fact]
    public void PathsAndSelectionRules()
    {
        string sep = Path.DirectorySeparatorChar.ToString();
        string folder = Path.Combine(_root, "a", "b");
        // A trailing separator is ignored when taking the parent.
        Assert.Equal(Path.Combine(_root, "a"), FilePaneLogic.ParentOf(folder + sep));
        // The parent of a filesystem root is the empty string.
        Assert.Equal(string.Empty, FilePaneLogic.ParentOf(Path.GetPathRoot(_root)!));
        // SamePath ignores a trailing separator and letter case, yet two empty paths never count
        // as the same.
        Assert.True(FilePaneLogic.SamePath(folder + sep, folder.ToUpperInvariant()));
        Assert.False(FilePaneLogic.SamePath(string.Empty, string.Empty));
        // Empty input and full paths are accepted, but a relative path such as a/b is not.
        Assert.True(FilePaneLogic.IsAcceptablePathInput(string.Empty) && FilePaneLogic.IsAcceptablePathInput(folder));
        Assert.False(FilePaneLogic.IsAcceptablePathInput("a" + sep + "b"));

        var drive = new FileEntry("C:", "C:" + sep, FileEntryKind.Drive, 0, default);
        var file = new FileEntry("a.txt", folder, FileEntryKind.File, 1, default);
        // A selection made only of drives yields the DriveOnlyMessage error.
        Assert.Equal(FilePaneLogic.DriveOnlyMessage, FilePaneLogic.BuildSelection([drive]).Error);
        var mixed = FilePaneLogic.BuildSelection([drive, file]);   // the drive is left out quietly
        Assert.Equal((folder, "a.txt", (string?)null), (mixed.Paths.Single(), mixed.Target, mixed.Error));
        // An empty selection is not an error.
        Assert.Null(FilePaneLogic.BuildSelection([]).Error);
    }
}
