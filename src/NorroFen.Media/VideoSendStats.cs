using System.Diagnostics;

namespace NorroFen.Media;

/// <summary>
/// 영상을 보내는 쪽의 통계 묶음입니다. 창 하나 치를 모아 둬야 꺼낼 때 실수가 없어서 한 덩어리로 묶었습니다.
/// 재는 단계는 셋입니다 — 들어온 화면(변경), 인코딩(변환), 전송(확인+실제 보내기).
/// 단순 fps만 내면 어디가 느린지 알 수 없어서, 부드러운데 화질이 나쁘거나 그 반대인 이유를 단계별로 나눠 냅니다.
/// </summary>
public sealed class VideoSendStats
{
    private readonly object _gate = new();

    // 들어온 화면
    private int _updates;
    private int _droppedSending; // 전송이 밀려서 버림
    private int _droppedPace;    // fps에 맞추려고 버림(정상)

    // 인코딩
    private int _encoded;
    private int _keys;
    private long _encodeSumUs;
    private long _encodeMaxUs;
    private long _bytes;
    private int _maxFrameBytes;

    // 전송
    private int _delivered;
    private int _failed;
    private long _sendSumUs;
    private long _sendMaxUs;

    // 현재 값
    private int _width;
    private int _height;
    private int _fps;
    private int _targetKbps;
    private int _bitrateChanges;
    private int _lastKbps = -1;

    private long _windowStart = Stopwatch.GetTimestamp();

    /// <summary>
    /// A frame skipped while a send is still running counts as backlog; any other skip is pacing to
    /// the target fps.
    /// </summary>
    public void RecordScreenUpdate(bool dropped, bool whileSending)
    {
        lock (_gate)
        {
            _updates++;
            if (dropped)
            {
                if (whileSending) _droppedSending++;
                else _droppedPace++;
            }
        }
    }

    public void RecordEncode(TimeSpan elapsed, int bytes, bool keyFrame)
    {
        // Durations are kept as whole microseconds so long sums stay exact; averages and maxima
        // are turned into milliseconds only in Take.
        var us = (long)(elapsed.TotalMilliseconds * 1000);
        lock (_gate)
        {
            _encoded++;
            _encodeSumUs += us;
            _encodeMaxUs = Math.Max(_encodeMaxUs, us);
            _bytes += bytes;
            _maxFrameBytes = Math.Max(_maxFrameBytes, bytes);
            if (keyFrame) _keys++;
        }
    }

    public void RecordDelivery(TimeSpan elapsed, bool delivered)
    {
        var us = (long)(elapsed.TotalMilliseconds * 1000);
        lock (_gate)
        {
            if (delivered) _delivered++;
            else _failed++;
            _sendSumUs += us;
            _sendMaxUs = Math.Max(_sendMaxUs, us);
        }
    }

    public void RecordSettings(int width, int height, int fps, int kbps)
    {
        lock (_gate)
        {
            _width = width;
            _height = height;
            _fps = fps;
            _targetKbps = kbps;
            // The first call only sets the baseline, since _lastKbps starts at -1; only later
            // changes of kbps count.
            if (_lastKbps >= 0 && kbps != _lastKbps) _bitrateChanges++;
            _lastKbps = kbps;
        }
    }

    /// <summary>지금까지 모인 걸 한 덩어리로 꺼내고 창을 비웁니다.</summary>
    public VideoSendWindow Take()
    {
        lock (_gate)
        {
            var now = Stopwatch.GetTimestamp();
            // The span is measured in milliseconds, and the floor
            // of 1 keeps the division nonzero; bytes*8/ms gives kbps directly, e.g. 250,000 bytes
            // over 1,000 ms is 2,000 kbps.
            var elapsedMs = Math.Max(1, Stopwatch.GetElapsedTime(_windowStart, now).TotalMilliseconds);

            var window = new VideoSendWindow(
                ScreenUpdates: _updates, DroppedSending: _droppedSending, DroppedPace: _droppedPace,
                Encoded: _encoded, KeyFrames: _keys,
                EncodeAvgMs: Avg(_encodeSumUs, _encoded), EncodeMaxMs: (int)(_encodeMaxUs / 1000),
                Kbps: (int)(_bytes * 8 / elapsedMs), MaxFrameKb: _maxFrameBytes / 1024,
                Delivered: _delivered, Failed: _failed,
                SendAvgMs: Avg(_sendSumUs, _delivered + _failed), SendMaxMs: (int)(_sendMaxUs / 1000),
                Width: _width, Height: _height, Fps: _fps, TargetKbps: _targetKbps, BitrateChanges: _bitrateChanges);

            // Width, height, fps, target kbps and _lastKbps are not reset, so each window repeats
            // the latest settings and a change is still detected against the previous window.
            _updates = 0; _droppedSending = 0; _droppedPace = 0;
            _encoded = 0; _keys = 0; _encodeSumUs = 0; _encodeMaxUs = 0; _bytes = 0; _maxFrameBytes = 0;
            _delivered = 0; _failed = 0; _sendSumUs = 0; _sendMaxUs = 0; _bitrateChanges = 0;
            _windowStart = now;
            return window;
        }
    }

    /// <summary>
    /// An empty window reports 0 instead of dividing by zero; the result truncates, e.g. 45,900 us
    /// over 3 sends gives 15 ms.
    /// </summary>
    private static int Avg(long sumUs, int count) => count == 0 ? 0 : (int)(sumUs / count / 1000);
}

/// <summary>한 창 치 송신 통계입니다.</summary>
public readonly record struct VideoSendWindow(
    int ScreenUpdates, int DroppedSending, int DroppedPace,
    int Encoded, int KeyFrames, int EncodeAvgMs, int EncodeMaxMs, int Kbps, int MaxFrameKb,
    int Delivered, int Failed, int SendAvgMs, int SendMaxMs,
    int Width, int Height, int Fps, int TargetKbps, int BitrateChanges)
{
    /// <summary>인코딩이 이만큼(ms) 걸리면 느린 것으로 봅니다.</summary>
    public const int SlowEncodeMs = 20;

    /// <summary>전송이 이만큼(ms) 걸리면 느린 것으로 봅니다.</summary>
    public const int SlowSendMs = 100;

    /// <summary>밀려서 버린 화면, 전송 실패, 비트레이트 조정, 느린 전송·인코딩 중 하나라도 있으면 참입니다.</summary>
    public bool LooksBad =>
        DroppedSending > 0 ||
        Failed > 0 ||
        BitrateChanges > 0 ||
        SendMaxMs >= SlowSendMs ||
        EncodeMaxMs >= SlowEncodeMs;

    public string Describe() =>
        $"{Width}x{Height} {Fps}fps 목표 {TargetKbps}kbps · " +
        $"화면 변경 {ScreenUpdates}회(전송 중이라 건너뜀 {DroppedSending}, fps 조절로 건너뜀 {DroppedPace})" +
        $" · 인코딩 {Encoded}장(키 {KeyFrames}) {Kbps}kbps 최대 {MaxFrameKb}KB 평균 {EncodeAvgMs}/최대 {EncodeMaxMs}ms" +
        $" · 전송 {Delivered}장(실패 {Failed}) 평균 {SendAvgMs}/최대 {SendMaxMs}ms" +
        (BitrateChanges > 0 ? $" · 비트레이트 조정 {BitrateChanges}회" : "");
}
