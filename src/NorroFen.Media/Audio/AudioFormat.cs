namespace NorroFen.Media.Audio;

/// <summary>
/// 소리 치수표입니다. 48kHz 스테레오, 20ms 프레임으로 통일해 Opus에 넘깁니다.
/// </summary>
public static class AudioFormat
{
    public const int SampleRate = 48000;
    public const int Channels = 2;
    public const int FrameSamples = 960;   // 20ms
    public const int FrameMs = 20;
    public const int Bitrate = 64_000;

    /// <summary>
    /// Integer division truncates: 1,919 floats is 959 stereo samples, which gives 19 ms.
    /// </summary>
    public static int FloatsToMs(int floats) => floats / Channels * 1000 / SampleRate;
    /// <summary>
    /// 60 ms gives 60*48000/1000*2 = 5,760 floats.
    /// </summary>
    public static int MsToFloats(int ms) => ms * SampleRate / 1000 * Channels;
}
