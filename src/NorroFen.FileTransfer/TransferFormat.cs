/*
 * Turns byte counts, rates and remaining time into invariant-culture display strings, with Korean
 * suffixes for time units. Speed builds on Size, and unusable rates become a dash.
 */
namespace NorroFen.FileTransfer;

/// <summary>크기·속도·남은 시간 표시 (양쪽 UI 공용).</summary>
public static class TransferFormat
{
    private static readonly string[] Units = ["KB", "MB", "GB", "TB"];

    /// <summary>이보다 긴 남은 시간은 표시하지 않는다 (99시간).</summary>
    private const double MaxEtaSeconds = 99 * 3600;

    public static string Size(long bytes)
    {
        // Negative sizes show as "0 B".
        if (bytes < 1024)
        {
            return FormattableString.Invariant($"{Math.Max(bytes, 0)} B");
        }
        double value = bytes;
        int unit = -1;
        // For example, 1536 bytes ends at 1.5 with unit 0, giving "1.5 KB". The unit stops at TB,
        // so larger values show above 1024 TB.
        while (value >= 1024 && unit < Units.Length - 1)
        {
            value /= 1024;
            unit++;
        }
        return FormattableString.Invariant($"{value:0.0} {Units[unit]}");
    }

    public static string Speed(double bytesPerSecond)
    {
        return bytesPerSecond > 0 && double.IsFinite(bytesPerSecond) ? Size((long)bytesPerSecond) + "/s" : "—";
    }

    public static string Eta(long remainingBytes, double bytesPerSecond)
    {
        if (remainingBytes <= 0)
        {
            return "0초";
        }
        if (bytesPerSecond <= 0 || !double.IsFinite(bytesPerSecond))
        {
            return "—";
        }
        // Rounding up means 1000 bytes at 300 B/s gives 3.33, which becomes 4 and shows "4초".
        double seconds = Math.Ceiling(remainingBytes / bytesPerSecond);
        if (!double.IsFinite(seconds) || seconds > MaxEtaSeconds)
        {
            return "—";
        }
        long total = (long)seconds;
        // At an hour or more, seconds are dropped, so 3725 seconds shows "1시간 2분".
        return total < 60
            ? FormattableString.Invariant($"{total}초")
            : total < 3600
                ? FormattableString.Invariant($"{total / 60}분 {total % 60}초")
                : FormattableString.Invariant($"{total / 3600}시간 {total % 3600 / 60}분");
    }

    public static int Percent(long done, long total)
    {
        // A zero total counts as complete, and 50 of 200 gives 25.
        return total > 0 ? (int)Math.Clamp(done * 100 / total, 0, 100) : 100;
    }
}
