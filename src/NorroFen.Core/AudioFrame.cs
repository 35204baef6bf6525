using System.Buffers.Binary;

namespace NorroFen.Core;

/// <summary>
/// Opus 패킷 하나. [순번 4][Opus…] 빅엔디언 — Audio 채널에는 이것만 오므로 종류 바이트가 없다.
/// </summary>
public readonly record struct AudioFrame(uint Seq, ReadOnlyMemory<byte> Opus)
{
    private const int HeaderLength = 4;

    /// <summary>
    /// The Opus slice shares memory with data and is not copied.
    /// </summary>
    public static bool TryParse(ReadOnlyMemory<byte> data, out AudioFrame frame)
    {
        frame = default;
        // A frame with no Opus bytes after the sequence number is refused.
        if (data.Length <= HeaderLength)
            return false;
        frame = new AudioFrame(BinaryPrimitives.ReadUInt32BigEndian(data.Span), data[HeaderLength..]);
        return true;
    }
}
