/*
 * Runs the receiver on its own background thread. Other threads post commands into a concurrent
 * queue and set an auto-reset event, and the loop drains the queue in order. Payloads are copied
 * and forwarded only while their stamp matches the one set by the latest Begin, and they are
 * decoded before any later command is applied. About every 250 ms the loop calls Tick, then
 * publishes video state and decoder kind into volatile fields the UI reads directly. Dispose sets
 * a flag, wakes the thread and waits up to two seconds, and the thread disposes the receiver and
 * the event on its way out.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;
using NorroFen.Core;
using NorroFen.Media;

namespace NorroFen.Manager;

/// <summary>
/// VideoReceiver를 전용 스레드에서 돌린다.
/// UI 스레드가 막혀도 소켓 읽기와 비디오 디코딩이 계속 간다.
/// </summary>
internal sealed class VideoReceiverWorker : IDisposable
{
    enum CommandKind
    {
        Payload,
        Begin,
        End,
        Screen,
        LinkSwitched,
        BitrateNotice,
    }

    /// <summary>워커 명령.</summary>
    readonly record struct Command(
        CommandKind Kind,
        bool AllowVideo,
        int Stamp,
        byte[]? Payload,
        /// <summary>Payload만 쓴다 — 큐 대기 시간을 잰다.</summary>
        long EnqueuedAt = 0);

    /// <summary>
    /// The warning in Dispose states this same two-second limit in its text, so change both
    /// together.
    /// </summary>
    static readonly TimeSpan JoinLimit = TimeSpan.FromSeconds(2);
    const long TickIntervalMs = 250;

    readonly VideoReceiver _receiver;
    readonly VideoReceiveStats? _stats;
    readonly ConcurrentQueue<Command> _items = new();
    readonly AutoResetEvent _signal = new(false);
    readonly System.Threading.Thread _thread;

    // 수신 스레드가 고치는 상태
    int? _activeStamp;
    volatile bool _disposed;

    // UI 스레드가 Post 없이 보는 읽기 전용 값
    volatile bool _videoActive;
    volatile int _decoderKind = -1;   // VideoDecoderKind 값. -1은 아직 압축 영상이 없다

    public VideoReceiverWorker(VideoReceiver receiver, VideoReceiveStats? stats = null)
    {
        _receiver = receiver;
        _stats = stats;
        _thread = new System.Threading.Thread(Run) { IsBackground = true, Name = "영상 수신" };
        _thread.SetApartmentState(ApartmentState.MTA);
        _thread.Start();
    }

    public bool VideoActive => _videoActive;

    /// <summary>압축 영상을 쓰는 동안의 코덱 — 안 쓰면 null.</summary>
    public VideoDecoderKind? DecoderKind =>
        _decoderKind >= 0 ? (VideoDecoderKind)_decoderKind : null;

    public int? ActiveStamp => _activeStamp;

    public void Begin(bool allowVideo, int stamp) =>
        Post(new Command(CommandKind.Begin, allowVideo, stamp, null));

    /// <summary>
    /// Cleared at once so the UI stops seeing video before the worker reaches the End command.
    /// Publish keeps it false while anything is still queued.
    /// </summary>
    public void End()
    {
        _videoActive = false;
        Post(new Command(CommandKind.End, false, 0, null));
    }

    public void Enqueue(ReadOnlyMemory<byte> payload, int stamp)
    {
        if (_disposed)
            return;
        // The bytes are copied so the queued command does not depend on the caller's memory after
        // this returns. The timestamp lets the worker measure how long the payload sat in the
        // queue.
        Post(new Command(CommandKind.Payload, false, stamp, payload.ToArray(),
            Stopwatch.GetTimestamp()));
    }

    public void OnScreenFrame()
    {
        _videoActive = false;
        Post(new Command(CommandKind.Screen, false, 0, null));
    }

    public void OnLinkSwitched(int stamp) =>
        Post(new Command(CommandKind.LinkSwitched, false, stamp, null));

    public void OnBitrateNotice(ReadOnlyMemory<byte> payload, int stamp) =>
        Post(new Command(CommandKind.BitrateNotice, false, stamp, payload.ToArray()));

    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        _videoActive = false;
        Signal();
        // Joining is skipped when Dispose runs on the worker thread itself, since a thread waiting
        // on itself would only sit out the whole limit.
        if (!ReferenceEquals(System.Threading.Thread.CurrentThread, _thread) && !_thread.Join(JoinLimit))
            ManagerLog.Warn("[영상] 작업 스레드가 2초 안에 끝나지 않았다");
    }

    void Post(Command command)
    {
        // After Dispose, posted commands are silently dropped.
        if (_disposed)
            return;
        _items.Enqueue(command);
        Signal();
    }

    void Signal()
    {
        // 스레드가 Run의 finally로 내려가며 핸들을 놓은 뒤 Dispose가 부르는 일은 드물지 않다
        try
        {
            _signal.Set();
        }
        catch (ObjectDisposedException)
        {
        }
    }

    void Run()
    {
        // 상태 폴링은 250ms마다다 — 그만큼 깨면 된다
        var nextTick = Environment.TickCount64 + TickIntervalMs;
        try
        {
            while (!_disposed)
            {
                // If the tick is overdue the wait is skipped; otherwise it is capped at one
                // interval. For example, nextTick 1000 and now 880 give a 120 ms wait, which a
                // posted command can cut short.
                var wait = nextTick - Environment.TickCount64;
                if (wait > 0)
                    _signal.WaitOne((int)Math.Min(wait, TickIntervalMs));
                // Rechecked after waking so the Signal from Dispose ends the loop without draining
                // the queue.
                if (_disposed)
                    return;

                var pending = false;
                while (_items.TryDequeue(out var command))
                {
                    if (command.Kind == CommandKind.Payload)
                    {
                        // 지금 실행의 프레임만 넘긴다 — 전환 중 프레임은 여기서 정리
                        if (command.Stamp == _activeStamp)
                        {
                            _stats?.RecordQueueWait(command.EnqueuedAt);
                            _receiver.Enqueue(command.Payload!);
                            pending = true;
                        }
                        continue;
                    }
                    // Frames already handed to the receiver are processed before a Begin, End or
                    // other command changes its state. This keeps a run's last frames from being
                    // handled under the next run's settings.
                    if (pending)
                    {
                        Guard(_receiver.ProcessPending);
                        pending = false;
                    }
                    // Guard keeps one failing command from stopping the thread; the remaining
                    // commands still run.
                    Guard(() => Apply(command));
                }

                // Handles payloads queued after the last non-payload command, or with no command
                // at all.
                Guard(_receiver.ProcessPending);
                if (Environment.TickCount64 >= nextTick)
                {
                    nextTick = Environment.TickCount64 + TickIntervalMs;
                    Guard(_receiver.Tick);
                }
                Publish();
            }
        }
        finally
        {
            // Runs on every exit from the loop. The event is disposed last, which is why Signal
            // catches ObjectDisposedException.
            Guard(_receiver.Dispose);
            _videoActive = false;
            _decoderKind = -1;
            _signal.Dispose();
        }
    }

    void Apply(Command command)
    {
        switch (command.Kind)
        {
            case CommandKind.Begin:
                _activeStamp = command.Stamp;
                _receiver.Begin(command.AllowVideo);
                break;
            case CommandKind.End:
                _activeStamp = null;
                _receiver.End();
                break;
            case CommandKind.Screen:
                _receiver.OnScreenFrame();
                break;
            case CommandKind.LinkSwitched:
                // Link switches and bitrate notices stamped for an earlier run are ignored, just
                // like its payloads.
                if (command.Stamp == _activeStamp)
                    _receiver.OnLinkSwitched();
                break;
            case CommandKind.BitrateNotice:
                if (command.Stamp == _activeStamp &&
                    VideoBitrateNotice.TryParse(command.Payload, out var notice))
                    _receiver.OnBitrateNotice(notice);
                break;
        }
    }

    /// <summary>UI 스레드가 보는 영상 상태를 만든다.</summary>
    void Publish()
    {
        // Reports false whenever any command is still waiting, even though the receiver itself
        // says video is active.
        _videoActive = _items.IsEmpty && _receiver.VideoActive;
        // Stored as an int with -1 for none, because a volatile field cannot be a nullable type.
        _decoderKind = _receiver.DecoderKind is { } kind ? (int)kind : -1;
    }

    /// <summary>
    /// Logs only the exception's type and message, then carries on with the next step.
    /// </summary>
    static void Guard(Action action)
    {
        try
        {
            action();
        }
        catch (Exception ex)
        {
            ManagerLog.Warn($"[영상] 작업 스레드에서 예외: {ex.GetType().Name}: {ex.Message}");
        }
    }
}
