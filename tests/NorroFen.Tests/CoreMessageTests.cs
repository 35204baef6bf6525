/*
 * Round-trip checks for the core wire messages: each serialized message must parse back equal, and
 * each parser must refuse out-of-range fields, another message's kind byte and input cut short.
 * The video frame must keep its header fields and NAL bytes, and refuse to serialize with a zero
 * width. The replay window must accept a sequence number once and refuse numbers too far behind
 * the highest one seen.
 */
using NorroFen.Core;

namespace NorroFen.Tests;

public class CoreMessageTests
{
    [Fact]
    public void InputEventRoundTripAndShortRefused()
    {
        var e = new InputEvent(InputEventType.MouseMove, 0.25f, 0.5f, 3, 1);
        Assert.Equal(e, InputEvent.Deserialize(e.Serialize()));
        // A buffer one byte shorter than InputEvent.Size must throw instead of being read.
        Assert.Throws<ArgumentException>(() => InputEvent.Deserialize(new byte[InputEvent.Size - 1]));
    }

    [Fact]
    public void ControlMessagesRoundTripAndRefuseBadInput()
    {
        Assert.True(ViewportHint.TryParse(new ViewportHint(1920, 1080).Serialize(), out var hint));
        Assert.Equal(new ViewportHint(1920, 1080), hint);
        // A zero width is refused, so parsing checks the values and not just the length.
        Assert.False(ViewportHint.TryParse(new ViewportHint(0, 1080).Serialize(), out _));

        Assert.True(VideoCaps.TryParse(new VideoCaps(VideoCaps.H264, 60).Serialize(), out var caps));
        Assert.True(caps.SupportsH264);
        // A maximum frame rate of zero is refused.
        Assert.False(VideoCaps.TryParse(new VideoCaps(VideoCaps.H264, 0).Serialize(), out _));

        Assert.True(VideoRate.TryParse(new VideoRate(30, 50).Serialize(), out var rate));
        Assert.Equal(new VideoRate(30, 50), rate);
        // 101 in the second field is refused where 50 parses.
        Assert.False(VideoRate.TryParse(new VideoRate(30, 101).Serialize(), out _));

        Assert.True(VideoBitrate.TryParse(new VideoBitrate(4000).Serialize(), out var bitrate));
        Assert.Equal(4000, bitrate.Kbps);
        Assert.True(VideoBitrateNotice.TryParse(new VideoBitrateNotice(3000, 8000).Serialize(), out var notice));
        Assert.Equal(new VideoBitrateNotice(3000, 8000), notice);
        // A plain bitrate payload must not parse as a bitrate notice.
        Assert.False(VideoBitrateNotice.TryParse(new VideoBitrate(4000).Serialize(), out _));

        Assert.True(LatencyProbe.TryReadToken(LatencyProbe.Create(42), out var token));
        Assert.Equal(42, token);

        // Each message refuses another's kind byte and input cut short.
        Assert.False(VideoRate.TryParse(new VideoCaps(1, 30).Serialize(), out _));
        // The range [..8] keeps only the first eight bytes, too short for a viewport hint.
        Assert.False(ViewportHint.TryParse(new ViewportHint(1, 1).Serialize()[..8], out _));
        Assert.False(LatencyProbe.TryReadToken(new byte[] { 4, 0, 0 }, out _));
    }

    [Fact]
    public void VideoFrameRoundTripAndRefusals()
    {
        var frame = new VideoFrame(true, 1234, 640, 480, new byte[] { 0, 0, 1, 0x65 });
        Assert.True(VideoFrame.TryParse(frame.Serialize(), out var read));
        Assert.Equal((true, 1234L, 640, 480), (read.IsKeyFrame, read.PtsUs, read.Width, read.Height));
        Assert.Equal(frame.Nal.ToArray(), read.Nal.ToArray());
        // A buffer holding only a header, with no NAL bytes after it, is refused.
        Assert.False(VideoFrame.TryParse(new byte[VideoFrame.HeaderLength], out _));
        Assert.Throws<InvalidOperationException>(() => new VideoFrame(false, 0, 0, 480, new byte[1]).Serialize());
    }

    [Fact]
    public void ReplayWindowAcceptsOnceWithinWindow()
    {
        var window = new NorroFen.Security.ReplayWindow();
        // With 100 accepted first, 37 still lies inside the window but 36 does not, so the window
        // reaches 63 below the highest accepted number; a repeat and a negative number are refused
        // too.
        Assert.True(window.TryAccept(100));
        Assert.True(window.TryAccept(37));
        Assert.False(window.TryAccept(37));
        Assert.False(window.TryAccept(36));
        Assert.False(window.TryAccept(-1));
    }
}
