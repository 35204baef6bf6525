using NorroFen.Core;

namespace NorroFen.Media;

/// <summary>캡처한 화면 한 장 — 픽셀 버퍼와 촬영 시각.</summary>
public sealed record CapturedFrame(int Width, int Height, int Stride, ReadOnlyMemory<byte> Pixels, DateTime TimestampUtc);

/// <summary>화면 영상 소스 — 프레임을 이벤트로 전달한다.</summary>
public interface IVideoFrameSource : IDisposable
{
    /// <summary>
    /// Frames are pushed through this event rather than pulled.
    /// </summary>
    event EventHandler<VideoFrame>? FrameReady;
    event EventHandler<string>? Failed;
    void Start(int maxFps);
    void Stop();

    /// <summary>fps·축소 비율 한도를 적용한다.</summary>
    void SetRate(int maxFps, int scalePercent);

    /// <summary>비트레이트 상한(kbps)을 정한다.</summary>
    void SetBitrateCap(int kbps);

    /// <summary>인코더 상한이 바뀌었을 때 알린다.</summary>
    event EventHandler<int>? CeilingChanged;

    /// <summary>다음 전송 프레임을 키프레임으로 만든다(풀 리프레시).</summary>
    void RequestKeyFrame();

    /// <summary>프레임 송신 결과를 알린다.</summary>
    void NotifyDelivery(bool delivered);

    /// <summary>캡처 실패가 영구적인지.</summary>
    bool FailureIsPermanent => false;

    /// <summary>캡처 파이프라인을 다시 만든다.</summary>
    void RestartCapture()
    {
    }
}
