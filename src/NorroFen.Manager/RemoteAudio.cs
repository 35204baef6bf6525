namespace NorroFen.Manager;

using NorroFen.Core;

/// <summary>원격 "소리" 스위치의 상태와 동작.</summary>
/// <remarks>
/// 제어 채널이 끊기면 재생 장치를 놓고, 켜기 요청에 <see cref="ReplyTimeout"/> 안에 답이 없으면
/// 지원하지 않는 Agent 로 보고 끈다. 화면에는 <see cref="View"/>·<see cref="ViewChanged"/> 로만 알린다.
/// </remarks>
public sealed class RemoteAudio : IDisposable
{
    /// <summary>이 시간 안에 답장이 오지 않으면 소리를 지원하지 않는 Agent 로 본다.</summary>
    public static readonly TimeSpan ReplyTimeout = TimeSpan.FromSeconds(3);

    private readonly Func<ReadOnlyMemory<byte>, Task> _sendControl;
    private readonly Func<IAudioSink> _sinkFactory;
    private readonly Func<TimeSpan, Action, IDisposable> _schedule;
    private readonly Action<string> _log;
    private readonly object _gate = new();
    /// <summary>
    /// Sinks waiting to be disposed outside _gate, so a slow device close never runs under the
    /// lock.
    /// </summary>
    private readonly List<IAudioSink> _retired = new();

    private IAudioSink? _sink;
    private IDisposable? _timeout;
    /// <summary>
    /// Bumped on every release, so a reply timer armed for an earlier request finds a different
    /// value and does nothing.
    /// </summary>
    private int _generation;
    private bool _ready;
    private bool _disposed;

    public RemoteAudio(
        Func<ReadOnlyMemory<byte>, Task> sendControl,
        Func<IAudioSink> sinkFactory,
        Func<TimeSpan, Action, IDisposable> schedule,
        Action<string> log)
    {
        _sendControl = sendControl;
        _sinkFactory = sinkFactory;
        _schedule = schedule;
        _log = log;
    }

    /// <summary>스위치·라벨을 다시 그려야 할 때 불린다.</summary>
    public event Action? ViewChanged;

    /// <summary>켜기로 두고 싶은가. 기본은 끔이고, 한 번 켜면 다른 PC 로 옮긴 뒤에도 이어진다.</summary>
    public bool Enabled { get; private set; }

    /// <summary>제어 채널이 준비되어 스위치가 유효한가.</summary>
    public bool IsAvailable => _ready;

    /// <summary>지금 화면에 그리는 값.</summary>
    public RemoteAudioView View { get; private set; }

    /// <summary>스위치를 뒤집는다. 유효하지 않을 때는 아무 일도 하지 않는다.</summary>
    public void Toggle()
    {
        lock (_gate)
        {
            if (!_ready || _disposed)
            {
                return;
            }

            if (Enabled)
            {
                Enabled = false;
                ReleaseLocked();
                SendLocked(new AudioRequest(false, 1));
                SetViewLocked(RemoteAudioView.Off);
                _log("[소리] 껐습니다");
            }
            else
            {
                Enabled = true;
                _log("[소리] 켰습니다");
                RequestLocked();
            }
        }

        Raise();
    }

    /// <summary>제어 채널이 준비됐다 — 켜져 있으면 다시 요청한다.</summary>
    public void OnControlReady()
    {
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            _ready = true;
            if (Enabled)
            {
                RequestLocked();
            }
            else
            {
                SetViewLocked(RemoteAudioView.Off);
            }
        }

