using System.Runtime.InteropServices;

namespace NorroFen.Manager;

/// <summary>
/// 시스템 전체의 CPU 사용률을 잰다. <see cref="Sample"/> 은 지난번 잰 때(처음엔 만든 때)부터의 사용률이다.
/// </summary>
internal sealed class CpuMeter
{
    private (ulong Idle, ulong Total)? _last = Read();

    public CpuSample Sample()
    {
        var now = Read();
        var last = _last;
        _last = now;
        // Without both readings, or with no time between them, the use is unknown.
        if (now is not { } n || last is not { } l || n.Total <= l.Total) return new CpuSample(double.NaN);
        return new CpuSample(100.0 * (1 - (double)(n.Idle - l.Idle) / (n.Total - l.Total)));
    }

    /// <summary>Idle and total (kernel, which counts idle, plus user) time; null off Windows.</summary>
    private static (ulong Idle, ulong Total)? Read()
    {
        if (!OperatingSystem.IsWindows() || !GetSystemTimes(out var idle, out var kernel, out var user)) return null;
        return (idle, kernel + user);
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetSystemTimes(out ulong idleTime, out ulong kernelTime, out ulong userTime);
}

/// <summary>CPU 사용률 한 번. 모르면 NaN.</summary>
internal readonly record struct CpuSample(double SystemPercent)
{
    public string Describe() => double.IsNaN(SystemPercent) ? "CPU -" : $"CPU {SystemPercent:0}%";
}
