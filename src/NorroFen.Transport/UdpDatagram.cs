using System.Net.Sockets;
using System.Security.Cryptography;

namespace NorroFen.Transport;

/// <summary>UDP 1바이트 헤더 + 본문 (PROTOCOL.md §9).</summary>
public static class UdpDatagram
{
    public static byte[] Build(UdpDatagramType type, ReadOnlySpan<byte> body)
    {
        // One header byte plus the body; an empty body gives a 1-byte datagram.
        var datagram = new byte[1 + body.Length];

        datagram[0] = (byte)type;
        body.CopyTo(datagram.AsSpan(1));

        return datagram;
    }

    /// <summary>정의되지 않은 타입은 거부(PROTOCOL §9 — 수신 시 폐기).</summary>
    public static bool TryParse(byte[] datagram, out UdpDatagramType type, out ReadOnlyMemory<byte> body)
    {
        type = default;
        body = default;

        if(datagram == null || datagram.Length < 1)
            return false;

        var t = (UdpDatagramType)datagram[0];

        // Only values from Probe to Ack count as valid, so the enum members have to stay
        // contiguous in that range.
        if(t is < UdpDatagramType.Probe or > UdpDatagramType.Ack)
            return false;

        type = t;
        // The body shares the datagram's array instead of copying it.
        body = datagram.AsMemory(1);

        return true;
    }
}
