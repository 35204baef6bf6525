// Stand-in for the web server, which cannot be had here: sign-in, the Manager's seat logins, the
// device slots and device tokens, on loopback, with all state in memory (Accounts.cs). It serves
// only the routes that the Client's code calls, in the shapes that its records read and write.
// An account is made by its first sign-in; tokens never expire. NORROFEN_WEB_PORT (default 5000),
// NORROFEN_WEB_SEATS (Manager logins at once, default 1), NORROFEN_WEB_SLOTS (default 10).
// Ctrl+C or TERM stops it.
using System.Runtime.InteropServices;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using NorroFen.Client;
using NorroFen.Stubs;

// Reads the port, seat and slot settings (Setting accepts only 1 to 65535, else the fallback),
// maps each route onto one shared WebState and runs until SIGINT or SIGTERM completes the stop
// task. Every route except sign-in and device/token goes through Signed, which resolves the bearer
// token to an Account and runs the handler while holding the lock on state; those two routes take
// the lock themselves. A seat request over the limit gets 409 with the active logins, or with
// ReplaceOldest moves the oldest ones to ReplacedLogins, whose heartbeats then answer 409
// replaced. A forced claim on another installation's slot files the holder under Displaced before
// the claimant takes the slot. A device token from enroll or tray-token is traded at device/token
// for a bearer token only while its installation holds a slot.
static int Setting(string name, int fallback) =>
    int.TryParse(Environment.GetEnvironmentVariable(name), out var value) && value is > 0 and <= 65_535 ? value : fallback;

var seats = Setting("NORROFEN_WEB_SEATS", 1);
var state = new WebState(Setting("NORROFEN_WEB_SLOTS", 10));
var builder = WebApplication.CreateSlimBuilder();
builder.Logging.ClearProviders();
builder.WebHost.UseUrls($"http://127.0.0.1:{Setting("NORROFEN_WEB_PORT", 5000)}");
var app = builder.Build();

// Runs a route for the account that the bearer token names, under the one lock; 401 without one.
IResult Signed(HttpContext http, Func<Account, IResult> handle)
{
    var header = http.Request.Headers.Authorization.ToString();
    lock (state)
        return header.StartsWith("Bearer ", StringComparison.Ordinal) && state.Tokens.TryGetValue(header[7..], out var account)
            ? handle(account)
            : Results.Unauthorized();
}

string? Caller(HttpContext http) => http.Connection.RemoteIpAddress?.ToString();

app.MapPost("api/auth/login", (LoginRequest request) =>
{
    if (string.IsNullOrWhiteSpace(request.Username) || string.IsNullOrWhiteSpace(request.Password)) return Results.Unauthorized();
    lock (state)
    {
        var account = state.AccountFor(request.Username, request.Password);
        return account.Password == request.Password ? Results.Ok(new { token = state.Issue(account) }) : Results.Unauthorized();
    }
});

app.MapPost("api/manager-logins", (HttpContext http, SeatRequest request) => Signed(http, account =>
{
    if (account.Logins.Count >= seats)
    {
        var active = account.Logins.OrderBy(l => l.Value.StartedUtc).ToList();
        if (!request.ReplaceOldest)
            return Results.Conflict(new
            {
                reason = "limit_reached",
                message = $"Manager 동시 로그인 한도({seats}대)를 모두 쓰고 있습니다.",
                max = seats,
                active = active.Select(l => l.Value),
            });
        foreach (var (id, _) in active.Take(active.Count - seats + 1))
        {
            account.Logins.Remove(id);
            account.ReplacedLogins.Add(id);
        }
    }
    var loginId = WebState.NewId();
    account.Logins[loginId] = new ActiveManagerLogin(request.MachineName ?? "", DateTime.UtcNow);
    return Results.Ok(new { loginId, heartbeatSeconds = 60 });
}));

app.MapPost("api/manager-logins/{id}/heartbeat", (HttpContext http, string id) => Signed(http, account =>
    account.Logins.ContainsKey(id) ? Results.NoContent()
    : account.ReplacedLogins.Contains(id) ? Results.Conflict(new { reason = "replaced" })
    : Results.NotFound()));

app.MapDelete("api/manager-logins/{id}", (HttpContext http, string id) => Signed(http, account =>
{
    account.Logins.Remove(id);
    account.ReplacedLogins.Remove(id);
    return Results.NoContent();
}));

