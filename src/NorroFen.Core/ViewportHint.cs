/*
 * Encodes a window size as a 9-byte big-endian message and rejects non-positive sizes when
 * parsing.
 */
using System.Buffers.Binary;

namespace NorroFen.Core;

/// <summary>콘솔이 보내는 제어 메시지 — 창 크기를 호스트에 알린다.</summary>
/// <remarks>
/// 페이로드 9바이트: 종류(1) + 폭(4) + 높이(4), 빅엔디언.
/// </remarks>
public readonly record struct ViewportHint(int Width, int Height)
{
    private const byte KindViewport = 1;
    private const int Length = 9;

    /// <summary>
    /// Does not check the values; for example, 1920x1080 becomes 01 00 00 07 80 00 00 04 38.
    /// </summary>
    public byte[] Serialize()
    {
        var bytes = new byte[Length];
        bytes[0] = KindViewport;
        BinaryPrimitives.WriteInt32BigEndian(bytes.AsSpan(1), Width);
        BinaryPrimitives.WriteInt32BigEndian(bytes.AsSpan(5), Height);
        return bytes;
    }

    public static bool TryParse(ReadOnlySpan<byte> data, out ViewportHint hint)
    {
        hint = default;
        if (data.Length < Length || data[0] != KindViewport)
            return false;
        var width = BinaryPrimitives.ReadInt32BigEndian(data.Slice(1, 4));
        var height = BinaryPrimitives.ReadInt32BigEndian(data.Slice(5, 4));
        // The fields are signed, so a value with the top bit set reads as negative and is rejected
        // here.
        if (width <= 0 || height <= 0)
            return false;
        hint = new ViewportHint(width, height);
        return true;
    }
}
