namespace NorroFen.Unattended;

public enum DesktopTarget { None, UserDesktop, LogonDesktop }

public static class SessionPolicy
{
    // None when there is no active session. UserDesktop when a user token is available.
    // LogonDesktop when a session exists but no user is logged in to it.
    public static DesktopTarget Decide(uint? activeSessionId, bool hasUserToken, bool interactiveAppRunning)
    {
        if (!activeSessionId.HasValue) return DesktopTarget.None;

        // When the interactive app is already running in the session, the agent steps aside.
        if (interactiveAppRunning) return DesktopTarget.None;

        return hasUserToken ? DesktopTarget.UserDesktop : DesktopTarget.LogonDesktop;
    }

    // If the interactive app keeps crashing, the agent shouldn't respawn it in a tight loop, so
    // each consecutive crash doubles the wait, capped so a brief problem doesn't leave the
    // agent unattended for long.
    private static readonly TimeSpan InitialRestartDelay = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan MaxRestartDelay = TimeSpan.FromMinutes(2);

    public static TimeSpan NextRestartDelay(int consecutiveCrashes)
    {
        if (consecutiveCrashes <= 0) return InitialRestartDelay;
        // Large crash counts go straight to the cap, so the power is only ever computed for small
        // exponents.
        if (consecutiveCrashes >= 32) return MaxRestartDelay;

        // One crash waits 4s and five crashes wait 64s. From six crashes on, 128s is past the cap,
        // so the wait stays at 120s.
        var raw = InitialRestartDelay.TotalSeconds * Math.Pow(2, consecutiveCrashes);
        return raw >= MaxRestartDelay.TotalSeconds ? MaxRestartDelay : TimeSpan.FromSeconds(raw);
    }
}
