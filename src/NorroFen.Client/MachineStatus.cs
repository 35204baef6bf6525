/*
 * Two records hold machine metrics in which every value is nullable, and the second adds a public
 * IP and an update time. MachineStatusFormat turns each value into display text, returning "-"
 * when the needed input is missing. Numbers are formatted with the invariant culture, so the
 * output does not change with the locale. Ram and Resolution build on Percent.
 */
using System;
using System.Globalization;
using System.Linq;
namespace NorroFen.Client;

/// <summary>
/// Each parameter defaults to null, so callers pass only what they measured.
/// </summary>
public sealed record MachineStatus(
    string? LocalIp = null,
    int? CpuPercent = null,
    int? GpuPercent = null,
    int? RamPercent = null,
    long? RamTotalMb = null,
    long? DiskFreeBytes = null,
    long? DiskTotalBytes = null,
    int? ScreenWidth = null,
    int? ScreenHeight = null,
    int? ScreenScalePercent = null,
    string? OsVersion = null,
    string? MachineName = null,
    long? UptimeSeconds = null);

public sealed record DeviceSlotStatus(
    string? LocalIp,
    string? PublicIp,
    int? CpuPercent,
    int? GpuPercent,
    int? RamPercent,
    long? RamTotalMb,
    long? DiskFreeBytes,
    long? DiskTotalBytes,
    int? ScreenWidth,
    int? ScreenHeight,
    int? ScreenScalePercent,
    string? OsVersion,
    string? MachineName,
    long? UptimeSeconds,
    DateTime? UpdatedUtc);

public static class MachineStatusFormat
{
    private const string Unknown = "-";
    private const double BytesPerGb = 1024d * 1024d * 1024d;

    public static string Percent(int? value)
    {
        return value is not null ? value.Value.ToString(CultureInfo.InvariantCulture) + "%" : Unknown;
    }

    public static string Ram(int? percent, long? totalMb)
    {
        if (percent is null && totalMb is null)
        {
            return Unknown;
        }

        // With a null percent and a known total, the percent part shows "-"; for example, null and
        // 16384 give "- / 16GB".
        var text = Percent(percent);
        if (totalMb is null)
        {
            return text;
        }

        // Megabytes become whole gigabytes: 8000 / 1024 = 7.8125, which rounds to "8".
        var gb = Math.Round(totalMb.Value / 1024d).ToString(CultureInfo.InvariantCulture);
        return text + " / " + gb + "GB";
    }

    public static string Disk(long? freeBytes, long? totalBytes)
    {
        if (freeBytes is null)
        {
            return Unknown;
        }

        var free = Gb(freeBytes.Value);
        // "GB" appears once, at the end; for example, 5368709120 and 10737418240 give "5.0 /
        // 10.0GB".
        return totalBytes is not null ? free + " / " + Gb(totalBytes.Value) + "GB" : free + "GB";
    }

    public static string Resolution(int? width, int? height, int? scalePercent)
    {
        if (width is null || height is null)
        {
            return Unknown;
        }

        var size = string.Create(CultureInfo.InvariantCulture, $"{width.Value}×{height.Value}");
        // A scale of 100 is left out; 1920×1080 at 125 gives "1920×1080 (125%)".
        return scalePercent is not null && scalePercent != 100 ? size + " (" + Percent(scalePercent) + ")" : size;
    }

    public static string Uptime(long? seconds)
    {
        if (seconds is null)
        {
            return Unknown;
        }

        // Negative seconds are clamped to zero, and leftover seconds are not shown.
        var span = TimeSpan.FromSeconds(Math.Max(seconds.Value, 0L));
        return string.Create(CultureInfo.InvariantCulture, $"{span.Days}일 {span.Hours}시간 {span.Minutes}분");
    }

    public static string Text(string? value)
    {
        // Whitespace-only text counts as missing.
        return string.IsNullOrWhiteSpace(value) ? Unknown : value.Trim();
    }

    private static string Gb(long bytes)
    {
        return (bytes / BytesPerGb).ToString("0.0", CultureInfo.InvariantCulture);
    }
}
