/*
 * Exercises ManagerLoginClient's start and heartbeat calls, the ManagerLoginPolicy helpers that
 * turn their results into a prompt or an action, and the ManagerLoginKeeper loop. The keeper tests
 * install TestContext, a SynchronizationContext that records each Post and then either runs the
 * callback on a pool thread with a thread-static flag set, or drops it. This shows which callbacks
 * went through the context and whether stopping needs that context's thread.
 */
using NorroFen.Client;

namespace NorroFen.Tests;

public class ManagerLoginTests
{
    [Fact]
    public async Task StartIsRegisteredLimitedOrUnsupported()
    {
        (int, string?) answer = (200, """{"loginId":"L1","heartbeatSeconds":30}""");
        using var server = new FakeWebServer(_ => answer);
        using var client = new ManagerLoginClient(server.Url, "T");

        var registered = await client.StartAsync("PC-1", "1.0.0", false);
        Assert.Equal((ManagerLoginStartOutcome.Registered, "L1", 30), (registered.Outcome, registered.LoginId, registered.HeartbeatSeconds));
        Assert.Equal("""{"machineName":"PC-1","appVersion":"1.0.0","replaceOldest":false}""", server.Requests.Single().Body);
        answer = (200, """{"loginId":"L2"}""");
        // When heartbeatSeconds is missing from the answer, the start result falls back to 60.
        Assert.Equal(60, (await client.StartAsync("PC-1", "1.0.0", false)).HeartbeatSeconds);

        answer = (409, """{"reason":"limit_reached","message":"full","max":2,"active":[{"machineName":"PC-A","startedUtc":"2025-02-03T05:05:00Z"}]}""");
        var limited = await client.StartAsync("PC-1", "1.0.0", false);
        Assert.Equal(ManagerLoginStartOutcome.LimitReached, limited.Outcome);
        // With TimeZoneInfo.Utc, startedUtc prints unchanged in month-day hour:minute form, and
        // max fills in the limit. ReplaceLineEndings makes the expected text match on any
        // platform.
        Assert.Equal("""
            Manager 동시 로그인 한도(2대)를 모두 쓰고 있습니다.

            사용 중:
              · PC-A (02-03 05:05 로그인)

            다른 곳의 로그인을 끊고 로그인할까요?
            """.ReplaceLineEndings(), ManagerLoginPolicy.LimitPrompt(limited, TimeZoneInfo.Utc));

        answer = (404, null);
        // A 404 on start yields Unsupported.
        Assert.Equal(ManagerLoginStartOutcome.Unsupported, (await client.StartAsync("PC-1", "1.0.0", true)).Outcome);
        // An Unsupported answer to a re-registration maps to StopQuietly.
        Assert.Equal(ManagerReregisterAction.StopQuietly, ManagerLoginPolicy.AfterReregister(await client.StartAsync("PC-1", "1.0.0", true)));
    }

    [Fact]
    public async Task HeartbeatReadsTheRelaysAnswer()
    {
        // One answer is dequeued per heartbeat, so beat i of the loop below meets answer i.
        var answers = new Queue<(int, string?)>([
            (204, null), (404, null), (409, """{"reason":"replaced"}"""), (409, """{"reason":"revoked","detail":"passwordChanged"}"""),
            (409, """{"reason":"revoked"}"""), (409, """{"reason":"expired"}"""), (409, "{}"), (500, null)]);
        using var server = new FakeWebServer(_ => answers.Dequeue());
        using var client = new ManagerLoginClient(server.Url, "T");

        var beats = new List<ManagerHeartbeat>();
        for (var i = 0; i < 8; i++) beats.Add(await client.HeartbeatAsync("a/b"));

        // A 404 and a 409 with no reason both count as Ended. revoked with detail passwordChanged
        // becomes PasswordChanged, and a 500 is Unreachable.
        Assert.Equal([ManagerHeartbeat.Alive, ManagerHeartbeat.Ended, ManagerHeartbeat.Replaced, ManagerHeartbeat.PasswordChanged,
            ManagerHeartbeat.Revoked, ManagerHeartbeat.Expired, ManagerHeartbeat.Ended, ManagerHeartbeat.Unreachable], beats);
        // The login id is escaped into the path.
        Assert.Equal("/api/manager-logins/a%2Fb/heartbeat", server.Requests.First().Path);
    }

