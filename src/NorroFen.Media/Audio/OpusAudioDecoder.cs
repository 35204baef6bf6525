using Concentus;

namespace NorroFen.Media.Audio;

/// <summary>
/// 받은 Opus 패킷을 소리로 풀고, 잃어버린 패킷 자리는 Opus의 손실 은닉으로 메웁니다.
/// </summary>
public sealed class OpusAudioDecoder
{
    private readonly IOpusDecoder _decoder = OpusCodecFactory.CreateDecoder(AudioFormat.SampleRate, AudioFormat.Channels);

    /// <summary>패킷을 소리로 풉니다. 채널당 풀린 샘플 수를 돌려줍니다.</summary>
    public int Decode(ReadOnlySpan<byte> packet, Span<float> pcm) =>
        _decoder.Decode(packet, pcm, AudioFormat.FrameSamples, false);

    /// <summary>
    /// 패킷이 오지 않았을 때 빈 패킷으로 디코더를 돌려, 앞의 소리를 이어 만든 20ms로 빈자리를 채웁니다.
    /// </summary>
    public int Conceal(Span<float> pcm) => _decoder.Decode(ReadOnlySpan<byte>.Empty, pcm, AudioFormat.FrameSamples, false);
}
