/*
 * Drives the Client's HTTP wrappers (AuthClient, RenewingAccessToken, DeviceApiClient and
 * TokenRefreshingStatusReporter) against a loopback FakeWebServer whose answer function picks a
 * status and body for each request. Each test checks what the wrapper returns for each status.
 * Through the server's recorded Requests, it also checks which method, path, Authorization header
 * and body were actually sent. An unreachable server is imitated by pointing a client at FreePort,
 * a port nothing listens on.
 */
using System.Net;
using NorroFen.Client;
using NorroFen.Core;

namespace NorroFen.Tests;

public class DeviceApiTests
{
    [Fact]
    public async Task SignInIsAcceptedOrRefusedWithAMessage()
    {
        // Routing rests on the body. Only the password right gets a token, empty gets a 200 whose
        // JSON has neither field, anything else gets 401, and any other path gets 404.
        using var server = new FakeWebServer(r => r.Path != "/api/auth/login" ? (404, null)
            : r.Body.Contains("\"password\":\"right\"") ? (200, """{"token":"T1","signalingUrl":"ws://127.0.0.1:1/ws"}""")
            : r.Body.Contains("\"password\":\"empty\"") ? (200, "{}")
            : (401, null));
        var auth = new AuthClient(server.Url);

        var accepted = await auth.LoginAsync("kim", "right");
        // Compared as a whole record, so the token and signaling URL must come through from the
        // JSON unchanged.
        Assert.Equal(new AuthResult(true, "T1", "ws://127.0.0.1:1/ws"), accepted);
        var refused = await auth.LoginAsync("kim", "wrong");
        Assert.False(refused.Success);
        Assert.Null(refused.Token);
        Assert.NotNull(refused.Error);
        // A 200 without token or URL still fails, so success depends on the body's content and not
        // on the status alone.
        Assert.False((await auth.LoginAsync("kim", "empty")).Success);
        // Nothing listens on a fresh FreePort, so the connection fails, and LoginAsync must report
        // that as an unsuccessful result rather than throw.
        Assert.False((await new AuthClient($"http://127.0.0.1:{FakeWebServer.FreePort()}").LoginAsync("kim", "right")).Success);
    }

    [Fact]
    public async Task ConcurrentCallersOfAStaleTokenShareOneSignIn()
    {
        using var server = new FakeWebServer(_ =>
        {
            // The 200 ms delay keeps the first login in flight while the other callers arrive, so
            // a second login request would show up in Requests.
            Thread.Sleep(200);
            return (200, """{"token":"NEW","signalingUrl":"ws://127.0.0.1:2/ws"}""");
        });
        var now = DateTime.UtcNow;
        // The clock delegate reads the captured now, so the test moves time forward by reassigning
        // it instead of waiting.
        var token = new RenewingAccessToken("OLD", ct => new AuthClient(server.Url).LoginAsync("kim", "pw", ct), () => now);
        Assert.Equal("OLD", await token.GetAsync());

        // Advancing by exactly RenewAfter must already make OLD stale, so the boundary itself
        // counts as due for renewal.
        now += RenewingAccessToken.RenewAfter;
        var answers = await Task.WhenAll(token.GetAsync(), token.GetAsync(), token.GetAsync());

        Assert.All(answers, a => Assert.Equal("NEW", a));
        // Three GetAsync calls ran at once, yet the server saw one login, so later callers await
        // the renewal already under way.
        Assert.Single(server.Requests);
        Assert.Equal("ws://127.0.0.1:2/ws", token.SignalingUrl);
        // The token was just renewed at the current clock, so it is fresh within one minute and
        // RenewUnlessFreshAsync returns false.
        Assert.False(await token.RenewUnlessFreshAsync(TimeSpan.FromMinutes(1)));
    }

    [Fact]
    public async Task OverviewFillsTheRosterWithoutOverLimitSlots()
    {
        // maxDevices is 3 but only slots 2 and 3 are listed, and slot 3 is flagged overLimit.
        using var server = new FakeWebServer(_ => (200, """
            {"maxDevices":3,"maxConcurrentViewers":2,"activeSessions":0,"slots":[
              {"slot":2,"name":"Office","isOnline":true,"overLimit":false},
              {"slot":3,"name":"Extra","isOnline":true,"overLimit":true}]}
            """));
        using var api = new DeviceApiClient(server.Url, "T");

        var overview = await api.GetOverviewAsync();
        // Fill lays out positions 1 to MaxDevices. Slot 2 takes its name, 1 and 3 get the
        // placeholder, and the over-limit slot 3 is left out even though it is online.
        var roster = SlotRoster.Fill(overview.MaxDevices, overview.Slots);

        Assert.Equal("Bearer T", server.Requests.Single().Authorization);
        Assert.Equal(["빈자리", "Office", "빈자리"], roster.Select(s => s.DisplayName));
        // Both listed slots are online, yet the count is 1, so an over-limit slot is not counted.
        Assert.Equal(1, SlotRoster.OnlineCount(overview.Slots));
    }