app.MapGet("api/devices", (HttpContext http) => Signed(http, account => Results.Ok(new DeviceOverview(
    account.Slots.Length,
    seats,
    0,
    // Only the slots that a device holds; the Manager fills the vacant ones itself.
    [.. account.Slots.Select((device, index) => (device, slot: index + 1)).Where(d => d.device is not null)
        .Select(d => new DeviceSlotInfo(d.slot, d.device!.Name, d.device.IsOnline, d.device.LastSeenUtc, false, d.device.Status))],
    account.Logins.Count,
    Caller(http),
    [.. account.Displaced.Values.Select(d => d.Info with
    {
        Attempting = d.Info.LastAttemptUtc is { } at && DateTime.UtcNow - at < Device.OnlineWindow,
    })]))));

app.MapPost("api/devices/claim", (HttpContext http, ClaimRequest request) => Signed(http, account =>
{
    if (request.Slot < 1 || request.Slot > account.Slots.Length || string.IsNullOrWhiteSpace(request.InstallationId))
        return Results.BadRequest(new { error = "없는 자리입니다." });
    var holder = account.Slots[request.Slot - 1];
    if (holder is not null && holder.InstallationId != request.InstallationId)
    {
        if (!request.Force)
            return Results.Conflict(new
            {
                error = "다른 PC가 쓰고 있는 자리입니다.",
                occupiedBy = new OccupiedBy(holder.Name, holder.IsOnline, holder.LastSeenUtc, holder.ClaimedUtc),
                reason = holder.IsOnline ? "online" : "offline",
            });
        var id = WebState.NewId();
        var status = holder.Status;
        account.Displaced[id] = (holder, new DisplacedDeviceInfo(id, holder.Name, status?.MachineName ?? "", status?.LocalIp ?? "",
            status?.PublicIp ?? "", status?.OsVersion ?? "", request.Slot, request.Name ?? request.InstallationId, DateTime.UtcNow, null, false));
        holder = null;
    }
    var device = holder ?? new Device(request.InstallationId, request.Name ?? "");
    account.Drop(request.InstallationId);
    account.Slots[request.Slot - 1] = device;
    device.Name = request.Name ?? device.Name;
    device.LastSeenUtc = DateTime.UtcNow;
    return Results.Ok(new { slot = request.Slot });
}));

app.MapPost("api/devices/{slot:int}/status", (HttpContext http, int slot, StatusReport report) => Signed(http, account =>
{
    // Only the installation that holds the slot reports for it; a displaced one hears 404.
    if (account.At(slot) is not { } device || device.InstallationId != report.InstallationId)
    {
        account.Attempted(report.InstallationId);
        return Results.NotFound();
    }
    device.Status = new DeviceSlotStatus(report.LocalIp, Caller(http), report.CpuPercent, report.GpuPercent, report.RamPercent,
        report.RamTotalMb, report.DiskFreeBytes, report.DiskTotalBytes, report.ScreenWidth, report.ScreenHeight,
        report.ScreenScalePercent, report.OsVersion, report.MachineName, report.UptimeSeconds, DateTime.UtcNow);
    device.LastSeenUtc = DateTime.UtcNow;
    return Results.Ok(new { slot });
}));

app.MapGet("api/devices/mine", (HttpContext http, string installationId) => Signed(http, account =>
{
    if (account.SlotOf(installationId) is { } slot) return Results.Ok(new { slot });
    account.Attempted(installationId);
    return Results.NotFound();
}));

app.MapDelete("api/devices/{slot:int}", (HttpContext http, int slot) => Signed(http, account =>
{
    if (account.At(slot) is not null) account.Slots[slot - 1] = null;
    return Results.NoContent();
}));

app.MapPatch("api/devices/{slot:int}", (HttpContext http, int slot, NameRequest request) => Signed(http, account =>
{
    if (account.At(slot) is not { } device) return Results.NotFound();
    device.Name = request.Name ?? "";
    return Results.NoContent();
}));

// Entry i of the order is the old slot that becomes slot i+1.
app.MapPut("api/devices/order", (HttpContext http, OrderRequest request) => Signed(http, account =>
{
    var order = request.Slots ?? [];
    if (!order.Order().SequenceEqual(Enumerable.Range(1, account.Slots.Length)))
        return Results.BadRequest(new { error = "순서가 자리 번호 전부가 아닙니다." });
    var old = account.Slots.ToArray();
    for (var i = 0; i < order.Length; i++) account.Slots[i] = old[order[i] - 1];
    return Results.NoContent();
}));

