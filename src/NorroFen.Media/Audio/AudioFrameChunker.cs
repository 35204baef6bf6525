/*
 * Turns captured interleaved audio of any rate and channel count into 48 kHz stereo, handed out as
 * 1920-float (960-sample, 20 ms) frames through a callback. Push folds each source sample to left
 * and right. It then either passes samples straight through when the rates match, or resamples
 * them by linear interpolation. Emit gathers the results into one reused frame, so a partial frame
 * carries over to the next Push.
 */
namespace NorroFen.Media.Audio;

public delegate void AudioFrameHandler(ReadOnlySpan<float> frame);

/// <summary>
/// 장치마다 다른 샘플레이트·채널 수로 오는 소리를 48kHz 스테레오로 맞춰 20ms(960*2개) 프레임으로 잘라 냅니다.
/// 프레임을 채우지 못한 나머지는 다음 조각과 이어 붙입니다.
/// </summary>
public sealed class AudioFrameChunker
{
    private const int FrameFloats = AudioFormat.FrameSamples * AudioFormat.Channels;

    private readonly float[] _frame = new float[FrameFloats];
    private readonly List<float> _source = [];
    private readonly int _sourceChannels;
    /// <summary>
    /// Source samples advanced per output sample; a 44100 Hz source gives 0.91875.
    /// </summary>
    private readonly double _step;
    private double _position;
    private int _filled;

    public AudioFrameChunker(int sourceRate, int sourceChannels)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(sourceRate);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(sourceChannels);
        _sourceChannels = sourceChannels;
        _step = sourceRate / (double)AudioFormat.SampleRate;
    }

    public void Push(ReadOnlySpan<float> interleaved, AudioFrameHandler onFrame)
    {
        ArgumentNullException.ThrowIfNull(onFrame);
        // Integer division ignores a trailing incomplete sample group.
        var count = interleaved.Length / _sourceChannels;

        if (_step == 1)
        {
            for (var i = 0; i < count; i++)
            {
                ReadStereo(interleaved, i, out var left, out var right);
                Emit(left, right, onFrame);
            }
            return;
        }

        for (var i = 0; i < count; i++)
        {
            ReadStereo(interleaved, i, out var left, out var right);
            _source.Add(left);
            _source.Add(right);
        }

        var frames = _source.Count / AudioFormat.Channels;
        // Interpolation needs the next source frame, so the last buffered frame waits for a later
        // Push; a position of 2.5 averages frames 2 and 3.
        while (_position + 1 < frames)
        {
            var index = (int)_position;
            var frac = (float)(_position - index);
            var left = _source[index * 2] + ((_source[(index + 1) * 2] - _source[index * 2]) * frac);
            var right = _source[(index * 2) + 1] + ((_source[((index + 1) * 2) + 1] - _source[(index * 2) + 1]) * frac);
            Emit(left, right, onFrame);
            _position += _step;
        }

        // Whole frames behind the position are removed and only the fraction kept, so the
        // resampling phase continues across calls.
        var consumed = (int)_position;
        _source.RemoveRange(0, consumed * AudioFormat.Channels);
        _position -= consumed;
    }

    private void ReadStereo(ReadOnlySpan<float> interleaved, int sample, out float left, out float right)
    {
        var offset = sample * _sourceChannels;
        left = interleaved[offset];
        // Mono is copied to both sides; channels past the second are ignored.
        right = _sourceChannels == 1 ? left : interleaved[offset + 1];
    }

    private void Emit(float left, float right, AudioFrameHandler onFrame)
    {
        _frame[_filled++] = left;
        _frame[_filled++] = right;
        if (_filled != FrameFloats) return;
        _filled = 0;
        // The handler gets the same array every time and must copy it before the next frame
        // overwrites it.
        onFrame(_frame);
    }
}
