namespace NorroFen.Client;

/// <summary>
/// One tile's Relay status-check timing: when its last response arrived,
/// whether a request is in flight, and the minimum gap between checks.
/// </summary>
public sealed record TileClock(
    int Slot,
    long LastResponseMs,
    bool RequestInFlight,
    int MinIntervalMs = 0);
