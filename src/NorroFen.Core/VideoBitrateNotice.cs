/*
 * Five-byte message with a requested cap and a maximum, both in kbps, tagged with kind 6 like
 * VideoBitrate.
 */
using System.Buffers.Binary;

namespace NorroFen.Core;

/// <summary>호스트에게 바라는 비트레이트 상한과 최대 한도를 알린다. [종류 6][상한 2][최대 2] 빅엔디언.</summary>
public readonly record struct VideoBitrateNotice(ushort CapKbps, ushort CeilingKbps)
{
    private const byte Kind = 6;
    private const int Length = 5;
    public byte[] Serialize()
    {
        var bytes = new byte[Length];
        bytes[0] = Kind;
        BinaryPrimitives.WriteUInt16BigEndian(bytes.AsSpan(1), CapKbps);
        BinaryPrimitives.WriteUInt16BigEndian(bytes.AsSpan(3), CeilingKbps);
        return bytes;
    }

    /// <summary>
    /// Needs at least five bytes starting with 6; for example, 06 1F 40 4E 20 parses to cap 8000
    /// and ceiling 20000. The two values are not checked against each other.
    /// </summary>
    public static bool TryParse(ReadOnlySpan<byte> data, out VideoBitrateNotice notice)
    {
        notice = default;
        if (data.Length < Length || data[0] != Kind)
            return false;
        notice = new VideoBitrateNotice(
            BinaryPrimitives.ReadUInt16BigEndian(data[1..]),
            BinaryPrimitives.ReadUInt16BigEndian(data[3..]));
        return true;
    }
}
