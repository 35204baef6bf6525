using NorroFen.Media.Audio;

namespace NorroFen.Manager;

/// <summary>
/// 호스트가 보낸 Opus 소리를 되살려 뷰어 소리장치로 내보냅니다.
/// 호스트의 캡처·인코더와 똑같은 재료로 디코더와 지터버퍼를 만들고,
/// 프레임 번호가 어긋나면 여기서 메웁니다. 호스트는 손실 프레임을 다시 보내지 않습니다.
/// </summary>
public sealed class OpusAudioSink : IAudioSink
{
    /// <summary>한 번에 메울 수 있는 프레임 수. 넘는 공백은 메우지 않습니다.</summary>
    public const int MaxConcealFrames = 5;
    private static readonly TimeSpan SummaryInterval = TimeSpan.FromMinutes(1);

    private readonly AudioJitterBuffer _buffer = new();
    private readonly WasapiAudioOutput _output;
    private readonly OpusAudioDecoder _decoder = new();
    /// <summary>
    /// Holds one decoded Opus result; the pushed span is frames * 2 samples, so it is read as two
    /// interleaved channels.
    /// </summary>
    private readonly float[] _pcm = new float[AudioFormat.FrameSamples * AudioFormat.Channels];
    private readonly Timer _summary;
    private readonly Action<string> _log;

    private uint? _expected;
    private int _concealed;
    private int _received;

    public OpusAudioSink(Action<string> log)
    {
        _log = log;
        _output = new WasapiAudioOutput(_buffer);
        _summary = new Timer(_ => LogSummary(), null, SummaryInterval, SummaryInterval);
    }

    public void Push(uint seq, ReadOnlySpan<byte> opus)
    {
        if (_expected is { } expected)
        {
            // Unsigned subtraction then a cast keeps wraparound sane: seq 1 after expected
            // uint.MaxValue gives gap 2, not a huge value.
            var gap = unchecked((int)(seq - expected));
            if (gap < 0)
            {
                if (gap < -MaxConcealFrames)
                {
                    // 번호가 크게 뒤로 갔다
                    // — 호스트를 다시 골랐거나 프로세스가 다시 시작된 것입니다. 옛
                    // 이어짐에 묶이면 새 소리가 전부 버려지므로 버퍼를 비우고 새로 잡습니다.
                    _buffer.Clear();
                }
                else
                {
                    // A late or duplicate frame within the conceal window is dropped, and
                    // _expected is left untouched so the stream keeps its place.
                    return;
                }
            }
            else if (gap > 0 && gap <= MaxConcealFrames)
            {
                // Each missing frame gets one concealed frame before the real one, keeping
                // playback time aligned. Gaps above MaxConcealFrames are skipped unfilled.
                for (var i = 0; i < gap; i++)
                {
                    var frames = _decoder.Conceal(_pcm);
                    _buffer.Push(_pcm.AsSpan(0, frames * AudioFormat.Channels));
                    _concealed++;
                }
            }
        }

        // Advanced before decoding, so a frame that fails to decode still counts as received and
        // is not concealed again later.
        _expected = seq + 1;

        int decoded;
        try
        {
            decoded = _decoder.Decode(opus, _pcm);
        }
        catch (Exception)
        {
            // 망가진 프레임 하나로 귀 전체를 끊지 않습니다
            return;
        }

        if (decoded > 0)
        {
            _buffer.Push(_pcm.AsSpan(0, decoded * AudioFormat.Channels));
            Interlocked.Increment(ref _received);
        }
    }

    public void Dispose()
    {
        _summary.Dispose();
        _output.Dispose();
    }

    private void LogSummary()
    {
        // The received count is reset each minute while _concealed keeps growing, so the concealed
        // figure is a running total.
        var received = Interlocked.Exchange(ref _received, 0);
        _log($"[소리] 1분 요약 — 받은 조각 {received}, 버퍼 {_buffer.BufferedMs}ms, " +
             $"자름 {_buffer.TrimCount}, 빔 {_buffer.UnderrunCount}, 메움 {_concealed}");
    }
}
