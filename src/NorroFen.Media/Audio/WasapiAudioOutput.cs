using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace NorroFen.Media.Audio;

/// <summary>
/// 지터 버퍼에서 꺼낸 소리를 WASAPI 공유 모드로 기본 출력 장치에 틉니다.
/// </summary>
public sealed class WasapiAudioOutput : IDisposable
{
    // 장치 쪽 지연
    public const int DeviceLatencyMs = 50;

    private readonly WasapiOut _output;

    public WasapiAudioOutput(AudioJitterBuffer buffer)
    {
        ArgumentNullException.ThrowIfNull(buffer);
        // Uses event-driven callbacks with 50 ms of device-side latency added on top of the jitter
        // buffer.
        _output = new WasapiOut(AudioClientShareMode.Shared, true, DeviceLatencyMs);
        try
        {
            _output.Init(new BufferProvider(buffer));
            _output.Play();
        }
        catch
        {
            _output.Dispose();
            throw;
        }
    }

    public void Dispose()
    {
        try
        {
            _output.Stop();
        }
        finally
        {
            _output.Dispose();
        }
    }

    /// <summary>
    /// <see cref="Read"/>는 재생 스레드에서 불립니다 — 거기서 기다리면 소리가 끊기므로
    /// <see cref="AudioJitterBuffer.Read"/>는 절대 기다리지 않고, 부족하면 있는 것만 내고 나머지는 비웁니다.
    /// </summary>
    private sealed class BufferProvider(AudioJitterBuffer buffer) : ISampleProvider
    {
        public WaveFormat WaveFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(AudioFormat.SampleRate, AudioFormat.Channels);

        /// <summary>
        /// Always returns count, because the buffer fills any shortfall with silence; the stream
        /// therefore never ends.
        /// </summary>
        public int Read(float[] samples, int offset, int count) => buffer.Read(samples.AsSpan(offset, count));
    }
}
