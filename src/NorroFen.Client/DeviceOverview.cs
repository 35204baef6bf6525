/*
 * Immutable records that carry device-limit data: slot capacity and session counts, each slot's
 * state, devices pushed out of a slot, and a slot's current occupant.
 */
namespace NorroFen.Client;

public sealed record DeviceOverview(
    int MaxDevices,
    int MaxConcurrentViewers,
    int ActiveSessions,
    IReadOnlyList<DeviceSlotInfo> Slots,
    int? ActiveManagerLogins = null,
    string? CallerIp = null,
    IReadOnlyList<DisplacedDeviceInfo>? Displaced = null);

public sealed record DisplacedDeviceInfo(
    string Id,
    string Name,
    string MachineName,
    string LocalIp,
    string PublicIp,
    string OsVersion,
    int PreviousSlot,
    string DisplacedBy,
    DateTime DisplacedUtc,
    DateTime? LastAttemptUtc,
    bool Attempting);

public sealed record DeviceSlotInfo(
    int Slot,
    string Name,
    bool IsOnline,
    DateTime? LastSeenUtc,
    bool OverLimit,
    DeviceSlotStatus? Status = null,
    bool InUse = false,
    bool IsRegistered = true,
    bool? Connected = null)
{
    /// <summary>
    /// An unregistered slot shows a fixed placeholder whatever its Name; a registered slot with a
    /// blank or whitespace Name falls back to its slot number, so slot 3 becomes "3번 PC".
    /// </summary>
    public string DisplayName =>
        !IsRegistered ? "빈자리"
        : string.IsNullOrWhiteSpace(Name) ? $"{Slot}번 PC"
        : Name;
}

public sealed record OccupiedBy(
    string Name,
    bool IsOnline,
    DateTime? LastSeenUtc,
    DateTime ClaimedUtc,
    bool? Connected = null);
