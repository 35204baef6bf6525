namespace NorroFen.Client;

/// <summary>
/// Outcome of exchanging a control session code for an access session token.
/// </summary>
public sealed record ExchangeResult(
    string? AccessToken,
    int     StatusCode,
    string? SignalingUrl        = null,   // URL of the signaling hub
    int?    Slot                = null,   // allocated view slot
    bool    UnassignedHint      = false,  // host has no server credentials
    int?    RetryAfterSeconds   = null,   // transiently unavailable → back off
    bool    LicenseOverLimit    = false,  // host over its licence limit
    int?    RejectedSlot        = null);  // the slot a 402 refused

/// <summary>Machine codes the web app puts in a refusal's body.</summary>
public static class RejectCodes
{
    /// <summary>402: the licence has no seat left for this device.</summary>
    public const string LicenseOverLimit = "license_over_limit";
}
