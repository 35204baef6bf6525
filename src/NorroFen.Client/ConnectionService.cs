using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;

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
    HostUnavailable,
    ConnectionLost,
    Other
}

/// <summary>Sorts a failed connect by what the user can do about it.</summary>
public static class ConnectFailure
{
    /// <summary>
    /// A refused or timed-out attempt means the host is not there or not waiting; a link that
    /// broke or closed underway is lost; anything else is Other.
    /// </summary>
    public static ConnectFailureKind Classify(Exception exception) => exception switch
    {
        TimeoutException or SocketException
        {
            SocketErrorCode: SocketError.ConnectionRefused or SocketError.HostUnreachable or SocketError.TimedOut
        } => ConnectFailureKind.HostUnavailable,
        WebSocketException or SocketException or IOException => ConnectFailureKind.ConnectionLost,
        _ => ConnectFailureKind.Other,
    };
}
