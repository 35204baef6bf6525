using System.IO;
using System.Windows;

namespace NorroFen.Manager;

/// <summary>
/// 화면 배율·카드 한 줄의 개수·테마·창 자리 같은 화면 설정. 바뀐 값을 저장하고 미리보기 이벤트를 낸다.
/// </summary>
public sealed class UiSettings
{
    private double _scale;
    private int _tilesPerRow;
    private bool _lightTheme;

    /// <summary>실제 파일을 읽는다.</summary>
    public UiSettings() : this(ManagerSettingsStore.Load(), persist: true)
    {
    }

    /// <summary>설정 파일에 닿지 않는 설정. 저장을 일으키면 안 되는 곳에서 쓴다.</summary>
    public static UiSettings InMemory() => new(ManagerSettings.Default, persist: false);

    /// <summary>
    /// The constructor always assigns this, so the initializer only matters if that assignment is
    /// removed.
    /// </summary>
    private readonly bool _persist = true;

    /// <summary>
    /// The initial scale and tile values are taken as given, without normalizing.
    /// </summary>
    internal UiSettings(ManagerSettings initial, bool persist = true)
    {
        _persist = persist;
        Current = initial;
        _scale = initial.UiScale;
        _tilesPerRow = initial.TilesPerRow;
        _lightTheme = initial.LightTheme;
    }

    /// <summary>화면 배율이 바뀌었다.</summary>
    public event EventHandler? ScaleChanged;

    /// <summary>카드 한 줄의 개수(<see cref="TilesPerRow"/>)가 바뀌었다.</summary>
    public event EventHandler? TilesPerRowChanged;

    /// <summary>테마가 바뀌었다.</summary>
    public event EventHandler? ThemeChanged;

    /// <summary>미리보기 갱신 주기·해상도가 바뀌었다.</summary>
    public event EventHandler? PreviewOutputChanged;

    /// <summary>미리보기 갱신 주기(밀리초).</summary>
    public int PreviewIntervalMs => Current.PreviewIntervalMs;

    public PreviewResolutionLevel PreviewResolution => Manager.PreviewResolution.Get(Current.PreviewResolution);

    /// <summary>지금 배율·창 자리가 담긴 설정.</summary>
    public ManagerSettings Current { get; private set; }

    /// <summary>지금 켜져 있는 배율.</summary>
    public double Scale => _scale;

    /// <summary>지금 미리보기에 켜져 있는 카드 한 줄의 개수.</summary>
    public int TilesPerRow => _tilesPerRow;

    /// <summary>지금 켜져 있는 테마가 밝은 테마인지.</summary>
    public bool LightTheme => _lightTheme;

