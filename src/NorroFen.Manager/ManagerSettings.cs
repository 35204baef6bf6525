namespace NorroFen.Manager;

/// <summary>
/// Manager 의 저장되는 설정. 파일에 없는 항목은 아래 기본값을 쓴다.
/// </summary>
public sealed record ManagerSettings
{
    public static ManagerSettings Default { get; } = new();

    /// <summary>화면 배율(UiScale 의 기본 1).</summary>
    public double UiScale { get; init; } = 1;
    public int TilesPerRow { get; init; } = Manager.TilesPerRow.Default;
    public bool LightTheme { get; init; }
    public int PreviewIntervalMs { get; init; } = PreviewRefresh.Default;
    public int PreviewResolution { get; init; } = Manager.PreviewResolution.Default;
    public bool RememberWindowPlacement { get; init; } = true;
    public bool ForwardAltKey { get; init; }
    public bool ShowSessionStats { get; init; }
    public WindowBounds? MainWindow { get; init; }
    public WindowBounds? SessionWindow { get; init; }
    /// <summary>다음 실행 때 저장된 계정으로 곧장 로그인할지.</summary>
    public bool AutoLogin { get; init; }
}

/// <summary>창의 보통 상태 자리와 크기, 그리고 최대화되어 있었는지.</summary>
public sealed record WindowBounds(double Left, double Top, double Width, double Height, bool Maximized);
