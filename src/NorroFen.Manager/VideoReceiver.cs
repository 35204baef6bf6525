using System.Diagnostics;
using NorroFen.Core;
using NorroFen.Media;

namespace NorroFen.Manager;

/// The manager's Video pipeline: read messages off the bus, decode them, and keep the
/// screen up to date — and never let the backlog of two years of frames happen.
///
/// Threading (the rule this type is built around):
///   - `Enqueue` runs on the bus reader thread and does nothing but copy the payload
///     into a queue.
///   - everything else — `Handle`, `Decode`, `ReplaceDecoder` — runs on the ONE UI
///     pump thread. An FFmpeg decoder has throwing operations (torn-down contexts,
///     hw-context loss), so keeping it on one thread keeps a native fault from having
///     to be recovered from a second thread at the same moment.
///
/// Protocol rules implemented here (protocol.md §Video):
///   - a B-frame must never be shown
///   - video is only accepted after `VideoCaps`; re-announcing it re-arms the wait
///   - every slip (queue overflow, decode failure, kind change, late arrival) →
///     exactly `RequestKeyFrame`
sealed class VideoReceiver : IDisposable
{
    /// Not more often than this — the manager's own rate limit on top of `HostSession`'s.
    const long RequestIntervalUs = 1_000_000;

    /// No picture for longer than this → ask for a keyframe.
    const long SilenceUs = 2_000_000;

    /// A batch whose pts range is wider than this is the manager asking "too much at once —
    /// catch up": discard the backlog and resync from a keyframe. `HostSession` now sends
    /// video only while the path believes it is idle, so a region's work goes through the
    /// StreamGate instead — but the Data it buffers is still media frames the manager rendered
    /// ~100ms ago, and decoding those would make the list grow forever.
    const long QueueSpanLimitUs = 500_000;

    // ---- decoder stall detection -------------------------------------

    const long WindowUs = 1_000_000;

    /// A window counts as *busy* when video both arrived and failed to decode. The
    /// thresholds keep a quiet screen (almost nothing arrives) from reading as a stall.
    const int MinBusyReceived = 10, MinBusyDecoded = 8;

    /// This many busy windows in a row → the decoder is too slow for this remote:
    /// give up on video entirely.
    const int MaxBusyWindows = 5;

    /// Asked for a keyframe and none came within this long → ask again, once. The host
    /// honours a `RequestKeyFrame` once every two seconds, so a request sent while one is
    /// already outstanding is lost — and after that the manager would wait in silence for
    /// `StuckFallbackUs`.
    const long KeyFrameWaitUs = 3_000_000;

    /// A frame whose pts lags the running maximum by more than this is "late". A healthy
    /// pipeline's pts tracks its own wall clock, so each frame draws from a narrow, stable
    /// band regardless of the clock itself. Deliberately above `QueueSpanLimitUs`: that
    /// catch-up path exists already, and the two should not race each other.
    const long DelayLimitUs = 300_000;

    /// Late for this long on end — not one frame — is congestion, not a one-off.
    const long StandingDelayUs = 1_000_000;

    /// Stuck this long and it gets worse next — fall back once.
    const long StuckFallbackUs = 10_000_000;

    /// No picture for this long while video is on, and the link is estimated at this much
    /// less than a pixel tier needs → try escaping it instead of fighting it. Sits just
    /// inside `StuckFallbackUs` so the escape gets its chance to save the session before
    /// the giving-up path does.
    const long LinkEscapeUs = 6_000_000;
    /// A healthy pipeline's pts tracks the sender's own wall clock, so consecutive frames
    /// keep a *constant* difference between that clock and this one. A gap far larger than
    /// any frame interval can only mean the clock was retimed or stepped — and a plain
    /// monotonic clock paused while the PC slept, so this fires once on every resume.
    /// `max(pts)` then sits far in the past, and because `max` never moves backwards the
    /// comparison stays wrong from then on: every frame reads as one-and-a-bit seconds
    /// late. Discarding the backlog leaves frames that are running freely and were never
    /// late by any real measure — but the device is under a load it was just told it could
    /// not sustain, and this screen visibly freezes for the best part of a second.
    ///
    /// The rebase turns that into a *new* clock origin only when the offset moves by this
    /// much — far above the link-delay spread between frames (under 40ms on a LAN) and below
    /// anything a retime would look like up close. Refusing every large offset outright left
    /// the manager comparing against an origin nothing refreshes while the sender's keeps
    /// advancing, so every frame read as seconds late, every one was rejected, and the
    /// stored peak sat frozen — and a frozen clock dated its own re-pin "standing delay",
    /// re-pinning and climbing on every window. Measured on a real device: lag frozen at
    /// 1.7s for hundreds of frames while the encoder climbed to 40 Mbps and 0.8% loss.
    const long RebaseOffsetUs = 5_000_000;

