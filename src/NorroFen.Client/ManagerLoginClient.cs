using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace NorroFen.Client;

/// <summary>
/// Registers THIS Manager as a login with the Relay and keeps it alive.
/// </summary>
/// <remarks>
/// The bearer comes from a callback so every request picks up the token as it
/// is now.
/// </remarks>
public sealed class ManagerLoginClient : IDisposable
{
    /// <param name="authToken">
    /// The bearer token sent with every request.
    /// </param>
    /// <exception cref="ArgumentException"><paramref name="baseUrl"/> is blank.</exception>
    /// <exception cref="ArgumentNullException"><paramref name="authToken"/> is null.</exception>
    public ManagerLoginClient(string baseUrl, string authToken)
        : this(new HttpClientHandler(), baseUrl, _ => Task.FromResult(authToken))
    {
    }

    /// <exception cref="ArgumentException"><paramref name="baseUrl"/> is blank.</exception>
    /// <exception cref="ArgumentNullException"><paramref name="authToken"/> is null.</exception>
    public ManagerLoginClient(string baseUrl, Func<CancellationToken, Task<string>> authToken)
        : this(new HttpClientHandler(), baseUrl, authToken)
    {
    }

    internal ManagerLoginClient(
        HttpMessageHandler handler, string baseUrl, string authToken)
        : this(handler, baseUrl, _ => Task.FromResult(authToken))
    {
    }

    internal ManagerLoginClient(
        HttpMessageHandler handler,
        string baseUrl,
        Func<CancellationToken, Task<string>> authToken)
    {
        // A blank base URL is rejected here, before any handler or client is built, so a bad
        // configuration fails at construction rather than on the first request.
        ArgumentException.ThrowIfNullOrWhiteSpace(baseUrl);
        ArgumentNullException.ThrowIfNull(authToken);

        // The bearer handler wraps the inner handler, and disposeHandler makes disposing this
        // client dispose both of them.
        _http = new HttpClient(new BearerHandler(authToken, handler), disposeHandler: true)
        {
            BaseAddress = new Uri(baseUrl.TrimEnd('/') + "/"),
            // Deliberately shorter than the heartbeat interval (60s), so a
            // stalled Relay fails the request well before the next beat is due.
            Timeout = TimeSpan.FromSeconds(15),
        };
    }

    private static readonly JsonSerializerOptions JsonOptions =
        new(JsonSerializerDefaults.Web);

    private readonly HttpClient _http;

    /// <summary>
    /// Adds the bearer as a delegating handler, so every request this client
    /// sends carries the header without each method remembering to set it.
    /// </summary>
    private sealed class BearerHandler : DelegatingHandler
    {
        private readonly Func<CancellationToken, Task<string>> _token;

        public BearerHandler(Func<CancellationToken, Task<string>> token, HttpMessageHandler inner)
            : base(inner)
        {
            _token = token;
        }

