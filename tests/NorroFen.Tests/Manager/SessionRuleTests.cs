/*
 * Unit tests for the manager's session rules, each driving one small object with plain inputs, an
 * injected clock or explicit microsecond timestamps, and checking exact outputs. Several objects
 * work in windows: counters build up until Take or TakeWindow returns them and starts over, so a
 * second Take with nothing recorded in between shows an empty window. No state is shared between
 * tests.
 */
using NorroFen.Manager;

namespace NorroFen.Tests;

public class SessionRuleTests
{
    [Fact]
    public void ThrottleRetryAndFallbackRules()
    {
        long now = 0;
        var written = new List<string>();
        // The clock is a lambda over the local `now`, so the test moves time forward just by
        // assigning to it.
        var throttle = new LogThrottle(written.Add, () => now);
        throttle.Write("a");
        // Within one clock value a repeat of "a" is dropped, while the different message "b" still
        // goes out.
        throttle.Write("a");
        throttle.Write("b");
        // After this jump the same "a" is written again, as the expected list shows.
        now = 1_000_000;
        throttle.Write("a");
        Assert.Equal(new[] { "a", "b", "a" }, written);

        Assert.True(ReconnectRetryPolicy.ShouldRetry("denied") && ReconnectRetryPolicy.ShouldRetry("busy"));
        Assert.False(ReconnectRetryPolicy.ShouldRetry("unauthorized"));

        // Only this combination gives true: setting the first flag, or making the third or fifth
        // argument differ from the one before it, each turns the answer to false.
        Assert.True(VideoFallbackPolicy.ShouldShowReconnectFailure(false, 3, 3, 1, 1));
        Assert.False(VideoFallbackPolicy.ShouldShowReconnectFailure(true, 3, 3, 1, 1));
        Assert.False(VideoFallbackPolicy.ShouldShowReconnectFailure(false, 3, 4, 1, 1));
        Assert.False(VideoFallbackPolicy.ShouldShowReconnectFailure(false, 3, 3, 1, 2));
    }

    [Fact]
    public void PaneErrorsAndViewOnlyGate()
    {
        var pane = new PaneErrorState();
        pane.Set(PaneErrorSource.Remote, "remote");
        pane.Set(PaneErrorSource.Transfer, "transfer");
        pane.Set(PaneErrorSource.Session, "session");
        // Lines come out as session, transfer, remote whatever order they were set in.
        Assert.Equal(string.Join(Environment.NewLine, "session", "transfer", "remote"), pane.Text);
        // A success keeps the session line and always drops the transfer line.
        pane.Succeeded(PaneErrorSource.Session);
        Assert.Equal(string.Join(Environment.NewLine, "session", "remote"), pane.Text);
        // A success on Remote removes only the remote line.
        pane.Succeeded(PaneErrorSource.Remote);
        Assert.Equal("session", pane.Text);

        var gate = new ViewOnlyGate();
        var changes = new List<bool>();
        gate.Changed += (_, viewOnly) => changes.Add(viewOnly);
        gate.Set(true);
        // Setting the same value twice raises Changed once, so the event list ends up as just true
        // then false.
        gate.Set(true);
        // View-only shuts all four permissions together.
        Assert.False(gate.AllowsInput || gate.AllowsClipboard || gate.AllowsFileTransfer || gate.AllowsDirectUpgrade);
        gate.Set(false);
        Assert.True(gate.AllowsInput);
        Assert.Equal(new[] { true, false }, changes);
    }

    [Fact]
    public void PingAndLinkQualityWindows()
    {
        var ping = new PingMeter();
        ping.OnSent();
        ping.OnSent();
        ping.OnReply(100);
        ping.OnReply(200);
        var window = ping.Take();
        // Two sent and two replied, then 100, 150 and 200; 150 is the mean of the two replies.
        Assert.Equal(new PingWindow(2, 2, 100, 150, 200), window);
        Assert.False(window.LooksBad);
        ping.OnSent();
        // Take reset the counters, so this window holds a single unanswered send.
        Assert.True(ping.Take().LooksBad);   // sent, no reply

        var link = new LinkQualityMeter(0);
        link.OnVideoFrame(arrivalUs: 1_000, ptsUs: 0, bytes: 1_000, isKeyFrame: true);
        link.OnVideoFrame(arrivalUs: 60_000, ptsUs: 40_000, bytes: 1_000, isKeyFrame: false);
        var quality = link.TakeWindow(1_000_000);
        Assert.Equal(new LinkQualityWindow(2, 1, 16, 9, 19, 59), quality);
        Assert.False(quality.LooksBad(presented: 2, pingMs: null));
        Assert.True(quality.LooksBad(presented: 2, pingMs: 250));
        // With 100 in the first field, 85 presented counts as bad and 94 does not.
        Assert.True(new LinkQualityWindow(100, 0, 0, 0, 0, 0).LooksBad(85, null));
        Assert.False(new LinkQualityWindow(100, 0, 0, 0, 0, 0).LooksBad(94, null));
    }

    [Fact]
    public void BitrateFallsFastAndClimbsBackSlowly()
    {
        var governor = new VideoBitrateGovernor();
        governor.OnNotice(capKbps: 0, ceilingKbps: 4_000);
        governor.OnWindow(2_000);
        Assert.Equal(1_400, governor.OnCongestion(0));          // 70% of what actually arrives
        Assert.Null(governor.OnCongestion(1_000_000));          // cooldown
        Assert.Null(governor.Tick(8_000_000));                  // 8 s after the last loss not yet over
        // 1_610 is 15% above the 1_400 set on congestion.
        Assert.Equal(1_610, governor.Tick(9_000_000));
        governor.OnNotice(3_900, 4_000);
        Assert.Equal(4_000, governor.Tick(17_000_000));         // never past the ceiling
        // Already at the 4_000 ceiling, a later tick has nothing to change.
        Assert.Null(governor.Tick(30_000_000));
    }

    [Fact]
    public void ReceiveStatsWindowResets()
    {
        var stats = new VideoReceiveStats();
        stats.RecordDecode(withPicture: true, TimeSpan.FromMilliseconds(20));
        stats.RecordKeyRequest("loss");
        stats.RecordKeyRequest("loss");
        var window = stats.Take();
        // Key requests are reported as the reason with its count.
        Assert.Equal((1, 20, "loss×2"), (window.DecodePicture, window.DecodePictureAvgMs, window.KeyRequests));
        Assert.True(window.LooksBad);
        Assert.False(stats.Take().LooksBad);
    }

    [Fact]
    public async Task OnceTaskSharesTheFirstRun()
    {
        var once = new OnceTask();
        var runs = 0;
        var release = new TaskCompletionSource();
        Assert.False(once.Started);
        // This delegate waits on `release`, so the shared task stays pending while the second Run
        // is made.
        var first = once.Run(async () => { runs++; await release.Task; });
        // Run returns the first task and never calls this delegate, which is why `runs` ends at 1.
        var second = once.Run(() => { runs++; return Task.CompletedTask; });
        Assert.True(once.Started);
        Assert.Same(first, second);
        Assert.False(first.IsCompleted);
        release.SetResult();
        await first;
        Assert.Equal(1, runs);
    }
}
