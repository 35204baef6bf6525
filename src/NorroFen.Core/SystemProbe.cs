/*
 * Builds short diagnostic texts about power, active network adapters and Wi-Fi link quality. The
 * three methods share no state and can be called in any order. Each one answers with a plain
 * fallback text, or an empty string for Wi-Fi, when the platform check or the failures it catches
 * rule out a real reading. Power is read through the native GetSystemPowerStatus call into a
 * sequential struct. Wi-Fi is read by running netsh and keeping selected lines of its output.
 */
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;

namespace NorroFen.Core;

/// <summary>
/// 끊김·멈춤 로그에 함께 남기는 한 줄 진단: 전원, 활성 네트워크 어댑터, Wi-Fi 신호.
/// 전원과 Wi-Fi는 Windows에서만 읽고, 다른 OS에서는 평이한 답을 준다.
/// </summary>
public static class SystemProbe
{
    public static string PowerText()
    {
        if (!OperatingSystem.IsWindows() || !GetSystemPowerStatus(out var status)) return "전원 정보 없음";
        // An ACLineStatus of 0 means battery and 1 means AC; any other byte is shown as unknown.
        string source = status.ACLineStatus switch { 0 => "배터리", 1 => "AC 전원", _ => "전원 알 수 없음" };
        // A percentage above 100 is left out, so AC with 80 gives "AC 전원 80%" but AC with 255
        // gives only "AC 전원".
        return status.BatteryLifePercent <= 100 ? $"{source} {status.BatteryLifePercent}%" : source;
    }

    public static string NetworkText()
    {
        try
        {
            // Speed is in bits per second, so integer division gives whole Mbps, e.g.
            // 1,000,000,000 becomes 1000Mbps.
            var active = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .Select(n => $"{n.Name}({n.NetworkInterfaceType}, {n.Speed / 1_000_000}Mbps)")
                .ToList();
            return active.Count == 0 ? "활성 네트워크 없음" : "네트워크 " + string.Join(", ", active);
        }
        catch (NetworkInformationException)
        {
            return "네트워크 정보 없음";
        }
    }

    /// <summary>Wi-Fi에 붙어 있지 않거나 Windows가 아니면 빈 문자열.</summary>
    public static async Task<string> WifiTextAsync()
    {
        if (!OperatingSystem.IsWindows()) return "";
        try
        {
            using var netsh = Process.Start(new ProcessStartInfo("netsh", "wlan show interfaces")
            {
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            });
            if (netsh is null) return "";
            // The output is read to the end before waiting for exit, so a full output pipe cannot
            // stall netsh while this side waits.
            string output = await netsh.StandardOutput.ReadToEndAsync().ConfigureAwait(false);
            await netsh.WaitForExitAsync().ConfigureAwait(false);
            // Only the lines that say how the link is doing; an unconnected adapter has no signal line.
            var lines = output.Split('\n')
                .Select(l => l.Trim())
                .Where(l => l.StartsWith("SSID", StringComparison.Ordinal) || l.StartsWith("Signal", StringComparison.Ordinal)
                    || l.StartsWith("Receive rate", StringComparison.Ordinal) || l.StartsWith("Transmit rate", StringComparison.Ordinal))
                .ToList();
            return lines.Any(l => l.StartsWith("Signal", StringComparison.Ordinal)) ? string.Join(" · ", lines) : "";
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            return "";
        }
    }

    /// <summary>
    /// The field order and sizes must match the native power status layout for the out parameter to
    /// be filled correctly.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct SystemPowerStatus
    {
        public byte ACLineStatus;
        public byte BatteryFlag;
        public byte BatteryLifePercent;
        public byte SystemStatusFlag;
        public int BatteryLifeTime;
        public int BatteryFullLifeTime;
    }

    [DllImport("kernel32.dll")]
    private static extern bool GetSystemPowerStatus(out SystemPowerStatus status);
}
