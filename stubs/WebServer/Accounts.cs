// The web server stand-in's state (see Program.cs): accounts with their tokens, Manager logins,
// device slots, displaced devices and device tokens, all in memory.
using NorroFen.Client;

namespace NorroFen.Stubs;

internal sealed class WebState(int slots)
{
    public Dictionary<string, Account> Accounts { get; } = [];

    /// <summary>Bearer tokens, from sign-in and from device/token; none expires.</summary>
    public Dictionary<string, Account> Tokens { get; } = [];

    public Dictionary<string, (Account Account, string InstallationId)> DeviceTokens { get; } = [];

    public Account AccountFor(string username, string password) =>
        Accounts.TryGetValue(username, out var account) ? account : Accounts[username] = new Account(username, password, slots);

    public string Issue(Account account)
    {
        var token = NewId();
        Tokens[token] = account;
        return token;
    }

    public static string NewId() => Convert.ToHexStringLower(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16));
}

internal sealed class Account(string username, string password, int slots)
{
    public string Username { get; } = username;
    public string Password { get; } = password;
    public Dictionary<string, ActiveManagerLogin> Logins { get; } = [];
    public HashSet<string> ReplacedLogins { get; } = [];

    /// <summary>Slot n is entry n-1; null is a vacant slot.</summary>
    public Device?[] Slots { get; } = new Device?[slots];

    public Dictionary<string, (Device Device, DisplacedDeviceInfo Info)> Displaced { get; } = [];

    public Device? At(int slot) => slot >= 1 && slot <= Slots.Length ? Slots[slot - 1] : null;

    public int? SlotOf(string installationId) =>
        Array.FindIndex(Slots, d => d?.InstallationId == installationId) is var index and >= 0 ? index + 1 : null;

    /// <summary>Records a call from a displaced installation as its latest attempt; false when it is not displaced.</summary>
    public bool Attempted(string? installationId)
    {
        var entries = Displaced.Where(d => d.Value.Device.InstallationId == installationId).ToArray();
        foreach (var (id, displaced) in entries)
            Displaced[id] = (displaced.Device, displaced.Info with { LastAttemptUtc = DateTime.UtcNow });
        return entries.Length > 0;
    }

    /// <summary>Takes the installation out of any slot it holds and off the displaced list.</summary>
    public void Drop(string installationId)
    {
        if (SlotOf(installationId) is { } slot) Slots[slot - 1] = null;
        foreach (var id in Displaced.Where(d => d.Value.Device.InstallationId == installationId).Select(d => d.Key).ToArray())
            Displaced.Remove(id);
    }
}

internal sealed class Device(string installationId, string name)
{
    /// <summary>How long a claim or status report keeps a device online, and a displaced one's call attempting.</summary>
    public static readonly TimeSpan OnlineWindow = TimeSpan.FromSeconds(60);

    public string InstallationId { get; } = installationId;
    public string Name { get; set; } = name;
    public DateTime ClaimedUtc { get; } = DateTime.UtcNow;
    public DateTime LastSeenUtc { get; set; } = DateTime.UtcNow;
    public DeviceSlotStatus? Status { get; set; }
    public bool IsOnline => DateTime.UtcNow - LastSeenUtc < OnlineWindow;
}
