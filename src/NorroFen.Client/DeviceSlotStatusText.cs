/*
 * Turns an optional device status into eleven display strings, with "-" for anything unknown. From
 * routes the local address through ConnectAddress.Choose, so the slot shows the address this
 * manager would connect to. Offline devices get "-" for live readings (CPU, GPU, RAM, uptime,
 * update time), while disk, resolution, OS and name still show.
 */
namespace NorroFen.Client;

/// <summary>The display strings one device slot needs.</summary>
public sealed record DeviceSlotStatusText(
    string LocalIp,
    string PublicIp,
    string Cpu,
    string Gpu,
    string Ram,
    string Disk,
    string Resolution,
    string Uptime,
    string Os,
    string MachineName,
    string Updated)
{
    // Shown for a value slot that is not known.
    private const string Unknown = "-";

    /// <summary>
    /// Shared all-"-" instance, returned by From when there is no status.
    /// </summary>
    public static DeviceSlotStatusText Empty { get; } = new(
        Unknown, Unknown, Unknown, Unknown, Unknown, Unknown,
        Unknown, Unknown, Unknown, Unknown, Unknown);

    public static DeviceSlotStatusText From(DeviceSlotStatus? status, bool online, string? managerPublicIp = null)
    {
        if (status is null)
        {
            return Empty;
        }

        // If agent and manager share a public address, the LAN address is shown; otherwise the
        // agent's public one. If either public address is missing, it falls back to the local
        // address.
        var local = MachineStatusFormat.Text(ConnectAddress.Choose(status.LocalIp, status.PublicIp, managerPublicIp));
        var publicIp = MachineStatusFormat.Text(status.PublicIp);
        var cpu = online ? MachineStatusFormat.Percent(status.CpuPercent) : Unknown;
        var gpu = online ? MachineStatusFormat.Percent(status.GpuPercent) : Unknown;
        var ram = online ? MachineStatusFormat.Ram(status.RamPercent, status.RamTotalMb) : Unknown;
        var disk = MachineStatusFormat.Disk(status.DiskFreeBytes, status.DiskTotalBytes);
        var resolution = MachineStatusFormat.Resolution(status.ScreenWidth, status.ScreenHeight, status.ScreenScalePercent);
        var uptime = online ? MachineStatusFormat.Uptime(status.UptimeSeconds) : Unknown;
        var os = MachineStatusFormat.Text(status.OsVersion);
        var machine = MachineStatusFormat.Text(status.MachineName);
        // Needs both online and a timestamp. The UTC value is converted to local time and
        // formatted as hours:minutes:seconds.
        var updated = online && status.UpdatedUtc.HasValue
            ? status.UpdatedUtc.Value.ToLocalTime().ToString("HH:mm:ss", System.Globalization.CultureInfo.CurrentCulture)
            : Unknown;

        return new DeviceSlotStatusText(local, publicIp, cpu, gpu, ram, disk, resolution, uptime, os, machine, updated);
    }

    /// <summary>The one line the Manager's device list shows, e.g. "192.168.0.5 · CPU 12% · RAM 40% / 16GB · 14:05:09".</summary>
    public override string ToString() => $"{LocalIp} · CPU {Cpu} · RAM {Ram} · {Updated}";
}
