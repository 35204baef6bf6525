using System.Buffers.Binary;

namespace NorroFen.Core;

/// <summary>
/// JPEG 화면 한 장 — 원격 조종의 JPEG 화면과 미리보기 응답.
/// [플래그 1][폭 2][높이 2][JPEG…] 빅엔디언. 플래그 비트 0 은 "지난 응답 뒤로 바뀌지 않았다"이고, 그때는 JPEG 이 없다.
/// </summary>
public readonly record struct ScreenFrame(int Width, int Height, ReadOnlyMemory<byte> Jpeg, bool IsUnchanged = false)
{
    private const byte UnchangedFlag = 0x01;
    public const int HeaderLength = 5;

    public byte[] Serialize()
    {
        var jpeg = Jpeg.Span;
        var bytes = new byte[HeaderLength + jpeg.Length];
        bytes[0] = IsUnchanged ? UnchangedFlag : (byte)0;
        // A size above 65535 throws OverflowException instead of being truncated.
        BinaryPrimitives.WriteUInt16BigEndian(bytes.AsSpan(1), checked((ushort)Width));
        BinaryPrimitives.WriteUInt16BigEndian(bytes.AsSpan(3), checked((ushort)Height));
        jpeg.CopyTo(bytes.AsSpan(HeaderLength));
        return bytes;
    }

    /// <summary>
    /// The JPEG slice shares memory with data and is not copied, as in <see cref="VideoFrame.TryParse"/>.
    /// </summary>
    public static ScreenFrame Deserialize(ReadOnlyMemory<byte> data)
    {
        var span = data.Span;
        if (span.Length < HeaderLength)
            throw new ArgumentException("화면 프레임 데이터가 너무 짧습니다.", nameof(data));
        // Only bit 0 is read, so any other flag bits are ignored. An empty JPEG is a valid frame.
        return new ScreenFrame(
            BinaryPrimitives.ReadUInt16BigEndian(span[1..]),
            BinaryPrimitives.ReadUInt16BigEndian(span[3..]),
            data[HeaderLength..],
            (span[0] & UnchangedFlag) != 0);
    }
}