    private readonly Func<bool, IVideoDecoder> _createDecoder;
    private readonly Action<ReadOnlyMemory<byte>> _sendControl;
    private readonly Action<DecodedFrame> _present;
    private readonly Action<string> _fallback;
    /// Called once when the estimated ceiling has fallen under what the acquired formats
    /// need. Returns true when a retarget was actually offered — the retarget itself is a
    /// server action, so the attempt counts as used either way; asking twice would only
    /// double a cost the user never saw.
    readonly Func<string, bool> _escapeLink;
    bool _escapeTried;
    readonly Action<string> _log;
    readonly Func<long> _nowUs;
    readonly VideoReceiveStats? _stats;
    readonly object _gate = new();
    readonly Queue<(int Gen, byte[] Payload)> _queue = new();
    int _generation;

    IVideoDecoder? _decoder;
    bool _gaveUp;
    int _deaths;

    bool _videoMode;          // set by the first Video message; reset by Begin/End
    long _silenceMarkUs;
    long? _lastRequestUs;
    bool _requestPending;
    bool _sawVideo;

    // codec context — anything that changes it requires a fresh keyframe (rule 5).
    int _keyWidth, _keyHeight;
    bool _waitingKeyFrame = true;
    long? _lastPtsUs;

    // ---- decoder stall detection -------------------------------------

    long _windowStartUs;
    int _received;
    int _decodedCount;
    int _flushes;
    int _busyWindows;

    // ---- receipt accounting (read only by VideoReceiveStats) ---------

    readonly CpuMeter _cpu = new();
    long? _keyAwaitedSinceUs;   // keyframe requested, not yet honoured
    bool _pendingForced;         // the throttled request was recovery, not silence
    long? _baseOffsetUs;        // now - pts at the clock's current origin
    long _lastProgressUs;       // last moment a frame was decoded
    bool _sawAnyFrame;
    int _gcCount;
    TimeSpan _gcPause;
    long _windowBytes;          // Video bytes that arrived this window — the incoming bitrate.
    long _normalLoggedUs = long.MinValue;
    long? _lateSinceUs;         // first frame of the current lateness run

    /// Bitrate feedback to the host (`VideoBitrate`): accumulates the incoming rate over a
    /// window and moves the cap down from measured loss and lateness. The host acts on it
    /// only in latency mode — in quality mode the codec's buffer already rides convergent
    /// spikes out, so a cap would only throw receiver margin away.
    readonly VideoBitrateGovernor _bitrate = new();
    const long NormalLogIntervalUs = 60L * 1000 * 1000;

    public VideoReceiver(
        Func<bool, IVideoDecoder> createDecoder,
        Action<ReadOnlyMemory<byte>> sendControl,
        Action<DecodedFrame> present,
        Action<string> fallback,
        Action<string> log,
        Func<long> nowUs,
        VideoReceiveStats? stats = null,
        Func<string, bool>? escapeLink = null)
    {
        _stats = stats;
        // escapeLink may be null; Tick checks for that before calling it.
        _escapeLink = escapeLink!;
        _createDecoder = createDecoder;
        _sendControl = sendControl;
        _present = present;
        _fallback = fallback;
        _log = log;
        _nowUs = nowUs;
    }

    public bool VideoActive => _decoder is not null && _videoMode && !_waitingKeyFrame;
    public VideoDecoderKind? DecoderKind => _decoder?.Kind;

