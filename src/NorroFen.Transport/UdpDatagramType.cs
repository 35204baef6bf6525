namespace NorroFen.Transport;

/// <summary>
/// UDP 데이터그램 타입(§4.4).
/// </summary>
public enum UdpDatagramType : byte
{
    /// <summary>
    /// No member is 0, so an all-zero leading byte matches no datagram type.
    /// </summary>
    Probe = 1,
    ProbeAck = 2,
    Handshake = 3,
    Data = 4,
    Ack = 5,
}
