namespace NorroFen.Manager;

/// <summary>한 창 동안 보낸 핑과 받은 응답의 집계.</summary>
internal readonly record struct PingWindow(int Sent, int Replies, int MinMs, int AvgMs, int MaxMs)
{
    /// <summary>응답 하나가 늦다고 보는 기준(ms).</summary>
    public const int BadMs = 300;

    /// <summary>
    /// A window with sends but no replies counts as bad even when MaxMs is 0.
    /// </summary>
    public bool LooksBad => MaxMs >= BadMs || (Sent > 0 && Replies == 0);

    public string Describe() => Replies > 0
        ? $"핑 응답 {Replies}/{Sent}건 최소 {MinMs}/평균 {AvgMs}/최대 {MaxMs}ms"
        : $"핑 응답 0/{Sent}건";
}

/// <summary>
/// 창 안에 보낸 핑과 받은 응답을 셉니다. 여러 스레드에서 불러도 됩니다.
/// </summary>
internal sealed class PingMeter
{
    private readonly object _gate = new();
    private int _sent;
    private int _replies;
    /// <summary>
    /// Stored as long so that summing many replies cannot overflow before it is divided.
    /// </summary>
    private long _sumMs;
    private int _minMs = int.MaxValue;
    private int _maxMs;

    public void OnSent()
    {
        lock (_gate)
        {
            _sent++;
        }
    }

    public void OnReply(int ms)
    {
        lock (_gate)
        {
            _replies++;
            _sumMs += ms;
            _minMs = Math.Min(_minMs, ms);
            _maxMs = Math.Max(_maxMs, ms);
        }
    }

    /// <summary>창을 읽고 비웁니다. 응답이 하나도 없으면 최소·평균은 0입니다.</summary>
    public PingWindow Take()
    {
        lock (_gate)
        {
            // With no replies, min would still hold int.MaxValue, so 0 is reported instead.
            // Average example: sum 450 over 3 replies gives 150.
            var result = new PingWindow(_sent, _replies,
                _replies == 0 ? 0 : _minMs,
                _replies == 0 ? 0 : (int)(_sumMs / _replies),
                _maxMs);
            // Reset inside the same lock, so a reply arriving mid-Take lands wholly in either this
            // window or the next.
            _sent = 0;
            _replies = 0;
            _sumMs = 0;
            _minMs = int.MaxValue;
            _maxMs = 0;
            return result;
        }
    }
}