app.MapPost("api/devices/displaced/{id}/assign", (HttpContext http, string id, SlotRequest request) => Signed(http, account =>
{
    if (!account.Displaced.TryGetValue(id, out var displaced)) return Results.NotFound();
    if (request.Slot < 1 || request.Slot > account.Slots.Length) return Results.BadRequest(new { error = "없는 자리입니다." });
    if (account.Slots[request.Slot - 1] is not null) return Results.Conflict(new { error = "다른 PC가 쓰고 있는 자리입니다." });
    account.Displaced.Remove(id);
    account.Slots[request.Slot - 1] = displaced.Device;
    return Results.Ok(new { slot = request.Slot });
}));

app.MapDelete("api/devices/displaced/{id}", (HttpContext http, string id) => Signed(http, account =>
    account.Displaced.Remove(id) ? Results.NoContent() : Results.NotFound()));

// The agent's device token (enroll) and the tray's (tray-token) are issued alike, to the
// installation that holds the slot.
Delegate enroll = (HttpContext http, int slot, InstallationRequest request) => Signed(http, account =>
{
    if (account.At(slot) is not { } device || device.InstallationId != request.InstallationId) return Results.NotFound();
    var deviceToken = WebState.NewId();
    state.DeviceTokens[deviceToken] = (account, device.InstallationId);
    return Results.Ok(new { deviceToken });
});
app.MapPost("api/devices/{slot:int}/enroll", enroll);
app.MapPost("api/devices/{slot:int}/tray-token", enroll);

app.MapDelete("api/devices/{slot:int}/enroll", (HttpContext http, int slot) => Signed(http, account =>
{
    if (account.At(slot) is not { } device) return Results.NotFound();
    foreach (var (token, _) in state.DeviceTokens.Where(t => t.Value == (account, device.InstallationId)).ToArray())
        state.DeviceTokens.Remove(token);
    return Results.NoContent();
}));

app.MapPost("device/token", (DeviceTokenRequest request) =>
{
    lock (state)
    {
        if (request.DeviceToken is null || !state.DeviceTokens.TryGetValue(request.DeviceToken, out var holder)
            || holder.Account.Username != request.Username || holder.InstallationId != request.InstallationId)
            return Results.Unauthorized();
        if (holder.Account.SlotOf(holder.InstallationId) is { } slot)
            // The token never expires; the lifetime only fills the field that the agent reads.
            return Results.Ok(new { token = state.Issue(holder.Account), expiresInSeconds = 3600, slot });
        return holder.Account.Attempted(holder.InstallationId) ? Results.Conflict(new { unassigned = true }) : Results.Unauthorized();
    }
});

app.MapPost("api/telemetry/connect-mode", (HttpContext http, ConnectModeReport report) => Signed(http, account =>
{
    Console.WriteLine($"connect-mode {account.Username} slot {report.Slot}: {report.Mode} {report.Detail}");
    return Results.NoContent();
}));

await app.StartAsync();
Console.WriteLine($"web {app.Urls.First()} · Manager seats {seats}");
var stop = new TaskCompletionSource();
using var interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, Stop);
using var terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, Stop);
await stop.Task;
await app.StopAsync();

void Stop(PosixSignalContext context) { context.Cancel = true; stop.TrySetResult(); }

internal sealed record LoginRequest(string? Username, string? Password);
internal sealed record SeatRequest(string? MachineName, string? AppVersion, bool ReplaceOldest);
internal sealed record ClaimRequest(int Slot, string? Name, string InstallationId, bool Force);
internal sealed record NameRequest(string? Name);
internal sealed record OrderRequest(int[]? Slots);
internal sealed record SlotRequest(int Slot);
internal sealed record InstallationRequest(string? InstallationId);
internal sealed record DeviceTokenRequest(string? Username, int Slot, string? DeviceToken, string? InstallationId);
internal sealed record StatusReport(
    string? InstallationId, string? LocalIp, int? CpuPercent, int? GpuPercent, int? RamPercent, long? RamTotalMb,
    long? DiskFreeBytes, long? DiskTotalBytes, int? ScreenWidth, int? ScreenHeight, int? ScreenScalePercent,
    string? OsVersion, string? MachineName, long? UptimeSeconds);