    /// Start for one connection.
    public void Begin(bool allowVideo)
    {
        Reset();
        if (!allowVideo) return;

        IVideoDecoder decoder;
        try { decoder = _createDecoder(true); }
        catch (Exception ex)
        {
            _log($"H.264 디코더를 만들지 못해 JPEG 로 받는다: {ex.Message}");
            return;
        }

        _decoder = decoder;
        _windowStartUs = _nowUs();
        _lastProgressUs = _windowStartUs;
        // A software decoder cannot keep 60fps of decoded frames moving, and the latest-
        // only pipeline would only turn the shortfall into dropped frames — so ask for
        // 30. The host clamps whatever is asked to what (resolution x rate) the battery
        // allows. Hardware takes 60.
        byte fps = decoder.Kind == VideoDecoderKind.Hardware ? (byte)60 : (byte)30;
        _log($"디코더: {KindText(decoder.Kind)}, VideoCaps maxFps {fps} 를 보낸다");
        _sendControl(new VideoCaps(VideoCaps.H264, fps).Serialize());
    }

    /// End: the host has switched to JPEG. Tear down; decode/queue nothing (§Streaming).
    public void End() => Reset();

    public void Dispose() => Reset();

    /// Called from the bus reader thread for every Video message. Cheap on purpose: one
    /// copy, one enqueue, and the thread goes back to reading the socket.
    public void Enqueue(ReadOnlyMemory<byte> videoPayload)
    {
        // The copy is taken here because the caller's buffer may be reused once this returns,
        // while the queue keeps the bytes until the UI thread drains it.
        var copy = videoPayload.ToArray();
        // Each item is tagged with the generation it arrived under, so a Reset between enqueue and
        // drain makes ProcessPending drop it instead of decoding it into the next connection.
        lock (_gate) _queue.Enqueue((_generation, copy));
    }

    /// A displayable screen frame arrived — the screen changed stream, so whatever the
    /// video pipeline was doing is void (§Device states, rule 8).
    public void OnScreenFrame()
    {
        _sawAnyFrame = true;
        _lastProgressUs = _nowUs();
        _videoMode = false;
        _waitingKeyFrame = true;
        _requestPending = false;
        _keyAwaitedSinceUs = null;
        _baseOffsetUs = null;
        _lateSinceUs = null;
    }

    /// The host reported its admission cap and measured ceiling; hand both to the
    /// bitrate governor.
    public void OnBitrateNotice(VideoBitrateNotice notice)
    {
        if (_decoder is null || _gaveUp) return;
        _bitrate.OnNotice(notice.CapKbps, notice.CeilingKbps);
    }

    /// The transport just rebound to a link the video was not necessarily measured on.
    /// That is a stream change like a screen frame: whatever it was doing is void
    /// (§Device states), and the previous keyframe is gone with the old socket —
    /// asking is cheaper than decoding into garbage for up to 30s (§Streaming).
    public void OnLinkSwitched()
    {
        if (_decoder is null || _gaveUp) return;
        RequestKeyFrameNow("링크가 바뀌었다", force: true);
    }

    /// Drain the accepted work on the UI thread. Messages from a connection that has
    /// already ended (generation moved on) are discarded (rule 9). A backlog is not decoded:
    /// frames that piled up are already late (§Video: "뒤처지면 최신 프레임만").
    public void ProcessPending()
    {
        var batch = new List<byte[]>();
        lock (_gate)
            while (_queue.TryDequeue(out var item))
                if (item.Gen == _generation) batch.Add(item.Payload);
        // The queue is drained before these checks, so even work that is going to be ignored is
        // never left to pile up.
        if (batch.Count == 0 || _decoder is null || _gaveUp) return;

        _sawAnyFrame = true;
        if (!_sawVideo)
        {
            _sawVideo = true;
            _log("첫 Video 프레임을 받았다");
        }

        _received += batch.Count;

        // A batch wider in pts than a healthy pipeline produces is a backlog.
        long minPts = long.MaxValue, maxPts = long.MinValue;
        int lastKey = -1;
        for (int i = 0; i < batch.Count; i++)
        {
            _windowBytes += batch[i].Length;
            if (!VideoFrame.TryParse(batch[i], out var f)) continue;
            minPts = Math.Min(minPts, f.PtsUs);
            maxPts = Math.Max(maxPts, f.PtsUs);
            if (f.IsKeyFrame) lastKey = i;
        }
        long now = _nowUs();
        if (minPts != long.MaxValue) CheckDelay(now, maxPts);

        var decodeStart = Stopwatch.GetTimestamp();
        // The span is measured only across frames that parsed. If none parsed, minPts stays
        // MaxValue and the difference is negative, so no flush happens.
        if (maxPts - minPts > QueueSpanLimitUs)
        {
            _flushes++;
            _stats?.RecordFlush();
            if (lastKey < 0)
            {
                // No keyframe in the backlog: nothing can be shown safely until one
                // arrives, and the frames that did arrive are discarded without ever
                // being offered to the decoder.
                _stats?.RecordBatch(batch.Count, TimeSpan.Zero);
                // Video mode is forced on here because Handle, which normally sets it, is never
                // reached for this batch; this keeps the silence timer in Tick armed.
                _videoMode = true;
                _waitingKeyFrame = true;
                _silenceMarkUs = now;
                _log($"Video 가 {batch.Count}장 밀려 비운다(pts 폭 {(maxPts - minPts) / 1000}ms)");
                RequestKeyFrameNow("Video 큐가 밀렸다");
                return;
            }

            _log($"Video 가 {batch.Count}장 밀려 키프레임 앞 {lastKey}장을 버린다(pts 폭 {(maxPts - minPts) / 1000}ms)");
            // Everything before the newest keyframe in the batch is dropped, so decoding restarts
            // from a frame that needs no earlier context.
            batch.RemoveRange(0, lastKey);
        }

        for (int i = 0; i < batch.Count; i++)
            Handle(batch[i], wantPicture: i == batch.Count - 1);

        // decode CPU cost per batch — see `VideoReceiveWindow.DecodeMaxCostUs` for why this
        // measures the CALL and not the arrival->decode queue wait (which is mostly the
        // manager's own socket/reader backlog, not hardware latency).
        _stats?.RecordBatch(batch.Count, Stopwatch.GetElapsedTime(decodeStart));
    }

