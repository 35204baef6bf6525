using NorroFen.FileTransfer;

namespace NorroFen.Tests;

/// <summary>
/// The manager end (RemoteFileClient) and the agent end (RemoteFileService) joined in memory: each send feeds the
/// other's OnFrame. ToAgent / ToManager may rewrite a message or drop it (null).
/// </summary>
internal sealed class FilePair : IAsyncDisposable
{
    public FilePair(TimeSpan? stall = null)
    {
        var options = new TransferOptions
        {
            ChunkSize = 4096, Window = 4, AckEvery = 2, StallTimeout = stall ?? TimeSpan.FromSeconds(5),
        };
        Client = new RemoteFileClient((frame, _) => Deliver(frame, ToAgent, Service!.OnFrame), options);
        Service = new RemoteFileService((frame, _) => Deliver(frame, ToManager, Client.OnFrame), new EndSink(AgentEnded),
            new RemoteFileServiceOptions { Transfer = options });
    }

    public RemoteFileClient Client { get; }
    public RemoteFileService Service { get; }
    public Func<FileMessage, FileMessage?> ToAgent { get; set; } = m => m;
    public Func<FileMessage, FileMessage?> ToManager { get; set; } = m => m;
    /// <summary>The agent end's record of its last transfer.</summary>
    public TaskCompletionSource<TransferOutcome> AgentEnded { get; } = new();

    public async ValueTask DisposeAsync()
    {
        await Client.DisposeAsync();
        await Service.DisposeAsync();
    }

    private static Task Deliver(ReadOnlyMemory<byte> frame, Func<FileMessage, FileMessage?> change, Action<ReadOnlyMemory<byte>> onFrame)
    {
        if (change(FileCodec.Decode(frame.Span)) is { } message)
        {
            onFrame(FileCodec.Encode(message));
        }
        return Task.CompletedTask;
    }

    private sealed class EndSink(TaskCompletionSource<TransferOutcome> ended) : ITransferProgressSink
    {
        public void Started(TransferInfo info, Action requestCancel) { }
        public void Progress(TransferProgress progress) { }
        public void Ended(TransferOutcome outcome) => ended.TrySetResult(outcome);
    }
}

internal static class Poll
{
    /// <summary>Polls for up to five seconds.</summary>
    public static async Task Until(Func<bool> condition)
    {
        for (int i = 0; !condition(); i++)
        {
            if (i == 500) throw new TimeoutException("condition not met");
            await Task.Delay(10);
        }
    }
}
