/*
 * Collects send, receive, handler and queue timings for one socket under a single lock. A
 * background loop started by StartReporting calls Take each second, which copies and resets the
 * counters, and writes a line to the static Sink. It writes when the timer fired late, when the
 * window looks bad, or once a minute if there was traffic. The Record methods also write immediate
 * slow messages through ReportSlow, throttled per kind, but only while Name is non-empty. Dispose
 * cancels the loop.
 */
using System.Diagnostics;

namespace NorroFen.Core;

/// <summary>
/// 한 보고 구간 동안 모은 송수신 측정치.
/// </summary>
public readonly record struct LinkStatsWindow(
    int Sends,
    long SendBytes,
    int MaxLockWaitMs,
    int MaxWriteMs,
    int Receives,
    long ReceiveBytes,
    int MaxReceiveGapMs,
    int MaxHandlerMs,
    string MaxHandlerChannel,
    int MaxQueueMs)
{
    /// <summary>이 이상이면 느림으로 본다.</summary>
    public const int SlowMs = 200;

    /// <summary>
    /// 잠금 대기·쓰기·처리·큐 대기 중 하나라도 SlowMs 이상이면 나쁨으로 본다.
    /// </summary>
    public bool LooksBad =>
        MaxLockWaitMs >= SlowMs
        || MaxWriteMs >= SlowMs
        || MaxHandlerMs >= SlowMs
        || MaxQueueMs >= SlowMs;

    /// <summary>
    /// Byte totals use integer division, so 1500 bytes prints as 1KB. The handler channel is shown
    /// only when some handler time was recorded.
    /// </summary>
    public string Describe() =>
        $"송신 {Sends}건 {SendBytes / 1024}KB(잠금 대기 최대 {MaxLockWaitMs}ms, 쓰기 최대 {MaxWriteMs}ms)"
        + $" · 수신 {Receives}건 {ReceiveBytes / 1024}KB(간격 최대 {MaxReceiveGapMs}ms, 처리 최대 {MaxHandlerMs}ms{(MaxHandlerMs > 0 ? "[" + MaxHandlerChannel + "]" : "")}, 큐 대기 최대 {MaxQueueMs}ms)";
}

/// <summary>
/// 소켓 한 개의 송수신 측정치.
///
/// 기록은 여러 스레드에서 올 수 있어서 잠그고, 보고 스레드는 복사해서 0으로 비운다(Take).
/// 주기 보고는 StartReporting을 부른 뒤에만 돈다.
/// </summary>
public sealed class LinkStats : IDisposable
{
    /// <summary>1초 타이머가 이만큼 이상 늦으면 프로세스 멈춤으로 보고 즉시 찍는다.</summary>
    public const int StallMs = 300;

    /// <summary>정상 구간은 이 간격마다 한 번만 찍는다.</summary>
    public static readonly TimeSpan NormalLogInterval = TimeSpan.FromMinutes(1);

    /// <summary>종류별 느림 로그는 이 간격에 한 번만 찍는다.</summary>
    public static readonly TimeSpan SlowLogInterval = TimeSpan.FromSeconds(1);

    /// <summary>
    /// Guards every counter, _lastSlowTicks, the Name assignment and _reporting.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// One last-logged timestamp per slow kind: 0 is send, 1 is handler, 2 is queue. A value of 0
    /// means that kind was never logged.
    /// </summary>
    private readonly long[] _lastSlowTicks = new long[3];
    private int _sends;
    private long _sendBytes;
    private int _maxLockWaitMs;
    private int _maxWriteMs;
    private int _receives;
    private long _receiveBytes;
    private int _maxReceiveGapMs;
    private int _maxHandlerMs;
    private string _maxHandlerChannel = "";
    private int _maxQueueMs;
    private CancellationTokenSource? _reporting;

    public string Name { get; private set; } = "";

    /// <summary>
    /// 추가 진단 항목. 보고 줄 끝에 " · "로 이어 붙인다.
    /// </summary>
    public Func<string>? Extra { get; set; }

