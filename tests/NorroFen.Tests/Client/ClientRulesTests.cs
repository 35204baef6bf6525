/*
 * Checks the client's small rules against fixed inputs: endpoint defaults, the update policy
 * served by a fake web server, slot adoption and the startup choice, the single agent lock, screen
 * point mapping and preview timing. Tests that change process-wide state (an environment variable,
 * the settings file path) set it inside try and restore the old value in finally, so other tests
 * see it unchanged.
 */
using NorroFen.Client;

namespace NorroFen.Tests;

public class ClientRulesTests
{
    [Fact]
    public void EndpointsDefaultToThisMachineAndResolveOnce()
    {
        Assert.True(new Uri(EndpointDefaults.WebBaseUrl).IsLoopback);
        var fallback = EndpointDefaults.ResolveSignalingUrl(null);
        Assert.True(new Uri(fallback).IsLoopback);
        // Resolving a blank value gives the loopback fallback, and resolving that result again
        // gives the same string, so resolution is expected to be idempotent.
        Assert.Equal(fallback, EndpointDefaults.ResolveSignalingUrl(EndpointDefaults.ResolveSignalingUrl(" ")));
        Assert.Equal("ws://127.0.0.1:9/ws", EndpointDefaults.ResolveSignalingUrl(EndpointDefaults.ResolveSignalingUrl("ws://127.0.0.1:9/ws")));
    }

    [Fact]
    public async Task UpdateFollowsTheServersMinimumVersion()
    {
        // Only the console policy path answers 200 with minimumVersion 1.2.0; every other path,
        // including the agent's, gets 404.
        using var server = new FakeWebServer(r => (r.Path == "/api/updates/console/policy" ? 200 : 404, """{"minimumVersion":"1.2.0"}"""));
        var previous = Environment.GetEnvironmentVariable("EVDEBEX_WEB_BASE_URL");
        Environment.SetEnvironmentVariable("EVDEBEX_WEB_BASE_URL", server.Url);
        try
        {
            // 1.1.9 is below 1.2.0, so an update is due; a preview build of 1.2.0 must not count
            // as below it; and the agent, whose policy answers 404, must not be told to update.
            Assert.True(await UpdatePolicy.ShouldUpdateAsync("console", "1.1.9", null, default));
            Assert.False(await UpdatePolicy.ShouldUpdateAsync("console", "1.2.0-preview-20260723-15", null, default));
            Assert.False(await UpdatePolicy.ShouldUpdateAsync("agent", "0.1.0", null, default));

            // Off an installed app nothing is checked, staged or asked.
            UpdateService.RunStartupHook();
            var updater = new UpdateService(EndpointDefaults.UpdateFeedUrl("console"));
            Assert.False(updater.IsInstalled);
            Assert.Null(await updater.CheckAndStageAsync(true, false, _ => throw new InvalidOperationException()));
        }
        finally
        {
            Environment.SetEnvironmentVariable("EVDEBEX_WEB_BASE_URL", previous);
        }
    }

