namespace NorroFen.Client;

/// <summary>
/// Outcome of exchanging a control session code for an access session token.
/// </summary>
public sealed record ExchangeResult(
    string  AccessToken,
    int     StatusCode,
    string? SignalingUrl        = null,   // URL of the signaling hub
    int?    Slot                = null,   // allocated view slot
    bool    Unassigned          = false,  // host has no server credentials
    int?    RetryAfterSeconds   = null,   // transiently unavailable → back off
    bool    LicenseOverLimit    = false); // host over its licence limit
