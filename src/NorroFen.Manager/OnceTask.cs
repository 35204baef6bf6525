namespace NorroFen.Manager;

/// <summary>
/// 한 번만 도는 작업. 처음 부른 쪽이 작업을 시작하고, 그 뒤에 부른 쪽은 같은 Task 를 함께 기다린다.
/// </summary>
internal sealed class OnceTask
{
    private readonly object _gate = new();
    private Task? _task;

    /// <summary>작업이 이미 시작되었는지.</summary>
    public bool Started
    {
        get { lock (_gate) return _task is not null; }
    }

    public Task Run(Func<Task> work)
    {
        Task<Task> first;
        lock (_gate)
        {
            if (_task is not null) return _task;
            first = new Task<Task>(work);
            // Stored before the work starts, so a call made while it runs shares it instead of
            // starting it again.
            _task = first.Unwrap();
        }
        // Runs on the caller's thread, so the work's awaits resume on the caller's context.
        first.RunSynchronously();
        return _task;
    }
}
