/*
 * Wraps a Concentus Opus encoder set for restricted low delay at 48 kHz stereo and 64 kbps,
 * turning each 20 ms float frame into one packet.
 */
using Concentus;
using Concentus.Enums;

namespace NorroFen.Media.Audio;

/// <summary>
/// 20ms 소리 프레임을 Opus로 부호화합니다. 패킷 하나는 최대 1276바이트입니다.
/// </summary>
public sealed class OpusAudioEncoder : IDisposable
{
    public const int MaxPacketBytes = 1276;

    private readonly IOpusEncoder _encoder;

    public OpusAudioEncoder()
    {
        // 지연이 가장 낮은 모드
        _encoder = OpusCodecFactory.CreateEncoder(AudioFormat.SampleRate, AudioFormat.Channels, OpusApplication.OPUS_APPLICATION_RESTRICTED_LOWDELAY);
        _encoder.Bitrate = AudioFormat.Bitrate;
    }

    public int Encode(ReadOnlySpan<float> frame, Span<byte> output)
    {
        // Only full 1920-float frames are accepted, which is the size the chunker emits.
        if (frame.Length != AudioFormat.FrameSamples * AudioFormat.Channels)
            throw new ArgumentException("소리 조각 길이가 맞지 않습니다.", nameof(frame));

        // Returns the encoded packet length in bytes written to output.
        return _encoder.Encode(frame, AudioFormat.FrameSamples, output, output.Length);
    }

    public void Dispose() => _encoder?.Dispose();
}
