/*
 * Shrinks a bitmap to fit both the requested size and a 640-pixel edge limit, keeping its aspect
 * ratio, then JPEG-encodes it at a clamped quality into a ScreenFrame.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.Versioning;
using NorroFen.Core;

namespace NorroFen.Media;

/// <summary>Annex-B NAL 과 키프레임 여부.</summary>
public readonly record struct EncodedPacket(bool IsKeyFrame, ReadOnlyMemory<byte> Nal);

/// <summary>JPEG 인코딩 — 축소와 품질 조절을 한 번에 한다.</summary>
[SupportedOSPlatform("windows")]
public static class JpegScaler
{
    public const int MaxEdge = 640;
    /// <summary>
    /// Looked up once per process; First throws if no JPEG encoder is installed.
    /// </summary>
    private static readonly ImageCodecInfo JpegEncoder
        = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);

    public static ScreenFrame Encode(Bitmap source, int width, int height, int quality)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentOutOfRangeException.ThrowIfLessThan(width, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(height, 1);

        var boundW = Math.Min(width, MaxEdge);
        var boundH = Math.Min(height, MaxEdge);
        // Quality outside 10–95 is pulled to the nearest end.
        var q = Math.Clamp(quality, 10, 95);
        // One shared ratio keeps aspect: a 1920×1080 source asked for 1280×720 gets bounds
        // 640×640, ratio min(0.333, 0.593) = 0.333, giving 640×360.
        var ratio = Math.Min((double)boundW / source.Width, (double)boundH / source.Height);
        // The clamp keeps rounding from giving zero or overshooting the bound.
        var outW = Math.Clamp((int)Math.Round(source.Width * ratio), 1, boundW);
        var outH = Math.Clamp((int)Math.Round(source.Height * ratio), 1, boundH);

        // A 24-bit target drops any alpha before JPEG encoding.
        using var scaled = new Bitmap(outW, outH, PixelFormat.Format24bppRgb);
        using (var g = Graphics.FromImage(scaled))
        {
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
            g.DrawImage(source, 0, 0, outW, outH);
        }

        using var encodeParams = new EncoderParameters(1)
        {
            Param = { [0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, (long)q) },
        };
        using var stream = new MemoryStream();
        scaled.Save(stream, JpegEncoder, encodeParams);
        return new ScreenFrame(outW, outH, stream.ToArray());
    }
}
