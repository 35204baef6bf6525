/*
 * Pins the byte layouts of control, audio, system and log messages in NorroFen.Core. Serializers
 * are compared against literal arrays, and parsers are fed hand-built frames, including truncated
 * and out-of-range ones. Four-byte integers are big-endian, and the Int32s helper builds them for
 * both expected output and test input.
 */
using System.Buffers.Binary;
using System.Drawing;
using System.Text;
using NorroFen.Core;

namespace NorroFen.Tests;

public class CoreWireMessageTests
{
    /// <summary>
    /// Packs each value as four big-endian bytes in order, so Int32s(1, 2) gives 0,0,0,1,0,0,0,2.
    /// </summary>
    private static byte[] Int32s(params int[] values)
    {
        var bytes = new byte[values.Length * 4];
        for (var i = 0; i < values.Length; i++)
            BinaryPrimitives.WriteInt32BigEndian(bytes.AsSpan(i * 4), values[i]);
        return bytes;
    }

    [Fact]
    public void ControlRequestsWriteTheirKindAndFields()
    {
        Assert.Equal(new byte[] { 7, 1, 1 }, new AudioRequest(true, 1).Serialize());
        Assert.Equal(new byte[] { 7, 0, 1 }, new AudioRequest(false, 1).Serialize());
        // The display index is a full byte, so 255 is written unchanged.
        Assert.Equal(new byte[] { 10, 255 }, new DisplaySelect(255).Serialize());
        Assert.Equal(new byte[] { 3 }, RequestKeyFrame.Serialize());

        // Every console-to-host message on the control channel starts with its own kind byte.
        byte[][] sent =
        [
            new ViewportHint(1, 1).Serialize(), new VideoCaps(1, 30).Serialize(), LatencyProbe.Create(1),
            new VideoRate(30, 100).Serialize(), new VideoBitrate(1).Serialize(),
            new AudioRequest(true, 1).Serialize(), new DisplaySelect(0).Serialize(), RequestKeyFrame.Serialize(),
        ];
        // Comparing the count of distinct first bytes with the array length catches any two
        // messages that share a kind.
        Assert.Equal(sent.Length, sent.Select(b => b[0]).Distinct().Count());
    }

    [Fact]
    public void ControlRepliesParseOnlyAsTheirOwnKind()
    {
        byte[] audio = [8, (byte)AudioState.NoDevice];
        byte[] wait = [11, (byte)ScreenWaitState.WaitingForScreen];
        // Layout: kind 9, selected index 1, count 2, then for each display a flag byte and four
        // big-endian ints for x, y, width and height.
        byte[] displays = [9, 1, 2, 0, .. Int32s(-1920, 0, 1920, 1080), 1, .. Int32s(0, 0, 2560, 1440)];

        Assert.True(AudioStatus.TryParse(audio, out var status));
        Assert.Equal(AudioState.NoDevice, status.State);
        Assert.True(ScreenWaitNotice.TryParse(wait, out var state));
        Assert.Equal(ScreenWaitState.WaitingForScreen, state);
        Assert.True(DisplayList.TryParse(displays, out var list));
        Assert.Equal(1, list.Selected);
        Assert.Equal(new DisplayEntry(false, new Rectangle(-1920, 0, 1920, 1080)), list.Displays[0]);
        Assert.Equal(new DisplayEntry(true, new Rectangle(0, 0, 2560, 1440)), list.Displays[1]);

        // The Manager tries the parsers one after another, so none may take another's frame.
        foreach (var (frame, takers) in new[] { (audio, 1), (wait, 1), (displays, 1), (LatencyProbe.Create(5), 0) })
        {
            var taken = new[]
            {
                VideoBitrateNotice.TryParse(frame, out _), AudioStatus.TryParse(frame, out _),
                DisplayList.TryParse(frame, out _), ScreenWaitNotice.TryParse(frame, out _),
            };
            // The latency probe frame expects no takers, so every reply parser must refuse it.
            Assert.Equal(takers, taken.Count(t => t));
        }
    }

