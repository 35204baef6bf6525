/*
 * Manages the manager's main window: it loads the device slot overview from the web API and keeps
 * one observable tile collection that feeds both the list and the monitor grid. It opens one
 * remote session window per slot and moves a window between slots for previous/next navigation. On
 * the monitor tab it streams preview thumbnails for the tiles that are actually visible.
 * SetSession must run first, because list loading, connecting and previews all return early while
 * the token or web base URL is missing. Shared dictionaries keyed by slot number tie the parts
 * together: sessions, previews, parked, opening and connectingSlots. The reordering and
 * listLoading flags keep server renumbering and list reloads from overlapping. Three dispatcher
 * timers drive the work: list refresh, preview pumping and the parked-subscription sweep.
 */
using System.Collections.ObjectModel;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using NorroFen.Client;
using NorroFen.Core;
using NorroFen.Security;
using NorroFen.Transport;

namespace NorroFen.Manager;

public partial class MainWindow : Window
{
    /// <summary>
    /// The sweep checks every 30 s against ParkedIdleMs of 600,000 ms, so a parked subscription
    /// closes between 10 and 10.5 minutes after it was parked.
    /// </summary>
    private static readonly TimeSpan ParkedSweepInterval = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Limits opening a preview connection, and is also added to the log-fetch and system-command
    /// limits because those open their own connection first.
    /// </summary>
    private static readonly TimeSpan PreviewOpenTimeout = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Period of the quiet list reload that runs while the list or monitor tab is shown.
    /// </summary>
    private static readonly TimeSpan ListRefreshInterval = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Retry window handed to a session's connect or switch when it inherits a placement or
    /// navigates; plain opens pass TimeSpan.Zero instead.
    /// </summary>
    internal static readonly TimeSpan NavigateRetryWindow = TimeSpan.FromSeconds(6);
    /// <summary>
    /// Prefers the signaling URL carried by the current token over the one given to SetSession, and
    /// builds a new Uri on every read.
    /// </summary>
    private Uri CurrentSignalingUrl => new(EndpointDefaults.ResolveSignalingUrl(authToken?.SignalingUrl ?? signalingUrl));

    private const int MaxUnchangedBackoffSeconds = 5;
    /// <summary>
    /// Passed to TryReaskDropped, which the pump calls only when the configured preview interval is
    /// below the legacy agent minimum.
    /// </summary>
    private const long PreviewReaskMs = 1000;
    /// <summary>
    /// Default retry delay after a failure, and the cap on the unchanged-frame backoff in
    /// OnPreviewFrame.
    /// </summary>
    private const long OfflineRetryMs = 5000;
    /// <summary>
    /// Used for "upgrade-required" and "denied" rejections, and as the delay between attempts for
    /// tiles the server does not list online.
    /// </summary>
    private const long PermanentRejectRetryMs = 60_000;
    /// <summary>
    /// Used when signaling rejects a preview with status "offline".
    /// </summary>
    private const long OfflineRejectRetryMs = 30_000;
    // 요청을 보낸 뒤 이 시간 안에 응답이 없으면 타일을 '응답 없음'으로 표시한다.
    private const long PreviewResponseTimeoutMs = 6000;

    // 접어 둔 구독이 이 시간 동안 재개되지 않으면 닫는다.
    private const long ParkedIdleMs = 600_000;
    /// <summary>
    /// Concurrent because OnPreviewFrame updates it from the subscription's callback, off the
    /// dispatcher; a changed frame removes the slot's count.
    /// </summary>
    private readonly ConcurrentDictionary<int, int> unchangedStreak = new();
    /// <summary>
    /// One collection bound to both SlotList and MonitorGrid, so selection flags on a tile are
    /// shared by both views; SyncTiles keeps it in ascending slot order.
    /// </summary>
    private readonly ObservableCollection<MonitorTile> tiles = [];
    /// <summary>
    /// Slots from the last load that are not over the limit; this set gates renaming, system
    /// commands and the agent log menu. It is replaced on each load.
    /// </summary>
    private HashSet<int> registeredSlots = [];
    private readonly IKeyExchange keyExchange;
    private readonly IAeadCipher cipher;
    private readonly UiSettings ui;
    /// <summary>
    /// Rebuilt whenever the preview output setting changes, so it always carries the current
    /// interval.
    /// </summary>
    private PreviewScheduler previewScheduler;
    /// <summary>
    /// Starts from the default resolution of a null URL until SetSession supplies one.
    /// </summary>
    private string signalingUrl = EndpointDefaults.ResolveSignalingUrl(null);

    /// <summary>
    /// At most one active preview subscription per slot; only tiles in this map take their online
    /// state from the preview rather than from the server list.
    /// </summary>
    private readonly Dictionary<int, PreviewSubscription> previews = [];
    // 탭을 벗어나거나 화면 밖으로 나간 타일의 직접 연결 구독. 돌아오면 연결을 다시 맺지 않고
    // 재사용한다. 일정 시간 재개되지 않으면 닫힌다.
    private readonly Dictionary<int, (PreviewSubscription Subscription, long ParkedMs)> parked = [];
    /// <summary>
    /// Slots with an OpenPreviewAsync in progress, so one slot never has two opens at once; each
    /// entry is removed in that method's finally.
    /// </summary>
    private readonly HashSet<int> opening = [];
    /// <summary>
    /// Created on the first park, stopped whenever the parked map becomes empty, and restarted by
    /// TryPark.
    /// </summary>
    private DispatcherTimer parkedTimer;
    /// <summary>
    /// Shared by every preview subscription this window opens; OnClosed disposes it after the
    /// subscriptions and sets the field to null.
    /// </summary>
    private PreviewDirectAcceptor previewAcceptor;
    private DispatcherTimer previewTimer;
    private DispatcherTimer listRefreshTimer;
    /// <summary>
    /// Reentrancy guard, so a timer reload that overlaps a manual one returns at once instead of
    /// running twice.
    /// </summary>
    private bool listLoading;
    private DisplacedDevicesWindow displacedWindow;
    /// <summary>
    /// Decides from each overview whether to pop up the displaced-device window or only raise the
    /// alarm count.
    /// </summary>
    private readonly DisplacedAlert displacedAlert = new();
    /// <summary>
    /// Latest overview, used when the banner or alarm is clicked.
    /// </summary>
    private DeviceOverview lastOverview;
    private System.Windows.Media.Animation.Storyboard alarmBlink;
    // 메인 창이 실제로 닫히는 중일 때만 true — 자식 창이 닫히며 새로고침하지 않도록 한다.
    private bool mainClosing;
    /// <summary>
    /// One session window per slot. During navigation a window is re-keyed to its target slot
    /// before the switch finishes, so window.Slot and its key can briefly differ.
    /// </summary>
    private readonly Dictionary<int, RemoteSessionWindow> sessions = [];
    /// <summary>
    /// Slots whose connect or switch is still running; used to refuse a second attempt for the same
    /// slot.
    /// </summary>
    private readonly HashSet<int> connectingSlots = [];
    /// <summary>
    /// One log viewer per slot; a second request focuses the existing window.
    /// </summary>
    private readonly Dictionary<int, LogViewerWindow> agentLogWindows = [];
    /// <summary>
    /// Cancels preview opens and requests when polling stops; StartPreviewPolling replaces it only
    /// once it has been cancelled.
    /// </summary>
    private CancellationTokenSource previewCts;
    /// <summary>
    /// True between StartPreviewPolling and StopPreviewPollingAsync; the pump and requests check it
    /// before each step.
    /// </summary>
    private bool previewPolling;
    /// <summary>
    /// Skips a timer tick while the previous pump is still awaiting requests.
    /// </summary>
    private bool tickBusy;
    /// <summary>
    /// Set by the application's SessionEnding event so OnClosing does not ask for confirmation.
    /// </summary>
    private bool sessionEnding;
    /// <summary>
    /// Once set, OnClosing no longer asks; SkipExitPrompt sets it, and so does the user's Yes.
    /// </summary>
    private bool exitConfirmed;
    private RenewingAccessToken authToken;
    private string webBaseUrl;
    /// <summary>
    /// True while CommitOrderAsync waits on the server; it blocks list loads, connects and
    /// navigation so no slot number is used mid-change.
    /// </summary>
    private bool reordering;

    public MainWindow(IKeyExchange keyExchange, IAeadCipher cipher, UiSettings ui)
    {
        this.keyExchange = keyExchange;
        this.cipher = cipher;
        this.ui = ui;
        // The scheduler and acceptor are built before InitializeComponent, so they exist before
        // any XAML event handler can fire.
        previewScheduler = new PreviewScheduler(ui.PreviewIntervalMs);
        previewAcceptor = new PreviewDirectAcceptor(keyExchange, cipher, new UpnpPortMapper(), new SystemLocalAddressSource(), log: ManagerLog.Info);
        InitializeComponent();

        var version = UpdateService.ResolveAppVersion();
        if (version is not null)
            Title += $" v{version}";
        DarkTitleBar.Apply(this, "CardColor");
        // ApplyTileSize returns early while MonitorScroll still has zero width; OnMonitorResized
        // sets the real size once layout has run.
        ui.Attach(this, Root);
        ui.RestorePlacement(this, WindowRole.Main);
        ApplyTileSize();
        ui.TilesPerRowChanged += OnTilesPerRowChanged;
        ui.PreviewOutputChanged += OnPreviewOutputChanged;
        // OS 재시작·로그오프 때는 종료 확인을 묻지 않는다.
        var app = Application.Current;
        // Application.Current can be null, in which case the exit prompt cannot be skipped on OS
        // session end.
        if (app is not null)
            app.SessionEnding += OnSessionEnding;
        SlotList.ItemsSource = tiles;
        MonitorGrid.ItemsSource = tiles;
    }

