/*
 * Averages throughput over the last three seconds, keeping a queue of timestamped byte counts and
 * a running sum that Trim keeps in step.
 */
namespace NorroFen.FileTransfer;

/// <summary>이동 속도 계산 — 최근 창의 평균 (순간값은 프레임마다 흔들린다).</summary>
internal sealed class SpeedMeter
{
    private const long WindowMs = 3000;
    private const long MinimumSpanMs = 500;

    private readonly Queue<(long Ms, long Bytes)> _samples = new();
    private long _sum;

    public void Add(long nowMs, long bytes)
    {
        _samples.Enqueue((nowMs, bytes));
        _sum += bytes;
        Trim(nowMs);
    }

    public double BytesPerSecond(long nowMs)
    {
        Trim(nowMs);
        if (_samples.Count == 0)
        {
            return 0;
        }
        // The span is at least 500 ms, so one 1000-byte sample taken 100 ms ago gives 2000 B/s,
        // not 10000.
        long span = Math.Max(nowMs - _samples.Peek().Ms, MinimumSpanMs);
        return _sum * 1000.0 / span;
    }

    private void Trim(long nowMs)
    {
        // Samples exactly 3000 ms old are kept, and only older ones are dropped.
        while (_samples.Count > 0 && nowMs - _samples.Peek().Ms > WindowMs)
        {
            _sum -= _samples.Dequeue().Bytes;
        }
    }
}
