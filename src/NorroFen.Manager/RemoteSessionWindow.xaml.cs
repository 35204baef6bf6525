/*
 * Shows one remote PC's screen in a WPF window and carries the session's input, clipboard, file,
 * audio and monitor traffic. ConnectAsync first opens a relay link (RemoteLink). Direct-signal
 * messages can then upgrade it to a direct TCP link (via SessionUpgrade and
 * TryEstablishDirectAsync) or to a UDP punched link (RunPunchAsync). Frames from every link pass
 * through OnFrameReceived, which routes them by channel: JPEG screen frames go to a latest-only
 * background decode loop, and H.264 frames go to VideoReceiverWorker and VideoPresenter. The
 * shared _generation counter rises on every switch or video stop, so frames and async results
 * stamped earlier are dropped. TeardownAsync releases one connection through the _teardown
 * OnceTask, and SwitchToAsync must rebuild the per-connection objects before it calls ConnectAsync
 * again.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using NorroFen.Clipboard;
using NorroFen.Core;
using NorroFen.Client;
using NorroFen.FileTransfer;
using NorroFen.Media;
using NorroFen.Security;
using NorroFen.Transport;

namespace NorroFen.Manager;

public partial class RemoteSessionWindow : Window
{
    /// <summary>
    /// Names of the diagnostic environment variables; DiagnosticSwitch treats one as on only when
    /// its value is exactly "1", so any other value leaves the switch off.
    /// </summary>
    private const string SoftwareDecodeVariable = "EVDEBEX_MANAGER_SOFTWARE_DECODE";
    private const string ForceVideoFallbackVariable = "EVDEBEX_MANAGER_FORCE_VIDEO_FALLBACK";
    private const string RelayOnlyVariable = "EVDEBEX_MANAGER_RELAY_ONLY";
    /// <summary>
    /// One token with this budget covers a whole loop of sends in ReleaseHeldKeysAsync and
    /// SendPasteChordAsync, not each key separately.
    /// </summary>
    private static readonly TimeSpan HeldKeyReleaseTimeout = TimeSpan.FromMilliseconds(500);

    /// <summary>직접 연결 접속 예산.</summary>
    private static readonly TimeSpan DirectConnectTimeout = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Used by PunchAsync to learn the public address of the reserved local TCP port before the
    /// peer is told about it.
    /// </summary>
    private static readonly TimeSpan TcpReflexiveTimeout = TimeSpan.FromSeconds(3);
    /// <summary>
    /// When TCP punching is possible, this is both the overall connect budget in
    /// TryEstablishDirectAsync and the limit handed to TcpPuncher.ConnectAsync.
    /// </summary>
    private static readonly TimeSpan TcpPunchTimeout = TimeSpan.FromSeconds(8);
    /// <summary>UDP 펀칭 후보 수집(서버 반사) 한도.</summary>
    private static readonly TimeSpan ReflexiveTimeout = TimeSpan.FromSeconds(3);
    /// <summary>
    /// How long UdpPuncher.PunchAsync may probe the offered endpoints before RunPunchAsync gets no
    /// peer back and gives up.
    /// </summary>
    private static readonly TimeSpan PunchTimeout = TimeSpan.FromSeconds(5);
    /// <summary>UDP 직접 보안 핸드셰이크 하드 상한.</summary>
    private static readonly TimeSpan PunchEstablishTimeout = TimeSpan.FromSeconds(5);
    /// <summary>첫 화면이 올 때까지 스위치 신호를 다시 보내는 간격.</summary>
    private static readonly TimeSpan SwitchRepeatInterval = TimeSpan.FromMilliseconds(100);
    /// <summary>스위치 신호를 되풀이해 보내는 한도.</summary>
    private static readonly TimeSpan SwitchConfirmWindow = TimeSpan.FromSeconds(2);
    /// <summary>첫 영상 프레임을 기다리는 유예.</summary>
    private static readonly TimeSpan PunchFirstScreenGrace = TimeSpan.FromSeconds(3);
    /// <summary>직접 경로 살아 있음 판정 — 펀칭의 첫 응답 판정은 <c>PunchFirstScreenGrace</c>.</summary>
    private static readonly TimeSpan PunchStarvationTimeout = TimeSpan.FromSeconds(3);
    /// <summary>
    /// Polling period of WatchPunchStarvationAsync; with the 3 s starvation timeout, a UDP link
    /// whose Screen frames stop is dropped between 3 and 3.5 s after the last one arrived.
    /// </summary>
    private static readonly TimeSpan PunchStarvationCheckInterval = TimeSpan.FromMilliseconds(500);
    /// <summary>펀칭 경로를 버렸다고 서버 경유로 알릴 때의 전송 예산.</summary>
    private static readonly TimeSpan PunchCloseSendTimeout = TimeSpan.FromSeconds(2);
    /// <summary>클립보드 안내 문구가 머무는 시간.</summary>
    private static readonly TimeSpan ClipNoteLifetime = TimeSpan.FromSeconds(8);
    /// <summary>진단 스위치 EVDEBEX_MANAGER_RELAY_ONLY=1 — 직접 연결·펀칭 제안을 보지 않고 서버 경유로만 쓴다.</summary>
    private static readonly bool RelayOnly = DiagnosticSwitch(RelayOnlyVariable);
    /// <summary>같은 PC 재연결이 거절됐을 때 다시 시도하는 간격.</summary>
    private static readonly TimeSpan RetryDeniedInterval = TimeSpan.FromMilliseconds(700);
    /// <summary>조종 재개 배지가 머무는 시간.</summary>
    private static readonly TimeSpan ControlRestoredLifetime = TimeSpan.FromSeconds(2);
    // 배지 배경: amber는 경고, soft green은 "조종이 돌아왔다"는 회복 신호.
    private static readonly Brush ViewOnlyBandBrush = FrozenBrush(255, 209, 102);
    private static readonly Brush ControlRestoredBrush = FrozenBrush(123, 216, 143);

    /// <summary>
    /// Fallback signaling address, used only when _authToken carries no SignalingUrl of its own.
    /// </summary>
    private readonly Uri _signalingUrl;
    /// <summary>
    /// ConnectAsync renews this token once when the server answers "unauthorized";
    /// SendModeReportAsync also reads it.
    /// </summary>
    private readonly RenewingAccessToken _authToken;
    private readonly string _webBaseUrl;
    private readonly IKeyExchange _keyExchange;
    private readonly IAeadCipher _cipher;
    /// <summary>네이티브 WH_KEYBOARD_LL 후크 — 창이 활성일 때만 설치.</summary>
    private LowLevelKeyboardHook? _keyboardHook;
    /// <summary>제어 시작 시 Agent 로컬 Caps Lock 상태를 한 번 맞춘다.</summary>
    private bool _lockStateSynced;
    /// <summary>
    /// The relay link; IsConnected, TeardownAsync and the direct-signal replies all key on it, and
    /// it is set before ConnectAsync awaits so a failed connect can still be torn down.
    /// </summary>
    private RemoteLink? _link;
    /// <summary>
    /// Direct TCP link; only TryEstablishDirectAsync installs it, and DetachDirectLink or
    /// TeardownCoreAsync clears it.
    /// </summary>
    private DirectSessionLink? _directLink;
    /// <summary>
    /// Peer address captured from the TCP socket when the direct link is installed; DirectPeerIp
    /// returns it only while that link is connected.
    /// </summary>
    private string? _directPeerIp;
    /// <summary>
    /// Recreated in SwitchToAsync, so each new connection starts with a fresh upgrade instance
    /// wired to the same two callbacks.
    /// </summary>
    private SessionUpgrade _upgrade;
    /// <summary>
    /// Virtual keys that were sent as pressed and not yet released; a key-up is forwarded only for
    /// a key in this set, and ReleaseHeldKeysAsync sends key-ups for whatever is left.
    /// </summary>
    private readonly HashSet<int> _heldKeys = new();
    private readonly RemoteSessionOptions _options;
    /// <summary>UDP 펀칭 반사 후보 수집.</summary>
    private readonly IReflexiveProbe _reflexiveProbe;
    /// <summary>TCP 동시 연결 반사 후보 수집.</summary>
    private readonly ITcpReflexiveProbe _tcpReflexiveProbe;
    /// <summary>UDP 펀칭 직접 경로 상태는 <c>_punchGate</c> 안에서 바꾼다.</summary>
    private readonly object _punchGate = new();
    /// <summary>
    /// Cancelled and disposed in TeardownCoreAsync and replaced in SwitchToAsync; RunPunchAsync
    /// reads its Token and treats ObjectDisposedException as a reason to stop.
    /// </summary>
    private CancellationTokenSource _punchLifetime = new();
    private UdpDirectLink? _punchLink;
    /// <summary>
    /// Completed by the first Screen frame that arrives on the punched link; RunPunchAsync waits on
    /// it.
    /// </summary>
    private TaskCompletionSource? _punchFirstScreen;
    /// <summary>
    /// Environment.TickCount64 value at the last Screen frame on the punched link, read by the
    /// starvation watch.
    /// </summary>
    private long _punchLastScreenTicks;
    /// <summary>
    /// Set by teardown and cleared by SwitchToAsync; while it is true, CanStartPunch and
    /// TryInstallPunchLink refuse a new punched link.
    /// </summary>
    private bool _punchStopped;
    /// <summary>
    /// A 0/1 flag claimed with CompareExchange in DrivePunchAsync, so only one punch attempt runs
    /// at a time; offers that arrive meanwhile are dropped.
    /// </summary>
    private int _punchInFlight;
    private readonly UiSettings _ui;
    /// <summary>
    /// File client for the control session; EnterViewOnly and teardown null it out before disposing
    /// it, so OnFrameReceived stops feeding it.
    /// </summary>
    private RemoteFileClient? _files;
    private FileTransferWindow? _fileWindow;
    private readonly RemoteAudio _audio;
    private readonly RemoteDisplays _displays;
    /// <summary>
    /// Clipboard sharing for the current connection; handlers compare against this field to ignore
    /// notices from a clipboard that has already been replaced.
    /// </summary>
    private ManagerClipboard? _clip;
    /// <summary>클립보드 연결 생명주기 — 연결을 닫을 때 취소돼 진행 중 백그라운드 처리가 멈춘다.</summary>
    private CancellationTokenSource _clipLifetime = new();
    /// <summary>
    /// Makes the teardown core run through a single OnceTask per connection; SwitchToAsync installs
    /// a new one after the old connection is gone.
    /// </summary>
    private OnceTask _teardown = new();
    /// <summary>진행 중 Ctrl+V 작업 — 연결 종료나 보기 전용 전환 때 취소된다.</summary>
    private CancellationTokenSource? _pasteCts;
    /// <summary>마지막 조작 입력(마우스 누름·휠·키) 세대 번호 — 준비가 지난 동안 늘었으면 원격이 앞서간 것이다.</summary>
    private int _inputEpoch;
    /// <summary>클립보드 안내 문구를 일정 시간 뒤 지운다.</summary>
    private readonly DispatcherTimer _clipNoteTimer;
    /// <summary>
    /// Window bounds and maximized state saved by EnterFullscreen and restored by ExitFullscreen.
    /// </summary>
    private Rect _normalBounds;
    private bool _normalWasMaximized;
    /// <summary>최근 원본 영상 크기(입력 좌표 정규화용).</summary>
    private int _frameWidth;
    private int _frameHeight;
    /// <summary>
    /// Set first in OnClosed; the async paths check it to avoid reconnecting or installing links
    /// into a closed window.
    /// </summary>
    private bool _closed;
    /// <summary>H.264 수신 상태 — 영상 프레임의 해석 시작·실패 전환은 이 작업자가 맡는다.</summary>
    private readonly VideoReceiverWorker _videoWorker;
    private readonly VideoPresenter _videoPresenter;
    /// <summary>상태줄 도구 설명 원본.</summary>
    private readonly string _statsToolTip;
    /// <summary>
    /// True while FallBackToJpegAsync is reconnecting; it blocks a second fallback and the
    /// previous/next navigation buttons.
    /// </summary>
    private bool _fallingBack;
    /// <summary>
    /// Incremented synchronously at the start of every SwitchToAsync; FallBackToJpegAsync compares
    /// it to tell whether another switch began after its own.
    /// </summary>
    private int _switchCount;
    /// <summary>진단 스위치 EVDEBEX_MANAGER_FORCE_VIDEO_FALLBACK=1 — 창 안에서 한 번.</summary>
    private int _forcedFallbackDone;
    // 배지 문구.
    private const string ViewOnlyBandText = "관리자 지원 중 · 보기 전용";
    private const string ControlRestoredText = "조종이 돌아왔습니다";
    private readonly DispatcherTimer _viewOnlyBandTimer;
    /// <summary>
    /// True only after ConnectAsync succeeds and until ResetViewOnly; OnViewOnlyChanged ignores
    /// changes outside this span.
    /// </summary>
    private bool _sessionReady;
    /// <summary>
    /// Slots whose H.264 video failed during this window's lifetime; ConnectAsync starts the video
    /// worker with H.264 off for them.
    /// </summary>
    private readonly HashSet<int> _jpegOnlySlots = [];
    private readonly ViewOnlyGate _viewOnly = new();
    /// <summary>머리 바를 옮긴 위치 — 모든 세션 창이 같이 쓴다.</summary>
    private static Vector s_barOffset;
    /// <summary>
    /// Pointer position and bar offset at the moment the grip was pressed; a drag moves the bar by
    /// the pointer's travel from here.
    /// </summary>
    private Point? _gripStart;
    private Vector _gripStartOffset;
    /// <summary>
    /// The element whose caption is showing now; it prevents re-layout on every mouse move over the
    /// same button.
    /// </summary>
    private FrameworkElement? _captionTarget;
    /// <summary>
    /// JPEG frames received since the last stats tick, added to the H.264 presented count to give
    /// the fps figure.
    /// </summary>
    private int _framesInWindow;
    /// <summary>
    /// A 0/1 flag shared between the link threads and the UI thread; it is 1 while the "screen is
    /// off" note may be showing.
    /// </summary>
    private int _screenWaitShown;
    private const string ScreenWaitText = "원격 PC 화면이 꺼져 있습니다(모니터 절전) — 화면을 깨우는 중입니다…";
    /// <summary>
    /// int.MinValue means no latency reply has been received yet.
    /// </summary>
    private int _pingMs = int.MinValue;
    private long _pingReplyTick;
    private readonly DispatcherTimer _statsTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// A ping older than 4 s is shown as unknown; a fresh ping of 80 ms or less is green, 200 ms or
    /// less amber, and anything higher red.
    /// </summary>
    private static readonly TimeSpan PingStale = TimeSpan.FromSeconds(4);
    private const int OkPingMs = 80;
    private const int SlowPingMs = 200;
    private readonly PingMeter _pingMeter = new();
    /// <summary>
    /// Stopwatch timestamp of the previous stats tick, used to measure how late the 1 s UI timer
    /// fired.
    /// </summary>
    private long _lastStatsTick;
    /// <summary>
    /// Environment.TickCount64 of the last Wi-Fi status log, limiting those logs to one per
    /// WifiLogInterval.
    /// </summary>
    private long _wifiLoggedTick;
    /// <summary>
    /// A stats tick arriving 300 ms or more past its 1 s interval counts as a stalled UI thread.
    /// </summary>
    private const int UiStallMs = 300;
    private static readonly TimeSpan WifiLogInterval = TimeSpan.FromSeconds(60);
    /// <summary>화질 판정 기록기.</summary>
    private readonly Stopwatch _qualityClock = Stopwatch.StartNew();
    /// <summary>
    /// Path and generation for which the quality meter is collecting; a change to either resets the
    /// meter. _qualityLoggedUs is -1 until the first line is logged.
    /// </summary>
    private readonly LinkQualityMeter _quality = new(0);
    private string? _qualityPath;
    private int _qualityGeneration;
    private long _qualityLoggedUs = -1;
    /// <summary>화질 기록 주기 — 평소 줄은 이 주기로만 남고, 이상이 있는 창은 곧바로 남는다.</summary>
    private static readonly TimeSpan QualityNormalLogInterval = TimeSpan.FromMinutes(1);
    /// <summary>
    /// Newest undecoded JPEG frame; a newer frame simply overwrites it, so frames that queue up are
    /// skipped rather than decoded.
    /// </summary>
    private PendingFrame? _pendingFrame;
    /// <summary>
    /// A 0/1 flag for the background JPEG decode loop; only the caller that flips it from 0 to 1
    /// starts the loop.
    /// </summary>
    private int _decoding;
    /// <summary>
    /// Session generation; it is bumped on switch and video stop, and work stamped with an older
    /// value is discarded.
    /// </summary>
    private int _generation;
    private readonly DispatcherTimer _viewportTimer;
    /// <summary>
    /// The display size is polled every 400 ms, and an unchanged size is sent again every 5 s.
    /// </summary>
    private static readonly TimeSpan ViewportPoll = TimeSpan.FromMilliseconds(400);
    private static readonly TimeSpan ViewportRefresh = TimeSpan.FromSeconds(5);
    private ViewportHint _lastViewport;
    private ViewportHint _candidateViewport;
    private DateTime _lastViewportSent = DateTime.MinValue;
    private static readonly string AudioOnGlyph = char.ConvertFromUtf32(0xE767);
    private static readonly string AudioOffGlyph = char.ConvertFromUtf32(0xE74F);

    /// <summary>
    /// Collaborators are stored first; the timers, video pipeline, audio, displays and input
    /// handlers are wired before any connection exists, so the same window can be reused across
    /// switches.
    /// </summary>
    public RemoteSessionWindow(
        int slot,
        string displayName,
        Uri signalingUrl,
        RenewingAccessToken authToken,
        string webBaseUrl,
        IKeyExchange keyExchange,
        IAeadCipher cipher,
        UiSettings ui,
        int cascadeIndex = 0,
        IReflexiveProbe? reflexiveProbe = null,
        ITcpReflexiveProbe? tcpReflexiveProbe = null,
        RemoteSessionOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(ui);
        // Missing options or probes are replaced by defaults or null-object probes; a null-object
        // TCP probe is what makes TryEstablishDirectAsync skip TCP punching.
        _options = options ?? RemoteSessionOptions.Default;
        _reflexiveProbe = reflexiveProbe ?? NullReflexiveProbe.Instance;
        _tcpReflexiveProbe = tcpReflexiveProbe ?? NullTcpReflexiveProbe.Instance;
        Slot = slot;
        DisplayName = displayName;
        _signalingUrl = signalingUrl;
        _authToken = authToken;
        _webBaseUrl = webBaseUrl;
        _keyExchange = keyExchange;
        _cipher = cipher;
        _upgrade = new SessionUpgrade(TryEstablishDirectAsync, ReportMode);
        _ui = ui;
        _statsTimer.Tick += OnStatsTick;
        _statsTimer.Start();
        InitializeComponent();
        DarkTitleBar.Apply(this, "CardColor");
        // The designer tooltip is kept so that each stats tick can append the current video mode
        // to the original text instead of to the last result.
        _statsToolTip = StatsPanel.ToolTip as string ?? string.Empty;
        StatsPanel.Visibility = _ui.Current.ShowSessionStats ? Visibility.Visible : Visibility.Collapsed;

        var videoClock = Stopwatch.StartNew();
        // Stopwatch ticks are 100 ns, so dividing by 10 gives microseconds; for example, 2.5 s
        // elapsed is 25,000,000 ticks, or 2,500,000 µs.
        long MediaNow() => videoClock.Elapsed.Ticks / 10L;
        var videoLog = new LogThrottle(message => ManagerLog.Info($"[영상] {Slot}번 {message}"), MediaNow);
        var forceSoftware = DiagnosticSwitch(SoftwareDecodeVariable);
        var forceFallback = DiagnosticSwitch(ForceVideoFallbackVariable);
        if (forceSoftware) ManagerLog.Warn("[영상] 진단: EVDEBEX_MANAGER_SOFTWARE_DECODE=1 — 하드웨어 디코더를 쓰지 않는다");
        if (RelayOnly) ManagerLog.Warn($"[영상] 진단: {RelayOnlyVariable}=1 — 직접 연결·펀칭 제안에 답하지 않고 서버 경유로만 쓴다");
        if (forceFallback) ManagerLog.Warn("[영상] 진단: EVDEBEX_MANAGER_FORCE_VIDEO_FALLBACK=1 — 첫 Video 그림 뒤 JPEG 로 강제로 내려간다(창마다 한 번)");
        var videoStats = new VideoReceiveStats();
        // Counts an open session; the Closed handler counts it down again.
        VideoReceiveStats.SessionOpened();
        Closed += (_, _) => VideoReceiveStats.SessionClosed();
        // The presenter reads _generation through a delegate so it can compare each frame's stamp
        // with the current generation when presenting.
        _videoPresenter = new VideoPresenter(
            Dispatcher,
            ShowVideoFrame,
            () => _generation,
            videoStats);
        _videoWorker = new VideoReceiverWorker(
            new VideoReceiver(
                preferHardware => MfH264Decoder.Create(preferHardware && !forceSoftware),
                SendVideoControl,
                frame =>
                {
                    // Each decoded frame is offered with the worker's active stamp, or
                    // int.MinValue when ActiveStamp is null.
                    _videoPresenter.Offer(
                        frame,
                        _videoWorker.ActiveStamp ?? int.MinValue);
                    // 진단 스위치 — 첫 Video 그림이 보인 뒤, 창마다 한 번만.
                    if (forceFallback && Interlocked.Exchange(ref _forcedFallbackDone, 1) == 0)
                        OnVideoFallback("강제(진단 스위치 EVDEBEX_MANAGER_FORCE_VIDEO_FALLBACK)");
                },
                OnVideoFallback,
                videoLog.Write,
                MediaNow,
                videoStats,
                TryEscapeDirectLink),
            videoStats);

        Title = BuildTitle($"{displayName} · {slot}번", _options);
        TitleText.Text = $"{slot}번 · {displayName}";

        // The header bar can be dragged; KeepBarInside re-clamps it whenever the session area or
        // the bar changes size.
        _ui.Attach(this, HeaderBar);
        // 바를 집어 옮길 수 있게 하고, 크기가 바뀌면 안으로 당긴다.
        Loaded += (_, _) => SetBarOffset(s_barOffset);
        SessionRoot.SizeChanged += (_, _) => KeepBarInside();
        HeaderBar.SizeChanged += (_, _) => KeepBarInside();
        _ui.RestorePlacement(this, WindowRole.Session, cascadeIndex);

        _clipNoteTimer = new DispatcherTimer { Interval = ClipNoteLifetime };
        // Clears a timed clipboard note; Info notes never start this timer and so stay until they
        // are replaced.
        _clipNoteTimer.Tick += (_, _) =>
        {
            _clipNoteTimer.Stop();
            ClipNote.Text = string.Empty;
        };
        // 관리자 지원 배지 — 진입하면 뜨고, 끝나면 색을 바꿔 띄웠다가 지운다.
        _viewOnlyBandTimer = new DispatcherTimer { Interval = ControlRestoredLifetime };
        // Hides the "control restored" badge after its lifetime, unless view-only came back
        // meanwhile and the amber band must stay.
        _viewOnlyBandTimer.Tick += (_, _) =>
        {
            _viewOnlyBandTimer.Stop();
            if (!_viewOnly.IsViewOnly) ViewOnlyBand.Visibility = Visibility.Collapsed;
        };
        _viewOnly.Changed += OnViewOnlyChanged;
        Closed += (_, _) => _viewOnlyBandTimer.Stop();

        // 최소화·덮임·해상도 변경은 마우스 이벤트가 없다 — 주기 확인으로 표시 크기를 알린다.
        _viewportTimer = new DispatcherTimer { Interval = ViewportPoll };
        _viewportTimer.Tick += (_, _) => SendViewportHintIfNeeded();
        _viewportTimer.Start();
        Closed += (_, _) => _viewportTimer.Stop();

        // 음성: 연결은 제어권이 있는 창에서만 맺고, 장치는 전부 이벤트로 들어온다.
        _audio = new RemoteAudio(
            payload => SendReliableAsync(ChannelType.Control, payload, CancellationToken.None),
            () => new OpusAudioSink(ManagerLog.Info),
            (delay, action) => new Timer(_ => action(), null, delay, Timeout.InfiniteTimeSpan),
            ManagerLog.Info);
        _audio.ViewChanged += () => Dispatcher.BeginInvoke(UpdateAudioButton);
        Closed += (_, _) => _audio.Dispose();
        UpdateAudioButton();

        // 모니터 전환: 제어 채널의 목록 프레임만 받는다.
        _displays = new RemoteDisplays(
            payload => SendReliableAsync(ChannelType.Control, payload, CancellationToken.None),
            ManagerLog.Info);
        _displays.Changed += () => Dispatcher.BeginInvoke(UpdateDisplayButton);
        UpdateDisplayButton();

        // 이 창이 활성일 때만 키보드를 받는다 — 다른 창·앱엔 키가 가지 않는다.
        PreviewKeyDown += (_, e) =>
        {
            if (!TryHandlePaste(e))
                ForwardKey(e, pressed: true);
        };
        PreviewKeyUp += (_, e) => ForwardKey(e, pressed: false);
        // 창을 벗어나면 눌림 상태를 푼다 — 원격에서 키가 눌린 채 남지 않게.
        Activated += (_, _) =>
        {
            _lockStateSynced = false; // 첫 입력과 함께 Caps Lock 상태를 맞춘다.
            InstallKeyboardHook();
        };
        // On deactivation the hook is removed and every key still marked as held gets a key-up
        // sent, so no key stays stuck on the remote.
        Deactivated += (_, _) =>
        {
            RemoveKeyboardHook();
            _ = ReleaseHeldKeysAsync();
        };
    }

    public int Slot { get; private set; }
    public string DisplayName { get; private set; }

    public event EventHandler? LinkModeChanged;

    /// <summary>
    /// Checked in priority order: direct TCP, then punched UDP, then relay. The result is empty
    /// when no link is connected.
    /// </summary>
    public string LinkMode
    {
        get
        {
            if (_directLink is { IsConnected: true }) return "직접 (TCP)";
            if (_punchLink is { IsConnected: true }) return "직접 (UDP)";
            if (_link is not { IsConnected: true }) return string.Empty;
            return _viewOnly.IsViewOnly ? "보기 전용 (서버 경유)" : "서버 경유";
        }
    }

    /// <summary>
    /// Shows the TCP peer address from install time, or the punched link's current remote endpoint;
    /// null when neither direct link is connected.
    /// </summary>
    public string? DirectPeerIp
    {
        get
        {
            if (_directLink is { IsConnected: true }) return _directPeerIp;
            var punch = _punchLink;
            if (punch is not { IsConnected: true }) return null;
            return PeerAddress(punch.RemoteEndPoint);
        }
    }

    private static string? PeerAddress(EndPoint? endpoint)
    {
        if (endpoint is not IPEndPoint ip) return null;
        return (ip.Address.IsIPv4MappedToIPv6 ? ip.Address.MapToIPv4() : ip.Address).ToString();
    }

    /// <summary>
    /// Raised through BeginInvoke, so any thread can call it and listeners always run on the UI
    /// thread.
    /// </summary>
    private void NotifyLinkMode()
    {
        Dispatcher.BeginInvoke(() => LinkModeChanged?.Invoke(this, EventArgs.Empty));
    }

    /// <summary>
    /// True only while the relay is connected; a direct link alone does not make the window count
    /// as connected.
    /// </summary>
    public bool IsConnected => _link is { IsConnected: true };

    public event EventHandler<bool>? NavigateRequested;
    public event EventHandler? FullscreenChanged;

    public bool IsFullscreen { get; private set; }

    /// <summary>
    /// While fullscreen, the saved bounds are the real window bounds; otherwise RestoreBounds is
    /// used when minimized or maximized, and the live position in the Normal state.
    /// </summary>
    private Rect NormalBounds
    {
        get
        {
            if (IsFullscreen) return _normalBounds;
            return WindowState != WindowState.Normal
                ? RestoreBounds
                : new Rect(Left, Top, Width, Height);
        }
    }

    /// <summary>
    /// Lets another session window copy this window's fullscreen layout through
    /// EnterFullscreen(inherit).
    /// </summary>
    public FullscreenPlacement CurrentPlacement
    {
        get
        {
            var monitor = MonitorArea.Of(this) ?? SystemParameters.WorkArea;
            return IsFullscreen
                ? new FullscreenPlacement(monitor, _normalBounds, _normalWasMaximized, true)
                : new FullscreenPlacement(monitor, NormalBounds, WindowState == WindowState.Maximized, false);
        }
    }

    /// <summary>
    /// An inherited placement supplies the saved bounds and the monitor; if the bounds are empty or
    /// not finite, a 1180×720 rectangle 40 px inside the work area is used instead.
    /// </summary>
    public void EnterFullscreen(FullscreenPlacement? inherit = null)
    {
        if (IsFullscreen) return;
        _normalBounds = inherit?.NormalBounds ?? NormalBounds;
        if (_normalBounds.IsEmpty || !double.IsFinite(_normalBounds.Left) || !double.IsFinite(_normalBounds.Width))
        {
            _normalBounds = new Rect(
                SystemParameters.WorkArea.Left + 40,
                SystemParameters.WorkArea.Top + 40,
                1180,
                720);
        }
        _normalWasMaximized = inherit?.NormalWasMaximized ?? WindowState == WindowState.Maximized;
        // With no monitor rectangle, the window falls back to a borderless maximize instead of
        // being sized to the monitor.
        Rect? monitor = inherit != null ? inherit.Monitor : MonitorArea.Of(this);
        RunHidden(() =>
        {
            WindowState = WindowState.Normal;
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            if (monitor is { } area)
            {
                Left = area.Left;
                Top = area.Top;
                Width = area.Width;
                Height = area.Height;
                return;
            }
            WindowState = WindowState.Maximized;
        });
        // Fill stretches the picture to the monitor, which is why OnScreenMouseMove switches to
        // TryNormalizeFill in fullscreen.
        ScreenImage.Stretch = Stretch.Fill;
        FullscreenButton.Content = "\uE73F";
        SetCaption(FullscreenButton, "창 모드로 돌아가기");
        IsFullscreen = true;
        FullscreenChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>창 모양을 바꾸는 동안 내용을 숨겼다가 흐리게 다시 보인다.</summary>
    private void RunHidden(Action change)
    {
        if (Content is not UIElement content || !IsVisible)
        {
            change();
            return;
        }
        content.BeginAnimation(OpacityProperty, null);
        content.Opacity = 0;
        change();
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
            content.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(180)))));
    }

    /// <summary>
    /// The saved bounds are applied in the Normal state before the window is maximized, so a later
    /// restore returns to those bounds.
    /// </summary>
    public void ExitFullscreen()
    {
        if (!IsFullscreen) return;
        IsFullscreen = false;
        RunHidden(() =>
        {
            WindowState = WindowState.Normal;
            WindowStyle = WindowStyle.SingleBorderWindow;
            ResizeMode = ResizeMode.CanResize;
            Left = _normalBounds.Left;
            Top = _normalBounds.Top;
            Width = _normalBounds.Width;
            Height = _normalBounds.Height;
            if (_normalWasMaximized) WindowState = WindowState.Maximized;
        });
        ScreenImage.Stretch = Stretch.Uniform;
        FullscreenButton.Content = "\uE740";
        SetCaption(FullscreenButton, "전체화면");
        FullscreenChanged?.Invoke(this, EventArgs.Empty);
    }

    public void SetNavigation(bool canPrevious, bool canNext)
    {
        PrevButton.IsEnabled = canPrevious;
        NextButton.IsEnabled = canNext;
    }

    /// <summary>
    /// Close leads to OnClosed, which also calls TeardownAsync; both go through the same _teardown
    /// instance, and the returned task lets callers await the teardown.
    /// </summary>
    public Task CloseAndWaitAsync()
    {
        if (!_closed) Close();
        return TeardownAsync();
    }

    /// <summary>창을 닫지 않고 다른 PC(또는 같은 PC)로 연결을 바꾼다.</summary>
    public async Task SwitchToAsync(int slot, string displayName, TimeSpan retryDeniedFor, bool keepScreen = false)
    {
        // Incremented before the first await, so a caller that reads _switchCount right after
        // calling sees this switch's number.
        _switchCount++;
        var pcChanged = slot != Slot;
        SetStatus(keepScreen ? "다시 연결 중…" : "앞 PC 연결을 정리하는 중…", "WarnBrush");
        try { await TeardownAsync(); }
        catch (Exception) { }
        // The window may have closed while the teardown was awaited; in that case nothing is
        // rebuilt and no reconnect happens.
        if (_closed) return;

        // Bumping the generation and dropping the pending JPEG makes frames from the old PC that
        // are still in flight fail their generation checks.
        Interlocked.Increment(ref _generation);
        Volatile.Write(ref _pendingFrame, null);
        StopVideo();
        _heldKeys.Clear();
        _teardown = new OnceTask();
        _clipLifetime = new CancellationTokenSource();
        _punchLifetime = new CancellationTokenSource();
        lock (_punchGate)
        {
            _punchStopped = false;
            _punchLink = null;
            _punchFirstScreen = null;
        }
        _upgrade = new SessionUpgrade(TryEstablishDirectAsync, ReportMode);
        ResetViewOnly();
        _lastViewport = default;
        _candidateViewport = default;
        _lastViewportSent = DateTime.MinValue;
        IsFailed = false;
        Slot = slot;
        DisplayName = displayName;
        TitleText.Text = $"{slot}번 · {displayName}";
        // keepScreen leaves the last picture in place; FallBackToJpegAsync uses it to reconnect
        // the same PC without blanking the screen.
        if (!keepScreen) ClearScreen("연결 중입니다…");
        SetCaption(DisconnectButton, "연결 끊기");
        DisconnectButton.IsEnabled = true;
        FilesButton.IsEnabled = false;
        _audio.OnControlLost();
        // pcChanged tells the display list whether the target PC actually changed or the same PC
        // is being reconnected.
        _displays.OnControlLost(pcChanged);
        NotifyLinkMode();
        await ConnectAsync(retryDeniedFor);
    }

    /// <summary>
    /// Retries with a fresh RemoteLink each time. For example, with retryDeniedFor of 3 s,
    /// retryable denials are retried every 700 ms until the deadline; the default of zero allows no
    /// retries. Any other failure tears down and rethrows.
    /// </summary>
    public async Task ConnectAsync(TimeSpan retryDeniedFor = default)
    {
        SetStatus("연결 중…", "WarnBrush");
        var deadline = DateTime.UtcNow + retryDeniedFor;
        var renewed = false;
        RemoteLink link;
        while (true)
        {
            // A signaling address carried by the token takes precedence over the one given to the
            // constructor.
            var url = _authToken.SignalingUrl is { } signaling
                ? new Uri(EndpointDefaults.ResolveSignalingUrl(signaling))
                : _signalingUrl;
            link = new RemoteLink(url, _keyExchange, _cipher);
            link.FrameReceived += OnFrameReceived;
            link.Closed += OnLinkClosed;
            link.ViewOnlyChanged += OnLinkViewOnlyChanged;
            // Published before the await so that TeardownAsync, reached from a failure below,
            // finds this link and disposes it.
            _link = link;
            link.Stats.StartReporting($"Manager {Slot}번 서버 경유");
            try
            {
                await link.ConnectAsync(
                    PeerRole.Console,
                    Slot,
                    await _authToken.GetAsync(default),
                    null,
                    UpdateService.ResolveAppVersion(),
                    default,
                    default);
                break;
            }
            catch (SignalingException ex) when (ex.Status == "unauthorized" && !renewed && !_closed)
            {
                renewed = true;
                DetachRelayLink(link);
                await link.DisposeAsync();
                if (!await _authToken.RenewAsync())
                {
                    await TeardownAsync();
                    throw;
                }
            }
            catch (SignalingException ex) when (ReconnectRetryPolicy.ShouldRetry(ex.Status) && DateTime.UtcNow < deadline && !_closed)
            {
                DetachRelayLink(link);
                await link.DisposeAsync();
                SetStatus("앞 PC 연결을 정리하는 중…", "WarnBrush");
                await Task.Delay(RetryDeniedInterval);
            }
            catch
            {
                await TeardownAsync();
                throw;
            }
        }

        // The window may have closed while connecting, so the new link is released at once instead
        // of being shown.
        if (_closed)
        {
            await TeardownAsync();
            return;
        }
        Placeholder.Visibility = Visibility.Collapsed;
        SetStatus("연결됨 (E2EE)", "SuccessBrush");
        // Slots in _jpegOnlySlots start without H.264, so a PC whose video failed once stays on
        // JPEG for the rest of this window's lifetime.
        _videoWorker.Begin(!_jpegOnlySlots.Contains(Slot), Volatile.Read(ref _generation));
        NotifyLinkMode();
        _sessionReady = true;
        // A session that starts in view-only mode never starts the control services; they start
        // later in LeaveViewOnly.
        if (link.IsViewOnly)
            _viewOnly.Set(true);
        else
            StartControlServices();
    }

    /// <summary>
    /// Unhooks a relay link that failed to connect, so its late events cannot reach this window.
    /// </summary>
    private void DetachRelayLink(RemoteLink link)
    {
        link.FrameReceived -= OnFrameReceived;
        link.Closed -= OnLinkClosed;
        link.ViewOnlyChanged -= OnLinkViewOnlyChanged;
        _link = null;
    }

    /// <summary>
    /// Creates the file client and the clipboard that rides on it, then tells audio and displays
    /// that control is available.
    /// </summary>
    private void StartControlServices()
    {
        _files = new RemoteFileClient(SendFileAsync, null);
        FilesButton.IsEnabled = true;
        StartClipboard(_files);
        _audio.OnControlReady();
        _displays.OnControlReady();
    }

    /// <summary>
    /// Raised off the UI thread; the change is applied only if the sender is still the current
    /// relay and the session is ready.
    /// </summary>
    private void OnLinkViewOnlyChanged(object? sender, bool viewOnly)
    {
        if (sender is not RemoteLink link) return;
        Dispatcher.BeginInvoke(() =>
        {
            if (!_closed && _sessionReady && _link == link)
                _viewOnly.Set(link.IsViewOnly);
        });
    }

    /// <summary>
    /// Runs synchronously from _viewOnly.Set, so the guard on _sessionReady is what lets
    /// ResetViewOnly clear the state without running LeaveViewOnly.
    /// </summary>
    private void OnViewOnlyChanged(object? sender, bool viewOnly)
    {
        NotifyLinkMode();
        if (!_sessionReady)
            return;
        if (viewOnly)
            EnterViewOnly();
        else
            LeaveViewOnly();
    }

    /// <summary>보기 전용으로 들어가면 조종에 필요한 장치를 모두 놓는다.</summary>
    private void EnterViewOnly()
    {
        ManagerLog.Info($"[같이 보기] {Slot}번 관리자 지원 중 — 보기 전용");
        // Held keys are forgotten and direct links are dropped, so traffic goes back to the relay
        // while another party has control.
        _heldKeys.Clear();
        _lockStateSynced = false; // 조종이 돌아오면 Caps Lock 상태 맞춤부터 다시.
        CancelPaste();
        DropDirectLinks();
        FilesButton.IsEnabled = false;
        _audio.OnControlLost();
        _displays.OnControlLost(pcChanged: false);
        _fileWindow?.Close();
        // The fields are cleared before the background dispose, so OnFrameReceived and the
        // clipboard handlers stop reaching objects that are shutting down.
        var disconnectingClip = _clip;
        var disconnectingFiles = _files;
        _clip = null;
        _files = null;
        _ = DisposeControlServicesAsync(disconnectingClip, disconnectingFiles);
        _viewOnlyBandTimer.Stop();
        ViewOnlyText.Text = ViewOnlyBandText;
        ViewOnlyBand.Background = ViewOnlyBandBrush;
        ViewOnlyBand.Visibility = Visibility.Visible;
        KeepBarInside();
    }

    /// <summary>
    /// Control services restart only if a link is still up; the viewport state is reset so the next
    /// stable size is sent at once, and the video worker is told the link changed.
    /// </summary>
    private void LeaveViewOnly()
    {
        ManagerLog.Info($"[같이 보기] {Slot}번 조종이 돌아왔다");
        if (HasActiveLink()) StartControlServices();
        _lockStateSynced = false;
        _lastViewport = default;
        _candidateViewport = default;
        _lastViewportSent = DateTime.MinValue;
        _videoWorker.OnLinkSwitched(Volatile.Read(ref _generation));
        ViewOnlyText.Text = ControlRestoredText;
        ViewOnlyBand.Background = ControlRestoredBrush;
        ViewOnlyBand.Visibility = Visibility.Visible;
        KeepBarInside();
        // Stop then Start restarts the countdown, so the green badge stays the full lifetime even
        // after a quick toggle.
        _viewOnlyBandTimer.Stop();
        _viewOnlyBandTimer.Start();
    }

    /// <summary>연결이 서기 전·끊기면 보기 전용을 푼다.</summary>
    private void ResetViewOnly()
    {
        _sessionReady = false;
        _viewOnly.Set(false);
        _viewOnlyBandTimer.Stop();
        ViewOnlyBand.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// The punched link is read under the lock but released outside it; ReleasePunchLink takes the
    /// lock again itself.
    /// </summary>
    private void DropDirectLinks()
    {
        if (_directLink != null) DetachDirectLink();
        UdpDirectLink? punch;
        lock (_punchGate)
        {
            punch = _punchLink;
        }
        if (punch != null) ReleasePunchLink(punch, reportClosed: true);
    }

    /// <summary>
    /// Disposes in the background; each dispose error is swallowed, so a failing clipboard still
    /// lets the file client be disposed.
    /// </summary>
    private static async Task DisposeControlServicesAsync(ManagerClipboard? clip, RemoteFileClient? files)
    {
        if (clip != null)
        {
            try { await clip.DisposeAsync(); }
            catch (Exception) { }
        }
        if (files != null)
        {
            try { await files.DisposeAsync(); }
            catch (Exception) { }
        }
    }

    /// <summary>
    /// A double-click puts the bar back at its home position; otherwise the start point is recorded
    /// and the mouse is captured for dragging.
    /// </summary>
    private void OnBarGripDown(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        if (e.ClickCount == 2)
        {
            SetBarOffset(default);
            return;
        }
        _gripStart = e.GetPosition(SessionRoot);
        _gripStartOffset = new Vector(HeaderBarOffset.X, HeaderBarOffset.Y);
        BarGrip.CaptureMouse();
    }

    private void OnBarGripMove(object sender, MouseEventArgs e)
    {
        if (_gripStart is not { } start || !BarGrip.IsMouseCaptured) return;
        e.Handled = true;
        // The new offset is the offset at grab time plus the pointer's travel since then, so the
        // bar does not jump to the pointer.
        SetBarOffset(_gripStartOffset + (e.GetPosition(SessionRoot) - start));
    }

    private void OnBarGripUp(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        BarGrip.ReleaseMouseCapture();
    }

    /// <summary>
    /// Capture can also end without a mouse-up, so dragging is cleared here rather than in
    /// OnBarGripUp.
    /// </summary>
    private void OnBarGripLostCapture(object sender, MouseEventArgs e)
    {
        _gripStart = null;
    }

    /// <summary>바를 원하는 위치로 옮기되 세션 영역 밖으로 나가지 않게 한다.</summary>
    private void SetBarOffset(Vector wanted)
    {
        // Skipped until layout gives real sizes; the Loaded handler applies the stored offset
        // later.
        if (!HeaderBar.IsLoaded || SessionRoot.ActualWidth <= 0) return;
        var current = new Vector(HeaderBarOffset.X, HeaderBarOffset.Y);
        // The bar's layout rectangle without the current offset. Example: home Left 100 and Right
        // 500 in an 800-wide area allow x from -100 to 300; Math.Max keeps the range valid when
        // the bar is wider than the area.
        var home = Rect.Offset(
            HeaderBar.TransformToAncestor(SessionRoot).TransformBounds(new Rect(HeaderBar.RenderSize)),
            -current);
        var x = Math.Clamp(wanted.X, -home.Left, Math.Max(-home.Left, SessionRoot.ActualWidth - home.Right));
        var y = Math.Clamp(wanted.Y, -home.Top, Math.Max(-home.Top, SessionRoot.ActualHeight - home.Bottom));
        HeaderBarOffset.X = x;
        HeaderBarOffset.Y = y;
        // Stored in a static field, so every session window opens its bar at the last position
        // chosen in any of them.
        s_barOffset = new Vector(x, y);
    }

    private void KeepBarInside()
    {
        SetBarOffset(new Vector(HeaderBarOffset.X, HeaderBarOffset.Y));
    }

    private void OnHeaderBarMouseMove(object sender, MouseEventArgs e)
    {
        // No captions while dragging the bar.
        if (_gripStart.HasValue)
        {
            HideCaption();
            return;
        }
        ShowCaption(CaptionTargetAt(e.GetPosition(HeaderBar)));
    }

    private void OnHeaderBarMouseLeave(object sender, MouseEventArgs e)
    {
        HideCaption();
    }

    /// <summary>
    /// Walks up from the hit visual to the nearest element whose Tag is a string, so a hit on a
    /// glyph inside a button finds the button.
    /// </summary>
    private FrameworkElement? CaptionTargetAt(Point point)
    {
        var hit = VisualTreeHelper.HitTest(HeaderBar, point)?.VisualHit;
        for (var node = hit; node != null && node != HeaderBar; node = VisualTreeHelper.GetParent(node))
        {
            if (node is FrameworkElement { Tag: string } element)
                return element;
        }
        return null;
    }

    /// <summary>
    /// Captions live in Tag; if the changed element is the one showing, the cached target is
    /// cleared and the caption is rebuilt with the new text.
    /// </summary>
    private void SetCaption(FrameworkElement element, string caption)
    {
        element.Tag = caption;
        if (_captionTarget == element)
        {
            _captionTarget = null;
            ShowCaption(element);
        }
    }

    private void ShowCaption(FrameworkElement? target)
    {
        // An element with no string Tag, or one that is hidden, hides the caption.
        if (target?.Tag is not string caption || !target.IsVisible)
        {
            HideCaption();
            return;
        }
        if (_captionTarget == target) return;
        _captionTarget = target;
        HoverCaptionText.Text = caption;
        HoverCaption.Visibility = Visibility.Visible;
        // The margin is cleared before measuring so that the old offset cannot affect the desired
        // size.
        HoverCaption.Margin = default;
        HoverCaption.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        var size = HoverCaption.DesiredSize;
        var bounds = target.TransformToAncestor(SessionRoot).TransformBounds(new Rect(target.RenderSize));
        // Centred 6 px below the target and flipped 6 px above it when it would pass the bottom;
        // for example, a 120-wide caption under a 40-wide button at x 200 gets left 160, clamped
        // inside the area.
        var left = bounds.Left + (bounds.Width - size.Width) / 2;
        var top = bounds.Bottom + 6;
        if (top + size.Height > SessionRoot.ActualHeight)
            top = bounds.Top - 6 - size.Height;
        left = Math.Clamp(left, 0, Math.Max(0, SessionRoot.ActualWidth - size.Width));
        HoverCaption.Margin = new Thickness(left, Math.Max(0, top), 0, 0);
    }

    private void HideCaption()
    {
        _captionTarget = null;
        HoverCaption.Visibility = Visibility.Collapsed;
    }

    private void OnFullscreenClicked(object sender, RoutedEventArgs e)
    {
        if (IsFullscreen)
            ExitFullscreen();
        else
            EnterFullscreen();
    }

    /// <summary>
    /// Navigation is ignored during a JPEG fallback reconnect, which would otherwise race with the
    /// reconnect's SwitchToAsync.
    /// </summary>
    private void OnPrevClicked(object sender, RoutedEventArgs e)
    {
        if (!_fallingBack) NavigateRequested?.Invoke(this, false);
    }

    private void OnNextClicked(object sender, RoutedEventArgs e)
    {
        if (!_fallingBack) NavigateRequested?.Invoke(this, true);
    }

    private async void OnDisconnectClicked(object sender, RoutedEventArgs e)
    {
        await TeardownAsync();
        if (!_closed) Close();
    }

    /// <summary>
    /// Runs on link threads for the relay, the direct TCP link and, through OnPunchFrameReceived,
    /// the punched link. FromCurrentLink accepts only the current relay or TCP link as sender.
    /// </summary>
    private void OnFrameReceived(object? sender, ChannelDataEventArgs e)
    {
        bool FromCurrentLink() =>
            sender != null &&
            (ReferenceEquals(sender, Volatile.Read(ref _link)) || ReferenceEquals(sender, Volatile.Read(ref _directLink)));

        // File and clipboard frames are not checked against the current link; each simply reaches
        // whichever client is installed, or none.
        if (e.Channel == ChannelType.File)
        {
            _files?.OnFrame(e.Payload);
            return;
        }
        if (e.Channel == ChannelType.Clipboard)
        {
            _clip?.OnFrame(e.Payload);
            return;
        }
        if (e.Channel == ChannelType.Audio)
        {
            if (FromCurrentLink()) _audio.OnFrame(e.Payload);
            return;
        }
        if (e.Channel == ChannelType.DirectSignal)
        {
            HandleDirectSignal(e.Payload);
            return;
        }
        if (e.Channel == ChannelType.Control)
        {
            // Control payloads are tried against each known message type in turn; anything
            // unrecognised is handed to the latency-reply reader, which ignores what it cannot
            // parse.
            if (VideoBitrateNotice.TryParse(e.Payload.Span, out _))
            {
                _videoWorker.OnBitrateNotice(e.Payload, Volatile.Read(ref _generation));
                return;
            }
            if (AudioStatus.TryParse(e.Payload.Span, out var audioStatus))
            {
                if (FromCurrentLink()) _audio.OnStatus(audioStatus);
                return;
            }
            if (DisplayList.TryParse(e.Payload.Span, out var displays))
            {
                if (FromCurrentLink()) _displays.OnList(displays);
                return;
            }
            if (ScreenWaitNotice.TryParse(e.Payload.Span, out var waitState))
            {
                OnScreenWait(waitState);
                return;
            }
            OnLatencyReply(e.Payload.Span);
            return;
        }
        // The stamp is read before queueing, so the worker can drop the frame if a switch happens
        // while it waits.
        if (e.Channel == ChannelType.Video)
        {
            var stamp = Volatile.Read(ref _generation);
            if (FromCurrentLink())
            {
                if (VideoFrame.TryParse(e.Payload, out var video))
                    _quality.OnVideoFrame(QualityNowUs(), video.PtsUs, e.Payload.Length, video.IsKeyFrame);
                ClearScreenWaitOnFrame();
                _videoWorker.Enqueue(e.Payload, stamp);
            }
            return;
        }
        if (e.Channel != ChannelType.Screen) return;

        // A malformed screen frame is dropped; only ArgumentException from deserializing is
        // expected.
        ScreenFrame frame;
        try
        {
            frame = ScreenFrame.Deserialize(e.Payload);
        }
        catch (ArgumentException)
        {
            return;
        }
        Interlocked.Increment(ref _framesInWindow);
        _videoWorker.OnScreenFrame();
        ClearScreenWaitOnFrame();
        // The newest frame overwrites any undecoded one, and the CompareExchange starts the decode
        // loop only when it is not already running.
        Volatile.Write(
            ref _pendingFrame,
            new PendingFrame(frame.Jpeg.ToArray(), frame.Width, frame.Height, Volatile.Read(ref _generation)));
        if (Interlocked.CompareExchange(ref _decoding, 1, 0) == 0)
            _ = Task.Run(DecodePendingAsync);
    }

    /// <summary>
    /// WaitingForScreen shows an Info note, which has no timeout; Ready hides it only if this call
    /// is the one that flips the flag from 1 to 0.
    /// </summary>
    private void OnScreenWait(ScreenWaitState state)
    {
        if (state == ScreenWaitState.WaitingForScreen)
        {
            Volatile.Write(ref _screenWaitShown, 1);
            ManagerLog.Warn($"[화면] {Slot}번 원격 PC 가 첫 화면을 보내지 못한다 — 모니터 절전 의심, Agent 가 화면을 깨우는 중");
            Dispatcher.BeginInvoke(() =>
            {
                if (!_closed && Volatile.Read(ref _screenWaitShown) == 1)
                    ShowClipNote(ClipNoticeKind.Info, ScreenWaitText);
            });
            return;
        }
        if (state == ScreenWaitState.Ready && Interlocked.Exchange(ref _screenWaitShown, 0) == 1)
        {
            ManagerLog.Info($"[화면] {Slot}번 원격 PC 화면이 깨어났다");
            Dispatcher.BeginInvoke(HideScreenWaitNote);
        }
    }

    /// <summary>
    /// The plain read keeps the common case, with no note showing, free of interlocked writes; the
    /// Exchange makes sure only one thread posts the hide.
    /// </summary>
    private void ClearScreenWaitOnFrame()
    {
        if (Volatile.Read(ref _screenWaitShown) == 1 && Interlocked.Exchange(ref _screenWaitShown, 0) == 1)
            Dispatcher.BeginInvoke(HideScreenWaitNote);
    }

    /// <summary>
    /// Removes the note only while it still shows the screen-wait text, leaving any newer message
    /// alone.
    /// </summary>
    private void HideScreenWaitNote()
    {
        if (ClipNote.Text == ScreenWaitText)
        {
            _clipNoteTimer.Stop();
            ClipNote.Text = string.Empty;
        }
    }

    /// <summary>1초마다 상태줄(핑·FPS)을 고치고 핑 측정을 보낸다.</summary>
    private void OnStatsTick(object? sender, EventArgs e)
    {
        StatsPanel.Visibility = _ui.Current.ShowSessionStats ? Visibility.Visible : Visibility.Collapsed;
        // The fps figure adds JPEG frames received to H.264 frames presented during the last
        // second.
        var presented = Interlocked.Exchange(ref _framesInWindow, 0) + _videoPresenter.TakePresentedCount();
        var active = HasActiveLink();
        var now = Stopwatch.GetTimestamp();
        var uiDriftMs = _lastStatsTick == 0
            ? 0
            : (int)(Stopwatch.GetElapsedTime(_lastStatsTick, now).TotalMilliseconds - 1000);
        _lastStatsTick = now;
        // The window of ping samples is taken before the next probe is sent, so it covers only the
        // previous second.
        LogPingIfBad(active, _pingMeter.Take(), uiDriftMs);
        if (active)
        {
            _pingMeter.OnSent();
            // The probe carries the current Stopwatch timestamp, which the reply returns to
            // OnLatencyReply.
            _ = SendActiveAsync(ChannelType.Control, LatencyProbe.Create(Stopwatch.GetTimestamp()));
        }

        var toolTip = active ? _statsToolTip + " · " + VideoModeText() : _statsToolTip;
        if (!Equals(StatsPanel.ToolTip, toolTip))
            StatsPanel.ToolTip = toolTip;

        var pingMs = Volatile.Read(ref _pingMs);
        // A ping is shown only if a reply came within PingStale; otherwise the text becomes "– ms"
        // and the light shows the unknown color.
        int? freshPing = pingMs != int.MinValue &&
                         Environment.TickCount64 - Interlocked.Read(ref _pingReplyTick) < PingStale.TotalMilliseconds
            ? pingMs
            : null;
        PingText.Text = freshPing is { } ms ? $"{ms} ms" : "– ms";
        FpsText.Text = $"{presented} fps";
        var light = PingLightBrush(freshPing);
        // The brushes are frozen singletons, so reference comparison is enough to skip redundant
        // assignments.
        if (PingLight.Fill != light)
            PingLight.Fill = light;
        LogQuality(active, presented, freshPing);
    }

    private static Brush PingLightBrush(int? pingMs) => pingMs switch
    {
        null => PingUnknownBrush,
        <= OkPingMs => PingGoodBrush,
        <= SlowPingMs => PingSlowBrush,
        _ => PingBadBrush,
    };

    private static readonly Brush PingGoodBrush = FrozenBrush(74, 222, 128);
    private static readonly Brush PingSlowBrush = FrozenBrush(255, 209, 102);
    private static readonly Brush PingBadBrush = FrozenBrush(255, 107, 107);
    private static readonly Brush PingUnknownBrush = FrozenBrush(255, 255, 255, 97);

    private static SolidColorBrush FrozenBrush(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// The optional alpha overload is what PingUnknownBrush uses; three-argument calls bind to the
    /// overload without the optional parameter.
    /// </summary>
    private static SolidColorBrush FrozenBrush(byte r, byte g, byte b, byte a = 255)
    {
        var brush = new SolidColorBrush(Color.FromArgb(a, r, g, b));
        brush.Freeze();
        return brush;
    }

    /// <summary>핑이 나쁘거나 UI 타이머가 밀렸으면 원인 단서를 로그에 남긴다.</summary>
    private void LogPingIfBad(bool active, PingWindow ping, int uiDriftMs)
    {
        var uiStalled = uiDriftMs >= UiStallMs;
        if (!active || !(ping.LooksBad || uiStalled)) return;
        var path = _directLink is { IsConnected: true } ? "직접" : "서버 경유";
        ManagerLog.Info(
            $"[핑] 나쁨 {Slot}번 {path} {ping.Describe()} · UI 타이머 {(uiStalled ? uiDriftMs + "ms 밀림" : "정상")}" +
            $" · GC {GC.CollectionCount(0)}/{GC.CollectionCount(1)}/{GC.CollectionCount(2)}회(누적) 멈춤 합계 {GC.GetTotalPauseDuration().TotalMilliseconds:0}ms" +
            $" · 스레드풀 대기 {ThreadPool.PendingWorkItemCount}건" +
            $" · {SystemProbe.PowerText()} · {SystemProbe.NetworkText()}");
        // Wi-Fi details are gathered at most once per minute, off the UI thread, and logged only
        // when the text is not empty.
        var tick = Environment.TickCount64;
        if (tick - Interlocked.Read(ref _wifiLoggedTick) >= WifiLogInterval.TotalMilliseconds)
        {
            Interlocked.Exchange(ref _wifiLoggedTick, tick);
            _ = Task.Run(async () =>
            {
                var wifi = await SystemProbe.WifiTextAsync().ConfigureAwait(false);
                if (wifi.Length > 0)
                    ManagerLog.Info("[핑] Wi-Fi 상태 — " + wifi);
            });
        }
    }

    /// <summary>
    /// Microseconds since the window was created, on the same scale as the quality meter's frame
    /// timestamps.
    /// </summary>
    private long QualityNowUs() => _qualityClock.Elapsed.Ticks / 10L;

    private void LogQuality(bool active, int presented, int? pingMs)
    {
        var path = _directLink is { IsConnected: true } ? "직접" : "서버 경유";
        var generation = Volatile.Read(ref _generation);
        // After a path or generation change the meter is reset and this tick logs nothing, so one
        // window never mixes two links.
        if (path != _qualityPath || generation != _qualityGeneration)
        {
            _qualityPath = path;
            _qualityGeneration = generation;
            _quality.Reset(QualityNowUs());
            return;
        }
        var now = QualityNowUs();
        var window = _quality.TakeWindow(now);
        if (!active || window.Frames == 0) return;
        var bad = window.LooksBad(presented, pingMs);
        // Normal lines are written at most once a minute (60,000,000 µs); a window that looks bad
        // is logged at once.
        if (!bad && _qualityLoggedUs >= 0 && now - _qualityLoggedUs < QualityNormalLogInterval.Ticks / 10L) return;
        _qualityLoggedUs = now;
        ManagerLog.Info(
            $"[품질]{(bad ? " 나쁨" : "")} {Slot}번 {path} 수신 {window.Frames}장(키 {window.KeyFrames}) {window.Kbps}kbps · 그림 {presented}fps" +
            $" · 줄 지연 평균 {window.AvgExtraDelayMs}/최대 {window.MaxExtraDelayMs}ms · 최대 간격 {window.MaxGapMs}ms" +
            $" · 핑 {(pingMs is { } ms ? ms + "ms" : "–")}");
    }

    private void OnLatencyReply(ReadOnlySpan<byte> payload)
    {
        // RTT is measured from the echoed Stopwatch timestamp; values below zero or above 30 s are
        // treated as junk and ignored.
        if (!LatencyProbe.TryReadToken(payload, out var sentAt)) return;
        var rtt = Stopwatch.GetElapsedTime(sentAt);
        if (rtt < TimeSpan.Zero || rtt > TimeSpan.FromSeconds(30)) return;
        _pingMeter.OnReply((int)Math.Round(rtt.TotalMilliseconds));
        Volatile.Write(ref _pingMs, (int)Math.Round(rtt.TotalMilliseconds));
        Interlocked.Exchange(ref _pingReplyTick, Environment.TickCount64);
    }

    /// <summary>가장 최근 JPEG 프레임만 풀어 화면에 올린다 — 밀린 프레임은 건너뛴다.</summary>
    private async Task DecodePendingAsync()
    {
        while (true)
        {
            var pending = Interlocked.Exchange(ref _pendingFrame, null);
            if (pending != null)
            {
                try
                {
                    // Frames from an earlier generation are skipped before the costly decode.
                    if (pending.Generation != Volatile.Read(ref _generation)) continue;
                    var bmp = FrameDecoder.TryDecode(pending.Jpeg);
                    if (bmp == null) continue;
                    await Dispatcher.InvokeAsync(() =>
                    {
                        // Checked again on the UI thread: a switch may have happened during
                        // decode, and a JPEG must not replace a running H.264 picture.
                        if (pending.Generation != _generation || _videoWorker.VideoActive) return;
                        _frameWidth = pending.Width;
                        _frameHeight = pending.Height;
                        ScreenImage.Source = bmp;
                    });
                }
                catch (Exception)
                {
                }
                continue;
            }
            Volatile.Write(ref _decoding, 0);
            if (Volatile.Read(ref _pendingFrame) == null || Interlocked.CompareExchange(ref _decoding, 1, 0) != 0)
                break;
        }
    }

    /// <summary>
    /// The presenter reuses the same bitmap, so Source is assigned only when the bitmap object
    /// changes.
    /// </summary>
    private void ShowVideoFrame(WriteableBitmap bitmap, int width, int height)
    {
        _frameWidth = width;
        _frameHeight = height;
        if (ScreenImage.Source != bitmap)
            ScreenImage.Source = bitmap;
    }

    private void SendVideoControl(ReadOnlyMemory<byte> payload)
    {
        // Control messages from a worker whose stamp is no longer the current generation are
        // dropped; send failures are only logged.
        if (_videoWorker.ActiveStamp != Volatile.Read(ref _generation)) return;
        _ = SendActiveAsync(ChannelType.Control, payload).ContinueWith(
            t => ManagerLog.Warn($"[영상] {Slot}번 제어 메시지를 보내지 못했다: {t.Exception?.GetBaseException().Message}"),
            CancellationToken.None,
            TaskContinuationOptions.OnlyOnFaulted,
            TaskScheduler.Default);
    }

    /// <summary>
    /// Returns true when a connected direct TCP link existed, so the caller knows traffic is
    /// leaving it; the dispose happens on the UI thread only if that link is still the current one.
    /// </summary>
    private bool TryEscapeDirectLink(string reason)
    {
        var direct = Volatile.Read(ref _directLink);
        if (direct is not { IsConnected: true }) return false;
        ManagerLog.Warn($"[직접] {Slot}번 {reason} — 직접 연결을 내리고 서버 경유로 받는다");
        _ = Dispatcher.InvokeAsync(() =>
        {
            if (_directLink == direct)
                _ = DisposeDirectLinkAsync(direct);
        });
        return true;
    }

    private void OnVideoFallback(string reason)
    {
        // The active stamp is captured on the calling thread, so the fallback can tell whether the
        // session it belongs to is still current.
        var stamp = _videoWorker.ActiveStamp;
        _ = Dispatcher.InvokeAsync(() => FallBackToJpegAsync(reason, stamp));
    }

    /// <summary>
    /// Marks the slot as JPEG-only and reconnects the same PC while keeping the last picture; stale
    /// stamps, a closed window and re-entry are ignored.
    /// </summary>
    private async Task FallBackToJpegAsync(string reason, int? stamp)
    {
        if (_closed || _fallingBack || stamp != Volatile.Read(ref _generation)) return;
        _fallingBack = true;
        var slot = Slot;
        _jpegOnlySlots.Add(slot);
        ManagerLog.Warn($"[영상] {slot}번 JPEG 로 내려가 다시 연결한다: {reason}");
        ShowClipNote(ClipNoticeKind.Warning, "영상 방식을 쓸 수 없어 기본 방식으로 다시 연결합니다");
        var switchNumber = 0;
        try
        {
            // SwitchToAsync increments _switchCount before its first await, so reading it right
            // after the call gives this reconnect's number.
            var switching = SwitchToAsync(slot, DisplayName, MainWindow.NavigateRetryWindow, keepScreen: true);
            switchNumber = _switchCount;
            await switching;
        }
        catch (Exception ex)
        {
            var message = MainWindow.ConnectFailureMessage(ex);
            ManagerLog.Warn($"[영상] {slot}번 JPEG 로 다시 붙지 못했다: {message}");
            // The failure is shown only when the policy, given both switch numbers and both slots,
            // decides this reconnect is still the window's current one.
            if (VideoFallbackPolicy.ShouldShowReconnectFailure(_closed, slot, Slot, switchNumber, _switchCount))
            {
                ClipNote.Text = string.Empty;
                ShowConnectFailure(message);
            }
        }
        finally
        {
            // The note timer is restarted after the reconnect, so the warning about the fallback
            // stays its full lifetime from that point.
            _fallingBack = false;
            if (!_closed && ClipNote.Text.Length > 0)
            {
                _clipNoteTimer.Stop();
                _clipNoteTimer.Start();
            }
        }
    }

    private static bool DiagnosticSwitch(string name) => Environment.GetEnvironmentVariable(name) == "1";

    /// <summary>
    /// Bumps the generation before ending the worker, so frames already in flight fail their stamp
    /// checks.
    /// </summary>
    private void StopVideo()
    {
        Interlocked.Increment(ref _generation);
        _videoWorker.End();
        _videoPresenter.Reset();
    }

    private string VideoModeText()
    {
        if (!_videoWorker.VideoActive) return "JPEG";
        return _videoWorker.DecoderKind == VideoDecoderKind.Software ? "H.264(소프트웨어)" : "H.264(하드웨어)";
    }

    /// <summary>표시 크기가 두 번 연속 같으면(안정) 원격에 알린다 — 같은 값은 주기적으로만 다시 보낸다.</summary>
    private void SendViewportHintIfNeeded()
    {
        // Nothing is sent until a frame has set the frame size and the window is loaded.
        if (_frameWidth <= 0 || !IsLoaded) return;
        var dpi = VisualTreeHelper.GetDpi(this);
        var width = (int)Math.Round(ScreenImage.ActualWidth * dpi.DpiScaleX);
        var height = (int)Math.Round(ScreenImage.ActualHeight * dpi.DpiScaleY);
        if (width <= 0 || height <= 0) return;
        var hint = new ViewportHint(width, height);
        var stable = hint == _candidateViewport;
        _candidateViewport = hint;
        if (!stable) return;
        var refreshDue = DateTime.UtcNow - _lastViewportSent >= ViewportRefresh;
        if (hint == _lastViewport && !refreshDue) return;
        _lastViewport = hint;
        _lastViewportSent = DateTime.UtcNow;
        _ = SendActiveAsync(ChannelType.Control, hint.Serialize());
    }

    private void HandleDirectSignal(ReadOnlyMemory<byte> payload)
    {
        string json;
        try
        {
            // A payload that cannot be read as UTF-8 text is dropped.
            json = Encoding.UTF8.GetString(payload.Span);
        }
        catch (Exception)
        {
            return;
        }
        var type = DirectSignal.PeekType(json);
        // With the relay-only switch set, or when view-only mode forbids upgrades, every direct
        // offer is ignored.
        if (RelayOnly) return;
        if (!_viewOnly.AllowsDirectUpgrade) return;
        // A UDP punch offer starts RunPunchAsync through DrivePunchAsync; direct-candidates go to
        // SessionUpgrade, which calls back into TryEstablishDirectAsync.
        if (type == "punch-offer")
        {
            PunchOfferMessage offer;
            try
            {
                offer = DirectSignal.Deserialize<PunchOfferMessage>(json);
            }
            catch (Exception)
            {
                return;
            }
            _ = DrivePunchAsync(offer);
            return;
        }
        if (type != "direct-candidates") return;
        DirectCandidatesMessage candidates;
        try
        {
            candidates = DirectSignal.Deserialize<DirectCandidatesMessage>(json);
        }
        catch (Exception)
        {
            return;
        }
        _ = DriveUpgradeAsync(candidates);
    }

    /// <summary>
    /// Errors from the upgrade attempt are swallowed so the unawaited task cannot surface them.
    /// </summary>
    private async Task DriveUpgradeAsync(DirectCandidatesMessage msg)
    {
        try
        {
            await _upgrade.OnCandidatesAsync(msg.Nonce, msg.Endpoints).ConfigureAwait(false);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>조종 전환: 서버 경유가 기본이고, 상대가 직접 연결 후보를 주면 TCP 직접 연결을 시도한다.</summary>
    private async Task<bool> TryEstablishDirectAsync(string nonceBase64, IReadOnlyList<string> endpoints)
    {
        byte[] nonce;
        try
        {
            nonce = Convert.FromBase64String(nonceBase64);
        }
        catch (FormatException)
        {
            return false;
        }
        // TCP punching is tried only with a real TCP probe and at least one public candidate; the
        // connect budget is then TcpPunchTimeout instead of DirectConnectTimeout.
        var punchable = _tcpReflexiveProbe is not NullTcpReflexiveProbe &&
                        TcpPunchTargets.FromPublicCandidates(endpoints).Count > 0;
        using var connectBudget = new CancellationTokenSource(punchable ? TcpPunchTimeout : DirectConnectTimeout);
        // Captured before any await, so a switch to another PC during connecting or handshaking
        // makes the final check fail.
        var stamp = Volatile.Read(ref _generation);
        Stream? stream;
        try
        {
            if (punchable)
                stream = await ConnectOrPunchAsync(nonceBase64, endpoints, connectBudget.Token).ConfigureAwait(false);
            else
                stream = await DirectConnector.ConnectAsync(endpoints, DirectConnectTimeout, connectBudget.Token).ConfigureAwait(false);
        }
        catch (Exception)
        {
            return false;
        }
        if (stream == null) return false;

        // A separate 5 s budget covers the handshake and the direct-switch send.
        using var budget = new CancellationTokenSource(DirectConnectTimeout);
        DirectSessionLink link;
        try
        {
            link = await DirectSessionLink.EstablishAsync(stream, _keyExchange, _cipher, nonce, budget.Token).ConfigureAwait(false);
        }
        catch (Exception)
        {
            stream.Dispose();
            return false;
        }
        // View-only, teardown or a switch to another PC may have started during the handshake, and
        // a direct link must not be installed then.
        if (_closed || _teardown.Started || stamp != Volatile.Read(ref _generation) || !_viewOnly.AllowsDirectUpgrade)
        {
            await DisposeDirectLinkAsync(link).ConfigureAwait(false);
            return false;
        }
        link.FrameReceived += OnFrameReceived;
        link.Closed += OnDirectLinkClosed;
        // The peer address is known only when the stream is a NetworkStream; other streams leave
        // it null.
        _directPeerIp = PeerAddress((stream as NetworkStream)?.Socket.RemoteEndPoint);
        _directLink = link;
        link.Stats.StartReporting($"Manager {Slot}번 직접");
        NotifyLinkMode();
        // Tells the remote side to move its traffic to this link; a failed send is ignored and the
        // link stays installed.
        try
        {
            var json = DirectSignal.Serialize(new DirectSwitchMessage("direct-switch"));
            await link.SendAsync(ChannelType.DirectSignal, Encoding.UTF8.GetBytes(json), budget.Token).ConfigureAwait(false);
        }
        catch (Exception)
        {
        }
        // Lets the video worker restart decoding for the new path within the same generation.
        _videoWorker.OnLinkSwitched(stamp);
        return true;
    }

    /// <summary>직접 접속과 TCP 동시 연결(펀칭)을 함께 시도해 먼저 선 쪽을 쓴다.</summary>
    private async Task<Stream?> ConnectOrPunchAsync(string nonceBase64, IReadOnlyList<string> endpoints, CancellationToken ct)
    {
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var attempts = new List<Task<Stream?>>
        {
            DirectConnector.ConnectAsync(endpoints, DirectConnectTimeout, linked.Token),
            PunchAsync(nonceBase64, endpoints, linked.Token),
        };
        try
        {
            while (attempts.Count > 0)
            {
                var done = await Task.WhenAny(attempts).ConfigureAwait(false);
                attempts.Remove(done);
                Stream? stream;
                try
                {
                    stream = await done.ConfigureAwait(false);
                }
                catch (Exception)
                {
                    continue;
                }
                if (stream != null) return stream;
            }
            return null;
        }
        finally
        {
            await linked.CancelAsync().ConfigureAwait(false);
            // Streams that the losing attempts complete with after cancellation are disposed, so
            // no socket is left open.
            foreach (var attempt in attempts)
            {
                _ = attempt.ContinueWith(
                    t => t.Result?.Dispose(),
                    CancellationToken.None,
                    TaskContinuationOptions.NotOnFaulted | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously,
                    TaskScheduler.Default);
            }
        }
    }

    /// <summary>
    /// Reserves a local port, learns its public address, sends that address to the peer over the
    /// relay, and then connects to the peer's public candidates from the same port at the same time
    /// as the peer.
    /// </summary>
    private async Task<Stream?> PunchAsync(string nonceBase64, IReadOnlyList<string> endpoints, CancellationToken ct)
    {
        var targets = TcpPunchTargets.FromPublicCandidates(endpoints);
        var relay = _link;
        // Without public targets or a connected relay to carry the peer message, this side of the
        // race returns null at once.
        if (targets.Count == 0 || relay is not { IsConnected: true }) return null;
        using var reservation = TcpPuncher.Reserve();
        var reflexive = await _tcpReflexiveProbe.QueryAsync(reservation.Port, TcpReflexiveTimeout, ct).ConfigureAwait(false);
        if (reflexive == null || ct.IsCancellationRequested) return null;
        try
        {
            var json = DirectSignal.Serialize(new TcpPunchPeerMessage("tcp-punch-peer", nonceBase64, [reflexive]));
            await relay.SendAsync(ChannelType.DirectSignal, Encoding.UTF8.GetBytes(json), ct).ConfigureAwait(false);
        }
        catch (Exception)
        {
            return null;
        }
        return await TcpPuncher.ConnectAsync(reservation.Port, targets, TcpPunchTimeout, TcpPuncher.DefaultAttemptTimeout, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Invoke is synchronous, so the link is fully detached before the Closed handler returns.
    /// </summary>
    private void OnDirectLinkClosed(object? sender, EventArgs e)
    {
        Dispatcher.Invoke(DetachDirectLink);
    }

    /// <summary>
    /// The field is cleared before the log and dispose, so other code sees no direct link from then
    /// on; SessionUpgrade is told in both cases, even when no link was set.
    /// </summary>
    private void DetachDirectLink()
    {
        var link = _directLink;
        _directLink = null;
        if (link != null)
        {
            link.FrameReceived -= OnFrameReceived;
            link.Closed -= OnDirectLinkClosed;
            if (!_closed)
                ManagerLog.Info($"[직접] {Slot}번 조종 직접 연결(TCP)이 끊겼다{(link.WriteStalled ? "(보내기가 막혀 닫음)" : "")} — 서버 경유로 받는다");
        }
        _upgrade.OnDirectClosed();
        NotifyLinkMode();
        if (link != null)
            _ = DisposeDirectLinkAsync(link);
    }

    private static async Task DisposeDirectLinkAsync(DirectSessionLink link)
    {
        try
        {
            await link.DisposeAsync().ConfigureAwait(false);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// A second offer that arrives while one punch runs is dropped rather than queued; all errors
    /// end the attempt quietly.
    /// </summary>
    private async Task DrivePunchAsync(PunchOfferMessage offer)
    {
        if (Interlocked.CompareExchange(ref _punchInFlight, 1, 0) != 0) return;
        try
        {
            await RunPunchAsync(offer).ConfigureAwait(false);
        }
        catch (Exception)
        {
        }
        finally
        {
            Volatile.Write(ref _punchInFlight, 0);
        }
    }

    /// <summary>UDP 펀칭: 후보를 모아 답하고, 구멍이 뚫리면 보안 연결을 세워 화면을 이 경로로 받는다.</summary>
    private async Task RunPunchAsync(PunchOfferMessage offer)
    {
        // Malformed offers and cases where a punch is not allowed end the attempt before any
        // socket is made.
        if (offer == null || offer.Nonce == null || offer.Endpoints == null || !CanStartPunch()) return;
        byte[] nonce;
        try
        {
            nonce = Convert.FromBase64String(offer.Nonce);
        }
        catch (FormatException)
        {
            return;
        }
        var relay = _link;
        if (relay is not { IsConnected: true }) return;
        // Teardown may already have disposed the lifetime source; that case counts as a stop
        // signal.
        CancellationToken ct;
        try
        {
            ct = _punchLifetime.Token;
        }
        catch (ObjectDisposedException)
        {
            return;
        }

        UdpDirectLink? link = null;
        // The UDP socket belongs to this method until UdpDirectLink.EstablishAsync returns a link;
        // the finally block disposes it in every other case.
        var client = UdpSockets.Create(null);
        try
        {
            // Local and server-reflexive candidates from the same socket are sent back as a
            // punch-answer, so the peer can probe the ports this socket uses.
            var candidates = await PunchCandidates.GatherAsync(
                client, new SystemLocalAddressSource(), _reflexiveProbe, ReflexiveTimeout, ct).ConfigureAwait(false);
            if (PunchAborted(ct)) return;
            var answer = DirectSignal.Serialize(new PunchAnswerMessage("punch-answer", candidates.Endpoints));
            await relay.SendAsync(ChannelType.DirectSignal, Encoding.UTF8.GetBytes(answer), ct).ConfigureAwait(false);
            if (PunchAborted(ct)) return;
            IPEndPoint? peer;
            try
            {
                // The probe token comes from the shared nonce; any punch error counts the same as
                // no peer.
                peer = await UdpPuncher.PunchAsync(
                    client, offer.Endpoints, PunchToken.Derive(nonce), PunchTimeout, UdpPuncher.DefaultProbeInterval, ct).ConfigureAwait(false);
            }
            catch (Exception)
            {
                peer = null;
            }
            if (peer == null || PunchAborted(ct)) return;
            // The handshake gets its own 5 s limit, linked to the punch lifetime so teardown still
            // cancels it.
            using var budget = CancellationTokenSource.CreateLinkedTokenSource(ct);
            budget.CancelAfter(PunchEstablishTimeout);
            link = await UdpDirectLink.EstablishAsync(
                client, peer, nonce, _keyExchange, _cipher, UdpLinkOptions.Default, budget.Token).ConfigureAwait(false);
        }
        finally
        {
            if (link == null) client.Dispose();
        }

        // Installing can fail if the session changed during the handshake; the link is then
        // disposed rather than leaked.
        if (!TryInstallPunchLink(link, out var firstScreen))
        {
            await DisposePunchLinkAsync(link).ConfigureAwait(false);
            return;
        }
        // The switch message repeats until the first Screen frame arrives or the switch window
        // ends; after that there is a further 3 s grace before the link is given up as silent.
        await SendSwitchUntilScreenAsync(link, firstScreen.Task, ct).ConfigureAwait(false);
        if (!firstScreen.Task.IsCompleted)
        {
            try
            {
                await firstScreen.Task.WaitAsync(PunchFirstScreenGrace, ct).ConfigureAwait(false);
            }
            catch (TimeoutException)
            {
                await AbandonPunchLinkAsync(link).ConfigureAwait(false);
                return;
            }
            catch (OperationCanceledException)
            {
                // Cancellation means teardown already took the link, so it is not abandoned or
                // reported here.
                return;
            }
        }
        // After the first screen the link is watched until it is replaced, cancelled or starved.
        await WatchPunchStarvationAsync(link, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Stops once another link takes the field, and abandons the link when no Screen frame has
    /// arrived within PunchStarvationTimeout.
    /// </summary>
    private async Task WatchPunchStarvationAsync(UdpDirectLink link, CancellationToken ct)
    {
        var timeoutMs = (long)PunchStarvationTimeout.TotalMilliseconds;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(PunchStarvationCheckInterval, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            lock (_punchGate)
            {
                if (_punchLink != link) break;
            }
            if (Environment.TickCount64 - Volatile.Read(ref _punchLastScreenTicks) >= timeoutMs)
            {
                await AbandonPunchLinkAsync(link).ConfigureAwait(false);
                return;
            }
        }
    }

    /// <summary>
    /// The release runs on the UI thread; punch-close is sent over the relay only when this call
    /// actually removed the link, so a link that someone else already released is not reported
    /// twice.
    /// </summary>
    private async Task AbandonPunchLinkAsync(UdpDirectLink link)
    {
        bool released;
        try
        {
            released = await Dispatcher.InvokeAsync(() => ReleasePunchLink(link, reportClosed: true)).Task.ConfigureAwait(false);
        }
        catch (Exception)
        {
            return;
        }
        if (!released) return;
        var relay = _link;
        if (relay is not { IsConnected: true }) return;
        try
        {
            using var budget = new CancellationTokenSource(PunchCloseSendTimeout);
            var json = DirectSignal.Serialize(new PunchCloseMessage("punch-close"));
            await relay.SendAsync(ChannelType.DirectSignal, Encoding.UTF8.GetBytes(json), budget.Token).ConfigureAwait(false);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// A punch is refused while closed, while view-only forbids upgrades, when TCP direct is
    /// already up, or when punching is stopped or a punched link exists.
    /// </summary>
    private bool CanStartPunch()
    {
        if (_closed || !_viewOnly.AllowsDirectUpgrade || _upgrade.Mode == ConnectMode.Direct || _directLink != null)
            return false;
        lock (_punchGate)
        {
            return !_punchStopped && _punchLink == null;
        }
    }

    private bool PunchAborted(CancellationToken ct) => ct.IsCancellationRequested || _closed;

    /// <summary>
    /// Repeats the CanStartPunch checks under the lock, since any of them may have changed during
    /// punching. Closed is subscribed before IsConnected is checked, so a close in between still
    /// reaches OnPunchLinkClosed.
    /// </summary>
    private bool TryInstallPunchLink(UdpDirectLink link, out TaskCompletionSource firstScreen)
    {
        firstScreen = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (_punchGate)
        {
            if (_punchStopped || _closed || _punchLink != null || !_viewOnly.AllowsDirectUpgrade ||
                _upgrade.Mode == ConnectMode.Direct || _directLink != null)
                return false;
            link.Closed += OnPunchLinkClosed;
            if (!link.IsConnected)
            {
                link.Closed -= OnPunchLinkClosed;
                return false;
            }
            _punchFirstScreen = firstScreen;
            // Seeds the starvation clock at install time, so the timeout counts from here rather
            // than from an older value.
            Volatile.Write(ref _punchLastScreenTicks, Environment.TickCount64);
            link.FrameReceived += OnPunchFrameReceived;
            _punchLink = link;
            NotifyLinkMode();
            return true;
        }
    }

    /// <summary>
    /// With a 100 ms interval and a 2 s window, this sends about 20 direct-switch messages at most;
    /// it stops early on the first screen, a send error, cancellation or a closed link.
    /// </summary>
    private static async Task SendSwitchUntilScreenAsync(UdpDirectLink link, Task firstScreen, CancellationToken ct)
    {
        var payload = Encoding.UTF8.GetBytes(DirectSignal.Serialize(new DirectSwitchMessage("direct-switch")));
        var deadline = DateTime.UtcNow + SwitchConfirmWindow;
        while (!firstScreen.IsCompleted && link.IsConnected && !ct.IsCancellationRequested && DateTime.UtcNow < deadline)
        {
            try
            {
                await link.SendAsync(ChannelType.DirectSignal, payload, ct).ConfigureAwait(false);
            }
            catch (Exception)
            {
                break;
            }
            try
            {
                await firstScreen.WaitAsync(SwitchRepeatInterval, ct).ConfigureAwait(false);
            }
            catch (TimeoutException)
            {
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    /// <summary>
    /// Only Screen frames count as a sign of life. TrySetResult succeeds once, so
    /// SessionUpgrade.OnPunched is called at most once per install, and only if the link is still
    /// current.
    /// </summary>
    private void OnPunchFrameReceived(object? sender, ChannelDataEventArgs e)
    {
        if (e.Channel != ChannelType.Screen) return;
        Volatile.Write(ref _punchLastScreenTicks, Environment.TickCount64);
        var firstScreen = _punchFirstScreen;
        if (firstScreen != null && firstScreen.TrySetResult() && sender is UdpDirectLink link)
        {
            Dispatcher.InvokeAsync(() =>
            {
                bool current;
                lock (_punchGate)
                {
                    current = _punchLink == link;
                }
                if (current) _upgrade.OnPunched();
            });
        }
        // Every frame, Screen or not, then goes through the normal routing.
        OnFrameReceived(sender, e);
    }

    private void OnPunchLinkClosed(object? sender, EventArgs e)
    {
        if (sender is UdpDirectLink link)
            Dispatcher.Invoke(() => ReleasePunchLink(link, reportClosed: true));
    }

    /// <summary>
    /// Returns false when the link is not the current one, which makes repeated releases of the
    /// same link harmless.
    /// </summary>
    private bool ReleasePunchLink(UdpDirectLink link, bool reportClosed)
    {
        lock (_punchGate)
        {
            if (_punchLink != link) return false;
            _punchLink = null;
            _punchFirstScreen = null;
        }
        NotifyLinkMode();
        link.FrameReceived -= OnPunchFrameReceived;
        link.Closed -= OnPunchLinkClosed;
        if (reportClosed) _upgrade.OnPunchClosed();
        _ = DisposePunchLinkAsync(link);
        return true;
    }

    private static async Task DisposePunchLinkAsync(UdpDirectLink link)
    {
        try
        {
            await link.DisposeAsync().ConfigureAwait(false);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Connection-mode changes are reported to the web API only when the options ask for it; report
    /// failures are ignored.
    /// </summary>
    private void ReportMode(ConnectMode mode)
    {
        if (_options.ReportConnectMode)
            _ = SendModeReportAsync(mode);
    }

    internal static string BuildTitle(string text, RemoteSessionOptions options) => text + " — " + options.AppTitle;

    private async Task SendModeReportAsync(ConnectMode mode)
    {
        try
        {
            var report = ConnectModeReport.For(Slot, mode, null);
            using var api = new DeviceApiClient(_webBaseUrl, await _authToken.GetAsync(default).ConfigureAwait(false));
            await api.ReportConnectModeAsync(report, default).ConfigureAwait(false);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// A punched UDP link does not count; only the relay or direct TCP link makes input, ping and
    /// clipboard sends possible.
    /// </summary>
    private bool HasActiveLink() => _directLink is { IsConnected: true } || _link is { IsConnected: true };

    /// <summary>
    /// Prefers direct TCP when connected and upgrades are allowed; with no link at all the send
    /// quietly completes, so callers such as input and ping never throw for that reason.
    /// </summary>
    private Task SendActiveAsync(ChannelType channel, ReadOnlyMemory<byte> payload, CancellationToken ct = default)
    {
        var direct = _directLink;
        if (direct is { IsConnected: true } && _viewOnly.AllowsDirectUpgrade)
            return direct.SendAsync(channel, payload, ct);
        var relay = _link;
        if (relay is not { IsConnected: true }) return Task.CompletedTask;
        return relay.SendAsync(channel, payload, ct);
    }

    private Task SendFileAsync(ReadOnlyMemory<byte> payload, CancellationToken ct) =>
        SendReliableAsync(ChannelType.File, payload, ct);

    private Task SendClipAsync(ReadOnlyMemory<byte> payload, CancellationToken ct) =>
        SendReliableAsync(ChannelType.Clipboard, payload, ct);

    /// <summary>
    /// Unlike SendActiveAsync, this throws when no link is connected. The link send itself gets no
    /// cancellation token; the caller's token goes only to LinkSendWait.Detached.
    /// </summary>
    private Task SendReliableAsync(ChannelType channel, ReadOnlyMemory<byte> payload, CancellationToken ct)
    {
        var direct = _directLink;
        if (direct is { IsConnected: true } && _viewOnly.AllowsDirectUpgrade)
            return LinkSendWait.Detached(direct.SendAsync(channel, payload, CancellationToken.None), ct);
        var relay = _link;
        if (relay is not { IsConnected: true })
            throw new InvalidOperationException("연결이 끊겼습니다.");
        return LinkSendWait.Detached(relay.SendAsync(channel, payload, CancellationToken.None), ct);
    }

    private void StartClipboard(RemoteFileClient files)
    {
        ManagerClipboard clip;
        StaClipboardAccess? access = null;
        try
        {
            // If construction fails, the clipboard access object made so far is disposed and a
            // warning note replaces clipboard sharing for this connection.
            access = new StaClipboardAccess();
            clip = new ManagerClipboard(
                access,
                new RemoteFileClipboardTransfers(files),
                SendClipAsync,
                () => ClipboardStaging.CreateSession(ClipboardStaging.DefaultParent("clip-in")),
                null);
        }
        catch (Exception)
        {
            try
            {
                access?.Dispose();
            }
            catch (Exception)
            {
            }
            ShowClipNote(ClipNoticeKind.Warning, "이 PC 에서 클립보드 공유를 시작하지 못했습니다.");
            return;
        }
        // Notices and status changes are marshalled to the UI thread and ignored if this clipboard
        // has since been replaced.
        clip.Notice += (_, n) => Dispatcher.BeginInvoke(() =>
        {
            if (_clip == clip) ShowClipNote(n.Kind, n.Text);
        });
        clip.StatusChanged += (_, _) => Dispatcher.BeginInvoke(ApplyClipStatus);
        _clip = clip;
        ObserveClipTask(clip, clip.StartAsync(true));
    }

    /// <summary>
    /// A warning is shown only while a link is active and the remote side reports clipboard sharing
    /// as unavailable with a message.
    /// </summary>
    private void ApplyClipStatus()
    {
        var clip = _clip;
        if (clip == null || !HasActiveLink()) return;
        if (!clip.RemoteAvailable && !string.IsNullOrEmpty(clip.RemoteMessage))
            ShowClipNote(ClipNoticeKind.Warning, clip.RemoteMessage);
    }

    /// <summary>
    /// Reading t.Exception marks a fault as observed; faulted starts produce a warning note, while
    /// successful or cancelled starts are left alone.
    /// </summary>
    private void ObserveClipTask(ManagerClipboard clip, Task task)
    {
        _ = task.ContinueWith(
            t =>
            {
                _ = t.Exception;
                ReportClipFault(clip);
            },
            CancellationToken.None,
            TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
    }

    private void ReportClipFault(ManagerClipboard clip)
    {
        Dispatcher.BeginInvoke(() =>
        {
            if (_clip == clip)
                ShowClipNote(ClipNoticeKind.Warning, "클립보드 공유 설정을 원격 PC 에 알리지 못했습니다. [클립보드] 를 껐다 켜 보세요.");
        });
    }

    /// <summary>Ctrl+V 로 파일을 붙여 넣을 때 — 파일을 먼저 원격 클립보드에 넣은 뒤 붙여 넣기 키를 보낸다.</summary>
    private bool TryHandlePaste(KeyEventArgs e)
    {
        var clip = _clip;
        // The paste path is skipped when clipboard use is not allowed, no link is active, or a
        // local TextBox has focus.
        if (clip == null || !_viewOnly.AllowsClipboard || !HasActiveLink() || Keyboard.FocusedElement is TextBox)
            return false;
        var decision = KeyForwarding.Classify(e.Key, e.SystemKey, e.ImeProcessedKey);
        IReadOnlyList<string> files = Array.Empty<string>();
        var pasting = clip.IsPasting;
        // Local files are looked up only for the V key and only when no paste is already running.
        var hasFiles = !pasting && decision.VirtualKey == PasteKeyPolicy.VkV && clip.TryGetPasteFiles(out files);
        // Swallow eats repeated Ctrl+V presses while a file paste is still running; Paste starts a
        // new one; anything else goes back to normal forwarding.
        switch (PasteKeyPolicy.Decide(decision, Keyboard.Modifiers, _heldKeys, e.IsRepeat, pasting, hasFiles))
        {
            case PasteKeyPolicy.Verdict.Swallow:
                e.Handled = true;
                if (!e.IsRepeat)
                    ShowClipNote(ClipNoticeKind.Info, "파일을 붙여 넣는 중입니다 — 끝나면 원격에 붙여 넣습니다.");
                return true;
            case PasteKeyPolicy.Verdict.Paste:
                e.Handled = true;
                _ = RunFilePasteAsync(clip, files);
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// The input epoch is captured at the start; if the user clicks, scrolls or types during the
    /// upload, the automatic Ctrl+V is replaced by a note asking them to paste on the remote.
    /// </summary>
    private async Task RunFilePasteAsync(ManagerClipboard clip, IReadOnlyList<string> files)
    {
        var epoch = _inputEpoch;
        CancellationTokenSource cts;
        try
        {
            // Linked to the clipboard lifetime so teardown cancels the upload; if that source is
            // already disposed, nothing is started.
            cts = CancellationTokenSource.CreateLinkedTokenSource(_clipLifetime.Token);
        }
        catch (ObjectDisposedException)
        {
            return;
        }
        _pasteCts = cts;
        PasteOutcome outcome;
        try
        {
            outcome = await clip.PasteFilesAsync(files, cts.Token);
        }
        finally
        {
            // Another paste may have replaced this token source, so the field is cleared only if
            // it still holds this one.
            if (_pasteCts == cts) _pasteCts = null;
            cts.Dispose();
        }
        if (PasteKeyPolicy.ShouldSendPaste(outcome.Ready, epoch, _inputEpoch, IsActive, HasActiveLink(), _closed))
            await SendPasteChordAsync();
        else if (outcome.Ready && !_closed && HasActiveLink())
            ShowClipNote(ClipNoticeKind.Success, "원격 PC 클립보드에 파일을 넣었습니다 — 원격에서 Ctrl+V 로 붙여 넣으세요.");
    }

    /// <summary>
    /// Only signals cancellation; RunFilePasteAsync disposes the source in its own finally block.
    /// </summary>
    private void CancelPaste()
    {
        var cts = _pasteCts;
        _pasteCts = null;
        if (cts == null) return;
        try
        {
            _ = cts.CancelAsync();
        }
        catch (ObjectDisposedException)
        {
        }
    }

    /// <summary>
    /// Sends the Ctrl+V key sequence built around the keys already held, under one shared 500 ms
    /// budget.
    /// </summary>
    private async Task SendPasteChordAsync()
    {
        if (!_viewOnly.AllowsInput) return;
        var chord = PasteKeyPolicy.ChordStart(_heldKeys);
        var ctrlDownSent = false;
        using var timeout = new CancellationTokenSource(HeldKeyReleaseTimeout);
        try
        {
            foreach (var (vk, down) in chord)
            {
                // VkLControl is the left Ctrl virtual key; the chord tracks whether it pressed Ctrl, so
                // Ctrl can be released if the chord failed part way.
                ctrlDownSent |= vk == PasteKeyPolicy.VkLControl && down;
                await SendActiveAsync(
                    ChannelType.Input,
                    new InputEvent(InputEventType.Key, 0, 0, vk, down ? 1 : 0).Serialize(),
                    timeout.Token);
            }
        }
        catch (Exception)
        {
        }
        // If the sequence pressed Ctrl but the policy says it was not released, Ctrl-up is sent
        // separately so the remote Ctrl is not left down.
        if (ctrlDownSent && PasteKeyPolicy.NeedsCtrlRelease(chord, _heldKeys))
            Send(new InputEvent(InputEventType.Key, 0, 0, PasteKeyPolicy.VkLControl, 0));
    }

    /// <summary>
    /// Info notes stay until replaced; Success and Warning notes clear after ClipNoteLifetime.
    /// </summary>
    private void ShowClipNote(ClipNoticeKind kind, string text)
    {
        ClipNote.Text = text;
        var brushKey = kind switch
        {
            ClipNoticeKind.Success => "SuccessBrush",
            ClipNoticeKind.Warning => "WarnBrush",
            _ => "MutedBrush",
        };
        ClipNote.SetResourceReference(TextBlock.ForegroundProperty, brushKey);
        _clipNoteTimer.Stop();
        if (kind != ClipNoticeKind.Info)
            _clipNoteTimer.Start();
    }

    private void OnAudioClicked(object sender, RoutedEventArgs e)
    {
        _audio.Toggle();
    }

    /// <summary>
    /// The menu is built afresh on each click and shown only when the remote PC reports two or more
    /// displays; checking an item asks the remote to switch to that display.
    /// </summary>
    private void OnDisplayClicked(object sender, RoutedEventArgs e)
    {
        var list = _displays.List;
        if (list == null || list.Displays.Count < 2) return;
        var menu = new ContextMenu { PlacementTarget = DisplayButton, Placement = PlacementMode.Bottom };
        for (var i = 0; i < list.Displays.Count; i++)
        {
            var index = i;
            var item = new MenuItem
            {
                Header = RemoteDisplays.Label(i, list.Displays[i]),
                IsCheckable = true,
                IsChecked = i == list.Selected,
            };
            item.Click += (_, _) => _displays.Select(index);
            menu.Items.Add(item);
        }
        menu.IsOpen = true;
    }

    /// <summary>
    /// The button appears only with two or more displays, and its caption names the selected one.
    /// </summary>
    private void UpdateDisplayButton()
    {
        var list = _displays.List;
        var multiple = list?.Displays is { Count: >= 2 };
        DisplayButton.Visibility = multiple ? Visibility.Visible : Visibility.Collapsed;
        SetCaption(
            DisplayButton,
            multiple
                ? "모니터 바꾸기 — 지금 " + RemoteDisplays.Label(list!.Selected, list.Displays[list.Selected])
                : "모니터 바꾸기");
    }

    private void UpdateAudioButton()
    {
        AudioButton.IsEnabled = _audio.IsAvailable;
        AudioButton.Content = _audio.Enabled ? AudioOnGlyph : AudioOffGlyph;
        AudioButton.Opacity = _audio.View == RemoteAudioView.Waiting ? 0.6 : 1;
        SetCaption(AudioButton, _audio.View switch
        {
            RemoteAudioView.On => "소리 끄기 (원격 PC 소리를 듣는 중)",
            RemoteAudioView.Waiting => "소리 켜는 중…",
            RemoteAudioView.Unsupported => "이 PC 는 소리를 지원하지 않습니다 — Agent 업데이트 필요",
            RemoteAudioView.NoRemoteDevice => "원격 PC 에 소리 장치가 없습니다 (누르면 끕니다)",
            RemoteAudioView.RemoteFailed => "원격 PC 소리를 가져오지 못했습니다 — 다시 시도 중 (누르면 끕니다)",
            RemoteAudioView.NoLocalDevice => "이 PC 에 재생 장치가 없습니다",
            _ => "소리 켜기 (원격 PC 소리 듣기)",
        });
    }

    /// <summary>
    /// A second click brings the existing file window forward, restoring it from minimized, instead
    /// of opening another one.
    /// </summary>
    private void OnFilesClicked(object sender, RoutedEventArgs e)
    {
        if (_files == null || !_viewOnly.AllowsFileTransfer) return;
        if (_fileWindow != null)
        {
            if (_fileWindow.WindowState == WindowState.Minimized)
                _fileWindow.WindowState = WindowState.Normal;
            _fileWindow.Activate();
            return;
        }
        var window = new FileTransferWindow(_files, Slot, DisplayName, _ui) { Owner = this };
        window.Closed += (_, _) =>
        {
            if (_fileWindow == window) _fileWindow = null;
        };
        _fileWindow = window;
        window.Show();
    }

    /// <summary>
    /// Fullscreen uses Fill stretching and windowed mode uses Uniform, so the matching mapper turns
    /// the pointer into remote coordinates; points outside the picture send nothing.
    /// </summary>
    private void OnScreenMouseMove(object sender, MouseEventArgs e)
    {
        var pos = e.GetPosition(ScreenImage);
        var normalized = IsFullscreen
            ? ScreenPointMapper.TryNormalizeFill(
                _frameWidth,
                _frameHeight,
                ScreenImage.ActualWidth,
                ScreenImage.ActualHeight,
                pos.X,
                pos.Y,
                out var nx,
                out var ny)
            : ScreenPointMapper.TryNormalize(
                _frameWidth,
                _frameHeight,
                ScreenImage.ActualWidth,
                ScreenImage.ActualHeight,
                pos.X,
                pos.Y,
                out nx,
                out ny);
        if (normalized)
            Send(new InputEvent(InputEventType.MouseMove, nx, ny, 0, 0));
    }

    private void OnScreenMouseDown(object sender, MouseButtonEventArgs e)
    {
        // Focus goes to the window so the following key events reach PreviewKeyDown; the epoch
        // bump tells a pending file paste that the user acted.
        Focus();
        _inputEpoch++;
        var (button, known) = MapButton(e.ChangedButton);
        if (known)
            Send(new InputEvent(InputEventType.MouseButton, 0, 0, button, 1));
        // The capture brings the release here even over the header bar or off the picture, so
        // the remote button is not left held down.
        ScreenImage.CaptureMouse();
    }

    private void OnScreenMouseUp(object sender, MouseButtonEventArgs e)
    {
        var (button, known) = MapButton(e.ChangedButton);
        if (known)
            Send(new InputEvent(InputEventType.MouseButton, 0, 0, button, 0));
        // Capture ends only when all three buttons are up, so releasing one button while another
        // is held still reports the second release here.
        if (Mouse.LeftButton == MouseButtonState.Released && Mouse.RightButton == MouseButtonState.Released &&
            Mouse.MiddleButton == MouseButtonState.Released)
            ScreenImage.ReleaseMouseCapture();
    }

    private void OnScreenMouseWheel(object sender, MouseWheelEventArgs e)
    {
        _inputEpoch++;
        Send(new InputEvent(InputEventType.MouseWheel, 0, 0, e.Delta, 0));
    }

    /// <summary>
    /// Keys typed into a local TextBox stay local. Tap keys send down and up together on the press,
    /// and both the press and the release are marked handled.
    /// </summary>
    private void ForwardKey(KeyEventArgs e, bool pressed)
    {
        if (!_viewOnly.AllowsInput || !HasActiveLink() || Keyboard.FocusedElement is TextBox) return;
        var decision = KeyForwarding.Classify(e.Key, e.SystemKey, e.ImeProcessedKey);
        switch (decision.Kind)
        {
            case KeyForwarding.Action.Ignore:
                return;
            case KeyForwarding.Action.Tap:
                if (pressed)
                {
                    _inputEpoch++;
                    Send(new InputEvent(InputEventType.Key, 0, 0, decision.VirtualKey, 1));
                    Send(new InputEvent(InputEventType.Key, 0, 0, decision.VirtualKey, 0));
                }
                e.Handled = true;
                return;
            default:
                // Alt+F4 는 이 창을 닫는 데 쓴다.
                if (pressed && decision.VirtualKey == KeyInterop.VirtualKeyFromKey(Key.F4) &&
                    (Keyboard.Modifiers & ModifierKeys.Alt) != 0)
                    return;
                if (ForwardKey(decision.VirtualKey, pressed))
                    e.Handled = true;
                return;
        }
    }

    /// <summary>
    /// A release is sent only for a key recorded as pressed, which prevents stray key-ups. Modifier
    /// presses do not count as user input for the paste epoch.
    /// </summary>
    private bool ForwardKey(int vk, bool pressed)
    {
        if (!_viewOnly.AllowsInput) return false;
        if (pressed)
        {
            SyncLockStateOnce(vk);
            _heldKeys.Add(vk);
            if (!IsModifier(vk)) _inputEpoch++;
        }
        else if (!_heldKeys.Remove(vk))
        {
            return false;
        }
        Send(new InputEvent(InputEventType.Key, 0, 0, vk, pressed ? 1 : 0));
        return true;
    }

    /// <summary>
    /// Once per activation or control handover, before the first forwarded key, the local Caps Lock
    /// state is sent. Pressing Caps Lock itself leaves the sync for a later key.
    /// </summary>
    private void SyncLockStateOnce(int vk)
    {
        var capsLock = KeyInterop.VirtualKeyFromKey(Key.CapsLock);
        if (_lockStateSynced || vk == capsLock) return;
        _lockStateSynced = true;
        Send(new InputEvent(InputEventType.LockState, 0, 0, capsLock, Keyboard.IsKeyToggled(Key.CapsLock) ? 1 : 0));
    }

    /// <summary>
    /// Hook creation errors are swallowed; keys then arrive only through the WPF key events.
    /// </summary>
    private void InstallKeyboardHook()
    {
        if (_keyboardHook != null) return;
        try
        {
            _keyboardHook = new LowLevelKeyboardHook(OnHookedKey);
        }
        catch (Exception)
        {
        }
    }

    private void RemoveKeyboardHook()
    {
        _keyboardHook?.Dispose();
        _keyboardHook = null;
    }

    /// <summary>
    /// Keys go to the remote only when the hook policy selects them, this window is active, a link
    /// exists and input is allowed; otherwise it returns false.
    /// </summary>
    private bool OnHookedKey(int vk, bool pressed, bool injected)
    {
        if (!KeyForwarding.ShouldHook(vk, injected, _ui.Current.ForwardAltKey) || !IsActive || !HasActiveLink() || !_viewOnly.AllowsInput)
            return false;
        return ForwardKey(vk, pressed);
    }

    /// <summary>
    /// Win32 virtual-key codes for Shift, Ctrl and Alt (0x10–0x12), the two Windows keys (0x5B,
    /// 0x5C) and their left/right variants (0xA0–0xA5).
    /// </summary>
    private static bool IsModifier(int vk) =>
        vk is (>= 0x10 and <= 0x12) or 0x5B or 0x5C or (>= 0xA0 and <= 0xA5);

    /// <summary>마우스 버튼 → Agent 가 주입할 버튼 코드.</summary>
    private enum MouseButtonCode
    {
        /// <summary>
        /// The numeric order 0, 1, 2 is what gets sent to the remote.
        /// </summary>
        Left,
        Right,
        Middle,
    }

    private static (int Button, bool Known) MapButton(MouseButton button) => button switch
    {
        MouseButton.Left => ((int)MouseButtonCode.Left, true),
        MouseButton.Right => ((int)MouseButtonCode.Right, true),
        MouseButton.Middle => ((int)MouseButtonCode.Middle, true),
        _ => (0, false),
    };

    /// <summary>
    /// An async void wrapper that does not wait: the input is serialized and handed to
    /// SendActiveAsync, and send errors are swallowed.
    /// </summary>
    private async void Send(InputEvent evt)
    {
        if (!_viewOnly.AllowsInput || !HasActiveLink()) return;
        try
        {
            await SendActiveAsync(ChannelType.Input, evt.Serialize());
        }
        catch (Exception)
        {
            // 끊김은 OnLinkClosed 가 처리한다.
        }
    }

    /// <summary>
    /// Marks the window as failed, blanks the screen with the message, and turns the disconnect
    /// button into a close button.
    /// </summary>
    public void ShowConnectFailure(string message)
    {
        IsFailed = true;
        ClearScreen(message);
        SetStatus("연결 실패", "DangerBrush");
        SetCaption(DisconnectButton, "이 창 닫기");
        DisconnectButton.IsEnabled = true;
    }

    public bool IsFailed { get; private set; }

    /// <summary>
    /// Invoke runs the cleanup on the UI thread before the link's Closed handler returns. The relay
    /// link object stays in _link, so a later TeardownAsync still disposes it.
    /// </summary>
    private void OnLinkClosed(object? sender, EventArgs e)
    {
        Dispatcher.Invoke(() =>
        {
            _heldKeys.Clear();
            ResetViewOnly();
            StopVideo();
            ClearScreen("연결이 끊겼습니다");
            SetStatus("연결 종료됨", "MutedBrush");
            NotifyLinkMode();
            SetCaption(DisconnectButton, "이 창 닫기");
            FilesButton.IsEnabled = false;
            _audio.OnControlLost();
            _displays.OnControlLost(pcChanged: false);
            CancelPaste();
            _fileWindow?.MarkDisconnected();
        });
    }

    /// <summary>
    /// Resets the frame size to zero, which also stops viewport hints and mouse mapping until a new
    /// frame arrives.
    /// </summary>
    private void ClearScreen(string placeholder)
    {
        ScreenImage.Source = null;
        _frameWidth = 0;
        _frameHeight = 0;
        Placeholder.Text = placeholder;
        Placeholder.Visibility = Visibility.Visible;
        Volatile.Write(ref _screenWaitShown, 0);
        HideScreenWaitNote();
    }

    /// <summary>
    /// Runs when a link exists, or when a teardown already started, so a late caller awaits the
    /// same run instead of returning early.
    /// </summary>
    private Task TeardownAsync()
    {
        if (_link != null || _teardown.Started)
            return _teardown.Run(TeardownCoreAsync);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Order matters: held keys are released while the links still work, then clipboard, files,
    /// direct TCP and the punched link are shut down, and the relay is disposed last.
    /// </summary>
    private async Task TeardownCoreAsync()
    {
        var link = _link;
        if (link == null) return;
        DisconnectButton.IsEnabled = false;
        ResetViewOnly();
        StopVideo();
        await ReleaseHeldKeysAsync();
        _clipNoteTimer.Stop();

        var clip = _clip;
        _clip = null;
        // The paste source is only forgotten here; cancelling _clipLifetime reaches it through its
        // linked token.
        _pasteCts = null;
        try
        {
            await _clipLifetime.CancelAsync();
        }
        catch (Exception)
        {
        }
        if (clip != null)
        {
            try
            {
                await clip.DisposeAsync();
            }
            catch (Exception)
            {
            }
        }

        FilesButton.IsEnabled = false;
        _audio.OnControlLost();
        _displays.OnControlLost(pcChanged: false);
        _fileWindow?.Close();
        var files = _files;
        _files = null;
        if (files != null)
        {
            try
            {
                await files.DisposeAsync();
            }
            catch (Exception)
            {
            }
        }

        var direct = _directLink;
        _directLink = null;
        if (direct != null)
        {
            direct.FrameReceived -= OnFrameReceived;
            direct.Closed -= OnDirectLinkClosed;
            await DisposeDirectLinkAsync(direct);
        }

        UdpDirectLink? punch;
        // Punching is stopped under the lock before cancelling, so an in-flight RunPunchAsync
        // cannot install a link after this point.
        lock (_punchGate)
        {
            _punchStopped = true;
            punch = _punchLink;
            _punchLink = null;
            _punchFirstScreen = null;
        }
        try
        {
            _punchLifetime.Cancel();
        }
        catch (Exception)
        {
        }
        if (punch != null)
        {
            punch.FrameReceived -= OnPunchFrameReceived;
            punch.Closed -= OnPunchLinkClosed;
            await DisposePunchLinkAsync(punch);
        }
        // Disposed here; SwitchToAsync creates a new source before any punch can start again.
        _punchLifetime.Dispose();

        _link = null;
        link.FrameReceived -= OnFrameReceived;
        link.Closed -= OnLinkClosed;
        link.ViewOnlyChanged -= OnLinkViewOnlyChanged;
        try
        {
            await link.DisposeAsync();
        }
        catch (Exception)
        {
        }
    }

    /// <summary>눌린 채 남은 키의 뗌을 원격에 보낸다.</summary>
    private async Task ReleaseHeldKeysAsync()
    {
        // The set is copied and cleared first, so keys are forgotten even when no link is up;
        // sending stops at the first failure or when the shared 500 ms budget runs out.
        if (_heldKeys.Count == 0) return;
        var keys = _heldKeys.ToArray();
        _heldKeys.Clear();
        if (!HasActiveLink()) return;
        using var timeout = new CancellationTokenSource(HeldKeyReleaseTimeout);
        foreach (var vk in keys)
        {
            try
            {
                await SendActiveAsync(ChannelType.Input, new InputEvent(InputEventType.Key, 0, 0, vk, 0).Serialize(), timeout.Token);
            }
            catch (Exception)
            {
                return;
            }
        }
    }

    /// <summary>
    /// Also puts the status text into the window title.
    /// </summary>
    private void SetStatus(string text, string brushKey)
    {
        StatusText.Text = text;
        StatusDot.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, brushKey);
        Title = BuildTitle(TitleText.Text + " · " + text, _options);
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // Fullscreen bounds would be the monitor's, so the placement is saved only in windowed
        // mode.
        if (!IsFullscreen)
            _ui.RememberPlacement(this, WindowRole.Session);
        base.OnClosing(e);
    }

    protected override async void OnClosed(EventArgs e)
    {
        // Set first so that async paths still running stop reconnecting or installing links.
        _closed = true;
        _statsTimer.Stop();
        RemoveKeyboardHook();
        try
        {
            await TeardownAsync();
        }
        finally
        {
            _videoWorker.Dispose();
            _videoPresenter.Reset();
        }
        base.OnClosed(e);
    }

    /// <summary>
    /// A latest-only JPEG waiting for decode, with its own byte copy and the generation it arrived
    /// in.
    /// </summary>
    private sealed record PendingFrame(byte[] Jpeg, int Width, int Height, int Generation);
}
