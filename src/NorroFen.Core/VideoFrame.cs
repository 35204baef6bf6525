/*
 * Packs one encoded video frame behind a 13-byte header and parses it back, leaving the parsed NAL
 * as a slice of the input.
 */
using System.Buffers.Binary;

namespace NorroFen.Core;

/// <summary>
/// 코덱 프레임 하나.
/// [키프레임 1][pts µs 8][폭 2][높이 2][NAL…] 빅엔디언.
/// </summary>
public readonly record struct VideoFrame(bool IsKeyFrame, long PtsUs, int Width, int Height, ReadOnlyMemory<byte> Nal)
{
    private const byte KeyFrameFlag = 0x01;
    public const int HeaderLength = 13;
    public byte[] Serialize()
    {
        // Rejects frames the parser would refuse; the checked casts below also throw
        // OverflowException for sizes above 65535.
        if (PtsUs < 0 || Width <= 0 || Height <= 0 || Nal.IsEmpty)
            throw new InvalidOperationException("보낼 수 없는 영상 프레임입니다(시각 음수, 크기 0 이하, 또는 NAL 없음).");
        var nal = Nal.Span;
        // Header plus payload: for example, a 100-byte NAL yields a 113-byte array.
        var bytes = new byte[HeaderLength + nal.Length];
        bytes[0] = IsKeyFrame ? KeyFrameFlag : (byte)0;
        BinaryPrimitives.WriteInt64BigEndian(bytes.AsSpan(1), PtsUs);
        BinaryPrimitives.WriteUInt16BigEndian(bytes.AsSpan(9), checked((ushort)Width));
        BinaryPrimitives.WriteUInt16BigEndian(bytes.AsSpan(11), checked((ushort)Height));
        nal.CopyTo(bytes.AsSpan(HeaderLength));
        return bytes;
    }

    public static bool TryParse(ReadOnlyMemory<byte> data, out VideoFrame frame)
    {
        frame = default;
        var span = data.Span;
        // NAL 최소 길이는 보지 않는다. 실제 NAL 유효성은 디코더가 본다.
        if (span.Length <= HeaderLength)
            return false;
        var pts = BinaryPrimitives.ReadInt64BigEndian(span.Slice(1, 8));
        var width = BinaryPrimitives.ReadUInt16BigEndian(span.Slice(9, 2));
        var height = BinaryPrimitives.ReadUInt16BigEndian(span.Slice(11, 2));
        if (pts < 0 || width == 0 || height == 0)
            return false;
        // Only bit 0 is read; the other bits of the flag byte are ignored.
        var isKeyFrame = (span[0] & KeyFrameFlag) != 0;
        frame = new VideoFrame(isKeyFrame, pts, width, height, data[HeaderLength..]);
        return true;
    }
}
