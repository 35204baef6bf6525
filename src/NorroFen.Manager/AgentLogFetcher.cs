using NorroFen.Core;

namespace NorroFen.Manager;

/// <summary>연결된 에이전트에 진단 로그를 요청해 받는다. 요청마다 ID를 붙여 여럿이 서로의 응답을
/// 가로채지 않게 하고, 응답을 받은 채널 스레드에서 이어지는 작업을 바로 돌리지 않는다.</summary>
internal sealed class AgentLogFetcher
{
    public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(15);

    private readonly Func<ReadOnlyMemory<byte>, CancellationToken, Task> _send;
    private readonly System.Collections.Concurrent.ConcurrentDictionary<int, TaskCompletionSource<AgentLogReply>> _pending = new();
    private int _nextId;

    public AgentLogFetcher(Func<ReadOnlyMemory<byte>, CancellationToken, Task> send) => _send = send;

    public async Task<AgentLogReply?> FetchAsync(int daysAgo, int maxBytes, TimeSpan timeout, CancellationToken ct = default)
    {
        // Each request gets its own ID so concurrent fetches only ever receive the reply that
        // carries their ID.
        var id = Interlocked.Increment(ref _nextId);
        // Continuations run off the thread that calls TryComplete, so the channel's receive loop
        // is not held up by whatever awaits the reply.
        var waiter = new TaskCompletionSource<AgentLogReply>(TaskCreationOptions.RunContinuationsAsynchronously);
        _pending[id] = waiter;
        try
        {
            // The day offset is clamped to 0..255 to fit one byte; for example -3 becomes 0 and
            // 400 becomes 255.
            var request = new AgentLogRequest(id, maxBytes, (byte)Math.Clamp(daysAgo, 0, 255));
            await _send(request.Serialize(), ct).ConfigureAwait(false);
            return await waiter.Task.WaitAsync(timeout, ct).ConfigureAwait(false);
        }
        finally
        {
            // Removing in finally keeps a timed-out, cancelled or failed request from leaving its
            // waiter in the table.
            _pending.TryRemove(id, out _);
        }
    }

    /// <summary>log 채널 프레임에서 진단 응답을 꺼낸다. 진단 프레임이 아니면 false.</summary>
    public bool TryComplete(ReadOnlySpan<byte> payload)
    {
        // True means the frame was a diagnostic reply even if no request is still waiting for it,
        // such as after a timeout.
        if (!AgentLogReply.TryParse(payload, out var reply) || reply is null) return false;
        if (_pending.TryGetValue(reply.RequestId, out var waiter)) waiter.TrySetResult(reply);
        return true;
    }

    public void CancelAll()
    {
        // Pending fetches fail at once instead of waiting for their timeout.
        foreach (var waiter in _pending.Values)
            waiter.TrySetException(new InvalidOperationException("연결이 끊겼습니다."));
    }
}
