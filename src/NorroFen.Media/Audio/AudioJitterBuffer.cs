namespace NorroFen.Media.Audio;

/// <summary>
/// 받은 소리를 잠깐 모아 두었다가 일정하게 내보내기 위한 원형 버퍼입니다.
/// 보내는 쪽은 20ms마다 대략 맞춰 보내지만 Wi-Fi에서는 두세 패킷이 붙어 오기도 하고 한참 비기도 합니다 — 이걸
/// 그대로 틀면 부드럽지 않은 소리를 듣게 됩니다. 그래서 지연을 살짝 받아들이고 60ms가 다 찰 때까지는 소리를 내지
/// 않습니다. 그만큼의 여유 동안 패킷이 고르게 도착하면 지터가 흡수됩니다.
///
/// 200ms를 넘게 쌓이면 오래된 소리를 버려 60ms로 줄입니다 — 지연이 계속 불어나지 않게 하기 위해서입니다.
/// 다 떨어지면 다시 60ms가 찰 때까지 무음을 냅니다.
/// </summary>
public sealed class AudioJitterBuffer
{
    public const int StartMs = 60;
    public const int MaxMs = 200;

    private static readonly int StartFloats = AudioFormat.MsToFloats(StartMs);
    private static readonly int MaxFloats = AudioFormat.MsToFloats(MaxMs);

    private readonly object _gate = new();
    /// <summary>
    /// The ring holds 200 ms plus an extra 80 ms of floats, so a burst can land before the trim
    /// brings it back to 60 ms.
    /// </summary>
    private readonly float[] _ring = new float[AudioFormat.MsToFloats(MaxMs) + 7680];
    private int _head;
    private int _count;
    private bool _playing;

    /// <summary>지금 쌓인 분량(ms).</summary>
    public int BufferedMs
    {
        get { lock (_gate) return AudioFormat.FloatsToMs(_count); }
    }

    public int TrimCount { get; private set; }
    public int UnderrunCount { get; private set; }

    public void Push(ReadOnlySpan<float> pcm)
    {
        lock (_gate)
        {
            // A chunk larger than the whole ring keeps only its newest part.
            if (pcm.Length > _ring.Length)
                pcm = pcm[(pcm.Length - _ring.Length)..];

            // If the new data does not fit, the oldest samples are dropped before writing.
            if (_count + pcm.Length > _ring.Length)
                Drop(_count + pcm.Length - _ring.Length);

            var write = (_head + _count) % _ring.Length;
            var first = Math.Min(pcm.Length, _ring.Length - write);
            pcm[..first].CopyTo(_ring.AsSpan(write));
            // When the write wraps past the end, the remainder continues at index 0.
            pcm[first..].CopyTo(_ring);
            _count += pcm.Length;

            if (_count > MaxFloats)
            {
                // Cuts down to 60 ms, not just to 200, so after a burst the latency returns to the
                // starting level.
                Drop(_count - StartFloats);
                TrimCount++;
            }

            if (!_playing && _count >= StartFloats)
                _playing = true;
        }
    }

    public int Read(Span<float> output)
    {
        lock (_gate)
        {
            // Until 60 ms have built up, silence is returned and the full length is still
            // reported, so playback never stalls.
            if (!_playing)
            {
                output.Clear();
                return output.Length;
            }

            var take = Math.Min(output.Length, _count);
            var first = Math.Min(take, _ring.Length - _head);
            _ring.AsSpan(_head, first).CopyTo(output);
            _ring.AsSpan(0, take - first).CopyTo(output[first..]);
            _head = (_head + take) % _ring.Length;
            _count -= take;

            // A short read fills the rest with silence and re-enters the prebuffer state, counting
            // one underrun.
            if (take < output.Length)
            {
                output[take..].Clear();
                _playing = false;
                UnderrunCount++;
            }

            return output.Length;
        }
    }

    public void Clear()
    {
        lock (_gate)
        {
            _head = 0;
            _count = 0;
            _playing = false;
        }
    }

    private void Drop(int floats)
    {
        floats = Math.Min(floats, _count);
        _head = (_head + floats) % _ring.Length;
        _count -= floats;
    }
}