    /// Called from the UI pump a few times a second: the retry/fallback decisions that do
    /// not depend on a frame having arrived at all.
    public void Tick()
    {
        if (_decoder is null) return;
        long now = _nowUs();

        // Before any frame has arrived, a picture is still expected, so a host that ignores
        // VideoCaps eventually falls back.
        bool expectingVideo = !_gaveUp && (_videoMode || !_sawAnyFrame);

        // Ceiling too low for the pixels being pushed and the listener quality asked: say
        // so, offer the server one step up once, and let it escape. Asked once per session
        // like the fallback below, well before that one would fire. Only while a picture
        // is actually expected: offering a retarget on a screen that is off (light-off,
        // locked) restarts capture over a condition that carries no downgrade at all.
        if (expectingVideo && !_escapeTried && _escapeLink is not null
            && now - _lastProgressUs >= LinkEscapeUs)
        {
            _escapeTried = true;
            // _escapeTried is set before the call, so a retarget that throws or returns false is
            // still not offered a second time in this session.
            if (_escapeLink($"화면을 {LinkEscapeUs / 1_000_000}초 동안 그리지 못했다(받음 {_received}장)"))
            {
                // The stuck clock is pushed forward only when a retarget was offered, so the
                // fallback below does not fire right after the escape.
                _lastProgressUs = now;          // a fresh attempt is on its way
                _silenceMarkUs = now;
                RequestKeyFrameNow("링크를 바꿨다", force: true);
                return;
            }
        }

        // No progress, and frames are still arriving (the bit above handles the silence):
        // either Video is stuck after a keyframe — or, before any frame at all, the server
        // is not producing Video despite `VideoCaps`. Falling back to Screen either restores
        // video or stays within the §Video fallback contract; waiting forever was measured.
        if (expectingVideo && now - _lastProgressUs >= StuckFallbackUs)
        {
            Fallback(_sawVideo
                ? $"Video 를 {StuckFallbackUs / 1_000_000}초 동안 그리지 못했다(받음 {_received}장)"
                : $"VideoCaps 를 보낸 뒤 {StuckFallbackUs / 1_000_000}초 동안 화면이 오지 않았다");
            return;
        }

        if (_videoMode && now - _silenceMarkUs >= SilenceUs)
        {
            _silenceMarkUs = now;               // re-arm: next ask is 2 s from now
            RequestKeyFrameNow("Video 가 2초 넘게 끊겼다");
        }

        // A keyframe was asked for and did not come: ask once more (see KeyFrameWaitUs).
        // Backing off is not the answer here — a second request inside the host's two-second
        // minimum interval is only *recorded*, never honoured after expiry, so nothing would
        // ever be sent and the only thing left would be the ten-second fallback. The first
        // request most likely did reach the host; a recovery lost only to the throttle, or to
        // the packet having been dropped, is answered by the repeat.
        if (_requestPending) RequestKeyFrameNow("막혔던 요청", force: _pendingForced);
        if (_waitingKeyFrame && _keyAwaitedSinceUs is { } asked &&
            now - asked >= KeyFrameWaitUs)
        {
            RequestKeyFrameNow($"요청한 키프레임이 {KeyFrameWaitUs / 1_000_000}초 안에 오지 않았다",
                               force: false);
        }

        if (now - _windowStartUs >= WindowUs) CloseWindow(now);

        if (_bitrate.Tick(now) is { } restore) SendBitrateCap(restore, "한동안 혼잡이 없다");
    }

