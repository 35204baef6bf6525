/*
 * Three-byte message carrying one big-endian kbps value, tagged with kind 6.
 */
using System.Buffers.Binary;

namespace NorroFen.Core;

/// <summary>영상 비트레이트(kbps)를 알린다. [종류 6][kbps 2] 빅엔디언.</summary>
public readonly record struct VideoBitrate(ushort Kbps)
{
    private const byte Kind = 6;
    private const int Length = 3;
    public byte[] Serialize()
    {
        var bytes = new byte[Length];
        bytes[0] = Kind;
        BinaryPrimitives.WriteUInt16BigEndian(bytes.AsSpan(1), Kbps);
        return bytes;
    }
    /// <summary>
    /// Checks only the length and the kind byte, and ignores any bytes after the third; for
    /// example, 06 09 C4 parses to 2500 kbps.
    /// </summary>
    public static bool TryParse(ReadOnlySpan<byte> data, out VideoBitrate bitrate)
    {
        bitrate = default;
        if (data.Length < Length || data[0] != Kind)
            return false;
        bitrate = new VideoBitrate(BinaryPrimitives.ReadUInt16BigEndian(data[1..]));
        return true;
    }
}
