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

/// <summary>H.264 디코딩 실패의 종류.</summary>
public enum VideoDecodeFailure
{
    /// <summary>데이터가 풀리지 않는다 — 같은 디코더로 다음 키프레임부터 다시 푼다.</summary>
    BadData,
    /// <summary>하드웨어 디코더가 이 스트림을 풀지 못한다 — 소프트웨어 디코더로 바꾼다.</summary>
    HardwareFailed,
    /// <summary>디코더가 죽었다 — 새로 만들어야 한다.</summary>
    Fatal,
}

/// <summary>디코더가 어디서 푸는지.</summary>
public enum VideoDecoderKind { Software, Hardware }

/// <summary>H.264 디코더 — Annex-B 프레임을 받아 BGRA 그림을 낸다.</summary>
public interface IVideoDecoder : IDisposable
{
    VideoDecoderKind Kind { get; }

    /// <summary>
    /// 프레임 하나를 푼다. 이번에 나온 그림이 없으면 null 이다. <paramref name="wantPicture"/> 가 거짓이면
    /// 디코더 상태만 앞으로 보내고 그림은 만들지 않는다.
    /// </summary>
    /// <exception cref="VideoDecodeException">풀지 못했다. 종류는 <see cref="VideoDecodeException.Failure"/>.</exception>
    DecodedFrame? Decode(ReadOnlyMemory<byte> annexB, long ptsUs, bool keyFrame, bool wantPicture = true);
}