    /// Lateness relative to this stream's own clock: how far behind the newest frame runs
    /// now, against the offset recorded at the *current* clock origin. The origin is set
    /// again when there is none yet, when the offset drops below it, or when it jumps by
    /// more than `RebaseOffsetUs`.
    private void CheckDelay(long now, long maxPtsUs)
    {
        long offset = now - maxPtsUs;            // < 0: clocks look aligned or ahead — no lag
        // A missing origin, an offset below the origin (the frames are now earlier than the origin
        // assumed) or a jump past RebaseOffsetUs all re-pin the origin. For example, with the
        // origin at 100ms, an offset of 350ms is 250ms late and within DelayLimitUs; 450ms is
        // late; 5.2s re-pins.
        if (_baseOffsetUs is not { } baseUs || offset < baseUs || offset - baseUs > RebaseOffsetUs)
        {
            _baseOffsetUs = offset;
            _lateSinceUs = null;
            return;
        }
        long lateUs = offset - baseUs;
        if (lateUs <= DelayLimitUs) { _lateSinceUs = null; return; }

        // The run start is set only on the first late batch, so StandingDelayUs measures
        // continuous lateness; any batch that is on time clears it.
        _lateSinceUs ??= now;
        if (now - _lateSinceUs.Value >= StandingDelayUs)
            Congested(now, $"Video 가 {(now - _lateSinceUs.Value) / 1000}ms 동안 평소보다 {lateUs / 1000}ms 넘게 늦게 닿는다");
    }

    /// The link slowed down by a measured amount: step the bitrate cap one notch below what
    /// just arrived rather than at the encoder's current (not yet reduced) rate.
    void Congested(long now, string reason)
    {
        if (_bitrate.OnCongestion(now) is { } cap) SendBitrateCap(cap, reason);
    }

    void SendBitrateCap(int kbps, string reason)
    {
        _log($"비트레이트 상한 {kbps}kbps 를 보낸다: {reason} (천장 {_bitrate.CeilingKbps}kbps)");
        _sendControl(new VideoBitrate((ushort)Math.Clamp(kbps, 0, ushort.MaxValue)).Serialize());
    }

    // ---- decoder stall detection -------------------------------------

    void CloseWindow(long now)
    {
        // One flush alone makes the window busy; otherwise it is busy only with at least 10
        // received and fewer than 8 decoded, so a quiet screen never counts.
        bool busy = _flushes > 0 || (_received >= MinBusyReceived && _decodedCount < MinBusyDecoded);
        LogWindow(now, busy);

        // Feed the governor before the window is thrown away: the same accounting that
        // decides "busy" is the session's only measure of how much it actually delivered.
        if (_received > 0 && now > _windowStartUs)
            _bitrate.OnWindow((int)(_windowBytes * 8 * 1000 / (now - _windowStartUs)));
        _windowBytes = 0;

        _windowStartUs = now;
        _received = 0;
        _decodedCount = 0;
        _flushes = 0;

        _busyWindows = busy ? _busyWindows + 1 : 0;
        // Fallback comes on the fifth busy window in a row; any window that is not busy resets
        // the count to zero.
        if (_busyWindows >= MaxBusyWindows)
            Fallback($"화면을 제때 풀지 못합니다(디코더: {_decoder?.Kind})");
    }