    public void RecordSend(double lockWaitMs, double writeMs, int bytes, ChannelType channel)
    {
        // Casting truncates, so 199.9 ms becomes 199 and stays below SlowMs.
        int wait = (int)lockWaitMs;
        int write = (int)writeMs;
        lock (_gate)
        {
            _sends++;
            _sendBytes += bytes;
            _maxLockWaitMs = Math.Max(_maxLockWaitMs, wait);
            _maxWriteMs = Math.Max(_maxWriteMs, write);
        }

        // Runs after the lock is released, so Sink is never called while holding _gate. Either
        // value at 200 or more is enough, for example a 250 ms wait with a 10 ms write.
        if (wait < LinkStatsWindow.SlowMs && write < LinkStatsWindow.SlowMs)
        {
            return;
        }

        ReportSlow(0, $"송신 느림 — {channel} {bytes / 1024}KB: 잠금 대기 {wait}ms, 쓰기 {write}ms");
    }

    public void RecordReceive(double gapMs, int bytes)
    {
        lock (_gate)
        {
            _receives++;
            _receiveBytes += bytes;
            _maxReceiveGapMs = Math.Max(_maxReceiveGapMs, (int)gapMs);
        }
    }

    /// <summary>
    /// 수신 처리기가 소켓 읽기 스레드를 붙잡은 시간.
    /// </summary>
    public void RecordHandler(double handlerMs, ChannelType channel)
    {
        int ms = (int)handlerMs;
        lock (_gate)
        {
            // Only a strictly larger time replaces the stored one, so on a tie the earlier channel
            // is kept.
            if (ms > _maxHandlerMs)
            {
                _maxHandlerMs = ms;
                _maxHandlerChannel = channel.ToString();
            }
        }

        if (ms < LinkStatsWindow.SlowMs)
        {
            return;
        }

        ReportSlow(1, $"수신 처리 느림 — {channel} 처리기가 {ms}ms 동안 수신 스레드를 붙잡았다");
    }

    /// <summary>
    /// 이벤트 큐 대기 시간을 기록한다. 구간 중 가장 긴 값만 남긴다.
    /// </summary>
    public void RecordQueueDelay(double queueMs)
    {
        int ms = (int)queueMs;
        lock (_gate)
        {
            _maxQueueMs = Math.Max(_maxQueueMs, ms);
        }

        if (ms < LinkStatsWindow.SlowMs)
        {
            return;
        }

        ReportSlow(2, $"이벤트 큐 대기 {ms}ms — 앞선 이벤트 처리기가 큐를 붙잡았다");
    }

    public LinkStatsWindow Take()
    {
        lock (_gate)
        {
            // Copying and resetting under one lock means no record falls between the snapshot and
            // the reset.
            var window = new LinkStatsWindow(_sends, _sendBytes, _maxLockWaitMs, _maxWriteMs,
                                             _receives, _receiveBytes, _maxReceiveGapMs,
                                             _maxHandlerMs, _maxHandlerChannel, _maxQueueMs);
            _sends = 0;
            _sendBytes = 0;
            _maxLockWaitMs = 0;
            _maxWriteMs = 0;
            _receives = 0;
            _receiveBytes = 0;
            _maxReceiveGapMs = 0;
            _maxHandlerMs = 0;
            _maxHandlerChannel = "";
            _maxQueueMs = 0;
            return window;
        }
    }

    /// <summary>
    /// 이름을 정하고 1초마다 도는 보고 루프를 한 번만 시작한다.
    /// </summary>
    public void StartReporting(string name)
    {
        lock (_gate)
        {
            Name = name;
            // A repeat call only renames. The running loop continues and is not restarted.
            if (_reporting != null)
            {
                return;
            }

            _reporting = new CancellationTokenSource();
        }

        CancellationToken token = _reporting.Token;
        // The task is not awaited, and only cancellation through Dispose ends it.
        Task.Run(() => ReportLoopAsync(token));
    }

