using System.Buffers;

namespace NorroFen.Media;

/// <summary>디코드 완료 프레임 — BGRA 풀 버퍼이므로 Release 로 반납한다.</summary>
public sealed class DecodedFrame(int width, int height, int stride, byte[] bgra, long ptsUs)
{
    public int Width { get; } = width;
    public int Height { get; } = height;
    public int Stride { get; } = stride;
    private byte[]? _bgra = bgra;
    /// <summary>
    /// Throws after Release, so a pool buffer already handed back is not read.
    /// </summary>
    public byte[] Bgra => _bgra ?? throw new ObjectDisposedException(nameof(DecodedFrame));
    public long PtsUs { get; } = ptsUs;

    public void Release()
    {
        // The swap makes Release safe to call twice or from several threads; only one caller
        // returns the buffer to the pool.
        var buffer = Interlocked.Exchange(ref _bgra, null);
        if (buffer is not null) ArrayPool<byte>.Shared.Return(buffer);
    }
}

/// <summary>H.264 디코딩 실패 — 실패 종류를 싣는다.</summary>
public sealed class VideoDecodeException(VideoDecodeFailure failure, string message, Exception? inner = null)
    : Exception(message, inner)
{
    public VideoDecodeFailure Failure { get; } = failure;
}