    [Fact]
    public async Task AgentAdoptsTheServersSlotAndStartsOnlyWithOne()
    {
        var status = 200;
        // The lambda reads status on every request, so setting it to 500 later turns the same
        // server into a failing one.
        using var server = new FakeWebServer(_ => (status, """{"slot":6}"""));
        using var api = new DeviceApiClient(server.Url, "T");
        var path = Path.Combine(Path.GetTempPath(), $"norrofen-agent-{Guid.NewGuid():N}.json");
        var previous = AgentSettingsStore.FilePath;
        AgentSettingsStore.FilePath = path;
        try
        {
            var adopted = await SlotAdoption.AdoptAsync(api, "inst", new AgentSettings(0));
            Assert.Equal(new AgentSettings(6), adopted);
            // Adopting slot 6 from the server must also write the settings file.
            Assert.Equal("""{"Slot":6}""", File.ReadAllText(path));
            File.Delete(path);
            // When the settings already hold the server's slot, the same instance comes back; the
            // file was deleted just before, so this case is not expected to rewrite it.
            Assert.Same(adopted, await SlotAdoption.AdoptAsync(api, "inst", adopted));
            status = 500;
            var kept = new AgentSettings(2);
            // With the server failing, the passed settings are kept as they are and no file is
            // written.
            Assert.Same(kept, await SlotAdoption.AdoptAsync(api, "inst", kept));
            Assert.False(File.Exists(path));

            // A session starts only when the first argument is true and a nonzero slot is set;
            // slot 0 or false leads to settings.
            Assert.Equal(StartupAction.StartSession, StartupPlanner.Decide(true, adopted));
            Assert.Equal(StartupAction.ShowSettings, StartupPlanner.Decide(true, new AgentSettings(0)));
            Assert.Equal(StartupAction.ShowSettings, StartupPlanner.Decide(false, adopted));
        }
        finally
        {
            AgentSettingsStore.FilePath = previous;
            File.Delete(path);
        }
    }

    [Fact]
    public void AgentLockIsTakenOnce()
    {
        // A unique name for each run keeps parallel runs from sharing the lock.
        var name = @"Global\NorroFen.Tests." + Guid.NewGuid().ToString("N");
        bool OtherThreadGetsIt()
        {
            var got = false;
            // Tried from another thread, so the result does not depend on whether the lock can be
            // taken again by the thread that holds it.
            var thread = new Thread(() =>
            {
                using var held = UnattendedAgentLock.TryAcquire(name);
                got = held is not null;
            });
            thread.Start();
            thread.Join();
            return got;
        }

        using (var first = UnattendedAgentLock.TryAcquire(name))
        {
            Assert.NotNull(first);
            Assert.False(OtherThreadGetsIt());
        }
        Assert.True(OtherThreadGetsIt());
    }

    [Fact]
    public void ScreenPointsMapInsideTheDrawnFrameOnly()
    {
        // 1920×1080 in 800×600 is drawn 800×450 with 75-pixel bars above and below.
        Assert.True(ScreenPointMapper.TryNormalize(1920, 1080, 800, 600, 0, 300, out var nx, out var ny));
        // x 0 maps to 0; y 300 minus the 75-pixel bar is 225, and 225 / 450 gives 0.5.
        Assert.Equal((0f, 0.5f), (nx, ny));
        // y 50 falls in the top bar, above 75, and a zero source width is rejected as well.
        Assert.False(ScreenPointMapper.TryNormalize(1920, 1080, 800, 600, 400, 50, out _, out _));
        Assert.False(ScreenPointMapper.TryNormalize(0, 1080, 800, 600, 400, 300, out _, out _));
        // Fill stretches the frame over the whole view: 200 / 800 and 150 / 600 both give 0.25,
        // while x 801 lies outside the 800-pixel width.
        Assert.True(ScreenPointMapper.TryNormalizeFill(1920, 1080, 800, 600, 200, 150, out nx, out ny));
        Assert.Equal((0.25f, 0.25f), (nx, ny));
        Assert.False(ScreenPointMapper.TryNormalizeFill(1920, 1080, 800, 600, 801, 150, out _, out _));
    }

    [Fact]
    public void PreviewsAreDueAfterTheIntervalUnlessInFlight()
    {
        // At 10,000 with an interval of 1000: tile 2, exactly 1000 before, is still due; tile 3,
        // only 500 before, is not; tile 4 is in flight; and tile 5's own minimum of 3000 outlasts
        // its 1000.
        var due = new PreviewScheduler(1000).DueTiles([
            new TileClock(1, 0, false),
            new TileClock(2, 9000, false),
            new TileClock(3, 9500, false),
            new TileClock(4, 0, true),
            new TileClock(5, 9000, false, MinIntervalMs: 3000)], 10_000);

        Assert.Equal([1, 2], due);
    }
}