    public void Dispose()
    {
        CancellationTokenSource? reporting;
        lock (_gate)
        {
            // Clearing the field under the lock makes a second Dispose a no-op, and a later
            // StartReporting would start a fresh loop.
            reporting = _reporting;
            _reporting = null;
        }

        reporting?.Cancel();
        reporting?.Dispose();
    }

    private async Task ReportLoopAsync(CancellationToken token)
    {
        try
        {
            using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1));
            // These baselines let the first tick report deltas rather than totals since process
            // start.
            long last = Stopwatch.GetTimestamp();
            long lastNormal = last;
            int gcCount = GC.CollectionCount(0);
            TimeSpan gcPause = GC.GetTotalPauseDuration();

            // Cancellation surfaces as OperationCanceledException from the wait and is caught
            // below, ending the loop quietly.
            while (await timer.WaitForNextTickAsync(token).ConfigureAwait(false))
            {
                long now = Stopwatch.GetTimestamp();
                // On time this is about 1000 ms. A gap of 1350 ms gives 350 ms of lateness, which
                // is at least StallMs and is reported as a stall.
                double gapMs = Stopwatch.GetElapsedTime(last, now).TotalMilliseconds;
                last = now;

                // Gen-0 collection count and total GC pause are reported as differences since the
                // previous tick.
                int gcAfter = GC.CollectionCount(0);
                TimeSpan pauseAfter = GC.GetTotalPauseDuration();
                string gc = $"GC {gcAfter - gcCount}회·멈춤 {(pauseAfter - gcPause).TotalMilliseconds:0}ms";
                gcCount = gcAfter;
                gcPause = pauseAfter;

                // Take runs on every tick, even when nothing is written. A periodic normal line
                // therefore describes only the last second, not the whole minute.
                LinkStatsWindow window = Take();
                // Checks run in priority order: a stall first, then a bad window, then the
                // once-a-minute normal line.
                if (gapMs - 1000 >= StallMs)
                {
                    Write($"프로세스 멈춤 — 1초 타이머가 {gapMs - 1000:0}ms 늦었다 · {gc} · 스레드풀 대기 {ThreadPool.PendingWorkItemCount}건/스레드 {ThreadPool.ThreadCount}개 · {SystemProbe.PowerText()} · {window.Describe()}", true);
                }
                else if (window.LooksBad)
                {
                    Write($"나쁨 — {window.Describe()} · {gc}", true);
                }
                else if (Stopwatch.GetElapsedTime(lastNormal, now) >= NormalLogInterval
                         && (window.Sends > 0 || window.Receives > 0))
                {
                    // The minute is timed from the last normal line that was actually written.
                    lastNormal = now;
                    Write(window.Describe(), true);
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private void ReportSlow(int kind, string message)
    {
        // An empty Name, as before StartReporting, silences all slow messages.
        if (Name.Length == 0)
        {
            return;
        }

        long now = Stopwatch.GetTimestamp();
        lock (_gate)
        {
            long last = _lastSlowTicks[kind];
            // If kind 0 was logged at time t, another at t+0.6 s is dropped, while one at t+1.2 s
            // is written and becomes the new stamp.
            if (last != 0 && Stopwatch.GetElapsedTime(last, now) < SlowLogInterval)
            {
                return;
            }

            _lastSlowTicks[kind] = now;
        }

        Write(message);
    }

    /// <summary>
    /// Only periodic loop lines pass withExtra, so slow messages never include Extra. Exceptions
    /// from Extra or Sink are swallowed.
    /// </summary>
    private void Write(string message, bool withExtra = false)
    {
        try
        {
            var extra = withExtra ? Extra : null;
            string suffix = extra == null ? "" : " · " + extra();
            Sink?.Invoke($"[링크] {Name} {message}{suffix}");
        }
        catch
        {
            // 진단 한 줄이 소켓 스레드를 멈추게 해서는 안 된다.
        }
    }

    /// <summary>
    /// Static, so it is shared by every LinkStats instance. While it is null, nothing is written.
    /// </summary>
    public static Action<string>? Sink { get; set; }
}
