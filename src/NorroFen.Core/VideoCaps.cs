namespace NorroFen.Core;

/// <summary>
/// 클라이언트의 화면 송출 능력.
/// [종류 2][코덱 비트마스크][최대 fps] — 종류 1은 ViewportHint가 쓴다.
/// </summary>
public readonly record struct VideoCaps(byte CodecMask, byte MaxFps)
{
    private const byte Kind = 2;
    private const int Length = 3;
    /// <summary>
    /// Codec bits are OR-ed into CodecMask. A receiver tests only the bits it knows about.
    /// </summary>
    public const byte H264 = 1 << 0;
    public bool SupportsH264 => (CodecMask & H264) != 0;
    public byte[] Serialize() => [Kind, CodecMask, MaxFps];
    public static bool TryParse(ReadOnlySpan<byte> data, out VideoCaps caps)
    {
        caps = default;
        // A maximum fps of 0 is rejected. An empty codec mask is still accepted.
        if (data.Length < Length || data[0] != Kind || data[2] == 0)
            return false;
        caps = new VideoCaps(data[1], data[2]);
        return true;
    }
}
