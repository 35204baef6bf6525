namespace NorroFen.Media;

/// <summary>하드웨어 H.264 인코더의 매개 변수. null 인 값은 인코더의 기본값에 맡긴다.</summary>
internal sealed record EncoderTuning
{
    /// <summary>평소 — 최고 비트레이트를 평균의 1.5배로 묶은 가변 비트레이트.</summary>
    public static EncoderTuning Default { get; } = new();

    /// <summary>망이 밀릴 때 — 반 초 버퍼의 고정 비트레이트로 튀는 프레임을 막는다.</summary>
    public static EncoderTuning Congested { get; } =
        new() { RateControlMode = 0, PeakFactor = null, BufferSeconds = 0.5 };

    public int Fps { get; init; } = 60;

    /// <summary>eAVEncCommonRateControlMode: 0 은 CBR, 1 은 최고치를 묶은 VBR.</summary>
    public uint RateControlMode { get; init; } = 1;

    /// <summary>최고 비트레이트 = 평균 × 이 값.</summary>
    public double? PeakFactor { get; init; } = 1.5;

    public uint? MaxQp { get; init; }
    public uint? MinQp { get; init; }
    public uint? Quality { get; init; }

    /// <summary>버퍼 크기 = 평균 비트레이트 × 이 초.</summary>
    public double? BufferSeconds { get; init; }
}
