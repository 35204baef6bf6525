namespace NorroFen.Manager;

/// <summary>원격 세션 UI 옵션.</summary>
public sealed record RemoteSessionOptions(
    string AppTitle = "LandaRia Manager",
    bool ReportConnectMode = true)
{
    /// <summary>기본 옵션.</summary>
    public static RemoteSessionOptions Default { get; } = new();
}
