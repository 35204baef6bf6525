namespace NorroFen.FileTransfer;

/// <summary>
/// 모든 현재 대기자를 깨우는 신호.
/// 깨울 때마다 새 TaskCompletionSource 로 바꾸므로 완료된 것을 재사용하지 않는다.
/// </summary>
internal sealed class AsyncSignal
{
    private TaskCompletionSource _current = CreateCompletionSource();

    public Task WaitAsync()
    {
        return Volatile.Read(ref _current).Task;
    }

    public void Pulse()
    {
        // The swap comes before the completion, so a waiter woken here that calls WaitAsync again
        // gets the new, still pending task.
        Interlocked.Exchange(ref _current, CreateCompletionSource()).TrySetResult();
    }

    private static TaskCompletionSource CreateCompletionSource()
    {
        return new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
    }
}
