/*
 * Checks DeviceTokenClient against the loopback FakeWebServer. ExchangeAsync turns each status and
 * body into an ExchangeResult, and the static EnrollAsync and RevokeAsync calls send an account
 * bearer token to per-slot enroll paths. Answers are swapped between calls through a captured
 * variable.
 */
using NorroFen.Client;

namespace NorroFen.Tests;

public class DeviceTokenTests
{
    [Fact]
    public async Task ExchangeIsAcceptedUnassignedOrOverTheLicenceLimit()
    {
        (int, string?) answer = (200, """{"token":"C1","expiresInSeconds":60,"signalingUrl":"ws://127.0.0.1:3/ws","slot":2}""");
        // The lambda returns answer as it stands at request time, so reassigning it changes the
        // next reply.
        using var server = new FakeWebServer(_ => answer);
        using var client = new DeviceTokenClient(server.Url);

        Assert.Equal(new ExchangeResult("C1", 200, "ws://127.0.0.1:3/ws", 2), await client.ExchangeAsync("kim", 2, "DT", "inst"));
        Assert.Equal("POST /device/token", server.Requests.Select(r => $"{r.Method} {r.Path}").Single());
        answer = (409, """{"unassigned":true}""");
        Assert.Equal(new ExchangeResult(null, 409, UnassignedHint: true), await client.ExchangeAsync("kim", 2, "DT", "inst"));
        answer = (402, """{"error":"over","code":"license_over_limit","slot":5}""");
        // Only code license_over_limit sets LicenseOverLimit, while the body's slot becomes
        // RejectedSlot either way, as the payment_due case below shows.
        Assert.Equal(new ExchangeResult(null, 402, LicenseOverLimit: true, RejectedSlot: 5), await client.ExchangeAsync("kim", 5, "DT", "inst"));
        answer = (402, """{"code":"payment_due","slot":5}""");
        Assert.Equal(new ExchangeResult(null, 402, RejectedSlot: 5), await client.ExchangeAsync("kim", 5, "DT", "inst"));
        answer = (402, "");
        // An empty 402 body still yields the status, with every hint left at its default.
        Assert.Equal(new ExchangeResult(null, 402), await client.ExchangeAsync("kim", 5, "DT", "inst"));
        answer = (200, "not json");
        // Unparseable JSON on a 200 gives status 0 and no token rather than status 200.
        Assert.Equal(new ExchangeResult(null, 0), await client.ExchangeAsync("kim", 2, "DT", "inst"));
    }

    [Fact]
    public async Task EnrollIssuesADeviceTokenAndRevokeRemovesIt()
    {
        // POSTs ending in /enroll get 200 and other POSTs get 403, both with a deviceToken body;
        // DELETE gets 204 only for slot 3.
        using var server = new FakeWebServer(r => r.Method == "POST"
            ? (r.Path.EndsWith("/enroll") ? 200 : 403, """{"deviceToken":"DT"}""")
            : (r.Path == "/api/devices/3/enroll" ? 204 : 404, null));

        Assert.Equal("DT", await DeviceTokenClient.EnrollAsync(server.Url, "ACC", 3, "inst"));
        // With tray set the request goes to tray-token, and its 403 yields null even though the
        // body holds a token.
        Assert.Null(await DeviceTokenClient.EnrollAsync(server.Url, "ACC", 3, "inst", tray: true));
        Assert.True(await DeviceTokenClient.RevokeAsync(server.Url, "ACC", 3));
        Assert.False(await DeviceTokenClient.RevokeAsync(server.Url, "ACC", 4));

        Assert.Equal(
            ["POST /api/devices/3/enroll {\"installationId\":\"inst\"}", "POST /api/devices/3/tray-token {\"installationId\":\"inst\"}",
             "DELETE /api/devices/3/enroll ", "DELETE /api/devices/4/enroll "],
            server.Requests.Select(r => $"{r.Method} {r.Path} {r.Body}"));
        Assert.All(server.Requests, r => Assert.Equal("Bearer ACC", r.Authorization));
    }
}
