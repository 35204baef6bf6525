namespace NorroFen.Manager;

// 영상 프레임 도착 시각으로 연결 품질을 본다. 프레임 기록과 창 자르기가 다른
// 스레드에서 일어나므로 잠근다.
internal sealed class LinkQualityMeter
{
    public LinkQualityMeter(long nowUs) => _windowStartUs = nowUs;

    // 지연 기준과 마지막 도착 시각을 버리고 창을 새로 시작한다.
    public void Reset(long nowUs)
    {
        lock (_gate)
        {
            _hasBase = false;
            _lastArrivalUs = -1;
            ClearWindow(nowUs);
        }
    }

    public void OnVideoFrame(long arrivalUs, long ptsUs, int bytes, bool isKeyFrame)
    {
        lock (_gate)
        {
            // 가장 작은 offset을 기준으로 삼아 두 시계를 맞추지 않고
            // 기준보다 늦은 만큼만 추가 지연으로 잰다.
            var offset = arrivalUs - ptsUs;
            // The base offset only ever decreases, so the extra delay is never negative.
            if (!_hasBase || offset < _baseOffsetUs)
            {
                _baseOffsetUs = offset;
                _hasBase = true;
            }
            var extra = offset - _baseOffsetUs;
            _extraSumUs += extra;
            _extraMaxUs = Math.Max(_extraMaxUs, extra);
            // The first frame after construction or Reset has no previous arrival, so it adds no
            // gap.
            if (_lastArrivalUs >= 0)
                _gapMaxUs = Math.Max(_gapMaxUs, arrivalUs - _lastArrivalUs);
            _lastArrivalUs = arrivalUs;
            ++_frames;
            _bytes += bytes;
            if (isKeyFrame) ++_keyFrames;
        }
    }

    // 윈도우를 잘라 측정하고 비운다.
    public LinkQualityWindow TakeWindow(long nowUs)
    {
        lock (_gate)
        {
            // A floor of 1 µs avoids dividing by zero when the window is taken at its own start
            // time.
            var span = Math.Max(1, nowUs - _windowStartUs);
            // Kbps example: 250,000 bytes over 2,000,000 µs gives 250000*8*1000/2000000 = 1000.
            var window = new LinkQualityWindow(
                Frames: _frames,
                KeyFrames: _keyFrames,
                Kbps: (int)(_bytes * 8 * 1000 / span),
                AvgExtraDelayMs: _frames == 0 ? 0 : (int)(_extraSumUs / _frames / 1000),
                MaxExtraDelayMs: (int)(_extraMaxUs / 1000),
                MaxGapMs: (int)(_gapMaxUs / 1000));
            // The base offset and last arrival survive this, so delay and gaps stay measured
            // across window boundaries. Only Reset drops them.
            ClearWindow(nowUs);
            return window;
        }
    }

    private void ClearWindow(long nowUs)
    {
        _windowStartUs = nowUs;
        _frames = 0;
        _keyFrames = 0;
        _bytes = 0;
        _extraSumUs = 0;
        _extraMaxUs = 0;
        _gapMaxUs = 0;
    }

    private readonly object _gate = new();
    private long _lastArrivalUs = -1;
    private bool _hasBase;
    private long _baseOffsetUs;
    private long _windowStartUs;
    private int _frames;
    private int _keyFrames;
    private long _bytes;
    private long _extraSumUs;
    private long _extraMaxUs;
    private long _gapMaxUs;
}

// 연결 품질 한 윈도우.
internal readonly record struct LinkQualityWindow(
    int Frames,
    int KeyFrames,
    int Kbps,
    int AvgExtraDelayMs,
    int MaxExtraDelayMs,
    int MaxGapMs)
{
    public const int BadGapMs = 200;
    public const int BadExtraDelayMs = 150;
    public const int BadPingMs = 200;
    /// <summary>
    /// Example: 100 frames received and 85 presented gives a deficit of 15, which is over 5, and
    /// 850 &lt; 900, so the window looks bad.
    /// </summary>
    public const int BadPresentDeficit = 5;

    // 연결이 나빠 보이는지. 최대 간격·최대 추가 지연·ping 중 하나가 문턱을
    // 넘거나, 표시한 프레임이 받은 프레임보다 문턱 넘게, 그리고 10% 넘게
    // 모자라면 참이다. pingMs가 null이면 ping을 보지 않는다.
    public bool LooksBad(int presented, int? pingMs) =>
        MaxGapMs >= BadGapMs || MaxExtraDelayMs >= BadExtraDelayMs ||
        pingMs >= BadPingMs || Frames - presented > BadPresentDeficit &&
        presented * 10 < Frames * 9;
}
