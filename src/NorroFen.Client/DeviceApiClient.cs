using System.Net.Http.Json;
using System.Text.Json;

namespace NorroFen.Client;

/// <summary>
/// 슬롯 API 클라이언트. 에이전트·뷰어 모두 여기로 서버와 말한다 — 점유·이름 변경·해제.
/// 점유의 권위는 서버에만 있고, 클라이언트는 요청하고 응답을 받을 뿐이다.
/// </summary>
public sealed class DeviceApiClient : IDisposable, ISlotClaimer, IMachineStatusReporter
{
    /// <summary>
    /// Server property names are matched regardless of case.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions =
        new() { PropertyNameCaseInsensitive = true };

    private readonly HttpClient _http;

    public DeviceApiClient(string baseUrl, string authToken)
        : this(new HttpClientHandler(), baseUrl, authToken)
    {
    }

    /// <summary>주입 가능한 경로 — 테스트에서 핸들러를 갈아 끼운다.</summary>
    internal DeviceApiClient(HttpMessageHandler handler, string baseUrl, string authToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(baseUrl);
        // disposeHandler is true, so the client owns the handler passed in and disposes it in
        // Dispose.
        _http = new HttpClient(handler, disposeHandler: true)
        {
            BaseAddress = new Uri(baseUrl.TrimEnd('/') + "/"),
            Timeout = TimeSpan.FromSeconds(15),
        };
        // Set once for all requests; authToken is not validated here.
        _http.DefaultRequestHeaders.Authorization =
            new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", authToken);
    }

    public async Task<DeviceOverview> GetOverviewAsync(CancellationToken cancellationToken = default)
    {
        var overview = await _http
            .GetFromJsonAsync<DeviceOverview>("api/devices", JsonOptions, cancellationToken)
            .ConfigureAwait(false);
        // A JSON "null" body deserializes to null, which is turned into an exception so callers
        // never receive a null overview.
        return overview ?? throw new InvalidOperationException("슬롯 목록을 읽지 못했습니다.");
    }

    /// <summary>
    /// 슬롯을 점유한다. 못 잡았다면 <see cref="ClaimResult"/>가 이유와 점유자를 들고 온다.
    /// 네트워크 오류는 예외로 두고 — 점유 실패와는 결이 다르다.
    /// </summary>
    public async Task<ClaimResult> ClaimAsync(int slot, string installationId, string? name = null, bool force = false, CancellationToken cancellationToken = default)
    {
        using HttpResponseMessage response = await _http.PostAsJsonAsync(
            "api/devices/claim", new { Slot = slot, Name = name, InstallationId = installationId, Force = force },
            cancellationToken).ConfigureAwait(false);

        if (response.IsSuccessStatusCode)
        {
            // Any 2xx counts as a claim; the response body is not read.
            return ClaimResult.Success();
        }
        if (response.StatusCode == System.Net.HttpStatusCode.Conflict)
        {
            var conflict = await ReadBodyAsync<ConflictBody>(response, cancellationToken).ConfigureAwait(false);
            // Reason is compared exactly to "online"; a missing body, missing reason or any other
            // text yields false for the second flag.
            return ClaimResult.Conflicted(conflict?.OccupiedBy, conflict?.Reason == "online");
        }
        // Any non-success status other than 409 lands here; if the body is empty, not JSON or has
        // no Error field, the message carries the numeric status, e.g. 503 gives "(503)".
        var error = await ReadBodyAsync<ErrorBody>(response, cancellationToken).ConfigureAwait(false);
        return ClaimResult.Failure(error?.Error ?? $"슬롯 점유 실패({(int)response.StatusCode})");
    }

    /// <summary>
    /// 슬롯 이름을 바꾼다. 바뀌었으면 true, 없는 슬롯이면 false다 — 관리자가 그새 해제하고
    /// 다른 기기가 점유했을 수 있으니, 이름표가 옛 주인을 따라가면 안 된다.
    /// </summary>
    public async Task<bool> RenameAsync(int slot, string name, CancellationToken cancellationToken = default)
    {
        using HttpResponseMessage response = await _http.PatchAsJsonAsync(
            new Uri($"api/devices/{slot}", UriKind.Relative), new { Name = name }, cancellationToken)
            .ConfigureAwait(false);
        // A 404 is checked before EnsureSuccessStatusCode so a vanished slot returns false instead
        // of throwing.
        if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
        {
            return false;
        }
        response.EnsureSuccessStatusCode();
        return true;
    }