        Raise();
    }

    /// <summary>제어 채널이 끊겼다 — 재생 장치를 놓는다.</summary>
    public void OnControlLost()
    {
        lock (_gate)
        {
            _ready = false;
            ReleaseLocked();
            // Enabled is kept, so sound is requested again on the next OnControlReady. The view is
            // reset only when sound is off.
            if (View != RemoteAudioView.Off && !Enabled)
            {
                SetViewLocked(RemoteAudioView.Off);
            }
        }

        Raise();
    }

    /// <summary>답장 한 건. 켜져 있지 않거나 준비되지 않았으면 무시한다.</summary>
    public void OnStatus(AudioStatus status)
    {
        lock (_gate)
        {
            if (!Enabled || !_ready)
            {
                return;
            }

            // 멈춤 상태는 켜기 요청의 답장으로 치지 않는다 — 기다림을 끊지 않는다.
            if (status.State == AudioState.Off)
            {
                // An Off reply does not cancel the 3 s timer, so an Agent that only says
                // Off is still judged unsupported.
                return;
            }

            CancelTimeoutLocked();
            SetViewLocked(status.State switch
            {
                AudioState.On => RemoteAudioView.On,
                AudioState.NoDevice => RemoteAudioView.NoRemoteDevice,
                _ => RemoteAudioView.RemoteFailed,
            });
        }

        Raise();
    }

    /// <summary>소리 프레임 한 건을 재생 장치에 넘긴다.</summary>
    public void OnFrame(ReadOnlyMemory<byte> payload)
    {
        // Read without the lock. A sink released concurrently may take one last frame before it is
        // disposed.
        if (_sink is not { } sink || !AudioFrame.TryParse(payload, out var frame))
        {
            return;
        }

        sink.Push(frame.Seq, frame.Opus.Span);
    }

    /// <summary>닫는다 — 재생 장치를 놓는다.</summary>
    public void Dispose()
    {
        lock (_gate)
        {
            _disposed = true;
            _ready = false;
            ReleaseLocked();
        }

        DisposeRetired();
    }

    /// <summary>재생 장치를 열고 켜기를 요청한 뒤 답장 시한을 건다.</summary>
    private void RequestLocked()
    {
        // Drops any previous sink and timer and bumps the generation before the new request
        // starts.
        ReleaseLocked();

        // 재생 장치를 먼저 연다 — 못 열면 요청하지 않는다.
        try { Volatile.Write(ref _sink, _sinkFactory()); }
        catch (Exception ex)
        {
            _log($"[소리] 이 PC 의 재생 장치를 열지 못했습니다: {ex.Message}");
            // With no local device, the switch falls back to off so a reconnect does not keep
            // retrying.
            Enabled = false;
            SetViewLocked(RemoteAudioView.NoLocalDevice);
            return;
        }

        SendLocked(new AudioRequest(true, 1));
        SetViewLocked(RemoteAudioView.Waiting);

        var generation = _generation;
        _timeout = _schedule(ReplyTimeout, () => OnReplyTimeout(generation));
    }

    private void OnReplyTimeout(int generation)
    {
        lock (_gate)
        {
            // Ignores a timer from an older request, a switch turned off since, or a reply that
            // already came.
            if (generation != _generation || !Enabled || View != RemoteAudioView.Waiting)
            {
                return;
            }

            _log("[소리] 원격 PC 가 답하지 않았습니다 — 소리를 지원하지 않는 Agent 입니다");
            Enabled = false;
            ReleaseLocked();
            SetViewLocked(RemoteAudioView.Unsupported);
        }

        Raise();
    }

    /// <remarks>
    /// <c>fire-and-forget</c>: 보내기 작업의 실패는 관찰만 하고 넘긴다.
    /// </remarks>
    private void SendLocked(AudioRequest request)
    {
        try
        {
            // The continuation observes the task's exception, so a faulted send does not go
            // unobserved.
            _ = _sendControl(request.Serialize()).ContinueWith(
                t => t.Exception,
                TaskScheduler.Default);
        }
        catch (InvalidOperationException ex)
        {
            // 연결이 끊겼다.
            _log($"[소리] 요청을 보내지 못했습니다: {ex.Message}");
        }
    }

    /// <summary>시한·재생 장치를 놓는다. 장치는 잠금 밖에서 닫힌다(<see cref="DisposeRetired"/>).</summary>
    private void ReleaseLocked()
    {
        CancelTimeoutLocked();
        _generation++;
        var sink = _sink;
        Volatile.Write(ref _sink, null);
        if (sink is not null)
        {
            _retired.Add(sink);
        }
    }

    private void CancelTimeoutLocked()
    {
        _timeout?.Dispose();
        _timeout = null;
    }

    private void SetViewLocked(RemoteAudioView view) => View = view;

    private void Raise()
    {
        // Called after the lock is released so sinks are closed off the lock before listeners
        // redraw.
        DisposeRetired();
        ViewChanged?.Invoke();
    }

    private void DisposeRetired()
    {
        IAudioSink[] sinks;
        lock (_gate)
        {
            if (_retired.Count == 0)
            {
                return;
            }

            sinks = _retired.ToArray();
            _retired.Clear();
        }

        foreach (var sink in sinks)
        {
            sink.Dispose();
        }
    }
}
