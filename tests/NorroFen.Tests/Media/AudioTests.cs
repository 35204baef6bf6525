using NorroFen.Media.Audio;

namespace NorroFen.Tests;

public class AudioTests
{
    private const int FrameFloats = AudioFormat.FrameSamples * AudioFormat.Channels;

    [Fact]
    public void OpusEncodesDecodesAndConcealsALostPacket()
    {
        var frame = new float[FrameFloats];
        for (var i = 0; i < AudioFormat.FrameSamples; i++)
            frame[2 * i] = frame[2 * i + 1] = 0.5f * MathF.Sin(i * 2 * MathF.PI * 440 / AudioFormat.SampleRate);
        using var encoder = new OpusAudioEncoder();
        var decoder = new OpusAudioDecoder();
        var packet = new byte[OpusAudioEncoder.MaxPacketBytes];
        var pcm = new float[FrameFloats];

        var length = encoder.Encode(frame, packet);
        Assert.InRange(length, 1, OpusAudioEncoder.MaxPacketBytes);
        Assert.Equal(AudioFormat.FrameSamples, decoder.Decode(packet.AsSpan(0, length), pcm));
        Assert.Contains(pcm, s => Math.Abs(s) > 0.01f);
        Assert.Equal(AudioFormat.FrameSamples, decoder.Conceal(pcm));
        Assert.Throws<ArgumentException>(() => encoder.Encode(new float[FrameFloats - 2], packet));
    }

    [Fact]
    public void JitterBufferPrebuffersThenTrimsABurst()
    {
        var buffer = new AudioJitterBuffer();
        var output = new float[FrameFloats];
        buffer.Push(Enumerable.Repeat(1f, AudioFormat.MsToFloats(40)).ToArray());
        // Under 60 ms nothing plays: silence comes out and the 40 ms stay.
        Assert.Equal(output.Length, buffer.Read(output));
        Assert.All(output, s => Assert.Equal(0f, s));
        Assert.Equal(40, buffer.BufferedMs);

        buffer.Push(Enumerable.Repeat(1f, AudioFormat.MsToFloats(20)).ToArray());
        buffer.Read(output);
        Assert.All(output, s => Assert.Equal(1f, s));
        Assert.Equal(40, buffer.BufferedMs);

        // Past 200 ms the oldest audio is dropped down to 60 ms.
        buffer.Push(new float[AudioFormat.MsToFloats(180)]);
        Assert.Equal((1, AudioJitterBuffer.StartMs), (buffer.TrimCount, buffer.BufferedMs));

        // Running dry fills with silence and counts one underrun.
        buffer.Read(new float[AudioFormat.MsToFloats(100)]);
        Assert.Equal((1, 0), (buffer.UnderrunCount, buffer.BufferedMs));
    }

    [Fact]
    public void ChunkerTurnsOtherRatesAndChannelsInto48kStereoFrames()
    {
        var frames = new List<float[]>();
        var mono = new AudioFrameChunker(44100, 1);
        var ramp = Enumerable.Range(0, 44100).Select(i => i / 44100f).ToArray();
        // Split pushes carry the remainder across calls.
        mono.Push(ramp.AsSpan(0, 20000), f => frames.Add(f.ToArray()));
        mono.Push(ramp.AsSpan(20000), f => frames.Add(f.ToArray()));
        // One second at 44.1 kHz gives just under one second, 49 whole frames, at 48 kHz.
        Assert.Equal(49, frames.Count);
        Assert.All(frames, f => Assert.Equal(FrameFloats, f.Length));
        Assert.All(frames, f => Assert.Equal(f[100], f[101]));
        // The ramp survives resampling: output sample n sits at source time n / 48000.
        Assert.Equal(47039 / 48000f, frames[^1][^1], 0.0001f);

        // Six channels at 48 kHz keep the first two, one output sample per input sample.
        frames.Clear();
        var surround = new float[AudioFormat.FrameSamples * 6];
        for (var i = 0; i < AudioFormat.FrameSamples; i++) (surround[6 * i], surround[6 * i + 1], surround[6 * i + 2]) = (1, 2, 3);
        new AudioFrameChunker(48000, 6).Push(surround, f => frames.Add(f.ToArray()));
        var frame = Assert.Single(frames);
        Assert.Equal((1f, 2f), (frame[0], frame[FrameFloats - 1]));
    }
}