    [Fact]
    public async Task RenameReorderAndReleaseReachTheServer()
    {
        // The path picks the status: device 9 answers 404, device 5 answers 401, and everything
        // else answers 200 with no body.
        using var server = new FakeWebServer(r => (r.Path == "/api/devices/9" ? 404 : r.Path == "/api/devices/5" ? 401 : 200, null));
        using var api = new DeviceApiClient(server.Url, "T");

        Assert.True(await api.RenameAsync(2, "Desk"));
        // A 404 on rename comes back as false instead of an exception.
        Assert.False(await api.RenameAsync(9, "Gone"));
        await api.ReorderAsync([3, 1, 2]);
        // Releasing device 9 also meets a 404 but completes without throwing, unlike the 401
        // below.
        await api.ReleaseAsync(9);
        // A release the server refuses is not taken for done.
        await Assert.ThrowsAsync<HttpRequestException>(() => api.ReleaseAsync(5));

        // Reorder sends a slots array, and the DELETEs carry an empty body, which leaves a
        // trailing space in each expected line.
        Assert.Equal(
            ["PATCH /api/devices/2 {\"name\":\"Desk\"}", "PATCH /api/devices/9 {\"name\":\"Gone\"}",
             "PUT /api/devices/order {\"slots\":[3,1,2]}", "DELETE /api/devices/9 ", "DELETE /api/devices/5 "],
            server.Requests.Select(r => $"{r.Method} {r.Path} {r.Body}"));
    }

    [Fact]
    public async Task ClaimIsTakenOccupiedOrFailedWithTheStatus()
    {
        // The slot number in the body picks one of four answers: success, a 409 naming the holder,
        // a bare 503, or a 500 whose body is HTML instead of JSON.
        using var server = new FakeWebServer(r => r.Body.Contains("\"slot\":1") ? (200, null)
            : r.Body.Contains("\"slot\":2")
                ? (409, """{"error":"taken","occupiedBy":{"name":"Other","isOnline":true,"claimedUtc":"2025-01-01T00:00:00Z"},"reason":"online"}""")
            : r.Body.Contains("\"slot\":3") ? (503, null)
            : (500, "<html>oops</html>"));
        using var api = new DeviceApiClient(server.Url, "T");

        Assert.Equal(ClaimResult.Success(), await api.ClaimAsync(1, "inst"));
        var occupied = await api.ClaimAsync(2, "inst");
        // The holder's name and isOnline come from the 409 body's occupiedBy object.
        Assert.Equal((ClaimOutcome.Occupied, "Other", true), (occupied.Outcome, occupied.Conflict?.Name, occupied.HolderConnected));
        Assert.Equal(ClaimResult.Failure("슬롯 점유 실패(503)"), await api.ClaimAsync(3, "inst"));
        // The HTML body is not used. The message carries only the status code, in the same form as
        // for the empty 503.
        Assert.Equal(ClaimResult.Failure("슬롯 점유 실패(500)"), await api.ClaimAsync(4, "inst"));
    }

    [Fact]
    public async Task StatusReportRefreshesTheTokenOnceOn401()
    {
        // Only requests bearing NEW succeed, so every call made with OLD gets 401.
        using var server = new FakeWebServer(r => r.Authorization == "Bearer NEW" ? (200, """{"slot":4}""") : (401, null));
        var exchanges = 0;
        string? issued = "NEW";
        // Built from a client holding OLD, an exchange delegate that counts calls and returns
        // issued, and a factory that makes a client for a given token.
        using var reporter = new TokenRefreshingStatusReporter(
            new DeviceApiClient(server.Url, "OLD"),
            _ => { exchanges++; return Task.FromResult<string?>(issued); },
            token => new DeviceApiClient(server.Url, token));

        Assert.Equal(4, await reporter.ReportStatusAsync(4, "inst", new MachineStatus(CpuPercent: 12)));
        // No second exchange happens, so the reporter keeps using the client built for NEW.
        Assert.Equal(4, await reporter.ReportStatusAsync(4, "inst", new MachineStatus()));
        Assert.Equal(1, exchanges);
        // The report carrying cpuPercent 12 reached the server under NEW, so the first report,
        // refused with OLD, was resent after the exchange.
        Assert.Contains(server.Requests, r => r.Authorization == "Bearer NEW" && r.Body.Contains("\"cpuPercent\":12"));

        // A failed exchange rethrows the 401 and is not retried within the back-off.
        issued = null;
        using var refused = new TokenRefreshingStatusReporter(new DeviceApiClient(server.Url, "OLD"),
            _ => { exchanges++; return Task.FromResult<string?>(issued); }, token => new DeviceApiClient(server.Url, token));
        for (var i = 0; i < 2; i++)
        {
            var error = await Assert.ThrowsAsync<HttpRequestException>(() => refused.ReportStatusAsync(4, "inst", new MachineStatus()));
            Assert.Equal(HttpStatusCode.Unauthorized, error.StatusCode);
        }
        // The count is two: the single exchange from the first reporter plus one here, although
        // this reporter failed twice.
        Assert.Equal(2, exchanges);
    }