    public async Task ReleaseAsync(int slot, CancellationToken cancellationToken = default)
    {
        using HttpResponseMessage response = await _http.DeleteAsync(new Uri($"api/devices/{slot}", UriKind.Relative), cancellationToken).ConfigureAwait(false);
        // 이미 비어 있는 슬롯을 풀어도 실패가 아니다.
        if (response.StatusCode != System.Net.HttpStatusCode.NotFound)
        {
            response.EnsureSuccessStatusCode();
        }
    }

    /// <summary>
    /// 내 설치의 현재 상태를 보낸다. <see cref="MachineStatus"/> 한 장을 본문으로 풀어 보낸다.
    /// </summary>
    /// <returns>서버가 확인해 준 슬롯</returns>
    public async Task<int?> ReportStatusAsync(int slot, string installationId, MachineStatus status, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(installationId);
        ArgumentNullException.ThrowIfNull(status);

        var body = new StatusBody(
            InstallationId: installationId,
            LocalIp: status.LocalIp,
            CpuPercent: status.CpuPercent,
            GpuPercent: status.GpuPercent,
            RamPercent: status.RamPercent,
            RamTotalMb: status.RamTotalMb,
            DiskFreeBytes: status.DiskFreeBytes,
            DiskTotalBytes: status.DiskTotalBytes,
            ScreenWidth: status.ScreenWidth,
            ScreenHeight: status.ScreenHeight,
            ScreenScalePercent: status.ScreenScalePercent,
            OsVersion: status.OsVersion,
            MachineName: status.MachineName,
            UptimeSeconds: status.UptimeSeconds);

        using HttpResponseMessage response = await _http.PostAsJsonAsync(
            $"api/devices/{slot}/status", body, cancellationToken).ConfigureAwait(false);
        // Throws before reading the body, so a null result means only that a successful reply
        // carried no readable slot.
        response.EnsureSuccessStatusCode();

        return await ReadSlotAsync(response, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>카드 순서를 보낸다. 서버가 권위이니 서버 순서가 곧 화면 순서다.</summary>
    public async Task ReorderAsync(IReadOnlyList<int> order, CancellationToken cancellationToken = default)
    {
        // Order is sent as given; duplicates or missing slots are left to the server to reject.
        ArgumentNullException.ThrowIfNull(order);
        using HttpResponseMessage response = await _http.PutAsJsonAsync(
            new Uri("api/devices/order", UriKind.Relative), new { Slots = order }, cancellationToken)
            .ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// 내가 점유 중인 슬롯 — 서버를 믿는 권위 있는 답. 점유한 게 없거나 응답이 실패면 null.
    /// </summary>
    public async Task<int?> GetMySlotAsync(string installationId, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(installationId);
        using HttpResponseMessage response = await _http.GetAsync(
            new Uri("api/devices/mine?installationId=" + Uri.EscapeDataString(installationId), UriKind.Relative),
            cancellationToken).ConfigureAwait(false);
        // Every non-success status, 404 included, gives null, so this cannot tell "no slot" from a
        // server error; GetAssignmentAsync keeps that distinction.
        return !response.IsSuccessStatusCode
            ? null
            : await ReadSlotAsync(response, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// 내 배정을 묻는다 — 셋 중 하나로, 예외가 아니라 값으로 온다.
    /// Assigned면 배정됨, Unassigned면 배정이 없음(밀려난 것)이다.
    /// Unknown은 "서버가 대답하지 못함"이다 — 재배치 트리거가 아니니 현재 배정을 그대로 둔다.
    /// </summary>
    public async Task<SlotAssignment> GetAssignmentAsync(string installationId, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(installationId);
        try
        {
            using HttpResponseMessage response = await _http.GetAsync(
                new Uri("api/devices/mine?installationId=" + Uri.EscapeDataString(installationId), UriKind.Relative),
                cancellationToken).ConfigureAwait(false);
            // Only 404 means "no assignment"; any other status, such as 401 or 500, is Unknown so
            // a transient server fault never looks like being displaced.
            return response.StatusCode switch
            {
                System.Net.HttpStatusCode.OK => SlotAssignment.Assigned,
                System.Net.HttpStatusCode.NotFound => SlotAssignment.Unassigned,
                _ => SlotAssignment.Unknown,
            };
        }
        catch (HttpRequestException)
        {
            return SlotAssignment.Unknown;
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // A timeout surfaces as TaskCanceledException with the caller's token untouched; only
            // that case maps to Unknown, while a caller-requested cancel still propagates.
            return SlotAssignment.Unknown;
        }
    }

    /// <summary>
    /// 대기 중인 밀림자를 지정된 슬롯에 배치한다 — 관리자가 직접 고른 자리로 확정.
    /// 빈 자리면 점유, 이미 잡혀 있으면 Occupied, 범위 밖이면 SlotOutOfRange.
    /// </summary>
    public async Task<AssignResult> AssignDisplacedAsync(string id, int slot, CancellationToken cancellationToken = default)
    {
        // The id is escaped so characters like "/" stay inside one path segment.
        ArgumentException.ThrowIfNullOrWhiteSpace(id);
        using HttpResponseMessage response = await _http.PostAsJsonAsync(
            new Uri("api/devices/displaced/" + Uri.EscapeDataString(id) + "/assign", UriKind.Relative),
            new { Slot = slot }, cancellationToken).ConfigureAwait(false);
        // Statuses are mapped one-to-one; anything unlisted, including other 2xx codes, is Failed.
        return response.StatusCode switch
        {
            System.Net.HttpStatusCode.OK => AssignResult.Assigned,
            System.Net.HttpStatusCode.NotFound => AssignResult.NotFound,
            System.Net.HttpStatusCode.Conflict => AssignResult.Occupied,
            System.Net.HttpStatusCode.BadRequest => AssignResult.SlotOutOfRange,
            _ => AssignResult.Failed,
        };
    }

    /// <summary>대기 중인 밀림자를 목록에서 치운다 — 더는 내 기기가 아님. 없는 id면 false.</summary>
    public async Task<bool> DeleteDisplacedAsync(string id, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(id);
        using HttpResponseMessage response = await _http.DeleteAsync(
            new Uri("api/devices/displaced/" + Uri.EscapeDataString(id), UriKind.Relative), cancellationToken)
            .ConfigureAwait(false);
        // Same pattern as rename: 404 becomes false, every other non-success status throws.
        if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
        {
            return false;
        }
        response.EnsureSuccessStatusCode();
        return true;
    }

    // A missing or null "slot" field in the body gives null, the same as a body that is not valid
    // JSON.
    private static async Task<int?> ReadSlotAsync(HttpResponseMessage response, CancellationToken cancellationToken)
        => (await ReadBodyAsync<SlotBody>(response, cancellationToken).ConfigureAwait(false))?.Slot;

    private static async Task<T?> ReadBodyAsync<T>(HttpResponseMessage response, CancellationToken cancellationToken)
        where T : class
    {
        try
        {
            return await response.Content.ReadFromJsonAsync<T>(JsonOptions, cancellationToken).ConfigureAwait(false);
        }
        catch (JsonException)
        {
            // Only malformed JSON is absorbed here; other read failures still propagate to the
            // caller.
            return null;
        }
    }

    /// <summary>
    /// 연결 모드 원격측정 전송 — fire-and-forget. 실패는 삼킨다.
    /// </summary>
    public async Task ReportConnectModeAsync(
        ConnectModeReport report,
        CancellationToken cancellationToken = default)
    {
        // Catching Exception also swallows cancellation, so a cancelled token ends this call
        // quietly.
        try
        {
            using HttpResponseMessage response = await _http.PostAsJsonAsync("api/telemetry/connect-mode", report, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception)
        {
            // 원격측정은 부속물이다 — 전송 실패가 호스트를 멈추게 하면 안 된다.
        }
    }

    public void Dispose()
    {
        _http.Dispose();
    }

    private sealed record ConflictBody(string Error, OccupiedBy? OccupiedBy, string? Reason = null);
    private sealed record ErrorBody(string? Error);
    private sealed record SlotBody(int? Slot);

    /// <summary>
    /// PC 상태 보고 본문 — 거의 전부 선택값이다. null은 "읽지 못했다"다.
    /// </summary>
    private sealed record StatusBody(
        string? InstallationId,
        string? LocalIp,
        int? CpuPercent,
        int? GpuPercent,
        int? RamPercent,
        long? RamTotalMb,
        long? DiskFreeBytes,
        long? DiskTotalBytes,
        int? ScreenWidth,
        int? ScreenHeight,
        int? ScreenScalePercent,
        string? OsVersion,
        string? MachineName,
        long? UptimeSeconds);
}
