/*
 * Decides whether the app must update by fetching a minimum supported version for an app key over
 * HTTP and comparing it with the running version. A failed fetch, a missing minimum or an
 * unparsable version all resolve to no update. Each outcome is logged through the optional
 * callback.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NorroFen.Client;

/// <summary>
/// 서버가 알려주는 최소 지원 버전보다 지금 버전이 낮을 때만 업데이트한다.
///
/// 정책을 묻지 못하면 업데이트하지 않고 지금 버전으로 켠다.
/// </summary>
public static class UpdatePolicy
{
    /// <summary>
    /// One shared client serves every policy request instead of creating a client per call.
    /// </summary>
    private static readonly HttpClient Http = new();

    public static bool IsBelowMinimum(string current, string? minimum)
    {
        if (!TryParse(current, out var currentVersion) || !TryParse(minimum, out var minimumVersion))
        {
            // If either side cannot be read, the answer is no update, so a bad or missing minimum
            // never forces one.
            return false;
        }

        // Version compares component by component, so 1.10.0 is above 1.9.0. An unspecified build
        // part ranks lower, which makes 1.2 below 1.2.0.
        return currentVersion < minimumVersion;
    }

    public static async Task<bool> ShouldUpdateAsync(
        string appKey,
        string currentVersion,
        Action<string>? log,
        CancellationToken cancellationToken)
    {
        string? minimumVersion;

        try
        {
            var reply = await Http.GetFromJsonAsync<PolicyReply>(
                new Uri(EndpointDefaults.UpdatePolicyUrl(appKey)), cancellationToken).ConfigureAwait(false);

            minimumVersion = reply?.MinimumVersion;
        }
        catch (Exception ex) when (
            ex is HttpRequestException or TaskCanceledException or JsonException or NotSupportedException or UriFormatException)
        {
            log?.Invoke($"업데이트 정책을 묻지 못해 지금 버전({currentVersion})으로 켭니다: {ex.Message}");
            return false;
        }

        var belowMinimum = IsBelowMinimum(currentVersion, minimumVersion);
        log?.Invoke(belowMinimum
            ? $"지금 버전 {currentVersion} 이 최소 지원 버전 {minimumVersion} 보다 낮아 업데이트합니다."
            : $"업데이트하지 않습니다(지금 {currentVersion}, 최소 {minimumVersion ?? "없음"}).");
        return belowMinimum;
    }

    private static bool TryParse(string? value, out Version parsed)
    {
        // 버전 값은 "1.1.0-preview-20260723-15" 꼴로도 온다 — 숫자 부분만 본다.
        parsed = new Version();

        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        // Only the text before the first '-' or '+' is parsed, so "2.0.1-beta+7" becomes 2.0.1. A
        // single number such as "3" fails, because Version needs at least major.minor.
        return Version.TryParse(value.Split(['-', '+'])[0], out parsed!);
    }

    private sealed record PolicyReply([property: JsonPropertyName("minimumVersion")] string? MinimumVersion);
}
