/*
 * Checks the main window's work against agents over a real SignalingServer started in each test.
 * Each test connects an AgentLink on a slot whose answer callback decides the reply to each
 * incoming frame, then drives the manager side. Previews must return the asked frame size and
 * raise Closed when the agent leaves. System commands must only accept a reply for the action that
 * was sent. Agent logs must come back as a LogPage or as problem text for a missing day, a late or
 * mismatched reply and a closed link. The manager's own log must be read back by day.
 */
using System.Buffers.Binary;
using System.Text;
using NorroFen.Core;
using NorroFen.Manager;
using NorroFen.Stubs;
using NorroFen.Transport;
using static NorroFen.Tests.DirectPathTests;

namespace NorroFen.Tests;

/// <summary>The main window's jobs against an agent: previews, system commands and logs.</summary>
public class DeviceActionTests
{
    /// <summary>An agent on the slot: what answer returns for a frame goes back on its stream and channel.</summary>
    private static async Task<AgentLink> AgentAsync(Uri url, int slot, Func<ChannelType, byte[], byte[]?> answer)
    {
        // A null answer sends nothing, which the tests use to make the manager wait out its reply
        // timeout.
        var host = new AgentLink(url, Kx, Cipher);
        host.FrameReceived += (_, e) =>
        {
            // The reply goes out on the stream and channel the request came in on.
            if (answer(e.Channel, e.Payload) is { } reply) _ = host.SendAsync(e.StreamId, e.Channel, reply);
        };
        await host.ConnectAsync(slot, "token", "installation", "1.0");
        return host;
    }

    private static byte[] LogReply(int requestId, AgentLogStatus status, string text)
    {
        // Layout: a 4-byte big-endian request id, the status byte at index 4, byte 5 left zero and
        // UTF-8 text from index 6; for "abc" the array is 9 bytes.
        var bytes = new byte[6 + Encoding.UTF8.GetByteCount(text)];
        BinaryPrimitives.WriteInt32BigEndian(bytes, requestId);
        bytes[4] = (byte)status;
        Encoding.UTF8.GetBytes(text, bytes.AsSpan(6));
        return bytes;
    }

    [Fact]
    public async Task PreviewSubscriptionAsksForAPreviewReceivesTheFrameAndSeesTheAgentLeave()
    {
        await using var server = await SignalingServer.StartAsync();
        // No agent is on slot 1 yet, so opening a preview fails with a SignalingException.
        await Assert.ThrowsAsync<SignalingException>(() => PreviewSubscription.OpenAsync(server.Url, 1, "token", Kx, Cipher));

        // The agent answers each request with a frame of the asked size.
        await using var agent = await AgentAsync(server.Url, 1, (channel, request) => channel == ChannelType.Preview
            ? new ScreenFrame(BinaryPrimitives.ReadInt32BigEndian(request), BinaryPrimitives.ReadInt32BigEndian(request.AsSpan(4)), new byte[] { 0xFF, 0xD8 }).Serialize()
            : null);
        // Opened only after the agent has connected, so the slot has someone to answer.
        await using var preview = await PreviewSubscription.OpenAsync(server.Url, 1, "token", Kx, Cipher);
        // RunContinuationsAsynchronously keeps the awaiting test code from running inside the
        // event handler.
        var frame = new TaskCompletionSource<ScreenFrame>(TaskCreationOptions.RunContinuationsAsynchronously);
        var closed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        preview.FrameReceived += (_, f) => frame.TrySetResult(f);
        preview.Closed += (_, _) => closed.TrySetResult();

        // The agent reads the first eight request bytes as big-endian width and height, so this
        // request comes back as a 320 by 180 frame with two JPEG bytes and nothing left in flight.
        await preview.RequestAsync(320, 180, 60);
        var received = await frame.Task.WaitAsync(Wait);
        Assert.Equal((320, 180, 2, false), (received.Width, received.Height, received.Jpeg.Length, preview.IsRequestInFlight));

        // Disposing the agent must raise the preview's Closed event.
        await agent.DisposeAsync();
        await closed.Task.WaitAsync(Wait);
    }

