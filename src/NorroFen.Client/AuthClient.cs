using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace NorroFen.Client;

/// <summary>
/// Outcome of a sign-in: the access token and the signaling URL the server named, or, when
/// <see cref="Success"/> is false, the message to show.
/// </summary>
public sealed record AuthResult(bool Success, string? Token, string? SignalingUrl, string? Error = null);

/// <summary>
/// Signs an account in to the web server (<c>POST api/auth/login</c>). Fail-closed like
/// <see cref="DeviceTokenClient"/>: a refusal, a transport error or an unreadable reply is
/// <c>Success = false</c> with a message, never an exception.
/// </summary>
public sealed class AuthClient
{
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    private readonly Uri _baseUrl;

    public AuthClient(string baseUrl)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(baseUrl);
        _baseUrl = new Uri(baseUrl.TrimEnd('/') + "/");
    }

    public async Task<AuthResult> LoginAsync(string username, string password, CancellationToken cancellationToken = default)
    {
        // Each call owns its client, so a caller that never disposes this object leaks nothing.
        using var http = new HttpClient { BaseAddress = _baseUrl, Timeout = TimeSpan.FromSeconds(15) };
        try
        {
            using var response = await http.PostAsJsonAsync(
                "api/auth/login", new { Username = username, Password = password }, cancellationToken).ConfigureAwait(false);
            if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
                return Failed("아이디 또는 비밀번호가 맞지 않습니다.");
            if (!response.IsSuccessStatusCode)
                return Failed($"로그인 실패({(int)response.StatusCode})");

            var body = await response.Content.ReadFromJsonAsync<LoginBody>(JsonOptions, cancellationToken).ConfigureAwait(false);
            return string.IsNullOrWhiteSpace(body?.Token)
                ? Failed("서버 응답을 이해할 수 없습니다.")
                : new AuthResult(true, body.Token, body.SignalingUrl);
        }
        catch (HttpRequestException exception)
        {
            return Failed("서버 연결 실패: " + exception.Message);
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return Failed("서버 응답 시간 초과");
        }
        catch (Exception exception) when (exception is JsonException or NotSupportedException)
        {
            return Failed("서버 응답을 이해할 수 없습니다.");
        }
    }

    private static AuthResult Failed(string error) => new(false, null, null, error);

    private sealed record LoginBody(string? Token, string? SignalingUrl);
}