    /// <summary>배율을 미리보기만 건다(저장하지 않는다).</summary>
    public void Preview(double scale)
    {
        var normalized = UiScale.Normalize(scale);
        // An unchanged value raises no event, so handlers do not relayout needlessly.
        if (Math.Abs(normalized - _scale) < 0.001) return;
        _scale = normalized;
        ScaleChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>카드 한 줄의 개수를 미리보기만 걸고 저장하지 않는다.</summary>
    public void PreviewTilesPerRow(int tilesPerRow)
    {
        var normalized = Manager.TilesPerRow.Normalize(tilesPerRow);
        if (normalized == _tilesPerRow) return;
        _tilesPerRow = normalized;
        TilesPerRowChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>카드 한 줄의 개수가 바뀌었으면 저장하고 미리보기를 건다.</summary>
    public void SetTilesPerRow(int tilesPerRow)
    {
        var normalized = Manager.TilesPerRow.Normalize(tilesPerRow);
        // Saving happens only on a change, but the preview still runs, since the preview can
        // differ from the stored value.
        if (Current.TilesPerRow != normalized)
        {
            Current = Current with { TilesPerRow = normalized };
            Persist();
        }
        PreviewTilesPerRow(normalized);
    }

    /// <summary>테마를 미리보기만 건다(저장하지 않는다).</summary>
    public void PreviewTheme(bool light)
    {
        if (light == _lightTheme) return;
        _lightTheme = light;
        ThemeChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>저장하고 곧장 미리보기를 건다.</summary>
    public void Commit(double scale, int tilesPerRow, bool rememberPlacement, bool resetPlacement,
        bool forwardAltKey, bool lightTheme, int? previewIntervalMs = null, int? previewResolution = null,
        bool? showSessionStats = null)
    {
        var updated = Current with
        {
            UiScale = UiScale.Normalize(scale),
            TilesPerRow = Manager.TilesPerRow.Normalize(tilesPerRow),
            RememberWindowPlacement = rememberPlacement,
            ForwardAltKey = forwardAltKey,
            LightTheme = lightTheme,
            PreviewIntervalMs = previewIntervalMs is { } interval ? PreviewRefresh.Normalize(interval) : Current.PreviewIntervalMs,
            PreviewResolution = previewResolution is { } resolution ? Manager.PreviewResolution.Normalize(resolution) : Current.PreviewResolution,
            ShowSessionStats = showSessionStats ?? Current.ShowSessionStats,
        };
        // Compare before Current is replaced; afterwards both sides would be equal.
        var previewChanged = updated.PreviewIntervalMs != Current.PreviewIntervalMs
            || updated.PreviewResolution != Current.PreviewResolution;

        // Turning off remembering also drops the saved positions, so old positions are not
        // restored if it is turned back on.
        if (resetPlacement || !rememberPlacement)
            updated = updated with { MainWindow = null, SessionWindow = null };

        Current = updated;
        // Save first, then fire previews; each preview raises its event only if the live value
        // differs.
        Persist();
        Preview(updated.UiScale);
        PreviewTilesPerRow(updated.TilesPerRow);
        PreviewTheme(updated.LightTheme);
        if (previewChanged) PreviewOutputChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// 배율을 창의 내용물에 걸고, 배율이 바뀔 때마다 다시 건다. 창이 닫히면 핸들러를 뗀다.
    /// </summary>
    public void Attach(Window window, FrameworkElement root)
    {
        ArgumentNullException.ThrowIfNull(window);
        ArgumentNullException.ThrowIfNull(root);
        // Apply once now, since the handler only runs on later changes.
        UiScale.Apply(root, _scale);

        void Apply(object? sender, EventArgs e) => UiScale.Apply(root, _scale);
        ScaleChanged += Apply;
        // Detaching on close stops this settings object from keeping a closed window's root alive.
        window.Closed += (_, _) => ScaleChanged -= Apply;
    }

    #region 창 위치와 크기
    /// <summary>창이 뜰 때 마지막 자리를 준다. 모니터 배치가 바뀌어도 화면에서 사라지지 않게 맞춘다.</summary>
    public void RestorePlacement(Window window, WindowRole role, int cascadeIndex = 0)
    {
        ArgumentNullException.ThrowIfNull(window);
        if (!Current.RememberWindowPlacement) return;

        var area = VirtualScreen();
        // Fit returns null when the saved position cannot be placed, and the window keeps its
        // default start location.
        var fitted = WindowPlacement.Fit(Saved(role), area);
        if (fitted is null) return;

        // 최대화는 자리가 아니라 상태다. 겹침을 벌리는 건 최대화되지 않은 창에서만 한다.
        if (cascadeIndex > 0 && !fitted.Maximized)
            fitted = WindowPlacement.Cascade(fitted, cascadeIndex, area);

        // Manual is required, or WPF overrides Left and Top with its own startup placement.
        window.WindowStartupLocation = WindowStartupLocation.Manual;
        window.Left = fitted.Left;
        window.Top = fitted.Top;
        window.Width = fitted.Width;
        window.Height = fitted.Height;
        // Normal bounds are set first, so restoring from maximized returns to the saved rectangle.
        if (fitted.Maximized) window.WindowState = WindowState.Maximized;
    }

    /// <summary>다음 실행 때 자동 로그인할지를 저장한다.</summary>
    public void SetAutoLogin(bool enabled)
    {
        if (Current.AutoLogin == enabled) return;
        Current = Current with { AutoLogin = enabled };
        Persist();
    }

    public void RememberPlacement(Window window, WindowRole role)
    {
        ArgumentNullException.ThrowIfNull(window);
        if (!Current.RememberWindowPlacement) return;

        // 최대화·최소화 중에는 Left/Top/Width가 화면 밖 자리를 가리키므로 RestoreBounds를 쓴다.
        var bounds = window.WindowState == WindowState.Normal
            ? new Rect(window.Left, window.Top, window.Width, window.Height)
            : window.RestoreBounds;
        // Unusable bounds are skipped so no NaN or empty rectangle is written to settings.
        if (bounds.IsEmpty || !double.IsFinite(bounds.Left) || !double.IsFinite(bounds.Top)
            || !double.IsFinite(bounds.Width) || !double.IsFinite(bounds.Height))
            return;

        var saved = new WindowBounds(bounds.Left, bounds.Top, bounds.Width, bounds.Height,
            window.WindowState == WindowState.Maximized);
        Current = role == WindowRole.Session
            ? Current with { SessionWindow = saved }
            : Current with { MainWindow = saved };
        Persist();
    }

    private WindowBounds? Saved(WindowRole role)
        => role == WindowRole.Session ? Current.SessionWindow : Current.MainWindow;

    private static Rect VirtualScreen() => new(
        SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenTop,
        SystemParameters.VirtualScreenWidth, SystemParameters.VirtualScreenHeight);
    #endregion

    private void Persist()
    {
        if (!_persist) return;
        // Save failures from disk or permissions are swallowed; the change stays in memory for
        // this run.
        try { ManagerSettingsStore.Save(Current); } catch (IOException) { }
          catch (UnauthorizedAccessException) { }
    }
}
