namespace NorroFen.Media;

/// <summary>화면 캡처에서 H.264 패킷까지의 파이프라인.</summary>
public interface IVideoPipeline : IDisposable
{
    int SourceWidth { get; }
    int SourceHeight { get; }

    /// <summary>바뀐 화면을 최대 <paramref name="timeoutMs"/> 동안 기다려 원본에 담는다.</summary>
    DuplicationStatus Acquire(int timeoutMs);

    /// <summary>출력 크기, 비트레이트, fps 로 인코더를 (다시) 만든다.</summary>
    void Configure(int outWidth, int outHeight, int bitrateKbps, int fps = 60, bool congested = false);

    /// <summary>지금 원본을 한 장 인코딩한다.</summary>
    EncodedPacket Encode(bool forceKeyFrame);

    void SetBitrate(int kbps);
}

/// <summary><see cref="IVideoPipeline.Acquire"/> 의 결과.</summary>
public enum DuplicationStatus
{
    /// <summary>새 화면을 담았다.</summary>
    NewFrame,
    /// <summary>기다리는 동안 화면이 바뀌지 않았다.</summary>
    NoChange,
    /// <summary>중복 캡처를 잃었다(데스크톱 전환, 모드 변경) — 파이프라인을 다시 만든다.</summary>
    Lost,
    /// <summary>캡처할 수 없다.</summary>
    Unavailable,
}
