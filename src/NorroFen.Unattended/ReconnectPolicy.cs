namespace NorroFen.Unattended;

public enum AgentFailure { None, Transient, Fatal, Unassigned }

// The agent runs forever: transient failures back off exponentially up to a cap, and then
// keep retrying at the cap rather than giving up.

public static class ReconnectPolicy
{
    public static readonly TimeSpan InitialDelay = TimeSpan.FromSeconds(5);
    public static readonly TimeSpan MaxDelay = TimeSpan.FromMinutes(5);

    // A session that lasted at least this long resets the backoff, and the agent reconnects
    // after only a short pause.
    private static readonly TimeSpan StableSessionLength = TimeSpan.FromMinutes(1);
    public static readonly TimeSpan AfterStableSession = TimeSpan.FromSeconds(1);

    public static TimeSpan NextDelay(int attempt)
    {
        if (attempt <= 0) return InitialDelay;
        // Large attempt counts go straight to the cap, so the power is only ever computed for
        // small exponents.
        if (attempt >= 32) return MaxDelay;

        // Attempt 1 gives 5 * 2 = 10s and attempt 5 gives 160s. From attempt 6 on, 320s is past
        // the cap, so the delay stays at 300s.
        var raw = InitialDelay.TotalSeconds * Math.Pow(2, attempt);
        return raw >= MaxDelay.TotalSeconds ? MaxDelay : TimeSpan.FromSeconds(raw);
    }

    /// <summary>
    /// A short-lived session counts as another failed attempt and moves the backoff up by one step.
    /// </summary>
    public static (TimeSpan Delay, int NextAttempt) AfterSessionEnded(TimeSpan lived, int attempt)
    {
        return lived >= StableSessionLength
            ? (AfterStableSession, 0)
            : (NextDelay(attempt), attempt + 1);
    }

    /// <summary>
    /// Only 401 and 403 are fatal. Every other non-2xx code, including 404 and 5xx, is retried as
    /// transient, and Unassigned is never returned from here.
    /// </summary>
    public static AgentFailure Classify(int statusCode) => statusCode switch
    {
        >= 200 and < 300 => AgentFailure.None,
        401 or 403 => AgentFailure.Fatal,
        _ => AgentFailure.Transient,
    };
}
