/*
 * Joins the Manager and agent clipboard services in memory. Each side's outgoing frame is handed
 * straight to the other side's OnFrame, and each side watches its own TestClipboard. File
 * transfers run over a FilePair, with staging under separate in and out folders of the given root.
 * TestClipboard stands in for the system clipboard: it tells a user's copies apart from the
 * service's own writes, and it can fail a set number of writes.
 */
using NorroFen.Clipboard;

namespace NorroFen.Tests;

/// <summary>A clipboard held in memory in place of the operating system's; Copy is a user's copy.</summary>
internal sealed class TestClipboard : IClipboardAccess
{
    /// <summary>
    /// Volatile because the services and the test's polling read and write these fields from
    /// different threads.
    /// </summary>
    private volatile ClipboardSnapshot _content = ClipboardSnapshot.Empty;
    private volatile bool _own;

    public event EventHandler<ClipboardChangedEventArgs>? Changed;

    public ClipboardSnapshot Content => _content;

    /// <summary>How many of the next writes fail as if another program held the clipboard.</summary>
    public int FailWrites { get; set; }

    public void Copy(ClipboardSnapshot content) => Change(content, own: false);

    public Task<ClipboardSnapshot> ReadAsync() => Task.FromResult(_content);

    public Task SetTextAsync(string text) => Write(ClipboardSnapshot.OfText(text));

    public Task SetFilesAsync(IReadOnlyList<string> files) => Write(ClipboardSnapshot.OfFiles(files));

    /// <summary>
    /// Clears only content this side wrote itself; after a user's Copy it leaves the content and
    /// returns false.
    /// </summary>
    public Task<bool> ClearIfOwnedAsync()
    {
        if (!_own) return Task.FromResult(false);
        _content = ClipboardSnapshot.Empty;
        return Task.FromResult(true);
    }

    public void Dispose() { }

    private Task Write(ClipboardSnapshot content)
    {
        if (FailWrites > 0)
        {
            // Counting down means exactly FailWrites writes fail before writes succeed again.
            FailWrites--;
            throw new ClipboardUnavailableException();
        }
        Change(content, own: true);
        return Task.CompletedTask;
    }

    private void Change(ClipboardSnapshot content, bool own)
    {
        _content = content;
        _own = own;
        // Raised synchronously for both kinds of change, and own tells the handler whether the
        // change came from a service write.
        Changed?.Invoke(this, new ClipboardChangedEventArgs(own));
    }
}

/// <summary>
/// ManagerClipboard (with RemoteFileClipboardTransfers over a FilePair) and AgentClipboardService joined in memory.
/// </summary>
internal sealed class ClipPair : IAsyncDisposable
{
    public ClipPair(string root, ClipboardLimits? limits = null)
    {
        // The send delegate reads Agent each time it runs, and Agent is only set by the next
        // statement.
        Manager = new ManagerClipboard(ManagerClip, new RemoteFileClipboardTransfers(Files.Client),
            (frame, _) => Send(Agent!.OnFrame, frame),
            () => ClipboardStaging.CreateSession(Path.Combine(root, "in")), limits);
        // Without limits the agent uses ClipboardLimits.Default, while the Manager is passed null.
        Agent = new AgentClipboardService(() => AgentClip, (frame, _) => Send(Manager.OnFrame, frame),
            () => ClipboardStaging.CreateSession(Path.Combine(root, "out")),
            new AgentClipboardOptions { Limits = limits ?? ClipboardLimits.Default });
        Manager.Notice += (_, notice) => Notices.Enqueue(notice);
    }

    public TestClipboard ManagerClip { get; } = new();
    public TestClipboard AgentClip { get; } = new();
    public FilePair Files { get; } = new();
    public ManagerClipboard Manager { get; }
    public AgentClipboardService Agent { get; }
    public System.Collections.Concurrent.ConcurrentQueue<ClipNotice> Notices { get; } = new();

    public async Task StartAsync()
    {
        await Manager.StartAsync(true);
        // Setup also waits for RemoteAvailable, so tests begin only once the Manager reports the
        // other side.
        await Poll.Until(() => Manager.RemoteAvailable);
    }

    public async ValueTask DisposeAsync()
    {
        // Both services are disposed before FilePair, which carries their file transfers.
        await Manager.DisposeAsync();
        await Agent.DisposeAsync();
        await Files.DisposeAsync();
    }

    private static Task Send(Action<ReadOnlyMemory<byte>> onFrame, ReadOnlyMemory<byte> frame)
    {
        // Delivery is synchronous on the sender's thread, so the frame is handled before the
        // returned task completes.
        onFrame(frame);
        return Task.CompletedTask;
    }
}
