using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NorroFen.Client;

/// <summary>
/// Device token exchange against the web app's unauthenticated
/// <c>POST /device/token</c>. The JSON body carries username, slot, device token and
/// installation id; a success returns a connection token with its signaling URL.
/// 409 (unassigned) and 402 (license over limit) are read from their bodies so the
/// caller can show actionable guidance instead of a bare code. Fail-closed: any
/// transport fault, unexpected status or malformed body yields a null token.
/// </summary>
public sealed class DeviceTokenClient : IDisposable
{
    private readonly HttpClient _http;

    public DeviceTokenClient(string baseUrl) : this(new HttpClientHandler(), baseUrl)
    {
    }

    // Seam for tests: inject a fake handler.
    internal DeviceTokenClient(HttpMessageHandler handler, string baseUrl)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(baseUrl);
        _http = new HttpClient(handler, disposeHandler: true)
        {
            BaseAddress = new Uri(baseUrl.TrimEnd('/') + "/"),
            Timeout = TimeSpan.FromSeconds(15),
        };
    }

    public async Task<ExchangeResult> ExchangeAsync(
        string username, int slot, string deviceToken, string installationId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            using var response = await _http.PostAsJsonAsync(
                "device/token",
                new { Username = username, Slot = slot, DeviceToken = deviceToken, InstallationId = installationId },
                cancellationToken).ConfigureAwait(false);

            // 409 and 402 are checked before IsSuccessStatusCode because both are non-success
            // codes whose bodies carry the hint; reordering would collapse them into a bare
            // status.
            if (response.StatusCode == HttpStatusCode.Conflict)
                return await ReadConflictAsync(response, cancellationToken).ConfigureAwait(false);
            if (response.StatusCode == HttpStatusCode.PaymentRequired)
                return await ReadPaymentRequiredAsync(response, cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                return new ExchangeResult(null, (int)response.StatusCode);

            var body = await response.Content.ReadFromJsonAsync<ExchangeBody>(JsonOptions, cancellationToken)
                .ConfigureAwait(false);
            // A success status with a JSON null body gives a null token with the success code;
            // callers must test the token, not the status, to know the exchange worked.
            return new ExchangeResult(body?.Token, (int)response.StatusCode, body?.SignalingUrl, body?.Slot);
        }
        catch (HttpRequestException)
        {
            // Status 0 marks a transport fault rather than a server answer, keeping it distinct
            // from every real HTTP code.
            return new ExchangeResult(null, 0);
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // TaskCanceledException with the caller's token still live means HttpClient's
            // 15-second timeout fired; a caller cancellation does not match this filter and
            // propagates to the caller.
            return new ExchangeResult(null, 0); // timeout
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException)
        {
            // NotSupportedException covers a response whose content type is not JSON; it and a
            // malformed body both fail closed with a null token.
            return new ExchangeResult(null, 0);
        }
    }

    // 409 may carry an unassigned marker in the JSON body.
    // Unset/unknown marker → plain 409.
    private static async Task<ExchangeResult> ReadConflictAsync(
        HttpResponseMessage response, CancellationToken cancellationToken)
    {
        try
        {
            var body = await response.Content.ReadFromJsonAsync<ConflictBody>(JsonOptions, cancellationToken)
                .ConfigureAwait(false);
            // Only an explicit true marks the slot unassigned; a missing, null or false marker, or
            // an empty JSON body, is reported as a plain 409.
            return new ExchangeResult(null, (int)response.StatusCode, UnassignedHint: body?.Unassigned == true);
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException or HttpRequestException
            or TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            // A failure reading the body keeps the 409 status but drops the hint, so the caller
            // never sees a stale or guessed unassigned flag. A caller's cancellation propagates.
            return new ExchangeResult(null, (int)response.StatusCode); // body unreadable → plain 409 semantics
        }
    }

    // 402 carries a machine code in the JSON body; the license over-limit code marks
    // the over-limit state, along with the rejected slot. An unreadable or empty body
    // falls back to ordinary 402 semantics.
    private static async Task<ExchangeResult> ReadPaymentRequiredAsync(
        HttpResponseMessage response, CancellationToken cancellationToken)
    {
        try
        {
            var body = await response.Content.ReadFromJsonAsync<RejectBody>(JsonOptions, cancellationToken)
                .ConfigureAwait(false);
            // RejectedSlot is passed through even when the code is not the over-limit code, so a
            // 402 with another code can still carry a slot.
            return new ExchangeResult(null, (int)response.StatusCode,
                LicenseOverLimit: body?.Code == RejectCodes.LicenseOverLimit,
                RejectedSlot: body?.Slot);
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException or HttpRequestException
            or TaskCanceledException)
        {
            return new ExchangeResult(null, (int)response.StatusCode); // body unreadable → plain 402 semantics
        }
    }

    /// <summary>
    /// POST /api/devices/{slot}/enroll (or /tray-token for the tray) — returns the
    /// issued device token. Null on a non-success status.
    /// </summary>
    public static async Task<string?> EnrollAsync(string webBaseUrl, string accessToken, int slot,
        string installationId, bool tray = false, CancellationToken cancellationToken = default)
    {
        // Each call builds and disposes its own client, so the access token never lingers in a
        // shared default header.
        using var http = Authorized(webBaseUrl, accessToken);
        using var response = await http.PostAsJsonAsync(
            $"api/devices/{slot}/{(tray ? "tray-token" : "enroll")}",
            new { InstallationId = installationId },
            cancellationToken).ConfigureAwait(false);
        // EnrollAsync does not catch transport, timeout or JSON errors, unlike ExchangeAsync;
        // those propagate to the caller.
        if (!response.IsSuccessStatusCode) return null;
        var body = await response.Content.ReadFromJsonAsync<EnrollBody>(JsonOptions, cancellationToken)
            .ConfigureAwait(false);
        return body?.DeviceToken;
    }

    /// <summary>DELETE /api/devices/{slot}/enroll — explicit user unenroll.</summary>
    public static async Task<bool> RevokeAsync(string webBaseUrl, string accessToken, int slot,
        CancellationToken cancellationToken = default)
    {
        using var http = Authorized(webBaseUrl, accessToken);
        // The relative Uri resolves against BaseAddress, which ends in a slash so the path segment
        // is appended rather than replacing the last one.
        using var response = await http.DeleteAsync(
            new Uri($"api/devices/{slot}/enroll", UriKind.Relative), cancellationToken).ConfigureAwait(false);
        return response.IsSuccessStatusCode;
    }

    public void Dispose() => _http.Dispose();

    // Per-call client carrying its own bearer header, so no shared client is
    // mutated across concurrent callers.
    private static HttpClient Authorized(string webBaseUrl, string accessToken) => new()
    {
        BaseAddress = new Uri(webBaseUrl.TrimEnd('/') + "/"),
        Timeout = TimeSpan.FromSeconds(15),
        DefaultRequestHeaders = { Authorization = new AuthenticationHeaderValue("Bearer", accessToken) },
    };

    /// <summary>
    /// Case-insensitive matching lets camelCase server fields bind to these PascalCase records.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Slot is nullable so a success body without a slot deserializes with a null slot rather than
    /// 0.
    /// </summary>
    private sealed record ExchangeBody(string Token, int ExpiresInSeconds, string SignalingUrl, int? Slot = null);
    private sealed record ConflictBody(bool? Unassigned = null, int? RetryAfterSeconds = null);
    private sealed record EnrollBody(string DeviceToken);
    private sealed record RejectBody(string? Error, string? Code, int? Slot);
}

/// <summary>
/// Outcome of a stored-credential login chain. <see cref="DeviceTokenRejected"/>
/// tells the app whether the enrollment was explicitly rejected versus inconclusive,
/// so only the former clears it. <see cref="Unassigned"/> marks an unassigned slot and
/// <see cref="LicenseOverLimit"/> a license seat limit rejection.
/// </summary>
public sealed record StoredLoginResult(
    AuthResult Result,
    LoginSource Source,
    int? Slot,
    bool DeviceTokenRejected,
    bool Unassigned = false,
    bool LicenseOverLimit = false);