    [Fact]
    public void ControlRepliesRefuseShortOrUnknownInput()
    {
        // A kind byte alone is too short for the state byte that follows it.
        Assert.False(AudioStatus.TryParse([8], out _));
        // A state value of 9 is refused.
        Assert.False(AudioStatus.TryParse([8, 9], out _));
        // A wait state of 2 is refused.
        Assert.False(ScreenWaitNotice.TryParse([11, 2], out _));
        Assert.False(ScreenWaitNotice.TryParse([11], out _));
        // The selection must name a listed display, and every listed entry must be whole.
        Assert.False(DisplayList.TryParse([9, 0, 0], out _));
        // Selected index 1 with only one display is out of range.
        Assert.False(DisplayList.TryParse([9, 1, 1, 1, .. Int32s(0, 0, 800, 600)], out _));
        // The count says 2, but only one entry follows, so the frame is cut short.
        Assert.False(DisplayList.TryParse([9, 0, 2, 1, .. Int32s(0, 0, 800, 600)], out _));
    }

    [Fact]
    public void AudioFrameReadsSequenceAndOpus()
    {
        // The four-byte big-endian sequence 0,0,1,2 reads as 1 × 256 + 2 = 258, and the remaining
        // bytes are the Opus payload.
        Assert.True(AudioFrame.TryParse(new byte[] { 0, 0, 1, 2, 0xAA, 0xBB }, out var frame));
        Assert.Equal(258u, frame.Seq);
        Assert.Equal(new byte[] { 0xAA, 0xBB }, frame.Opus.ToArray());
        // A header with no payload is refused, so the Opus part must not be empty.
        Assert.False(AudioFrame.TryParse(new byte[] { 0, 0, 1, 2 }, out _));
    }

    [Fact]
    public void SystemCommandAndReply()
    {
        Assert.Equal(new byte[] { 1 }, new SystemCommand(SystemAction.Reboot).Serialize());
        // The reply layout is an action byte then a result byte, and here action 2 reads as
        // Shutdown.
        Assert.True(SystemCommandReply.TryParse([2, (byte)SystemCommandResult.Failed], out var reply));
        Assert.Equal(new SystemCommandReply(SystemAction.Shutdown, SystemCommandResult.Failed), reply);
        // One byte is too short, action 0 is refused, and a result byte of 2 is refused.
        Assert.False(SystemCommandReply.TryParse([1], out _));
        Assert.False(SystemCommandReply.TryParse([0, 0], out _));
        Assert.False(SystemCommandReply.TryParse([1, 2], out _));
    }

    [Fact]
    public void AgentLogRequestAndReply()
    {
        // Request layout: two big-endian ints, here 7 and 4 MiB, followed by one byte.
        Assert.Equal([.. Int32s(7, 4 * 1024 * 1024), 3], new AgentLogRequest(7, 4 * 1024 * 1024, 3).Serialize());

        // Reply layout: the id as a big-endian int, a status byte, a flag byte (1 reads as true),
        // then UTF-8 text up to the end.
        byte[] bytes = [.. Int32s(7), (byte)AgentLogStatus.Ok, 1, .. Encoding.UTF8.GetBytes("로그 한 줄")];
        Assert.True(AgentLogReply.TryParse(bytes, out var reply));
        Assert.Equal(new AgentLogReply(7, AgentLogStatus.Ok, "로그 한 줄", true), reply);
        // Five bytes end before the flag byte.
        Assert.False(AgentLogReply.TryParse(bytes.AsSpan(0, 5), out _));
        // Status 3 is refused, and a flag of 2 is neither 0 nor 1.
        Assert.False(AgentLogReply.TryParse([.. Int32s(7), 3, 0], out _));
        Assert.False(AgentLogReply.TryParse([.. Int32s(7), 0, 2], out _));
    }

    [Fact]
    public void PreviewRequestWritesItsFields()
    {
        // Four fields written as consecutive big-endian ints, with nothing else.
        Assert.Equal(Int32s(640, 360, 60, 1), new PreviewRequest(640, 360, 60, 1).Serialize());
    }
}
