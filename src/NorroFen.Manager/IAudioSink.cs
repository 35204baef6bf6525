namespace NorroFen.Manager;

/// <summary>
/// Playback sink for received Opus audio packets.
/// </summary>
public interface IAudioSink : IDisposable
{
    /// <summary>
    /// The span is only valid during the call; a sink that keeps bytes must copy them.
    /// </summary>
    void Push(uint seq, ReadOnlySpan<byte> opus);
}