    [Fact]
    public async Task OwnSlotAndAssignmentTellNoSlotFromNoAnswer()
    {
        var status = 200;
        // status is read on every request, so reassigning it changes the next answer.
        using var server = new FakeWebServer(_ => (status, status == 200 ? """{"slot":7}""" : null));
        using var api = new DeviceApiClient(server.Url, "T");

        Assert.Equal(7, await api.GetMySlotAsync("a/b"));
        // The installation id is escaped, so its slash travels as %2F inside the query value.
        Assert.Equal("/api/devices/mine?installationId=a%2Fb", server.Requests.Single().Path);
        Assert.Equal(SlotAssignment.Assigned, await api.GetAssignmentAsync("a/b"));
        status = 404;
        Assert.Null(await api.GetMySlotAsync("a/b"));
        Assert.Equal(SlotAssignment.Unassigned, await api.GetAssignmentAsync("a/b"));
        status = 500;
        // A 500 gives Unknown, not Unassigned; only the 404 above is taken to mean there is no
        // slot.
        Assert.Equal(SlotAssignment.Unknown, await api.GetAssignmentAsync("a/b"));
        using var unreachable = new DeviceApiClient($"http://127.0.0.1:{FakeWebServer.FreePort()}", "T");
        // An unreachable server also yields Unknown instead of an exception.
        Assert.Equal(SlotAssignment.Unknown, await unreachable.GetAssignmentAsync("a/b"));
    }

    [Fact]
    public async Task DisplacedDevicesAreAssignedOrDeleted()
    {
        // For /api/devices/displaced/free/assign, Split yields an empty first entry, then api,
        // devices and displaced, so index 4 is the id that picks the status.
        using var server = new FakeWebServer(r => (r.Path.Split('/')[4] switch
        {
            "free" => 200,
            "taken" => 409,
            "far" => 400,
            _ => 404,
        }, null));
        using var api = new DeviceApiClient(server.Url, "T");

        Assert.Equal(AssignResult.Assigned, await api.AssignDisplacedAsync("free", 2));
        Assert.Equal(AssignResult.Occupied, await api.AssignDisplacedAsync("taken", 2));
        // A 400 maps to SlotOutOfRange; here the request names slot 99.
        Assert.Equal(AssignResult.SlotOutOfRange, await api.AssignDisplacedAsync("far", 99));
        Assert.Equal(AssignResult.NotFound, await api.AssignDisplacedAsync("gone", 2));
        Assert.Equal("POST /api/devices/displaced/free/assign {\"slot\":2}", server.Requests.Select(r => $"{r.Method} {r.Path} {r.Body}").First());
        Assert.True(await api.DeleteDisplacedAsync("free"));
        // Delete gives true for the 200 on free and false for the 404 on an unknown id.
        Assert.False(await api.DeleteDisplacedAsync("gone"));
    }

    [Fact]
    public async Task ConnectModeIsReportedAndItsFailureSwallowed()
    {
        // A 204 with no body is the server's success answer for telemetry.
        using var server = new FakeWebServer(_ => (204, null));
        using var api = new DeviceApiClient(server.Url, "T");

        await api.ReportConnectModeAsync(ConnectModeReport.For(3, ConnectMode.Relay, null));

        var request = server.Requests.Single();
        Assert.Equal("/api/telemetry/connect-mode", request.Path);
        // The mode is written by name, and a null detail stays as an explicit null field.
        Assert.Equal("""{"slot":3,"mode":"Relay","detail":null}""", request.Body);
        using var unreachable = new DeviceApiClient($"http://127.0.0.1:{FakeWebServer.FreePort()}", "T");
        // Against a closed port the send fails, and the call completes without an exception.
        await unreachable.ReportConnectModeAsync(ConnectModeReport.For(3, ConnectMode.Direct, "x"));
    }
}
