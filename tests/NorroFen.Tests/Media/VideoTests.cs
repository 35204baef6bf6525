using NorroFen.Core;
using NorroFen.Media;

namespace NorroFen.Tests;

public class VideoTests
{
    private static readonly byte[] Aud = [0, 0, 0, 1, 0x09, 0xF0];
    private static readonly byte[] Sps = [0, 0, 0, 1, 0x67, 0x42, 0x00, 0x1F];
    private static readonly byte[] Pps = [0, 0, 1, 0x68, 0xCE];
    private static readonly byte[] Idr = [0, 0, 1, 0x65, 0x88, 0x84];
    private static readonly byte[] Slice = [0, 0, 1, 0x41, 0x9A];

    [Fact]
    public void H264NalSplitsAndInsertsCachedParameterSets()
    {
        byte[] first = [.. Aud, .. Sps, .. Pps, .. Idr];
        var units = H264Nal.Split(first);
        Assert.Equal([H264Nal.Aud, H264Nal.Sps, H264Nal.Pps, H264Nal.Idr], units.Select(u => u.Type));
        Assert.Equal((6, 14), (units[1].Start, units[1].End));

        byte[]? cache = null;
        Assert.Same(first, H264Nal.EnsureParameterSets(first, ref cache));
        Assert.Equal([.. Sps, .. Pps], cache!);

        // A later keyframe without sets gets them right after its AUD; other frames pass as they are.
        Assert.Equal([.. Aud, .. Sps, .. Pps, .. Idr], H264Nal.EnsureParameterSets([.. Aud, .. Idr], ref cache));
        byte[] delta = [.. Aud, .. Slice];
        Assert.Same(delta, H264Nal.EnsureParameterSets(delta, ref cache));
        Assert.Throws<NotSupportedException>(() => H264Nal.RequireParameterSets(Idr));
        Assert.Empty(H264Nal.Split([0, 0, 1]));
    }

    [Fact]
    public void Nv12ConvertsToBgraWithPitchAndSharedChroma()
    {
        // A 4x2 picture in rows of pitch 6: black and white pixels left, then red, then grey with
        // padding bytes (0xEE) that must not be read.
        byte[] nv12 =
        [
            16, 235, 81, 81, 0xEE, 0xEE,
            16, 235, 81, 81, 0xEE, 0xEE,
            128, 128, 90, 240, 0xEE, 0xEE,
        ];
        var bgra = new byte[4 * 4 * 2];
        Nv12Converter.ToBgra(nv12, 4, 2, 6, bgra, 16);
        for (var row = 0; row < 2; row++)
        {
            var line = bgra.AsSpan(row * 16, 16).ToArray();
            Assert.Equal([0, 0, 0, 255, 255, 255, 255, 255, 0, 0, 255, 255, 0, 0, 255, 255], line);
        }
    }

    [Fact]
    public void DecodeBacklogJudgesPicturesWithoutOutput()
    {
        var software = new DecodeBacklog(lowLatency: true, hardware: false);
        // Inputs without a picture and any output do not count toward the three.
        Assert.Equal(BacklogVerdict.Ok, software.Record(true, true, 0, false));
        Assert.Equal(BacklogVerdict.Ok, software.Record(false, false, 0, false));
        Assert.Equal(BacklogVerdict.Ok, software.Record(true, false, 0, false));
        Assert.Equal(BacklogVerdict.BadData, software.Record(true, false, 0, false));
        Assert.Equal(BacklogVerdict.Ok, software.Record(true, false, 0, true));
        Assert.Equal(BacklogVerdict.Ok, software.Record(true, false, 1, true));
        Assert.Equal(BacklogVerdict.Ok, software.Record(true, false, 0, true));

        // Hardware that never answered a keyframe and the frame after it has failed; once it
        // has decoded this stream, the same silence is put down to the data.
        var hardware = new DecodeBacklog(lowLatency: true, hardware: true);
        Assert.Equal(BacklogVerdict.Ok, hardware.Record(true, true, 0, false));
        Assert.Equal(BacklogVerdict.HardwareFailed, hardware.Record(true, false, 0, false));
        Assert.Equal(BacklogVerdict.Ok, hardware.Record(true, true, 0, true));
        Assert.Equal(BacklogVerdict.Ok, hardware.Record(true, false, 0, true));
        Assert.Equal(BacklogVerdict.BadData, hardware.Record(true, false, 0, true));

        // Without low latency the decoder may hold reordered pictures, so three is not yet a backlog.
        var buffered = new DecodeBacklog(lowLatency: false, hardware: true);
        for (var i = 0; i < 3; i++)
            Assert.Equal(BacklogVerdict.Ok, buffered.Record(true, i == 0, 0, false));
    }

    [Fact]
    public void ScreenFrameRoundTripsAndRefusesShortInput()
    {
        var read = ScreenFrame.Deserialize(new ScreenFrame(640, 360, new byte[] { 0xFF, 0xD8, 0xFF }).Serialize());
        Assert.Equal((640, 360, false), (read.Width, read.Height, read.IsUnchanged));
        Assert.Equal([0xFF, 0xD8, 0xFF], read.Jpeg.ToArray());

        var unchanged = ScreenFrame.Deserialize(new ScreenFrame(0, 0, ReadOnlyMemory<byte>.Empty, IsUnchanged: true).Serialize());
        Assert.True(unchanged.IsUnchanged);
        Assert.Equal(0, unchanged.Jpeg.Length);

        Assert.Throws<ArgumentException>(() => ScreenFrame.Deserialize(new byte[ScreenFrame.HeaderLength - 1]));
    }

    [Fact]
    public void VideoSendStatsTakesOneWindowAndStartsAnother()
    {
        var stats = new VideoSendStats();
        stats.RecordSettings(1920, 1080, 60, 4000);
        stats.RecordScreenUpdate(dropped: true, whileSending: true);
        stats.RecordScreenUpdate(dropped: true, whileSending: false);
        stats.RecordScreenUpdate(dropped: false, whileSending: false);
        stats.RecordEncode(TimeSpan.FromMilliseconds(10), 3000, keyFrame: true);
        stats.RecordEncode(TimeSpan.FromMilliseconds(30), 1000, keyFrame: false);
        stats.RecordDelivery(TimeSpan.FromMilliseconds(5), delivered: true);
        stats.RecordDelivery(TimeSpan.FromMilliseconds(15), delivered: false);
        stats.RecordSettings(1920, 1080, 60, 3000);

        var w = stats.Take();
        Assert.Equal((3, 1, 1), (w.ScreenUpdates, w.DroppedSending, w.DroppedPace));
        Assert.Equal((2, 1, 20, 30, 2), (w.Encoded, w.KeyFrames, w.EncodeAvgMs, w.EncodeMaxMs, w.MaxFrameKb));
        Assert.Equal((1, 1, 10, 15), (w.Delivered, w.Failed, w.SendAvgMs, w.SendMaxMs));
        Assert.Equal((3000, 1), (w.TargetKbps, w.BitrateChanges));
        Assert.True(w.LooksBad);

        // The next window starts empty but keeps the settings, and a quiet window does not look bad.
        var next = stats.Take();
        Assert.Equal((0, 0, 0, 0), (next.ScreenUpdates, next.Encoded, next.Kbps, next.BitrateChanges));
        Assert.Equal((1920, 60, 3000), (next.Width, next.Fps, next.TargetKbps));
        Assert.False(next.LooksBad);
    }
}
