/*
 * Collects timing and count figures for one video pane under a single lock and hands them out in
 * windows. Record methods may be called from any thread; each turns elapsed time into microseconds
 * and adds to counts, sums and maxima. Take builds a VideoReceiveWindow from the current totals,
 * with averages and maxima in milliseconds and busy time as a percentage of the window, then
 * clears everything and starts the next window. A static count of open sessions is kept apart from
 * the per-pane figures and needs no lock.
 */
using System.Diagnostics;

namespace NorroFen.Manager;

/// <summary>Profiling window of one video pane. Not a contract — only number collection.</summary>
internal sealed class VideoReceiveStats
{
    /// <summary>
    /// Guards every instance field, so Take can read and clear them as one step and no record can
    /// land between the snapshot and the reset.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Stopwatch timestamp of the current window's start, which is what busy time is measured
    /// against.
    /// </summary>
    private long _windowStart = Stopwatch.GetTimestamp();
    private int _batches;
    private int _maxBatch;
    private long _queueWaitSumUs, _queueWaitMaxUs;
    private int _queueWaitCount;
    private int _decodeOnly;
    private long _decodeOnlySumUs, _decodeOnlyMaxUs;
    private int _decodePicture;
    private long _decodePictureSumUs, _decodePictureMaxUs;
    private long _busyUs;
    private int _flushes;
    /// <summary>
    /// Counts key requests per reason string; Take joins them as "reason×count".
    /// </summary>
    private readonly Dictionary<string, int> _keyRequests = new();
    private int _offered, _replaced;
    private long _presentDelayMaxUs;
    private int _writeCount;
    private long _writeSumUs, _writeMaxUs;
    private int _width, _height;

    /// <summary>
    /// Shared by all instances and updated with Interlocked, so it needs no lock; reads go through
    /// Volatile.Read.
    /// </summary>
    private static int _openSessions;
    public static int OpenSessions => Volatile.Read(ref _openSessions);
    public static void SessionOpened() => Interlocked.Increment(ref _openSessions);
    public static void SessionClosed() => Interlocked.Decrement(ref _openSessions);

    public void RecordQueueWait(long enqueuedAt)
    {
        // The elapsed time is read before taking the lock, so time spent waiting for the lock is
        // not counted.
        var us = (long)(Stopwatch.GetElapsedTime(enqueuedAt).TotalMilliseconds * 1000);
        lock (_gate)
        {
            _queueWaitCount++;
            _queueWaitSumUs += us;
            _queueWaitMaxUs = Math.Max(_queueWaitMaxUs, us);
        }
    }

    public void RecordBatch(int frames, TimeSpan elapsed)
    {
        lock (_gate)
        {
            _batches++;
            _maxBatch = Math.Max(_maxBatch, frames);
            _busyUs += (long)(elapsed.TotalMilliseconds * 1000);
        }
    }

    /// <summary>
    /// Decodes that yielded a picture and decodes that did not are tallied in separate counts, sums
    /// and maxima.
    /// </summary>
    public void RecordDecode(bool withPicture, TimeSpan elapsed)
    {
        var us = (long)(elapsed.TotalMilliseconds * 1000);
        lock (_gate)
        {
            if (withPicture)
            {
                _decodePicture++;
                _decodePictureSumUs += us;
                _decodePictureMaxUs = Math.Max(_decodePictureMaxUs, us);
            }
            else
            {
                _decodeOnly++;
                _decodeOnlySumUs += us;
                _decodeOnlyMaxUs = Math.Max(_decodeOnlyMaxUs, us);
            }
        }
    }

    public void RecordFlush()
    {
        lock (_gate)
            _flushes++;
    }

    public void RecordKeyRequest(string reason)
    {
        lock (_gate)
            _keyRequests[reason] = _keyRequests.GetValueOrDefault(reason) + 1;
    }

    public void RecordOffer(bool replacedPrevious)
    {
        lock (_gate)
        {
            _offered++;
            if (replacedPrevious)
                _replaced++;
        }
    }

    public void RecordPresent(long offeredAt, TimeSpan write, int width, int height)
    {
        var delayUs = (long)(Stopwatch.GetElapsedTime(offeredAt).TotalMilliseconds * 1000);
        var writeUs = (long)(write.TotalMilliseconds * 1000);
        lock (_gate)
        {
            _presentDelayMaxUs = Math.Max(_presentDelayMaxUs, delayUs);
            _writeCount++;
            _writeSumUs += writeUs;
            _writeMaxUs = Math.Max(_writeMaxUs, writeUs);
            // Only the most recent frame size is kept, not a maximum.
            _width = width;
            _height = height;
        }
    }

    /// <summary>Window values + reset.</summary>
    public VideoReceiveWindow Take()
    {
        lock (_gate)
        {
            var now = Stopwatch.GetTimestamp();
            // The window is treated as at least one second long, e.g. 300,000 µs busy in a 0.5 s
            // window reports 30%, not 60%.
            var windowUs = Math.Max(1_000_000, (long)(Stopwatch.GetElapsedTime(_windowStart, now).TotalMilliseconds * 1000));
            var window = new VideoReceiveWindow(
                _batches, _maxBatch,
                Avg(_queueWaitSumUs, _queueWaitCount), Ms(_queueWaitMaxUs),
                _decodeOnly, Avg(_decodeOnlySumUs, _decodeOnly), Ms(_decodeOnlyMaxUs),
                _decodePicture, Avg(_decodePictureSumUs, _decodePicture), Ms(_decodePictureMaxUs),
                (int)Math.Min(100L, _busyUs * 100 / windowUs),
                _flushes,
                string.Join(", ", _keyRequests.Select(k => $"{k.Key}×{k.Value}")),
                _offered, _replaced, Ms(_presentDelayMaxUs),
                Avg(_writeSumUs, _writeCount), Ms(_writeMaxUs),
                _width, _height);
            _batches = 0; _maxBatch = 0;
            _queueWaitSumUs = _queueWaitMaxUs = 0; _queueWaitCount = 0;
            _decodeOnly = 0; _decodeOnlySumUs = _decodeOnlyMaxUs = 0;
            _decodePicture = 0; _decodePictureSumUs = _decodePictureMaxUs = 0;
            _busyUs = 0; _flushes = 0;
            _keyRequests.Clear();
            _offered = _replaced = 0; _presentDelayMaxUs = 0;
            _writeCount = 0; _writeSumUs = _writeMaxUs = 0;
            // The next window starts at the same timestamp that ended this one, so no time falls
            // between windows.
            _windowStart = now;
            return window;
        }
    }

    /// <summary>
    /// Averages are 0 when nothing was counted, and the result is cut off rather than rounded, e.g.
    /// 2,500 µs over 2 counts gives 1 ms.
    /// </summary>
    private static int Avg(long sumUs, int count) => count == 0 ? 0 : (int)(sumUs / count / 1000);
    private static int Ms(long us) => (int)(us / 1000);
}