    [Fact]
    public async Task SystemCommandGetsItsReplyAndOnlyAReplyToTheSameAction()
    {
        await using var server = await SignalingServer.StartAsync();
        // Captured by the answer callback, so changing it changes the agent's next reply.
        var result = SystemCommandResult.Accepted;
        // The agent always answers as if the command was a reboot.
        await using var agent = await AgentAsync(server.Url, 2, (channel, _) => channel == ChannelType.SystemCommand
            ? [(byte)SystemAction.Reboot, (byte)result]
            : null);
        Task<SystemCommandOutcome> Send(SystemAction action, TimeSpan replyWait)
            => SystemCommandSender.SendAsync(server.Url, 2, "token", Kx, Cipher, action, replyWait);

        Assert.Equal(SystemCommandOutcome.Accepted, await Send(SystemAction.Reboot, Wait));
        result = SystemCommandResult.Failed;
        Assert.Equal(SystemCommandOutcome.Failed, await Send(SystemAction.Reboot, Wait));
        // The agent tags every reply as Reboot, so a Shutdown never gets a matching reply and ends
        // as NoReply after 500 ms.
        Assert.Equal(SystemCommandOutcome.NoReply, await Send(SystemAction.Shutdown, TimeSpan.FromMilliseconds(500)));
    }

    [Fact]
    public async Task AgentLogIsFetchedAndShownAsAPageOrAProblem()
    {
        await using var server = await SignalingServer.StartAsync();
        var requested = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var idShift = 0;
        // Today's log is there, yesterday's is not, older days get no answer; idShift makes the agent answer another request.
        await using var agent = await AgentAsync(server.Url, 3, (channel, request) =>
        {
            if (channel != ChannelType.Log) return null;
            requested.TrySetResult();
            var id = BinaryPrimitives.ReadInt32BigEndian(request);
            // Byte 8 of the request is the days-ago value: 0 gets an Ok page, 1 gets NotFound and
            // any other value gets no reply.
            return request[8] switch
            {
                0 => LogReply(id + idShift, AgentLogStatus.Ok, "오늘 로그"),
                1 => LogReply(id, AgentLogStatus.NotFound, ""),
                _ => null,
            };
        });
        // Wraps an over-preview fetch with the given reply wait in the window's loader, which
        // turns each result or failure into a LogPage.
        Func<int, CancellationToken, Task<LogPage>> Loader(TimeSpan replyWait) => LogViewerWindow.AgentLoader((daysAgo, ct)
            => AgentLogOverPreview.FetchAsync(server.Url, 3, "token", Kx, Cipher, daysAgo, replyWait, ct));

        Assert.Equal(new LogPage("오늘 로그", false), await Loader(Wait)(0, default));
        // NotFound becomes an empty page carrying the no-log problem text.
        Assert.Equal(new LogPage("", false, "이 날의 로그가 없습니다."), await Loader(Wait)(1, default));
        idShift = 1;
        // With idShift at 1 the reply carries the wrong request id, so it does not count and the
        // 500 ms wait ends with a late-reply problem.
        Assert.Contains("제때 답하지", (await Loader(TimeSpan.FromMilliseconds(500))(0, default)).Problem);

        // An agent that leaves before it answers ends the wait at once, as a closed link.
        requested = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var leaving = Loader(Wait)(2, default);
        // Waits until the agent has the request, so the disposal falls inside the manager's wait
        // and not before it.
        await requested.Task.WaitAsync(Wait);
        await agent.DisposeAsync();
        // Half of Wait bounds the result below the full reply wait, which shows the closed link
        // ended the wait and not the timeout.
        Assert.Equal("연결이 끊겼습니다.", (await leaving.WaitAsync(Wait / 2)).Problem);
    }

    [Fact]
    public async Task ManagerLogIsReadBackByDay()
    {
        // A fresh GUID makes the line unique, so finding it proves this run wrote it.
        var line = "log-test " + Guid.NewGuid().ToString("N");
        ManagerLog.Info(line);
        var today = await LogViewerWindow.LoadManagerLogAsync(0, default);
        Assert.Contains(line, today.Text);
        Assert.Null(today.Problem);
        // Nine thousand days back has no log, which gives the same empty page with the no-log
        // problem.
        Assert.Equal(new LogPage("", false, "이 날의 로그가 없습니다."), await LogViewerWindow.LoadManagerLogAsync(9000, default));
    }
}
