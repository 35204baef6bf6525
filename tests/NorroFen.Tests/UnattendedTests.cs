/*
 * Checks the unattended agent's pure policy functions. These cover reconnect backoff and its reset
 * after a long session, how status codes are classified, which desktop to target, and the backoff
 * between restarts.
 */
using NorroFen.Unattended;

namespace NorroFen.Tests;

public class UnattendedTests
{
    [Fact]
    public void ReconnectBacksOffResetsAfterLongSessionAndStopsOnAuth()
    {
        Assert.Equal(TimeSpan.FromSeconds(10), ReconnectPolicy.NextDelay(1));
        // By attempt 6 the delay has reached its cap.
        Assert.Equal(ReconnectPolicy.MaxDelay, ReconnectPolicy.NextDelay(6));
        // A two-minute session counts as stable, so the delay becomes AfterStableSession and the
        // attempt count resets from 4 to 0.
        Assert.Equal((ReconnectPolicy.AfterStableSession, 0), ReconnectPolicy.AfterSessionEnded(TimeSpan.FromMinutes(2), 4));
        // A five-second session is not stable. The expected delay is 160 seconds, and the count
        // rises from 5 to 6.
        Assert.Equal((TimeSpan.FromSeconds(160), 6), ReconnectPolicy.AfterSessionEnded(TimeSpan.FromSeconds(5), 5));
        // Only 401 and 403 stop reconnecting. 404 still retries, and 204 counts as no failure.
        Assert.Equal(AgentFailure.Fatal, ReconnectPolicy.Classify(401));
        Assert.Equal(AgentFailure.Fatal, ReconnectPolicy.Classify(403));
        Assert.Equal(AgentFailure.Transient, ReconnectPolicy.Classify(404));
        Assert.Equal(AgentFailure.None, ReconnectPolicy.Classify(204));
    }

    [Fact]
    public void SessionPicksDesktopAndBacksOffRestarts()
    {
        // A null session always gives None. A true third argument also gives None, and otherwise
        // the second argument selects the user or logon desktop.
        Assert.Equal(DesktopTarget.None, SessionPolicy.Decide(null, true, false));
        Assert.Equal(DesktopTarget.None, SessionPolicy.Decide(1, true, true));
        Assert.Equal(DesktopTarget.UserDesktop, SessionPolicy.Decide(1, true, false));
        Assert.Equal(DesktopTarget.LogonDesktop, SessionPolicy.Decide(1, false, false));
        Assert.Equal(TimeSpan.FromSeconds(4), SessionPolicy.NextRestartDelay(1));
        Assert.Equal(TimeSpan.FromMinutes(2), SessionPolicy.NextRestartDelay(6));
    }
}