    void LogWindow(long now, bool busy)
    {
        // Without stats, the GC and CPU baselines are never sampled, so nothing here is measured.
        if (_stats is null) return;     // nothing collects the accounting — measuring is the cost
        var window = _stats.Take();
        var cpu = _cpu.Sample();
        int gc = GC.CollectionCount(0);
        var pause = GC.GetTotalPauseDuration();
        string gcText = $"GC {gc - _gcCount}회·멈춤 {(pause - _gcPause).TotalMilliseconds:0}ms";
        _gcCount = gc;
        _gcPause = pause;
        // Baselines are refreshed before this return, so an idle window does not pile up GC counts
        // into the next logged one.
        if (_received == 0 && window.Offered == 0) return;
        bool stalling = busy || window.LooksBad || cpu.SystemPercent >= 90;
        if (!stalling && now - _normalLoggedUs < NormalLogIntervalUs) return;
        _normalLoggedUs = now;
        string decName = _decoder?.Kind switch
        {
            VideoDecoderKind.Hardware => "하드웨어",
            VideoDecoderKind.Software => "소프트웨어",
            _ => "?",
        };
        _log($"수신 단계{(stalling ? " 나쁨" : "")} — 받음 {_received}장·풂 {_decodedCount}장 · {window.Describe()} · {cpu.Describe()} · {gcText} · 열린 조종 창 {VideoReceiveStats.OpenSessions}개 · 디코더 {decName}");
    }

    // ---- internals ---------------------------------------------------

    void Reset()
    {
        lock (_gate)
        {
            // Bumping the generation under the same lock the reader thread enqueues under makes
            // any payload still in flight stale.
            _generation++;
            _queue.Clear();
        }
        _decoder?.Dispose();
        _decoder = null;

        _gaveUp = false;
        _escapeTried = false;
        _deaths = 0;
        _waitingKeyFrame = true;
        _videoMode = false;
        _lastRequestUs = null;
        _requestPending = false;
        _sawVideo = false;
        _keyWidth = 0;
        _keyHeight = 0;
        _lastPtsUs = null;

        _received = 0;
        _decodedCount = 0;
        _flushes = 0;
        _busyWindows = 0;
        _sawAnyFrame = false;
        _keyAwaitedSinceUs = null;
        _pendingForced = false;
        _baseOffsetUs = null;
        _lateSinceUs = null;
        _windowBytes = 0;
        _bitrate.Reset();
    }

    void Handle(byte[] payload, bool wantPicture)
    {
        if (_decoder is null || _gaveUp) return;

        if (!_videoMode)
        {
            // First Video after (re)announcement: decode solely from the first keyframe.
            _videoMode = true;
            _waitingKeyFrame = true;
            _lastProgressUs = _nowUs();     // the stuck-video clock starts here
        }
        _silenceMarkUs = _nowUs();

        // A frame that fails to parse is handled like a decode failure (rule 7).
        if (!VideoFrame.TryParse(payload, out var frame))
        {
            _waitingKeyFrame = true;
            RequestKeyFrameNow("깨진 Video 페이로드");
            return;
        }

        // Codec context guard (rule 5): a keyframe re-establishes it; anything else
        // while one is pending is discarded.
        if (frame.IsKeyFrame)
        {
            _requestPending = false;
            _keyAwaitedSinceUs = null;
            // Only a keyframe may carry a pts that goes backward; for other frames that is treated
            // as a broken stream further down.
            if (_lastPtsUs is { } last && frame.PtsUs <= last)
            {
                // A keyframe whose pts went backward (reconnect, codec reset) starts a new
                // clock: drop the lateness origin so it is taken afresh from this frame.
                _lateSinceUs = null;
                _baseOffsetUs = null;
            }
            _keyWidth = frame.Width;
            _keyHeight = frame.Height;
        }
        else
        {
            if (_waitingKeyFrame)
            {
                RequestKeyFrameNow("키프레임을 기다리는 중");
                return;
            }
            if (frame.Width != _keyWidth || frame.Height != _keyHeight)
            {
                _waitingKeyFrame = true;
                RequestKeyFrameNow("키프레임 없이 크기가 바뀌었다");
                return;
            }
            // pts identifies the latest frame and nothing else — it must move forward.
            if (_lastPtsUs is { } prev && frame.PtsUs <= prev)
            {
                _waitingKeyFrame = true;
                RequestKeyFrameNow("일반 프레임의 pts 가 거꾸로 갔다");
                return;
            }
        }
        _lastPtsUs = frame.PtsUs;

        Decode(frame, wantPicture);
    }

