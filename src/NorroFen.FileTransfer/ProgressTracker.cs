/*
 * Tracks per-file and whole-transfer byte counts and hands snapshots to an optional callback,
 * throttled to one per interval. Callers go BeginFile, then AddBytes per chunk, then EndFile.
 * Begin and end always report, while AddBytes reports only once the interval has passed since the
 * last report. Speed comes from a SpeedMeter fed the same byte counts, and exceptions from the
 * callback are swallowed.
 */
namespace NorroFen.FileTransfer;

/// <summary>진행 상황 집계 — 보고 주기 제한.</summary>
internal sealed class ProgressTracker
{
    private readonly int _transferId;
    private readonly TransferDirection _direction;
    private readonly int _fileCount;
    private readonly long _bytesTotal;
    private readonly Action<TransferProgress>? _onProgress;
    private readonly long _intervalMs;
    private readonly SpeedMeter _speed = new();

    private string _name = string.Empty;
    private long _fileBytes;
    private long _fileLength;
    private long _bytesDone;
    /// <summary>
    /// Half of long.MinValue lets the first unforced report pass the interval check without now
    /// minus this value overflowing.
    /// </summary>
    private long _lastReportMs = long.MinValue / 2;

    public ProgressTracker(int transferId, TransferDirection direction, IReadOnlyList<TransferItem> items,
        Action<TransferProgress>? onProgress, TimeSpan interval)
    {
        _transferId = transferId;
        _direction = direction;
        _fileCount = ManifestBuilder.CountFiles(items);
        _bytesTotal = ManifestBuilder.SumBytes(items);
        _onProgress = onProgress;
        // The interval is truncated to whole milliseconds, and zero lets every AddBytes report.
        _intervalMs = (long)interval.TotalMilliseconds;
    }

    public int FilesDone { get; private set; }

    public string CurrentName => _name;

    public void BeginFile(string name, long length)
    {
        _name = name;
        _fileBytes = 0;
        _fileLength = length;
        Report(force: true);
    }

    public void AddBytes(int count)
    {
        _fileBytes += count;
        _bytesDone += count;
        _speed.Add(Environment.TickCount64, count);
        Report(force: false);
    }

    public void EndFile()
    {
        FilesDone++;
        Report(force: true);
    }

    private void Report(bool force)
    {
        // With no callback, nothing is reported and the speed is never computed.
        if (_onProgress is null)
        {
            return;
        }
        long now = Environment.TickCount64;
        // With a 250 ms interval and the last report at 1000, AddBytes at 1200 is skipped and at
        // 1250 reports.
        if (!force && now - _lastReportMs < _intervalMs)
        {
            return;
        }
        // Forced reports also reset the throttle window, so an AddBytes right after BeginFile
        // stays quiet.
        _lastReportMs = now;
        var progress = new TransferProgress(_transferId, _direction, _name, FilesDone, _fileCount,
            _fileBytes, _fileLength, _bytesDone, _bytesTotal, _speed.BytesPerSecond(now));
        try
        {
            _onProgress(progress);
        }
        catch (Exception)
        {
            // 진행 보고 콜백(UI 쪽)이 전송을 멈추게 해선 안 된다.
        }
    }
}
