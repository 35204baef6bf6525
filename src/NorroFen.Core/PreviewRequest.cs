using System.Buffers.Binary;

namespace NorroFen.Core;

/// <summary>
/// 미리보기 한 장을 요청한다. [폭 4][높이 4][JPEG 품질 4][버전 4] 빅엔디언.
/// </summary>
/// <remarks>
/// Preview requests are the only messages the console sends on the Preview channel, so they
/// carry no kind byte. The answer is one <c>ScreenFrame</c>.
/// </remarks>
public readonly record struct PreviewRequest(int Width, int Height, int Quality, int Version)
{
    private const int Length = 16;

    public byte[] Serialize()
    {
        var bytes = new byte[Length];
        BinaryPrimitives.WriteInt32BigEndian(bytes.AsSpan(0), Width);
        BinaryPrimitives.WriteInt32BigEndian(bytes.AsSpan(4), Height);
        BinaryPrimitives.WriteInt32BigEndian(bytes.AsSpan(8), Quality);
        BinaryPrimitives.WriteInt32BigEndian(bytes.AsSpan(12), Version);
        return bytes;
    }
}
