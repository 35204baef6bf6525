namespace NorroFen.Media;

/// <summary>
/// NV12 를 BGRA 로 바꾼다. 보내는 쪽의 비디오 프로세서가 내는 대로 BT.601, 밝기 16–235 의 제한 범위로 읽는다.
/// </summary>
internal static class Nv12Converter
{
    /// <summary>
    /// The luma plane is <paramref name="height"/> rows of <paramref name="pitch"/> bytes, and the
    /// interleaved UV plane follows it with half as many rows. The width must be even.
    /// </summary>
    public static void ToBgra(ReadOnlySpan<byte> nv12, int width, int height, int pitch,
                              Span<byte> bgra, int bgraPitch)
    {
        ReadOnlySpan<byte> chroma = nv12[(pitch * height)..];
        for (int y = 0; y < height; y++)
        {
            ReadOnlySpan<byte> luma = nv12.Slice(y * pitch, width);
            ReadOnlySpan<byte> uv = chroma.Slice(y / 2 * pitch, width);
            Span<byte> row = bgra.Slice(y * bgraPitch, width * 4);
            for (int x = 0; x < width; x++)
            {
                // Fixed point in 1/256 steps: 298/256 ≈ 255/219 stretches luma to full range.
                int c = 298 * (luma[x] - 16) + 128;
                int d = uv[x & ~1] - 128;
                int e = uv[x | 1] - 128;
                row[x * 4] = Clamp((c + 516 * d) >> 8);
                row[x * 4 + 1] = Clamp((c - 100 * d - 208 * e) >> 8);
                row[x * 4 + 2] = Clamp((c + 409 * e) >> 8);
                row[x * 4 + 3] = 255;
            }
        }
    }

    private static byte Clamp(int value) => (byte)Math.Clamp(value, 0, 255);
}
