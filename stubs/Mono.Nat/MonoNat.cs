// Stand-in for the Mono.Nat package (the router's UPnP-IGD / NAT-PMP port mapping), which no registry
// serves. It holds only what UpnpPortMapper calls. These machines have no gateway, so discovery
// finds no device and DeviceFound is never raised; a test hands UpnpPortMapper its own INatDevice.
using System.Net;

namespace Mono.Nat;

public enum Protocol { Tcp, Udp }

/// <summary>A port mapping asked of, or granted by, a NAT device.</summary>
public sealed class Mapping
{
    public Mapping(Protocol protocol, int privatePort, int publicPort, int lifetime, string description)
    {
        Protocol = protocol;
        PrivatePort = privatePort;
        PublicPort = publicPort;
        Lifetime = lifetime;
        Description = description;
    }

    public Mapping(Protocol protocol, int privatePort, int publicPort)
        : this(protocol, privatePort, publicPort, 0, "") { }

    public Protocol Protocol { get; }
    public int PrivatePort { get; }
    public int PublicPort { get; }
    public int Lifetime { get; }
    public string Description { get; }
}

/// <summary>A router that maps ports.</summary>
public interface INatDevice
{
    Task<IPAddress> GetExternalIPAsync();
    Task<Mapping> CreatePortMapAsync(Mapping mapping);
    Task<Mapping> DeletePortMapAsync(Mapping mapping);
}

public sealed class DeviceEventArgs(INatDevice device) : EventArgs
{
    public INatDevice Device { get; } = device;
}

/// <summary>Gateway discovery. With no gateway present it never finds a device.</summary>
public static class NatUtility
{
    /// <summary>No gateway answers here, so no handler is ever called and none is kept.</summary>
    public static event EventHandler<DeviceEventArgs>? DeviceFound { add { } remove { } }

    public static void StartDiscovery() { }

    public static void StopDiscovery() { }
}
