namespace NorroFen.Manager;

// 같은 문구를 1초에 한 번만 기록한다. 여러 스레드에서 부르므로 검사와
// 표시 갱신을 한 잠금 안에 둔다.
internal sealed class LogThrottle
{
    public LogThrottle(Action<string> write, Func<long> nowUs)
    {
        _write = write;
        _nowUs = nowUs;
    }

    public void Write(string message)
    {
        var now = _nowUs();
        lock (_lastUs)
        {
            if (_lastUs.TryGetValue(message, out var last)
                && now - last < IntervalUs)
                return;               // 1초 안의 같은 문구는 버린다
            // 표가 한없이 커지지 않도록 256개가 차면 비운다.
            if (_lastUs.Count >= 256)
                _lastUs.Clear();
            // After the table is cleared, any message can be written again right away.
            _lastUs[message] = now;
        }
        // Writing outside the lock keeps a slow sink from blocking other threads.
        _write(message);
    }

    private readonly Action<string> _write;
    private readonly Func<long> _nowUs;
    private readonly Dictionary<string, long> _lastUs = new();
    private const long IntervalUs = 1_000_000;  // 1 s
}
