namespace NorroFen.Client;

/// <summary>One live manager login.</summary>
public sealed record ActiveManagerLogin(string MachineName, DateTime StartedUtc);

/// <summary>Outcome of starting a manager login.</summary>
public sealed record ManagerLoginStart(
    ManagerLoginStartOutcome Outcome,
    string? LoginId,
    int HeartbeatSeconds,
    int Max,
    IReadOnlyList<ActiveManagerLogin> Active,
    string? Error);