    void Decode(VideoFrame frame, bool wantPicture)
    {
        DecodedFrame? picture;
        var decodeStart = Stopwatch.GetTimestamp();
        try
        {
            picture = _decoder!.Decode(frame.Nal, frame.PtsUs, frame.IsKeyFrame, wantPicture);
            _stats?.RecordDecode(wantPicture, Stopwatch.GetElapsedTime(decodeStart));
        }
        catch (VideoDecodeException ex) when (ex.Failure == VideoDecodeFailure.BadData)
        {
            // A torn-down context refuses the frame without being dead. Recover in place:
            // the decoder waits for a keyframe before touching anything else.
            _waitingKeyFrame = true;
            RequestKeyFrameNow("디코드 실패(BadData)");
            return;
        }
        catch (VideoDecodeException ex) when (ex.Failure == VideoDecodeFailure.HardwareFailed)
        {
            // The hardware decoder cannot handle this stream — switch to software.
            _log($"하드웨어 디코더가 이 영상을 못 풀어 소프트웨어로 바꾼다: {ex.Message}");
            ReplaceDecoder(preferHardware: false);
            return;
        }
        catch (Exception ex)
        {
            _log($"디코더가 죽었다: {ex.Message}");
            _deaths++;
            // The second unexplained decoder death in one connection stops video for good; the
            // first one rebuilds, preferring hardware again.
            if (_deaths >= 2) { GiveUp(); return; }
            ReplaceDecoder(preferHardware: true);
            return;
        }

        // The flags are cleared only after a successful decode, so a throwing keyframe leaves the
        // receiver still waiting for a keyframe.
        _waitingKeyFrame = false;
        _lastProgressUs = _nowUs();
        // A decoded stale frame still counts as progress and as decoded for stall detection, even
        // though it is never shown.
        if (!wantPicture) { _decodedCount++; return; }     // stale: decoded, not presented
        if (picture is not null)
        {
            _decodedCount++;
            _present(picture);
        }
    }

    void ReplaceDecoder(bool preferHardware)
    {
        // The old decoder is disposed before the new one is created, so a failed create leaves
        // _decoder null and GiveUp has nothing left to dispose.
        _decoder?.Dispose();
        _decoder = null;
        try { _decoder = _createDecoder(preferHardware); }
        catch (Exception ex)
        {
            _log($"디코더를 다시 만들지 못했다: {ex.Message}");
            GiveUp();
            return;
        }
        _waitingKeyFrame = true;
        RequestKeyFrameNow("디코더를 바꿨다");
    }

    static string KindText(VideoDecoderKind kind) => kind switch
    {
        VideoDecoderKind.Hardware => "하드웨어",
        _ => "소프트웨어",
    };

    void GiveUp() => Fallback("디코더가 반복해서 실패했습니다");

    void Fallback(string reason)
    {
        // Fallback runs at most once per connection; only Reset clears _gaveUp.
        if (_gaveUp) return;
        _gaveUp = true;
        _decoder?.Dispose();
        _decoder = null;
        _fallback(reason);
    }

    /// One keyframe request, on the manager's own clock (one second minimum apart —
    /// mirroring `HostSession`'s rule, without which a stall storm amplifies itself).
    ///
    /// A non-forced request while one is still awaited (less than `KeyFrameWaitUs` ago)
    /// is not sent; a request inside the minimum interval is remembered and retried from
    /// `Tick`, keeping whether it was forced.
    void RequestKeyFrameNow(string reason, bool force = false)
    {
        _stats?.RecordKeyRequest(reason);
        long now = _nowUs();
        if (!force && _keyAwaitedSinceUs is { } awaited &&
            now - awaited < KeyFrameWaitUs)
        {
            // This keeps a pending retry alive only when the earlier throttled request was forced;
            // a plain request inside the keyframe wait is dropped, because one is already
            // outstanding.
            _requestPending = _pendingForced;
            return;
        }
        if (_lastRequestUs is { } last && now - last < RequestIntervalUs)
        {
            _requestPending = true;
            // Forced is OR-ed in, so one forced request folded into several throttled ones is
            // still retried as forced from Tick.
            _pendingForced |= force;
            return;
        }

        _lastRequestUs = now;
        _keyAwaitedSinceUs = now;
        _requestPending = false;
        _pendingForced = false;
        _log($"키프레임을 요청한다: {reason}");
        _sendControl(RequestKeyFrame.Serialize());
    }
}
