using NorroFen.Core;

namespace NorroFen.Client;

/// <summary>The connect-mode telemetry body: which link a session to a slot ended up on.</summary>
public sealed record ConnectModeReport(int Slot, string Mode, string? Detail)
{
    public static ConnectModeReport For(int slot, ConnectMode mode, string? detail) => new(slot, mode.ToString(), detail);
}
