namespace NorroFen.Client;

/// <summary>
/// Where the web server (sign-in, device API, update feed and policy) and the signaling server
/// are. Each address comes from an environment variable; unset, it points at this machine.
/// </summary>
public static class EndpointDefaults
{
    private const string WebBaseUrlVariable = "EVDEBEX_WEB_BASE_URL";
    private const string SignalingUrlVariable = "EVDEBEX_SIGNALING_URL";

    public static string WebBaseUrl => Setting(WebBaseUrlVariable, "http://localhost:5000");

    /// <summary>The URL the server named, else the configured one; applying it twice changes nothing.</summary>
    public static string ResolveSignalingUrl(string? signalingUrl) =>
        string.IsNullOrWhiteSpace(signalingUrl) ? Setting(SignalingUrlVariable, "ws://localhost:8765/ws") : signalingUrl;

    /// <summary>The Velopack release feed of one app, e.g. "console" for the Manager.</summary>
    public static string UpdateFeedUrl(string appKey) => $"{WebBaseUrl.TrimEnd('/')}/updates/{Uri.EscapeDataString(appKey)}";

    /// <summary>The JSON <c>{ minimumVersion }</c> that <see cref="UpdatePolicy"/> reads.</summary>
    public static string UpdatePolicyUrl(string appKey) => $"{WebBaseUrl.TrimEnd('/')}/api/updates/{Uri.EscapeDataString(appKey)}/policy";

    private static string Setting(string variable, string fallback) =>
        Environment.GetEnvironmentVariable(variable) is { } value && !string.IsNullOrWhiteSpace(value) ? value.Trim() : fallback;
}