    public event EventHandler LogoutRequested;

    /// <summary>
    /// Stores the credentials first, because LoadSlotsAsync and the refresh timer do nothing
    /// without them, then does a visible first load and starts periodic refresh only if a list or
    /// monitor tab is shown.
    /// </summary>
    public async void SetSession(RenewingAccessToken authToken, string username, string webBaseUrl, string signalingUrl)
    {
        this.authToken = authToken;
        this.webBaseUrl = webBaseUrl;
        this.signalingUrl = signalingUrl;
        Title = $"LandaRia Manager — {username}";
        LogoutButton.ToolTip = $"로그아웃 ({username})";
        await LoadSlotsAsync();
        StartListRefreshIfListed();
    }

    /// <summary>
    /// Returns at once when logged out, already loading, or renumbering. Otherwise it fetches the
    /// overview, syncs tiles, updates the connect button and the displaced-device UI, and in
    /// non-quiet mode writes a summary. Exceptions are caught, so a quiet timer reload that fails
    /// changes nothing on screen.
    /// </summary>
    private async Task LoadSlotsAsync(bool quiet = false)
    {
        if (webBaseUrl is null || authToken is null || listLoading || reordering) return;
        listLoading = true;
        try
        {
            if (!quiet) SetStatus("목록 불러오는 중…", "WarnBrush");
            DeviceOverview overview;
            DeviceSlotInfo[] slots;
            // A fresh token is fetched for each load, and the client is disposed before any UI is
            // updated.
            using (var api = new DeviceApiClient(webBaseUrl, await authToken.GetAsync()))
            {
                overview = await api.GetOverviewAsync();
                // 한도를 넘은 슬롯은 숨긴다.
                slots = [.. overview.Slots.Where(s => !s.OverLimit).OrderBy(s => s.Slot)];
            }

            // Only non-over-limit slots count as registered, while SyncTiles receives the roster
            // built from every slot in the overview.
            registeredSlots = [.. slots.Select(s => s.Slot)];
            SyncTiles(SlotRoster.Fill(overview.MaxDevices, overview.Slots), overview.CallerIp);
            // Connecting is possible only when at least one registered slot is within the limit.
            ConnectButton.IsEnabled = slots.Length > 0;
            ApplyDisplaced(overview);

            // 조용한 새로고침 때는 상태줄을 건드리지 않는다.
            if (!quiet)
            {
                // With MaxDevices 8, three online, two manager logins and a viewer limit of 5, the
                // status reads "전체 8대 · 온라인 3 · Manager 로그인 2/5"; a null login count shows "-".
                var online = SlotRoster.OnlineCount(overview.Slots);
                SetStatus(
                    $"전체 {overview.MaxDevices}대 · 온라인 {online} · Manager 로그인 {overview.ActiveManagerLogins?.ToString(CultureInfo.InvariantCulture) ?? "-"}" +
                    $"/{overview.MaxConcurrentViewers}",
                    "MutedBrush");
            }
        }
        catch (Exception ex)
        {
            if (!quiet) SetStatus($"목록을 불러오지 못했습니다: {ex.Message}", "DangerBrush");
        }
        finally
        {
            // Reset in finally so a failed load does not block every later one.
            listLoading = false;
        }
    }

    private async void OnRefreshClicked(object sender, RoutedEventArgs e)
    {
        await LoadSlotsAsync();
    }

    /// <summary>
    /// Records the overview, forwards it to any open window and asks displacedAlert what to show.
    /// When a popup opens, the alarm is cleared, because opening the window marks the current
    /// attempts as seen. The banner depends only on the total count.
    /// </summary>
    private void ApplyDisplaced(DeviceOverview overview)
    {
        lastOverview = overview;
        displacedWindow?.ShowOverview(overview);
        var decision = displacedAlert.Update(overview.Displaced, displacedWindow is not null);
        var alarm = decision.AlarmCount;
        if (decision.ShowPopup)
        {
            OpenDisplacedWindow(overview, asPopup: true);
            alarm = 0;
        }
        SetDisplacedAlarm(alarm);
        DisplacedBanner.Visibility = decision.TotalCount > 0 ? Visibility.Visible : Visibility.Collapsed;
        DisplacedBannerText.Text = $"자리 없는 PC {decision.TotalCount.ToString(CultureInfo.InvariantCulture)}대";
    }

    /// <summary>
    /// Keeps a single instance: if one is open, it only gets the new overview and focus.
    /// </summary>
    private void OpenDisplacedWindow(DeviceOverview overview, bool asPopup)
    {
        if (displacedWindow is not null)
        {
            displacedWindow.ShowOverview(overview);
            displacedWindow.Activate();
            return;
        }
        // The window gets a factory rather than a client, so each of its calls builds a client
        // with a current token.
        var window = new DisplacedDevicesWindow(ui, CreateDeviceApiAsync, overview, asPopup);
        // 숨겨진 창을 Owner 로 두지 않는다.
        if (IsVisible) window.Owner = this;
        // The handler clears the field first so the next alarm or click opens a new window.
        window.Closed += async (_, _) =>
        {
            displacedWindow = null;
            // 메인 창이 닫히는 중이면 새로고침하지 않는다.
            if (mainClosing) return;
            // 닫는 동안 상태가 바뀌었을 수 있으므로 한 번 새로고친다.
            await LoadSlotsAsync(quiet: true);
        };
        displacedWindow = window;
        // 팝업으로 띄웠거나 사용자가 직접 연 경우 둘 다 해당 시점의 상태를 "확인함"으로 본다.
        displacedAlert.MarkShown(overview.Displaced?.Where(d => d.Attempting).Select(d => d.Id) ?? []);
        SetDisplacedAlarm(0);
        window.Show();
    }

    /// <summary>
    /// Throws when logged out; the caller owns and must dispose the returned client.
    /// </summary>
    private async Task<DeviceApiClient> CreateDeviceApiAsync()
    {
        if (webBaseUrl is null || authToken is null) throw new InvalidOperationException("로그인 정보가 없습니다.");
        return new DeviceApiClient(webBaseUrl, await authToken.GetAsync());
    }

    /// <summary>
    /// A count of zero or less stops and hides the alarm. Otherwise the label is updated, and the
    /// blink is created only once, so repeated calls while it runs only change the text. Opacity
    /// goes 1 to 0.35 over 0.6 s and back, so one blink takes 1.2 s and repeats forever.
    /// </summary>
    private void SetDisplacedAlarm(int count)
    {
        if (count <= 0)
        {
            alarmBlink?.Stop(DisplacedAlarmButton);
            alarmBlink = null;
            DisplacedAlarmButton.Visibility = Visibility.Collapsed;
            return;
        }
        DisplacedAlarmButton.Content = $"🔔 {count.ToString(CultureInfo.InvariantCulture)}";
        DisplacedAlarmButton.Visibility = Visibility.Visible;
        if (alarmBlink is not null) return;
        var blink = new System.Windows.Media.Animation.DoubleAnimation(1, 0.35, TimeSpan.FromSeconds(0.6))
        {
            AutoReverse = true
        };
        System.Windows.Media.Animation.Storyboard.SetTarget(blink, DisplacedAlarmButton);
        System.Windows.Media.Animation.Storyboard.SetTargetProperty(
            blink, new PropertyPath(OpacityProperty));
        alarmBlink = new System.Windows.Media.Animation.Storyboard
        {
            RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever
        };
        alarmBlink.Children.Add(blink);
        // Begun as controllable so Stop(DisplacedAlarmButton) above can end it.
        alarmBlink.Begin(DisplacedAlarmButton, true);
    }

    private async void OnDisplacedAlarmClicked(object sender, RoutedEventArgs e) => await ShowDisplacedWindowAsync();

    private async void OnDisplacedBannerClicked(object sender, RoutedEventArgs e) => await ShowDisplacedWindowAsync();

    /// <summary>
    /// If the load fails or is skipped, lastOverview stays null and nothing opens; an already open
    /// window is only activated.
    /// </summary>
    private async Task ShowDisplacedWindowAsync()
    {
        // 첫 새로고침이 끝나기 전에 눌리면 목록을 먼저 받아 본다.
        if (lastOverview is null) await LoadSlotsAsync(quiet: true);
        var overview = lastOverview;
        if (overview is not null && displacedWindow is null)
            OpenDisplacedWindow(overview, false);
        else
            displacedWindow?.Activate();
    }

    /// <summary>
    /// Called on tab change, window state change and login, so the timer follows whichever of these
    /// changed last.
    /// </summary>
    private void StartListRefreshIfListed()
    {
        // 리스트·모니터링 탭이 보이고 로그인된 동안만 목록을 주기적으로 새로고친다.
        if ((!ReferenceEquals(Tabs.SelectedItem, ListTab) && !ReferenceEquals(Tabs.SelectedItem, MonitorTab)) ||
            WindowState == WindowState.Minimized || authToken is null)
        {
            StopListRefresh();
            return;
        }

        if (listRefreshTimer is null)
        {
            // Background priority keeps reloads behind input and rendering; overlapping ticks are
            // dropped by listLoading.
            listRefreshTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = ListRefreshInterval };
            listRefreshTimer.Tick += async (_, _) => await LoadSlotsAsync(quiet: true);
        }

