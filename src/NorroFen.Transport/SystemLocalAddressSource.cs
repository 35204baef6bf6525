using System.Net.NetworkInformation;

namespace NorroFen.Transport;

/// <summary>IPv4 addresses of the host's active network interfaces, as reported by the OS.</summary>
public sealed class SystemLocalAddressSource : ILocalAddressSource
{
    /// <summary>
    /// Only interfaces that are up are included, and IPv6 addresses are dropped. The result may
    /// hold loopback, link-local or duplicate addresses across interfaces.
    /// </summary>
    public IReadOnlyList<string> Ipv4Addresses()
        => NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up)
            .SelectMany(n => n.GetIPProperties().UnicastAddresses)
            .Where(u => u.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
            .Select(u => u.Address.ToString())
            .ToArray();
}