        protected override async Task<HttpResponseMessage> SendAsync(
            HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // The token callback is awaited on every send, so a token refreshed between requests
            // is picked up without rebuilding the client.
            request.Headers.Authorization = new("Bearer", await _token(cancellationToken).ConfigureAwait(false));
            return await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>Sends <c>{ machineName, appVersion, replaceOldest }</c>.</summary>
    private sealed record StartBody(
        string MachineName,
        string AppVersion,
        bool ReplaceOldest);

    /// <summary>The 200 body - <c>{ loginId, heartbeatSeconds }</c>.</summary>
    private sealed record StartedBody(string LoginId, int? HeartbeatSeconds);

    /// <summary>The 409 body - <c>{ reason, message, max, active }</c>.</summary>
    private sealed record LimitBody(
        string Reason,
        string Message,
        int Max,
        List<ActiveManagerLogin> Active);

    /// <summary>
    /// Logs THIS Manager's registration in. Never throws - every failure is a
    /// <see cref="ManagerLoginStartOutcome"/> the caller branches on.
    /// </summary>
    /// <param name="machineName">What the owner sees in the active-login list.</param>
    /// <param name="appVersion">The running version.</param>
    /// <param name="replaceOldest">How a caller acts on <c>limit_reached</c> - first try <c>false</c>.</param>
    public async Task<ManagerLoginStart> StartAsync(
        string machineName,
        string appVersion,
        bool replaceOldest,
        CancellationToken cancellationToken = default)
    {
        // Every failure path returns an outcome instead of throwing, so the caller only ever
        // branches on the result.
        try
        {
            using var response = await _http.PostAsJsonAsync(
                "api/manager-logins",
                new StartBody(machineName, appVersion, replaceOldest),
                JsonOptions,
                cancellationToken).ConfigureAwait(false);

            switch (response.StatusCode)
            {
                case HttpStatusCode.OK:
                    var started = await response.Content
                        .ReadFromJsonAsync<StartedBody>(JsonOptions, cancellationToken)
                        .ConfigureAwait(false);

                    // The heartbeat default for a body that is empty or names no interval.
                    const int heartbeatDefault = 60;

                    // A 200 with a null body still counts as Registered but with a null LoginId, and
                    // AfterReregister treats that as RetryLater rather than Adopt.
                    return new(
                        ManagerLoginStartOutcome.Registered,
                        started?.LoginId,
                        started?.HeartbeatSeconds ?? heartbeatDefault,
                        0,
                        [],
                        null);

                case HttpStatusCode.Conflict:
                    var limit = await response.Content
                        .ReadFromJsonAsync<LimitBody>(JsonOptions, cancellationToken)
                        .ConfigureAwait(false);

                    // A 409 body that is missing or unreadable still yields LimitReached, with Max
                    // 0 and an empty active list, so LimitPrompt still renders.
                    return new(
                        ManagerLoginStartOutcome.LimitReached,
                        null,
                        0,
                        limit?.Max ?? 0,
                        limit?.Active ?? [],
                        limit?.Message);

                // Unsupported is kept apart from Failed because AfterReregister turns it into
                // StopQuietly instead of retrying.
                case HttpStatusCode.NotFound:
                    // The endpoint itself does not exist: the Relay predates
                    // Manager login registration.
                    return new(
                        ManagerLoginStartOutcome.Unsupported,
                        null,
                        0,
                        0,
                        [],
                        null);

                case HttpStatusCode.Forbidden:
                    return Failed("이 계정은 로그인할 수 없습니다. 관리자에게 문의해 주세요.");

                default:
                    return Failed($"로그인 등록 실패({(int)response.StatusCode})");
            }
        }
        catch (HttpRequestException exception)
        {
            return Failed("서버 연결 실패: " + exception.Message);
        }
        catch (TaskCanceledException)
        {
            return Failed("서버 응답 시간 초과");
        }
        catch (JsonException)
        {
            return Failed("서버 응답을 이해할 수 없습니다.");
        }
        catch (NotSupportedException)
        {
            return Failed("서버 응답을 이해할 수 없습니다.");
        }
    }

    /// <param name="loginId">
    /// The id <see cref="StartAsync"/> returned.
    /// </param>
    /// <returns>
    /// What the Relay said about this login. Never throws.
    /// </returns>
    public async Task<ManagerHeartbeat> HeartbeatAsync(
        string loginId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // The id is escaped so that a slash or '?' inside it cannot change the path that is
            // requested.
            using var response = await _http.PostAsync(
                new Uri("api/manager-logins/" + Uri.EscapeDataString(loginId) + "/heartbeat", UriKind.Relative),
                content: null,
                cancellationToken).ConfigureAwait(false);

            switch (response.StatusCode)
            {
                case HttpStatusCode.OK:
                // Both 200 and 204 count as alive, so the heartbeat never depends on a response
                // body.
                case HttpStatusCode.NoContent:
                    return ManagerHeartbeat.Alive;

                // A 404 means the Relay no longer knows this login, which the policy handles by
                // reregistering.
                case HttpStatusCode.NotFound:
                    return ManagerHeartbeat.Ended;

                case HttpStatusCode.Conflict:
                    var reason = await response.Content
                        .ReadFromJsonAsync<ReasonBody>(JsonOptions, cancellationToken)
                        .ConfigureAwait(false);

                    // An unknown or missing reason falls back to Ended, so the loop reregisters
                    // instead of signing out on something it cannot read.
                    return reason?.Reason switch
                    {
                        "replaced" => ManagerHeartbeat.Replaced,
                        "revoked" when reason.Detail == "passwordChanged" => ManagerHeartbeat.PasswordChanged,
                        "revoked" => ManagerHeartbeat.Revoked,
                        "expired" => ManagerHeartbeat.Expired,
                        _ => ManagerHeartbeat.Ended,
                    };

                // Any other status, 5xx included, is Unreachable, and the policy keeps looping on
                // it.
                default:
                    return ManagerHeartbeat.Unreachable;
            }
        }
        catch (Exception exception) when (
            exception is HttpRequestException
            or TaskCanceledException
            or JsonException
            or NotSupportedException)
        {
            return ManagerHeartbeat.Unreachable;
        }
    }

    /// <summary>
    /// Best-effort - a sign-out must never be held up or fail on a network
    /// error, so both are swallowed.
    /// </summary>
    public async Task EndAsync(string loginId, CancellationToken cancellationToken = default)
    {
        try
        {
            // The response is disposed without being checked, so a non-success status on delete is
            // ignored as well.
            using var response = await _http.DeleteAsync(
                new Uri("api/manager-logins/" + Uri.EscapeDataString(loginId), UriKind.Relative),
                cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception)
            when (exception is HttpRequestException or TaskCanceledException)
        {
            return;
        }
    }

    public void Dispose() => _http.Dispose();

    /// <summary>
    /// Failed always carries a non-null message in the last slot, and the other outcomes leave it
    /// null or use the Relay's own message.
    /// </summary>
    private static ManagerLoginStart Failed(string error) =>
        new(ManagerLoginStartOutcome.Failed, null, 0, 0, [], error);

    /// <summary>The heartbeat's 409 body - <c>{ reason, detail }</c>.</summary>
    private sealed record ReasonBody(string Reason, string? Detail = null);
}