    [Fact]
    public async Task KeeperReregistersThenSignsOutOnceOnItsContext()
    {
        // L1's heartbeat gets 404 and L2's gets replaced; every other request gets 204.
        using var server = new FakeWebServer(r => r.Path switch
        {
            "/api/manager-logins/L1/heartbeat" => (404, null),
            "/api/manager-logins/L2/heartbeat" => (409, """{"reason":"replaced"}"""),
            _ => (204, null),
        });
        using var client = new ManagerLoginClient(server.Url, "T");
        var reregisteredOnContext = false;
        var signOuts = new List<(string Message, bool OnContext)>();
        var signedOut = new TaskCompletionSource();
        // The re-register delegate records whether it ran on the context and returns a Registered
        // start as L2. The sign-out delegate records its message and the same flag.
        var keeper = new ManagerLoginKeeper(client, "L1", 1,
            () =>
            {
                reregisteredOnContext = TestContext.Inside;
                return Task.FromResult<ManagerLoginStart?>(new(ManagerLoginStartOutcome.Registered, "L2", 1, 0, [], null));
            },
            message =>
            {
                signOuts.Add((message, TestContext.Inside));
                signedOut.TrySetResult();
            });

        // TestContext is current while Start runs, so that is the context the keeper posts its
        // callbacks to.
        TestContext.StartOn(new TestContext(runs: true), keeper);
        await signedOut.Task.WaitAsync(TimeSpan.FromSeconds(10));
        // The extra wait gives any further heartbeat or sign-out time to happen, so the exact
        // assertions below would catch it.
        await Task.Delay(1500);

        Assert.True(reregisteredOnContext);
        // Exactly one sign-out happened, with the replaced message, and it ran on the context.
        Assert.Equal([(ManagerLoginPolicy.SignOutMessage(ManagerHeartbeat.Replaced)!, true)], signOuts);
        // After L2 was replaced, no further heartbeat was sent.
        Assert.Equal(["/api/manager-logins/L1/heartbeat", "/api/manager-logins/L2/heartbeat"], server.Requests.Select(r => r.Path));
    }

    [Fact]
    public async Task StopEndsTheLoginWithoutTheContextsThread()
    {
        using var server = new FakeWebServer(r => (r.Method == "DELETE" ? 204 : 404, null));
        using var client = new ManagerLoginClient(server.Url, "T");
        // This context never runs a posted callback, so any step that needs the context's thread
        // would hang.
        var blocked = new TestContext(runs: false);
        // Heartbeats get 404 and DELETEs get 204. The throwing re-register delegate and the empty
        // sign-out only matter if a post ever ran.
        var keeper = new ManagerLoginKeeper(client, "L1", 1, () => throw new InvalidOperationException(), _ => { });

        TestContext.StartOn(blocked, keeper);
        await blocked.Posted.Task.WaitAsync(TimeSpan.FromSeconds(10));
        // StopAsync must finish within five seconds even though posts never run, and its last
        // request is the DELETE of login L1.
        await keeper.StopAsync().WaitAsync(TimeSpan.FromSeconds(5));

        Assert.Equal("DELETE /api/manager-logins/L1", server.Requests.Select(r => $"{r.Method} {r.Path}").Last());
    }

    /// <summary>The UI thread's stand-in: runs each post on a pool thread, or, blocked, never.</summary>
    private sealed class TestContext(bool runs) : SynchronizationContext
    {
        /// <summary>
        /// Thread-static, so the flag is true only on the pool thread and only while a posted
        /// callback runs.
        /// </summary>
        [ThreadStatic] public static bool Inside;

        /// <summary>
        /// Completed by the first Post; later posts leave it as it is.
        /// </summary>
        public TaskCompletionSource Posted { get; } = new();

        public static void StartOn(SynchronizationContext context, ManagerLoginKeeper keeper)
        {
            // The previous context is restored in finally, so the test thread is left as it was
            // even if Start throws.
            var previous = Current;
            SetSynchronizationContext(context);
            try { keeper.Start(); }
            finally { SetSynchronizationContext(previous); }
        }

        public override void Post(SendOrPostCallback callback, object? state)
        {
            Posted.TrySetResult();
            if (!runs) return;
            ThreadPool.QueueUserWorkItem(_ =>
            {
                Inside = true;
                try { callback(state); }
                finally { Inside = false; }
            });
        }
    }
}