        listRefreshTimer.Start();
    }

    private void StopListRefresh() => listRefreshTimer?.Stop();

    /// <summary>
    /// Slots are connected one after another, each awaited through its full connect attempt before
    /// the next starts.
    /// </summary>
    private async void OnConnectClicked(object sender, RoutedEventArgs e)
    {
        var target = SelectedTiles();
        if (target.Count == 0)
        {
            SetStatus("연결할 자리를 리스트나 모니터링에서 먼저 고르세요.", "WarnBrush");
            return;
        }

        foreach (var tile in target)
            await ConnectToSlotAsync(tile.Slot);
    }

    /// <summary>
    /// A live window for the slot is only activated, and put into fullscreen when a fullscreen
    /// placement is handed over. A failed window is closed, which removes it through its Closed
    /// handler, and then replaced. Connect errors are reported by RunConnectAsync and never thrown.
    /// </summary>
    private async Task ConnectToSlotAsync(int slot, FullscreenPlacement fullscreenAt = null)
    {
        if (reordering) return;
        if (sessions.TryGetValue(slot, out var existing))
        {
            if (!existing.IsFailed)
            {
                // 전체 화면 배치를 넘겨받았으면 이미 열린 창을 전체 화면으로 바꾼다.
                if (fullscreenAt is { Fullscreen: true })
                    existing.EnterFullscreen(fullscreenAt);
                existing.Activate();
                return;
            }

            existing.Close();
        }

        // Returns silently when logged out or when a connect for this slot is already running.
        if (authToken is null || !connectingSlots.Add(slot)) return;
        // 새로고침으로 바뀌었을 수 있으므로 이름을 타일에서 읽는다.
        var name = tiles.FirstOrDefault(t => t.Slot == slot)?.DisplayName ?? $"{slot}번 PC";
        var window = new RemoteSessionWindow(
            slot,
            name,
            CurrentSignalingUrl,
            authToken,
            webBaseUrl,
            keyExchange,
            cipher,
            ui,
            sessions.Count,
            ServerReflexiveProbe.ForSignaling(CurrentSignalingUrl),
            new ServerTcpReflexiveProbe(CurrentSignalingUrl));
        // The key is found by the window, since one closed mid-switch has not yet taken its new Slot.
        window.Closed += (_, _) => OnSessionWindowClosed(sessions.FirstOrDefault(p => ReferenceEquals(p.Value, window)).Key, window);
        // Reads window.Slot when the event fires, so after a switch the link text goes to the new
        // slot's tile.
        window.LinkModeChanged += (_, _) => ShowLinkMode(window.Slot, window);
        window.FullscreenChanged += (_, _) => UpdateNavigation(window);
        window.NavigateRequested += async (_, forward) => await NavigateAsync(window, forward);
        // Registered before Show and connect so ShowFailure and the event handlers find it.
        sessions[slot] = window;
        UpdateSessionButtons();
        UpdateNavigation(window);
        if (fullscreenAt is not null)
        {
            // 넘겨받은 위치에 창을 직접 놓는다.
            window.WindowStartupLocation = WindowStartupLocation.Manual;
            if (fullscreenAt.Fullscreen)
            {
                window.EnterFullscreen(fullscreenAt);
            }
            else
            {
                var normal = fullscreenAt.NormalBounds;
                window.Left = normal.Left;
                window.Top = normal.Top;
                window.Width = normal.Width;
                window.Height = normal.Height;
                if (fullscreenAt.NormalWasMaximized)
                    window.WindowState = WindowState.Maximized;
            }
        }

        window.Show();
        try
        {
            await RunConnectAsync(
                window,
                name,
                () => window.ConnectAsync(fullscreenAt is null ? TimeSpan.Zero : NavigateRetryWindow));
        }
        finally
        {
            // Cleared in finally so the slot can be tried again after a failure.
            connectingSlots.Remove(slot);
        }
    }

    /// <summary>
    /// Every connect error is caught and turned into a status line plus an in-window message, so
    /// callers never see an exception.
    /// </summary>
    private async Task RunConnectAsync(RemoteSessionWindow window, string name, Func<Task> connect)
    {
        SetStatus($"{name} 연결 중…", "WarnBrush");
        try
        {
            await connect();
            SetStatus($"{name} 연결됨 (E2EE) · 조종 중 {sessions.Count}대", "SuccessBrush");
        }
        catch (Exception ex)
        {
            var message = ConnectFailureMessage(ex);
            SetStatus(message, "DangerBrush");
            ShowFailure(window, message);
        }
    }

    /// <summary>연결 실패 시 사용자에게 보여줄 설명 — 사유가 다르면 조치도 다르다.</summary>
    public static string ConnectFailureMessage(Exception ex) => ex switch
    {
        SignalingException { Status: "busy" } =>
            "다른 PC 에서 이 자리를 사용 중입니다. 그쪽에서 연결을 끊은 뒤 다시 시도해 주세요.",
        SignalingException se => se.Message,
        _ => ConnectFailure.Classify(ex) switch
        {
            ConnectFailureKind.HostUnavailable =>
                "호스트가 대기 중이 아닙니다. 피제어 PC에서 '대기 시작' 을 눌렀는지 확인해 주세요.",
            ConnectFailureKind.ConnectionLost => "연결이 끊겼습니다. 잠시 후 다시 시도해 주세요.",
            _ => $"오류: {ex.Message}"
        }
    };

    /// <summary>
    /// Steps to the neighbouring reachable slot; a null result means there is nowhere to go. The
    /// same window is re-keyed and switched in place rather than a new one being opened.
    /// </summary>
    private async Task NavigateAsync(RemoteSessionWindow from, bool forward)
    {
        var target = SlotNavigator.Step(SlotEntries(), from.Slot, forward);
        if (target is not { } slot) return;
        // 이미 그 슬롯을 조종 중인 창이 있으면 끊지 않고 앞으로 가져온다.
        if (sessions.TryGetValue(slot, out var existing) && !ReferenceEquals(existing, from) && !existing.IsFailed)
        {
            existing.Activate();
            return;
        }
        // 슬롯 번호를 다루는 작업 중에는 이동하지 않는다.
        // Nor while this window's own connect or switch still runs, so two never overlap.
        if (reordering || connectingSlots.Contains(from.Slot) || !connectingSlots.Add(slot)) return;
        var name = tiles.FirstOrDefault(t => t.Slot == slot)?.DisplayName ?? $"{slot}번 PC";
        var oldSlot = from.Slot;
        try
        {
            // 이전 슬롯 키를 먼저 내린다. 조종 창 자체는 그대로 살아 있다.
            if (sessions.TryGetValue(oldSlot, out var current) && ReferenceEquals(current, from))
                sessions.Remove(oldSlot);
            // 옛 슬롯 타일의 조종 표시를 푼다.
            var oldTile = tiles.FirstOrDefault(t => t.Slot == oldSlot);
            oldTile?.ReleaseControl(DateTime.UtcNow);
            // If the switch then fails, the window stays keyed to the new slot in its failed
            // state, and a later connect to that slot closes and replaces it.
            sessions[slot] = from;
            UpdateSessionButtons();
            await RunConnectAsync(from, name,
                () => from.SwitchToAsync(slot, name, NavigateRetryWindow));
            // Run after the switch so the previous/next buttons reflect the window's new slot.
            UpdateNavigation(from);
        }
        finally
        {
            connectingSlots.Remove(slot);
        }
    }

    /// <summary>
    /// A slot is reachable when the server lists it online and not in remote use; order follows the
    /// tiles, which is ascending slot order.
    /// </summary>
    private IEnumerable<SlotEntry> SlotEntries() =>
        tiles.Select(t => new SlotEntry(t.Slot, t.ListedOnline && !t.RemoteInUse));

    /// <summary>
    /// The window may have been closed while connecting and so be gone from sessions; then the
    /// message is dropped.
    /// </summary>
    private void ShowFailure(RemoteSessionWindow window, string message)
    {
        // 연결 중에 창이 닫혔을 수 있다 — 아직 살아 있는지 확인한다.
        if (!sessions.ContainsValue(window)) return;
        window.ShowConnectFailure(message);
    }

    private void ShowLinkMode(int slot, RemoteSessionWindow window)
    {
        var tile = tiles.FirstOrDefault(t => t.Slot == slot);
        // Ignored unless this window still owns the slot, so a late event from a window that has
        // moved slots does not touch the old tile.
        if (tile is not null && sessions.TryGetValue(slot, out var current) && ReferenceEquals(current, window))
        {
            tile.LinkText = window.LinkMode;
            tile.DirectPeerIp = window.DirectPeerIp ?? string.Empty;
        }
    }

    private void OnSessionWindowClosed(int slot, RemoteSessionWindow window)
    {
        // 그 슬롯이 이미 다른 창의 것이면 건드리지 않는다.
        if (sessions.TryGetValue(slot, out var current) && ReferenceEquals(current, window))
        {
            // Removal only when the window still owns the slot, so closing a window that has been
            // replaced or re-keyed leaves the new owner in place.
            sessions.Remove(slot);
            var tile = tiles.FirstOrDefault(t => t.Slot == slot);
            tile?.ReleaseControl(DateTime.UtcNow);
        }
        UpdateSessionButtons();
    }

    private void UpdateSessionButtons()
    {
        DisconnectButton.IsEnabled = sessions.Count > 0;
        UpdateCounts();
    }

    private void UpdateCounts()
    {
        // Counts tile.IsOnline, which previews can change, rather than the server's ListedOnline.
        var online = tiles.Count(t => t.IsOnline);
        CountText.Text = sessions.Count > 0
            ? $"온라인 {online} / 전체 {tiles.Count} · 조종 중 {sessions.Count}"
            : $"온라인 {online} / 전체 {tiles.Count}";
    }

    private void OnDisconnectClicked(object sender, RoutedEventArgs e)
    {
        CloseAllSessions();
        SetStatus("모두 해제됨", "MutedBrush");
    }

    public void CloseAllSessions()
    {
        // Copied to an array because each Close fires Closed, which removes entries from sessions
        // during the loop.
        foreach (var window in sessions.Values.ToArray())
            window.Close();
    }

    // 종료 확인 없이 창을 닫도록 한다.
    public void SkipExitPrompt() => exitConfirmed = true;

    private async void OnTileMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Handled so the click does not also reach the underlying item selection.
        if (sender is not FrameworkElement { DataContext: MonitorTile tile }) return;
        e.Handled = true;
        // Ctrl toggles this tile alone and leaves other selections and the list's selected item as
        // they are.
        if (System.Windows.Input.Keyboard.Modifiers.HasFlag(System.Windows.Input.ModifierKeys.Control))
        {
            tile.IsSelected = !tile.IsSelected;
            return;
        }

        SelectTile(tile);
        // The first click of a double click has already selected the tile, so the second connects
        // to it.
        if (e.ClickCount == 2)
            await ConnectToSlotAsync(tile.Slot);
    }

    private void SelectTile(MonitorTile tile)
    {
        foreach (var other in tiles)
            other.IsSelected = ReferenceEquals(other, tile);
        // Mirrors the choice into the list so both tabs agree on the selection.
        SlotList.SelectedItem = tile;
    }

    private async void OnSlotListDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (SlotList.SelectedItem is MonitorTile tile)
            await ConnectToSlotAsync(tile.Slot);
    }

    private void SetStatus(string text, string dotBrushKey)
    {
        StatusText.Text = text;
        // SetResourceReference 로 테마가 바뀌어도 새 값에 반응하도록 한다.
        StatusDot.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, dotBrushKey);
    }

    /// <summary>
    /// Adds, updates and removes tiles to match the roster. Server fields are always copied, but
    /// IsOnline, StatusText and the thumbnail are taken from the server only for slots without an
    /// active preview, whose live state wins. Dropped slots lose their subscriptions, parked ones
    /// included.
    /// </summary>
    private void SyncTiles(IReadOnlyList<DeviceSlotInfo> slots, string managerPublicIp)
    {
        foreach (var info in slots)
        {
            var tile = tiles.FirstOrDefault(t => t.Slot == info.Slot);
            if (tile is null)
            {
                tile = new MonitorTile { Slot = info.Slot, DisplayName = info.DisplayName };
                // 슬롯 번호 순서를 유지해 끼워 넣는다.
                var index = 0;
                while (index < tiles.Count && tiles[index].Slot < info.Slot) index++;
                // With tiles for slots 1, 2 and 5, a new slot 3 stops the scan at index 2 and
                // lands before 5.
                tiles.Insert(index, tile);
            }

            tile.DisplayName = info.DisplayName;
            tile.Status = DeviceSlotStatusText.From(info.Status, info.IsOnline, managerPublicIp);
            tile.ListedOnline = info.IsOnline;
            tile.ApplyServerInUse(info.InUse, DateTime.UtcNow);
            // 미리보기를 구독하지 않는 슬롯은 서버 목록으로 대기/OFF 를 맞춘다. 미등록 번호는 비운다.
            if (!previews.ContainsKey(tile.Slot))
            {
                tile.IsOnline = info.IsOnline;
                // Unregistered slots get an empty status; registered ones show "대기" or "OFF".
                tile.StatusText = !info.IsRegistered ? string.Empty : info.IsOnline ? "대기" : "OFF";
                if (!info.IsOnline) tile.Thumbnail = null;
            }
        }

        // 목록에서 빠진 번호는 타일과 구독을 함께 치운다.
        foreach (var removed in tiles.Where(t => slots.All(s => s.Slot != t.Slot)).ToArray())
        {
            // Removed from the collection before the subscription is dropped, so the tile
            // disappears at once.
            tiles.Remove(removed);
            DropSubscription(removed.Slot);
        }

        UpdateCounts();

        // Online and in-use flags may have changed, so every session window's previous/next
        // buttons are recomputed.
        foreach (var window in sessions.Values)
            UpdateNavigation(window);
    }

    // 연결·번호 변경·시스템 명령의 대상.
    private List<MonitorTile> SelectedTiles()
    {
        // 리스트 탭이면 목록의 선택을, 아니면 타일 선택을 쓴다.
        if (!ReferenceEquals(Tabs.SelectedItem, ListTab))
            return [.. tiles.Where(t => t.IsSelected)];
        // On the list tab the list's own multi-selection decides, even where it differs from the
        // tiles' IsSelected flags.
        return [.. SlotList.SelectedItems.OfType<MonitorTile>()];
    }

    // -- 번호 바꾸기(리스트/모니터 공용): 1~N 을 재할당한다 ------------------------------

    private async Task SwapTilesAsync(MonitorTile first, MonitorTile second)
    {
        // The new order is a list of current slot numbers by position; CanRenumber runs after it
        // because it may show a dialog.
        var order = SlotArrangement.Swap([.. tiles.Select(t => t.Slot)], first.Slot, second.Slot);
        if (!CanRenumber()) return;
        await CommitOrderAsync(
            [.. order],
            $"{first.Slot}번과 {second.Slot}번의 자리 번호를 맞바꿉니다." + Environment.NewLine +
            "각 Agent 는 몇 초 안에 새 번호로 자동으로 다시 연결됩니다. 계속할까요?");
    }

    // 이전(-1)·다음(+1) 만큼 옮긴다 — 메뉴의 "위로"·"아래로".
    private async Task MoveTileAsync(MonitorTile tile, int delta)
    {
        var current = tiles.Select(t => t.Slot).ToArray();
        var order = SlotArrangement.Move(current, tile.Slot, delta);
        // An unchanged order, such as moving the first tile up, returns before any prompt or
        // server call.
        if (order.SequenceEqual(current) || !CanRenumber()) return;
        // 옮긴 뒤 그 타일이 갖게 될 번호.
        var newNumber = order.ToList().IndexOf(tile.Slot) + 1;
        if (await CommitOrderAsync([.. order]))
        {
            // After the reload the tiles are new objects, so the moved tile is found by its new
            // number and reselected.
            var moved = tiles.FirstOrDefault(t => t.Slot == newNumber);
            if (moved is not null) SelectTile(moved);
        }
    }

    /// <summary>
    /// Renumbering is refused while any session window is open, because those windows hold slot
    /// numbers that would then point at other PCs.
    /// </summary>
    private bool CanRenumber()
    {
        if (sessions.Count == 0) return true;
        AppDialog.Show(this, "열려 있는 원격 조종 창을 모두 닫은 뒤에 번호를 바꿀 수 있습니다.",
            "자리 번호 변경", MessageBoxButton.OK, MessageBoxImage.Information);
        return false;
    }

    // 우클릭한 타일(또는 선택된 타일들)에 대한 메뉴를 연 순간의 선택으로 만든다.
    private ContextMenu BuildTileMenu(MonitorTile tile)
    {
        // Built fresh on every opening, so enabled states and the captured selection reflect that
        // moment; the lambdas keep acting on that snapshot.
        var menu = new ContextMenu();

        var picked = SelectedTiles();
        // Swapping is offered only when exactly two tiles are selected.
        if (picked.Count == 2)
        {
            var swap = new MenuItem { Header = $"자리 번호 맞바꾸기 ({picked[0].Slot}번 ↔ {picked[1].Slot}번)" };
            swap.Click += async (_, _) => await SwapTilesAsync(picked[0], picked[1]);
            menu.Items.Add(swap);
            menu.Items.Add(new Separator());
        }

        var rename = new MenuItem { Header = "이름 변경…", IsEnabled = registeredSlots.Contains(tile.Slot) };
        rename.Click += async (_, _) => await RenameTileAsync(tile);
        menu.Items.Add(rename);

        var index = tiles.IndexOf(tile);
        var order = new MenuItem { Header = "순서 변경" };
        // Up and down are disabled at the ends of the collection.
        var up = new MenuItem { Header = "위로", IsEnabled = index > 0 };
        up.Click += async (_, _) => await MoveTileAsync(tile, -1);
        var down = new MenuItem { Header = "아래로", IsEnabled = index < tiles.Count - 1 };
        down.Click += async (_, _) => await MoveTileAsync(tile, 1);
        order.Items.Add(up);
        order.Items.Add(down);
        menu.Items.Add(order);

        // 선택된 것이 있으면(2대 맞바꾸기 포함) 그 전부가 대상, 없으면 우클릭한 타일 한 대.
        var targets = picked.Count > 0 ? picked : [tile];
        // Enabled if any target is registered and listed online; SendSystemCommandAsync filters
        // the targets again before sending.
        var anyOnline = targets.Any(t => registeredSlots.Contains(t.Slot) && t.ListedOnline);
        var system = new MenuItem { Header = "시스템 명령", IsEnabled = anyOnline };
        var restart = new MenuItem { Header = "재부팅…" };
        restart.Click += async (_, _) =>
            await SendSystemCommandAsync(targets, Core.SystemAction.Reboot);
        var shutdown = new MenuItem { Header = "시스템 종료…" };
        shutdown.Click += async (_, _) =>
            await SendSystemCommandAsync(targets, Core.SystemAction.Shutdown);
        system.Items.Add(restart);
        system.Items.Add(shutdown);
        menu.Items.Add(new Separator());
        menu.Items.Add(system);

        // Depends only on the right-clicked tile, not on the selection.
        var log = new MenuItem
        {
            Header = "Agent 로그 보기…",
            IsEnabled = registeredSlots.Contains(tile.Slot) && tile.ListedOnline
        };
        log.Click += (_, _) => OpenAgentLog(tile);
        menu.Items.Add(log);

        return menu;
    }

    // 호스트 로그는 조종 창을 열지 않는 별도 미리보기 연결로 요청한다(AgentLogOverPreview).
    private void OpenAgentLog(MonitorTile tile)
    {
        // The loader captures the slot number rather than the tile, so a later rename or refresh
        // does not change which agent it asks.
        var slot = tile.Slot;
        // 같은 Agent 로그 창이 이미 떠 있으면 두 번째 창 대신 포커스를 가져간다.
        if (agentLogWindows.TryGetValue(slot, out var existing))
        {
            if (existing.WindowState == WindowState.Minimized) existing.WindowState = WindowState.Normal;
            existing.Activate();
            return;
        }

        var loader = LogViewerWindow.AgentLoader(async (daysAgo, ct) =>
        {
            if (authToken is null)
                throw new InvalidOperationException("로그아웃되어 로그를 받을 수 없습니다. 다시 로그인하세요.");
            // Linked to the viewer's token, so a user cancel and the timeout both stop the fetch.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // 연결을 여는 한도에 로그를 받는 한도를 더한다.
            timeout.CancelAfter(PreviewOpenTimeout + AgentLogFetcher.DefaultTimeout);
            try
            {
                return await AgentLogOverPreview.FetchAsync(
                    CurrentSignalingUrl,
                    slot,
                    await authToken.GetAsync(timeout.Token),
                    keyExchange,
                    cipher,
                    daysAgo,
                    cancellationToken: timeout.Token);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                // 사용자가 중단하지 않았는데 한도를 넘겼다 — 중단과 구별되는 메시지로.
                throw new TimeoutException();
            }
            catch (Exception ex) when (ex is not TimeoutException and not OperationCanceledException)
            {
                // 실패 원인을 로그에 남긴다.
                ManagerLog.Info($"[Agent 로그] {slot}번 받지 못함: {ex.GetType().Name} {ex.Message}");
                throw new InvalidOperationException(
                    $"{slot}번 PC 에 연결하지 못했습니다. 켜져 있는지 확인한 뒤 새로고침하세요.", ex);
            }
        });
        var window = new LogViewerWindow(
            "Agent 로그",
            $"{slot}번 · {tile.DisplayName}",
            loader,
            $"agent-{slot}번",
            ui: ui)
        {
            Owner = this
        };
        // Only removes the entry that still points at this window, so a window that has already
        // been replaced keeps its successor registered.
        window.Closed += (_, _) =>
        {
            // 이 창이 아직 현재 창일 때만 제거한다 — 새 창으로 이미 교체됐다면 그것을 남겨 둔다.
            if (agentLogWindows.TryGetValue(slot, out var current) && ReferenceEquals(current, window))
                agentLogWindows.Remove(slot);
        };
        // Registered before Show so a second request during opening finds it.
        agentLogWindows[slot] = window;
        window.Show();
    }

    /// <summary>
    /// Filters targets to registered, listed-online slots, confirms once for all of them, then
    /// sends to every slot concurrently. Every slot is logged, and one status line names which
    /// slots accepted and which did not. Nothing is sent when the user declines or when no target
    /// qualifies.
    /// </summary>
    private async Task SendSystemCommandAsync(IReadOnlyList<MonitorTile> targets, Core.SystemAction action)
    {
        if (authToken is null) return;
        var online = targets.Where(t => registeredSlots.Contains(t.Slot) && t.ListedOnline).ToList();
        if (online.Count == 0) return;
        var verb = action == Core.SystemAction.Reboot ? "재부팅" : "종료";
        var which = online.Count == 1
            ? $"{online[0].Slot}번 '{online[0].DisplayName}'"
            : $"{string.Join(", ", online.Select(t => $"{t.Slot}번"))} ({online.Count}대)";
        if (AppDialog.Show(this,
                $"{which} PC 를 {verb}합니다." + Environment.NewLine +
                "열려 있는 프로그램은 저장하지 않은 채 닫힙니다. 계속할까요?",
                $"시스템 {verb}", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;
        SetStatus($"{which} 에 {verb} 명령을 보내는 중…", "MutedBrush");
        // 대상 PC 마다 따로, 동시에 보낸다.
        var outcomes = await Task.WhenAll(online.Select(t =>
            SendSystemCommandAsync(t.Slot, action)));
        // Task.WhenAll keeps input order, so outcomes[i] belongs to online[i]. With slots [2, 5]
        // and outcomes [Accepted, NoReply], slot 2 is reported as accepted and slot 5 as failed.
        var accepted = online.Where((_, i) => outcomes[i] == SystemCommandOutcome.Accepted)
            .Select(t => t.Slot).ToList();
        var silent = online.Where((_, i) => outcomes[i] != SystemCommandOutcome.Accepted)
            .Select(t => t.Slot).ToList();
        foreach (var (t, outcome) in online.Zip(outcomes))
            ManagerLog.Info($"[시스템 명령] {t.Slot}번 {action} — {outcome}");

        if (silent.Count == 0)
            SetStatus($"{string.Join(", ", accepted.Select(s => $"{s}번"))} 이(가) {verb}을(를) 받아들였습니다. 몇 초 뒤 실행됩니다.", "MutedBrush");
        else
        {
            var acceptedPart = accepted.Count == 0
                ? ""
                : $"{string.Join(", ", accepted.Select(s => $"{s}번"))} 은(는) 받아들였고, ";
            SetStatus($"{acceptedPart}{string.Join(", ", silent.Select(s => $"{s}번"))} 은(는) {verb}하지 못했습니다" +
                      "(응답 없음·권한 없음·구버전 Agent).", "WarnBrush");
        }
    }

    /// <summary>
    /// 한 슬롯에 시스템 명령을 보내고 결과를 돌려준다. 보내지 못하면 응답 없음으로 본다.
    /// </summary>
    private async Task<SystemCommandOutcome> SendSystemCommandAsync(int slot, Core.SystemAction action)
    {
        try
        {
            // One timer covers both the token fetch and the send; the caller has already checked
            // that authToken is not null.
            using var timeout = new CancellationTokenSource(PreviewOpenTimeout + SystemCommandSender.ReplyWait);
            return await SystemCommandSender.SendAsync(
                CurrentSignalingUrl,
                slot,
                await authToken!.GetAsync(timeout.Token),
                keyExchange,
                cipher,
                action,
                cancellationToken: timeout.Token);
        }
        catch (Exception ex)
        {
            // Every exception, timeouts included, is logged and reported as NoReply, so the batch
            // above never faults.
            ManagerLog.Info($"[시스템 명령] {slot}번 {action} 보내지 못함: {ex.GetType().Name} {ex.Message}");
            return SystemCommandOutcome.NoReply;
        }
    }

    // 이벤트 원본에서 시각 트리를 거슬러 올라가 MonitorTile 을 DataContext 로 가진 요소를 찾는다.
    private static MonitorTile TileUnder(object source)
    {
        // Returns the first element up the visual tree whose DataContext is a MonitorTile, or null
        // when the click was outside any tile.
        for (DependencyObject current = source as DependencyObject; current is not null;
             current = VisualTreeHelper.GetParent(current))
            if (current is FrameworkElement { DataContext: MonitorTile tile })
                return tile;
        return null;
    }

    // 우클릭한 타일이 선택에 없으면 그 타일만 고른 뒤 메뉴를 채운다. 타일 밖이면 메뉴를 열지 않는다.
    private void OnTileContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        var tile = TileUnder(e.OriginalSource);
        // Cancelling the event keeps an empty menu from opening outside a tile.
        if (tile is null || sender is not FrameworkElement control)
        {
            e.Handled = true; // 항목이 없는 빈 메뉴를 열지 않는다
            return;
        }
        // Right-clicking inside an existing selection keeps it, so commands apply to all selected
        // tiles.
        if (!SelectedTiles().Contains(tile))
            SelectTile(tile);
        control.ContextMenu = BuildTileMenu(tile);
    }

    // order 를 서버에 적용하고, 성공하면 타일과 구독을 모두 비운 뒤 목록을 다시 받는다.
    private async Task<bool> CommitOrderAsync(int[] order, string question = null)
    {
        // Returns false when logged out, already renumbering, declined or rejected by the server,
        // and true only after a successful reorder. While the call runs, reordering blocks list
        // loads and connects.
        if (webBaseUrl is null || authToken is null || reordering) return false;
        if (question is not null &&
            AppDialog.Show(this, question, "자리 번호 변경",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return false;

        reordering = true;
        try
        {
            using (var api = new DeviceApiClient(webBaseUrl, await authToken.GetAsync()))
                await api.ReorderAsync(order);
        }
        catch (Exception ex)
        {
            // Cleared here too, because otherwise a failed call would block every later load and
            // connect.
            reordering = false;
            SetStatus($"자리 번호를 바꾸지 못했습니다: {ex.Message}", "DangerBrush");
            return false;
        }

        // 조종 중 창은 없으므로(위에서 검사) 타일과 그 미리보기 스트림을 모두 비우고 새로고침한다.
        foreach (var slot in tiles.Select(t => t.Slot).ToArray())
            DropSubscription(slot);
        tiles.Clear();

        // Must be cleared before the reload, since LoadSlotsAsync returns at once while reordering
        // is true.
        reordering = false;
        await LoadSlotsAsync();
        return true;
    }

    private async Task RenameTileAsync(MonitorTile tile)
    {
        if (webBaseUrl is null || authToken is null) return;
        var dialog = new RenameWindow(ui, tile.Slot, tile.DisplayName) { Owner = this };
        if (dialog.ShowDialog() != true) return;
        try
        {
            using (var api = new DeviceApiClient(webBaseUrl, await authToken.GetAsync()))
            {
                // False means the slot has no registered agent; the tile is then left unchanged.
                if (!await api.RenameAsync(tile.Slot, dialog.NewName))
                {
                    SetStatus($"{tile.Slot}번 자리는 등록된 Agent 가 없어 이름을 바꿀 수 없습니다.", "WarnBrush");
                    return;
                }

                // An empty name falls back to "N번 PC" locally until the reload brings the server's
                // value.
                tile.DisplayName = dialog.NewName.Length == 0 ? $"{tile.Slot}번 PC" : dialog.NewName;
                SetStatus($"{tile.Slot}번 이름을 '{tile.DisplayName}' 로 바꿨습니다.", "MutedBrush");
                await LoadSlotsAsync(quiet: true);
            }
        }
        catch (Exception ex)
        {
            SetStatus($"이름을 바꾸지 못했습니다: {ex.Message}", "DangerBrush");
        }
    }

    private async void OnTabChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // 탭 컨트롤 자체의 선택 변경에만 반응한다 — 안쪽 목록에서 올라온 SelectionChanged 는 무시한다.
        if (!ReferenceEquals(e.OriginalSource, Tabs)) return;
        StartListRefreshIfListed();
        var monitor = ReferenceEquals(Tabs.SelectedItem, MonitorTab);
        // 한 줄 타일 수 입력은 모니터링 탭에서만 보인다.
        TilesPerRowPanel.Visibility = monitor ? Visibility.Visible : Visibility.Collapsed;
        if (monitor) ShowTilesPerRow();
        // Leaving the monitor tab stops polling, which parks direct subscriptions and closes the
        // others.
        if (ReferenceEquals(Tabs.SelectedItem, MonitorTab))
            StartPreviewPolling();
        else
            await StopPreviewPollingAsync();
    }

    // 세로로 스크롤하면 미리보기 타이머를 처음부터 다시 센다.
    private void OnMonitorScrolled(object sender, System.Windows.Controls.ScrollChangedEventArgs e)
    {
        // Restarting the timer puts off the next pump by a full interval after each vertical
        // scroll; horizontal changes are ignored.
        if (previewPolling && e.VerticalChange != 0 && previewTimer is not null)
        {
            previewTimer.Stop();
            previewTimer.Start();
        }
    }

    /// <summary>
    /// Does nothing while minimized. A cancelled token source is replaced so new opens are not born
    /// cancelled, and the timer is created once at the tick length derived from the preview
    /// interval.
    /// </summary>
    private void StartPreviewPolling()
    {
        if (WindowState == WindowState.Minimized) return;
        previewPolling = true;
        if (previewCts is null || previewCts.IsCancellationRequested)
        {
            previewCts?.Dispose();
            previewCts = new CancellationTokenSource();
        }

        if (previewTimer is null)
        {
            previewTimer = new DispatcherTimer(DispatcherPriority.Background)
            {
                Interval = TimeSpan.FromMilliseconds(PreviewRefresh.TickMs(ui.PreviewIntervalMs))
            };
            previewTimer.Tick += OnPreviewTick;
        }

        previewTimer.Start();
    }

    /// <summary>
    /// Cancels first, so opens still in flight throw away their result and requests in flight park
    /// their subscription. Then every active preview is marked inactive, direct ones are parked,
    /// and the rest are disposed together. Existing parked entries stay.
    /// </summary>
    private async Task StopPreviewPollingAsync()
    {
        previewPolling = false;
        previewTimer?.Stop();
        if (previewCts is not null) await previewCts.CancelAsync();
        // 직접 연결 구독은 접어 두고, 나머지는 한꺼번에 닫는다.
        var releasing = new List<PreviewSubscription>(previews.Count);
        foreach (var (slot, subscription) in previews)
        {
            MarkPreviewActive(slot, false);
            if (!TryPark(slot, subscription)) releasing.Add(subscription);
        }

        previews.Clear();
        if (releasing.Count > 0) await Task.WhenAll(releasing.Select(DisposeQuietlyAsync));
    }

    /// <summary>
    /// The guard is safe without locks because timer ticks run on the dispatcher thread.
    /// </summary>
    private async void OnPreviewTick(object sender, EventArgs e)
    {
        if (tickBusy) return;
        tickBusy = true;
        try
        {
            await PumpPreviewsAsync();
        }
        finally
        {
            tickBusy = false;
        }
    }

    /// <summary>
    /// Parks subscriptions of tiles that scrolled out of view, then builds a timing record for each
    /// visible tile that is due and not opening. The scheduler picks the due slots, which are
    /// requested one at a time. A request unanswered for over 6,000 ms marks the tile offline: sent
    /// at 10,000 and seen at 16,500, it is 6,500 ms old, so the tile shows "응답 없음" and is retried
    /// at 21,500.
    /// </summary>
    private async Task PumpPreviewsAsync()
    {
        var visible = VisibleTiles();
        var now = Environment.TickCount64;
        // 화면 밖으로 나간 타일의 구독은 접어 두거나 닫는다.
        foreach (var slot in previews.Keys.Except(visible.Select(t => t.Slot)).ToArray())
            DropSubscription(slot, park: true);

        var clocks = new List<TileClock>(visible.Count);
        // A configured interval below the legacy agent minimum counts as fast output, and only
        // then are dropped requests asked again.
        var fastOutput = ui.PreviewIntervalMs < PreviewRefresh.LegacyAgentMinMs;
        foreach (var tile in visible)
        {
            var subscribed = previews.TryGetValue(tile.Slot, out var subscription);
            if (subscribed && fastOutput)
                subscription.TryReaskDropped(now, PreviewReaskMs);
            var inFlight = subscribed && subscription.IsRequestInFlight;
            // Subscriptions that need the legacy floor are never scheduled faster than the legacy
            // minimum.
            var floorMs = subscribed && subscription.NeedsLegacyFloor ? PreviewRefresh.LegacyAgentMinMs : 0;
            if (inFlight && tile.RequestSentMs != 0 && now - tile.RequestSentMs > PreviewResponseTimeoutMs)
            {
                MarkTileOffline(tile, "응답 없음");
                tile.NextAttemptMs = now + OfflineRetryMs;
                DropSubscription(tile.Slot);
                continue;
            }

            // Computed before the skip check but applied after it, so a tile the server does not
            // list still gets this one attempt and is then held off for 60 s.
            var unlisted = !tile.ListedOnline && !previews.ContainsKey(tile.Slot);
            if (opening.Contains(tile.Slot) || now < tile.NextAttemptMs) continue;
            if (unlisted) tile.NextAttemptMs = now + PermanentRejectRetryMs;
            clocks.Add(new TileClock(tile.Slot, tile.LastResponseMs, inFlight, floorMs));
        }

        // Stops mid-list when polling ends during an awaited request.
        foreach (var slot in previewScheduler.DueTiles(clocks, now))
        {
            if (!previewPolling) return;
            await RequestPreviewAsync(slot);
        }
    }

    // 모니터링 탭의 스크롤 영역에 실제로 보이는 타일.
    private List<MonitorTile> VisibleTiles()
    {
        // Empty when not polling, minimized, hidden or on another tab, so every subscription is
        // then parked or dropped on the next pump.
        var visible = new List<MonitorTile>();
        if (!previewPolling || WindowState == WindowState.Minimized || !IsVisible ||
            !ReferenceEquals(Tabs.SelectedItem, MonitorTab))
            return visible;
        var viewport = new Rect(0, 0, MonitorScroll.ActualWidth, MonitorScroll.ActualHeight);
        if (viewport.Width <= 0 || viewport.Height <= 0) return visible;
        foreach (var tile in tiles)
        {
            // Unrealized containers are null and skipped, so tiles never laid out are never
            // subscribed.
            if (MonitorGrid.ItemContainerGenerator.ContainerFromItem(tile) is not FrameworkElement container ||
                !container.IsVisible || container.ActualWidth <= 0 || !container.IsDescendantOf(MonitorScroll))
                continue;
            var bounds = container.TransformToAncestor(MonitorScroll)
                .TransformBounds(new Rect(0, 0, container.ActualWidth, container.ActualHeight));
            // A partial overlap counts as visible.
            if (viewport.IntersectsWith(bounds)) visible.Add(tile);
        }

        return visible;
    }

    /// <summary>
    /// Captures the token source first, so a later replacement cannot confuse the cancel check.
    /// Without a live subscription it tries a parked one, and failing that starts an open and
    /// returns; the first request then goes out on a later tick. Stopping polling parks the
    /// subscription. Any other failure, including this request's own 6,000 ms timeout, marks the
    /// tile offline and schedules a retry.
    /// </summary>
    private async Task RequestPreviewAsync(int slot)
    {
        var tile = tiles.FirstOrDefault(t => t.Slot == slot);
        var lifetime = previewCts;
        if (tile is null || !previewPolling || lifetime is null) return;
        if (!previews.TryGetValue(slot, out var subscription) && !TryResumeParked(tile, out subscription))
        {
            BeginOpenPreview(tile);
            return;
        }

        var resolution = ui.PreviewResolution;
        var (width, height) = TileRequestSize(resolution.SizeFactor);
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        timeout.CancelAfter(TimeSpan.FromMilliseconds(PreviewResponseTimeoutMs));
        // Stamped before sending, so the pump's response timeout is measured from here.
        tile.RequestSentMs = Environment.TickCount64;
        try
        {
            await subscription.RequestAsync(width, height, resolution.JpegQuality, timeout.Token);
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
        {
            DropSubscription(slot, park: true);
        }
        catch (Exception ex)
        {
            // A timeout arrives here as OperationCanceledException, which gives "응답 없음" and the
            // default retry of OfflineRetryMs.
            MarkTileOffline(tile, ShortReason(ex));
            tile.NextAttemptMs = Environment.TickCount64 + RetryDelayMs(ex);
            DropSubscription(slot);
        }
    }

    // 타일 크기를 화면 배율·UI 배율·해상도 단계에 맞춘 픽셀 크기로 바꾼다.
    private (int Width, int Height) TileRequestSize(double sizeFactor)
    {
        // With a 320×180 tile, 1.5 pixels per DIP, UI scale 1 and size factor 0.5, the scale is
        // 0.75 and the request is 240×135 pixels.
        var scale = VisualTreeHelper.GetDpi(this).PixelsPerDip * ui.Scale * sizeFactor;
        var width = (double)Resources["TileWidth"];
        var height = (double)Resources["TileHeight"];
        return ((int)Math.Round(width * scale), (int)Math.Round(height * scale));
    }

    private void OnTilesPerRowChanged(object sender, EventArgs e)
    {
        ApplyTileSize();
        ShowTilesPerRow();
    }

    private void OnPreviewOutputChanged(object sender, EventArgs e)
    {
        // The scheduler is replaced and the live timer retimed; a timer created later picks up the
        // new interval on its own.
        previewScheduler = new PreviewScheduler(ui.PreviewIntervalMs);
        if (previewTimer is not null)
            previewTimer.Interval = TimeSpan.FromMilliseconds(PreviewRefresh.TickMs(ui.PreviewIntervalMs));
    }

    private void ShowTilesPerRow()
    {
        var count = ui.TilesPerRow;
        TilesPerRowBox.Text = count.ToString(CultureInfo.InvariantCulture);
        // The buttons are disabled at the configured bounds.
        TilesPerRowUpButton.IsEnabled = count < TilesPerRow.Max;
        TilesPerRowDownButton.IsEnabled = count > TilesPerRow.Min;
    }

    private void CommitTilesPerRowText()
    {
        // Text that fails to parse leaves the setting alone, and the box is reset to the current
        // value.
        if (TilesPerRow.Parse(TilesPerRowBox.Text) is { } count)
            ui.SetTilesPerRow(count);
        ShowTilesPerRow();
    }

    private void StepTilesPerRow(int delta)
    {
        ui.SetTilesPerRow(TilesPerRow.Step(ui.TilesPerRow, delta));
        ShowTilesPerRow();
    }

    private void OnTilesPerRowUpClicked(object sender, RoutedEventArgs e) => StepTilesPerRow(1);

    private void OnTilesPerRowDownClicked(object sender, RoutedEventArgs e) => StepTilesPerRow(-1);

    /// <summary>
    /// Enter commits and selects the text for the next entry; Escape throws the edit away by
    /// redisplaying the current value; the arrow keys step by one.
    /// </summary>
    private void OnTilesPerRowKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        switch (e.Key)
        {
            case System.Windows.Input.Key.Enter:
                CommitTilesPerRowText();
                TilesPerRowBox.SelectAll();
                e.Handled = true;
                return;
            case System.Windows.Input.Key.Escape:
                ShowTilesPerRow();
                e.Handled = true;
                return;
            case System.Windows.Input.Key.Up:
                StepTilesPerRow(1);
                e.Handled = true;
                return;
            case System.Windows.Input.Key.Down:
                StepTilesPerRow(-1);
                e.Handled = true;
                return;
        }
    }

    private void OnTilesPerRowLostFocus(object sender, System.Windows.Input.KeyboardFocusChangedEventArgs e)
    {
        CommitTilesPerRowText();
    }

    private void OnTilesPerRowWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
    {
        // Any upward wheel turn steps by exactly one, whatever the delta's size.
        StepTilesPerRow(e.Delta > 0 ? 1 : -1);
        e.Handled = true;
    }

    private void OnMonitorResized(object sender, SizeChangedEventArgs e)
    {
        // Only width matters, since the tile size is derived from the row width.
        if (e.WidthChanged) ApplyTileSize();
    }

    private void ApplyTileSize()
    {
        // With a 1,000-pixel viewport, margins of 8 and 8 and a 17-pixel scrollbar,
        // TilesPerRow.Size receives 967; the scrollbar width is reserved even when no scrollbar
        // shows.
        var available = MonitorScroll.ActualWidth;
        if (available <= 0) return;
        var (width, height) = TilesPerRow.Size(
            available - MonitorGrid.Margin.Left - MonitorGrid.Margin.Right - SystemParameters.VerticalScrollBarWidth,
            ui.TilesPerRow);
        Resources["TileWidth"] = width;
        Resources["TileHeight"] = height;
    }

    private void BeginOpenPreview(MonitorTile tile)
    {
        var cts = previewCts;
        // The Add is last so the slot is reserved only when an open actually starts.
        if (authToken is null || !previewPolling || cts is null || !opening.Add(tile.Slot)) return;
        // Not awaited; OpenPreviewAsync handles its own errors and always releases the opening
        // entry.
        _ = OpenPreviewAsync(tile, cts.Token);
    }

    /// <summary>
    /// Opens one tile's subscription within PreviewOpenTimeout and hooks its frames, close and
    /// route change to the tile. The next pump tick sends the first request. A failure marks the
    /// tile and schedules the next attempt; stopping polling meanwhile drops the result quietly.
    /// </summary>
    private async Task OpenPreviewAsync(MonitorTile tile, CancellationToken ct)
    {
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(PreviewOpenTimeout);
            var token = await authToken.GetAsync(timeout.Token);
            var subscription = await PreviewSubscription.OpenAsync(
                CurrentSignalingUrl, tile.Slot, token, keyExchange, cipher, previewAcceptor, ManagerLog.Info, timeout.Token);
            // tiles.Contains compares references, so a tile recreated after a reorder does not
            // adopt a stream opened for the old one, and a slot already served keeps its existing
            // subscription.
            if (ct.IsCancellationRequested || !tiles.Contains(tile) || previews.ContainsKey(tile.Slot))
            {
                await DisposeQuietlyAsync(subscription);
                return;
            }

            subscription.FrameReceived += (_, frame) => OnPreviewFrame(tile, frame);
            subscription.Closed += (_, _) => OnPreviewClosed(tile, subscription);
            // Route changes arrive off the dispatcher and are marshalled before touching the tile.
            subscription.RouteChanged += (_, _) => Dispatcher.InvokeAsync(() => tile.PreviewDirect = subscription.IsDirect);
            previews[tile.Slot] = subscription;
            tile.PreviewDirect = subscription.IsDirect;
            tile.PreviewActive = true;
        }
        catch (Exception) when (ct.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            // The open's own timeout is not ct, so it lands here as "응답 없음" with the default retry
            // delay.
            MarkTileOffline(tile, ShortReason(ex));
            tile.NextAttemptMs = Environment.TickCount64 + RetryDelayMs(ex);
        }
        finally
        {
            opening.Remove(tile.Slot);
        }
    }

    /// <summary>세션 창의 이전/다음 PC 버튼을 지금 갈 수 있는 자리에 맞춘다.</summary>
    private void UpdateNavigation(RemoteSessionWindow window)
    {
        // Both buttons are computed from one snapshot of the reachable slots.
        var entries = SlotEntries().ToArray();
        window.SetNavigation(
            SlotNavigator.Step(entries, window.Slot, forward: false) is not null,
            SlotNavigator.Step(entries, window.Slot, forward: true) is not null);
    }

    // 미리보기 연결에서 프레임이 오면 호출된다(디스패처 밖).
    private void OnPreviewFrame(MonitorTile tile, ScreenFrame frame)
    {
        // Timing fields are written here on the callback thread; only visual changes are
        // marshalled to the dispatcher.
        tile.LastResponseMs = Environment.TickCount64;
        if (frame.IsUnchanged)
        {
            // 변화 없는 응답이 이어질수록 다음 요청을 늦춘다(최대 OfflineRetryMs).
            var streak = unchangedStreak.AddOrUpdate(tile.Slot, 1, (_, n) => n + 1);
            // With a 1,000 ms interval, the third unchanged frame in a row defers the next request
            // by 3,000 ms, and from the sixth on the delay stays at the 5,000 ms cap.
            tile.NextAttemptMs = tile.LastResponseMs + Math.Min((long)streak * ui.PreviewIntervalMs, OfflineRetryMs);
            Dispatcher.InvokeAsync(() => tile.MarkUpdated(DateTime.Now));
            return;
        }

        unchangedStreak.TryRemove(tile.Slot, out _);
        // A changed frame with no image data only refreshes the update time and keeps the old
        // thumbnail.
        if (frame.Jpeg.Length == 0)
        {
            Dispatcher.InvokeAsync(() => tile.MarkUpdated(DateTime.Now));
            return;
        }

        var bitmap = FrameDecoder.TryDecode(frame.Jpeg.ToArray());
        // Undecodable data is dropped without marking the tile; only a decoded bitmap sets
        // IsOnline.
        if (bitmap is null) return;
        Dispatcher.InvokeAsync(() => ApplyPreviewFrame(tile, bitmap));
    }

    private static void ApplyPreviewFrame(MonitorTile tile, BitmapImage bitmap)
    {
        tile.Thumbnail = bitmap;
        tile.IsOnline = true;
        tile.MarkUpdated(DateTime.Now);
    }

    private void OnPreviewClosed(MonitorTile tile, PreviewSubscription subscription)
    {
        // Closed may fire off the dispatcher, so handling is moved onto it before the maps are
        // touched.
        Dispatcher.InvokeAsync(() => HandlePreviewClosed(tile, subscription));
    }

    /// <summary>
    /// A parked subscription that closes is removed quietly, without an offline mark. An active one
    /// that closes marks the tile "연결 끊김" and retries in 5,000 ms. A notice from a subscription
    /// that has already been replaced is ignored.
    /// </summary>
    private void HandlePreviewClosed(MonitorTile tile, PreviewSubscription subscription)
    {
        // 접어 둔 구독이 끊겼으면 조용히 치운다.
        if (parked.TryGetValue(tile.Slot, out var entry) && ReferenceEquals(entry.Subscription, subscription))
        {
            parked.Remove(tile.Slot);
            tile.PreviewDirect = false;
            tile.PreviewActive = false;
            _ = DisposeQuietlyAsync(subscription);
            return;
        }

        // 이미 교체된 구독의 늦은 통지는 무시한다.
        if (!previews.TryGetValue(tile.Slot, out var current) || !ReferenceEquals(current, subscription)) return;
        previews.Remove(tile.Slot);
        tile.PreviewDirect = false;
        tile.PreviewActive = false;
        MarkTileOffline(tile, "연결 끊김");
        tile.NextAttemptMs = Environment.TickCount64 + OfflineRetryMs;
        _ = DisposeQuietlyAsync(subscription);
    }

    // 구독을 내린다. park 이면 직접 연결 구독은 닫지 않고 접어 두며, 아니면 접어 둔 구독까지 닫는다.
    private void DropSubscription(int slot, bool park = false)
    {
        // With park, an active direct subscription is parked, any other is disposed, and an
        // existing parked entry stays. Without park, both the active and the parked subscription
        // for the slot are disposed.
        if (previews.Remove(slot, out var subscription))
        {
            MarkPreviewActive(slot, false);
            if (!park || !TryPark(slot, subscription)) _ = DisposeQuietlyAsync(subscription);
        }

        if (!park)
        {
            if (parked.Remove(slot, out var entry)) _ = DisposeQuietlyAsync(entry.Subscription);
        }
    }

    // 직접 연결 구독만 접어 둔다 — 다시 보일 때 연결을 새로 맺지 않고 재사용한다.
    private bool TryPark(int slot, PreviewSubscription subscription)
    {
        // Only direct routes are kept; any other subscription is reported as not parked so the
        // caller disposes it.
        if (!subscription.IsDirect) return false;
        // An older parked entry for the slot is disposed unless it is the same object being parked
        // again.
        if (parked.Remove(slot, out var previous) && !ReferenceEquals(previous.Subscription, subscription))
            _ = DisposeQuietlyAsync(previous.Subscription);
        parked[slot] = (subscription, Environment.TickCount64);
        if (parkedTimer is null)
        {
            parkedTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = ParkedSweepInterval };
            // Entries parked at or before now minus 600,000 ms are closed on this tick.
            parkedTimer.Tick += (_, _) => SweepParked(Environment.TickCount64 - ParkedIdleMs);
        }

        parkedTimer.Start();
        return true;
    }

    // 접어 둔 직접 연결 구독이 있으면 다시 활성 구독으로 돌린다.
    private bool TryResumeParked(MonitorTile tile, [NotNullWhen(true)] out PreviewSubscription subscription)
    {
        subscription = null;
        if (!parked.Remove(tile.Slot, out var entry)) return false;
        // The route may have changed while parked, so a subscription that is no longer direct is
        // disposed and a fresh open follows.
        if (!entry.Subscription.IsDirect)
        {
            _ = DisposeQuietlyAsync(entry.Subscription);
            return false;
        }
        subscription = entry.Subscription;
        previews[tile.Slot] = subscription;
        tile.PreviewDirect = true;
        tile.PreviewActive = true;
        tile.IsOnline = true;
        // The tile shows connected straight away, because the reused stream needs no new
        // handshake.
        tile.StatusText = "연결됨";
        return true;
    }

    private void MarkPreviewActive(int slot, bool active)
    {
        var tile = tiles.FirstOrDefault(t => t.Slot == slot);
        if (tile is not null) tile.PreviewActive = active;
    }

    // 오래 재개되지 않은 접어 둔 구독을 닫는다.
    private void SweepParked(long parkedBeforeMs)
    {
        // A snapshot lets entries be removed while looping. Parked at 1,000,000 and swept at
        // 1,600,000, the cutoff is 1,000,000; ParkedMs is not greater than that, so the entry
        // closes.
        foreach (var (slot, entry) in parked.ToArray())
        {
            if (entry.ParkedMs > parkedBeforeMs) continue;
            parked.Remove(slot);
            _ = DisposeQuietlyAsync(entry.Subscription);
        }
        // The timer stops once nothing is parked; TryPark starts it again.
        if (parked.Count == 0) parkedTimer?.Stop();
    }

    /// <summary>
    /// Swallows every exception, so the fire-and-forget calls throughout never leave an unobserved
    /// faulted task.
    /// </summary>
    private static async Task DisposeQuietlyAsync(PreviewSubscription subscription)
    {
        try
        {
            await subscription.DisposeAsync();
        }
        catch (Exception)
        {
        }
    }

    private static void MarkTileOffline(MonitorTile tile, string reason)
    {
        tile.IsOnline = false;
        // Clearing the thumbnail keeps a stale image from sitting under an offline status.
        tile.Thumbnail = null;
        tile.StatusText = reason;
    }

    /// <summary>
    /// "upgrade-required" and "denied" wait 60 s, "offline" waits 30 s, and everything else waits 5
    /// s.
    /// </summary>
    private static long RetryDelayMs(Exception ex) => ex is SignalingException
    {
        Status: "upgrade-required" or "denied"
    }
        ? PermanentRejectRetryMs
        : ex is SignalingException { Status: "offline" }
            ? OfflineRejectRetryMs
        : OfflineRetryMs;

    /// <summary>
    /// Only the first line is kept, cut to 24 characters: "Connection refused by remote host"
    /// becomes "Connection refused by re…".
    /// </summary>
    private static string ShortReason(Exception ex)
    {
        if (ex is OperationCanceledException) return "응답 없음";
        var first = ex.Message.Split('\n')[0].Trim();
        return first.Length <= 24 ? first : first[..24] + "…";
    }

    protected override void OnStateChanged(EventArgs e)
    {
        base.OnStateChanged(e);
        // State changes raised before the window has loaded are ignored, so restoring placement
        // cannot start timers early.
        if (!IsLoaded) return;
        StartListRefreshIfListed();
        if (WindowState == WindowState.Minimized)
        {
            // 최소화 상태에서는 미리보기를 멈춰 CPU를 쓰지 않는다.
            _ = StopPreviewPollingAsync();
        }
        else if (ReferenceEquals(Tabs.SelectedItem, MonitorTab))
        {
            // Restoring from minimized restarts previews only when the monitor tab is shown.
            StartPreviewPolling();
        }
    }

    private void OnLogoutClicked(object sender, RoutedEventArgs e)
    {
        // The default button is No; this window only raises the event and leaves teardown to its
        // subscriber.
        if (AppDialog.Show(this, LogoutPrompt.Message(sessions.Count), LogoutPrompt.Title,
                MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes)
            LogoutRequested?.Invoke(this, EventArgs.Empty);
    }

    private void OnSettingsClicked(object sender, RoutedEventArgs e)
    {
        new SettingsWindow(ui) { Owner = this }.ShowDialog();
    }

    private void OnSessionEnding(object sender, SessionEndingCancelEventArgs e) => sessionEnding = true;

    protected override void OnClosing(CancelEventArgs e)
    {
        // 사용자가 닫을 때만 종료를 확인한다 — OS 세션 종료나 앱 종료 중에는 묻지 않는다.
        if (!exitConfirmed && !sessionEnding && !Dispatcher.HasShutdownStarted)
        {
            if (AppDialog.Show(this, ExitPrompt.Message(sessions.Count), ExitPrompt.Title,
                    MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
            {
                e.Cancel = true;
                return;
            }

            // Remembered so a later Closing on the same window does not ask again.
            exitConfirmed = true;
        }

        ui.RememberPlacement(this, WindowRole.Main);
        base.OnClosing(e);
        // Set after base.OnClosing so a handler that cancels the close keeps child windows
        // refreshing.
        mainClosing = !e.Cancel;
    }

    /// <summary>
    /// ui comes from outside, so its events are detached here to stop it calling into a closed
    /// window. Polling stops first, which parks direct subscriptions. The parked set, now including
    /// those, is disposed next, then the shared acceptor they used, and finally any open session
    /// windows.
    /// </summary>
    protected override async void OnClosed(EventArgs e)
    {
        ui.TilesPerRowChanged -= OnTilesPerRowChanged;
        ui.PreviewOutputChanged -= OnPreviewOutputChanged;
        var app = Application.Current;
        if (app is not null) app.SessionEnding -= OnSessionEnding;
        StopListRefresh();
        await StopPreviewPollingAsync();
        previewCts?.Dispose();
        previewCts = null;
        if (parkedTimer is not null) parkedTimer.Stop();
        // Taken after the stop above, so subscriptions parked by that call are disposed too.
        var parkedSubscriptions = parked.Values.Select(p => p.Subscription).ToArray();
        parked.Clear();
        await Task.WhenAll(parkedSubscriptions.Select(DisposeQuietlyAsync));
        var acceptor = previewAcceptor;
        if (acceptor is not null)
        {
            previewAcceptor = null;
            // Disposed only after every subscription, since they were opened with it.
            await acceptor.DisposeAsync();
        }

        foreach (var window in sessions.Values.ToArray())
            window.Close();
        base.OnClosed(e);
    }
}
