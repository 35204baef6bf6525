/*
 * Represents a password claim's result as Claimed, Occupied or Failed, with factories that fill
 * only the fields that outcome uses.
 */
using NorroFen.Core;

namespace NorroFen.Client;

/// <summary>Unified password-claim result.</summary>
public sealed record ClaimResult(
    ClaimOutcome Outcome,          // Claimed | Occupied | Failed
    OccupiedBy?  Conflict,
    string?      Error,
    bool         HolderConnected = false)
{
    /// <summary>
    /// Leaves the conflict and error null and HolderConnected false.
    /// </summary>
    public static ClaimResult Success()
        => new(ClaimOutcome.Claimed, null, null);

    /// <summary>
    /// Only Occupied carries the holder and its connection flag.
    /// </summary>
    public static ClaimResult Conflicted(OccupiedBy occupiedBy, bool holderConnected = false)
        => new(ClaimOutcome.Occupied, occupiedBy, null, HolderConnected: holderConnected);

    public static ClaimResult Failure(string error)
        => new(ClaimOutcome.Failed, null, error);
}
