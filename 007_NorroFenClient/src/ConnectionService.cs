using System.Net.Http;
using NorroFen.Core.Api;

namespace NorroFen.Client;

public enum ClaimOutcome
{
    Claimed,
    Occupied,
    Failed
}

/// <summary>
/// Claims a numbered slot for an installation; force asks to take a slot even if it is occupied.
/// </summary>
public interface ISlotClaimer
{
    Task<ClaimResult> ClaimAsync(int slot, string installationId, string? name = null, bool force = false, CancellationToken cancellationToken = default);
}

public enum ConnectFailureKind
{
    PeerOffline,
    ConnectionLost,
    Other
}
