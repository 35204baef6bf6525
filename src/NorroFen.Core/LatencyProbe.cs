/*
 * Builds and recognises 9-byte latency probe packets: a kind byte of 4 followed by a big-endian
 * 64-bit token. TryReadToken checks the packet with Matches before it reads anything.
 */
using System.Buffers.Binary;

namespace NorroFen.Core;

/// <summary>
/// 지연 측정 패킷. 첫 바이트가 별도 Kind라서 다른 트래픽과 섞이지 않는다.
/// </summary>
public static class LatencyProbe
{
    private const byte Kind = 4;
    private const int Length = sizeof(byte) + sizeof(long);

    /// <summary>
    /// Trailing bytes past the ninth do not stop a match.
    /// </summary>
    public static bool Matches(ReadOnlySpan<byte> data) => data.Length >= Length && data[0] == Kind;

    public static byte[] Create(long token)
    {
        byte[] buffer = new byte[Length];
        buffer[0] = Kind;
        BinaryPrimitives.WriteInt64BigEndian(buffer.AsSpan(sizeof(byte)), token);
        return buffer;
    }

    public static bool TryReadToken(ReadOnlySpan<byte> data, out long token)
    {
        // The token is left at 0 whenever false is returned.
        token = 0;
        if (!Matches(data))
        {
            return false;
        }

        token = BinaryPrimitives.ReadInt64BigEndian(data[sizeof(byte)..]);
        return true;
    }
}
