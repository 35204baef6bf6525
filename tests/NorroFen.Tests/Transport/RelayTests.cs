/*
 * Drives AgentLink and RemoteLink against a SignalingServer started fresh inside each test. The
 * tests check which stream kind each console gets, that frames relay both ways, that a watching
 * console takes control when the controlling one leaves, and that refused connects report the
 * server status. Events<T> queues each raised event so a test can await them in order, each wait
 * bounded by Wait. HostAsync and ConsoleAsync attach their handlers before connecting, so events
 * raised during the connect are not lost.
 */
using System.Threading.Channels;
using NorroFen.Core;
using NorroFen.Stubs;
using NorroFen.Transport;
using static NorroFen.Tests.DirectPathTests;

namespace NorroFen.Tests;

public class RelayTests
{
    /// <summary>Every event of one kind, in order.</summary>
    private sealed class Events<T>
    {
        /// <summary>
        /// The channel is unbounded and never completed, so writes from event handlers never block
        /// or drop.
        /// </summary>
        private readonly Channel<T> _seen = Channel.CreateUnbounded<T>();

        /// <summary>
        /// Its signature matches EventHandler&lt;T&gt;, so it can be attached directly with +=.
        /// </summary>
        public void Add(object? sender, T e) => _seen.Writer.TryWrite(e);

        /// <summary>
        /// Each call takes the next queued event. The WaitAsync bound makes a missing event fail
        /// the test instead of hanging it.
        /// </summary>
        public Task<T> NextAsync() => _seen.Reader.ReadAsync().AsTask().WaitAsync(Wait);
    }

    /// <summary>
    /// Returns the agent side connected on the given slot, plus queues of the streams it opens and
    /// the frames it receives.
    /// </summary>
    private static async Task<(AgentLink Host, Events<StreamOpenedEventArgs> Opened, Events<StreamFrameEventArgs> Frames)> HostAsync(Uri url, int slot)
    {
        var host = new AgentLink(url, Kx, Cipher);
        var (opened, frames) = (new Events<StreamOpenedEventArgs>(), new Events<StreamFrameEventArgs>());
        host.StreamOpened += opened.Add;
        host.FrameReceived += frames.Add;
        await host.ConnectAsync(slot, "token", "installation", "1.0");
        return (host, opened, frames);
    }

    /// <summary>
    /// Returns a console connected on the same slot as a host. The default Control mode asks to
    /// control; Preview asks only for preview frames.
    /// </summary>
    private static async Task<(RemoteLink Link, Events<ChannelDataEventArgs> Frames)> ConsoleAsync(Uri url, int slot, LinkMode mode = LinkMode.Control)
    {
        var link = new RemoteLink(url, Kx, Cipher);
        var frames = new Events<ChannelDataEventArgs>();
        link.FrameReceived += frames.Add;
        await link.ConnectAsync(PeerRole.Console, slot, "token", null, "1.0", mode);
        return (link, frames);
    }

    [Fact]
    public async Task HostAndManagerShakeHandsAndCarryFramesBothWaysOnSeveralChannels()
    {
        await using var server = await SignalingServer.StartAsync();
        var (host, opened, hostFrames) = await HostAsync(server.Url, 3);
        await using var _ = host;
        // Both ends use slot 3, which is what pairs this manager with the host above.
        var (manager, managerFrames) = await ConsoleAsync(server.Url, 3);
        await using var __ = manager;

        var stream = await opened.NextAsync();
        Assert.Equal(StreamKind.Control, stream.Kind);
        Assert.True(manager.IsConnected);
        Assert.False(manager.IsViewOnly);

        await manager.SendAsync(ChannelType.Input, new byte[] { 1 });
        await manager.SendAsync(ChannelType.Clipboard, new byte[] { 2, 2 });
        await host.SendAsync(stream.StreamId, ChannelType.Screen, new byte[] { 3 });
        await host.SendAsync(stream.StreamId, ChannelType.Audio, new byte[] { 4 });
        // The host frames are told apart by channel and payload length: Input carries 1 byte and
        // Clipboard carries 2.
        var (first, second) = (await hostFrames.NextAsync(), await hostFrames.NextAsync());
        Assert.Equal((ChannelType.Input, 1, ChannelType.Clipboard, 2), (first.Channel, first.Payload.Length, second.Channel, second.Payload.Length));
        Assert.Equal([ChannelType.Screen, ChannelType.Audio], [(await managerFrames.NextAsync()).Channel, (await managerFrames.NextAsync()).Channel]);
    }

    [Fact]
    public async Task SecondManagerWatchesTakesControlWhenTheFirstLeavesAndSeesTheHostLeave()
    {
        await using var server = await SignalingServer.StartAsync();
        // All three consoles below use slot 4, so they join the same host.
        var (host, opened, _) = await HostAsync(server.Url, 4);
        await using var hostLink = host;
        var kinds = new Events<StreamKindChangedEventArgs>();
        var closedStreams = new Events<int>();
        host.StreamKindChanged += kinds.Add;
        host.StreamClosed += closedStreams.Add;

        // This link gets no await using because the test disposes it itself to trigger the
        // handover.
        var (first, _) = await ConsoleAsync(server.Url, 4);
        var firstStream = await opened.NextAsync();
        var (second, _) = await ConsoleAsync(server.Url, 4);
        await using var secondLink = second;
        var (viewer, previews) = await ConsoleAsync(server.Url, 4, LinkMode.Preview);
        await using var viewerLink = viewer;
        // The host opens streams in connect order, so the second console's stream comes before the
        // viewer's.
        var secondStream = await opened.NextAsync();
        var viewerStream = await opened.NextAsync();
        Assert.Equal((StreamKind.Watch, true), (secondStream.Kind, second.IsViewOnly));
        Assert.Equal((StreamKind.Preview, false), (viewerStream.Kind, viewer.IsViewOnly));
        await host.SendAsync(viewerStream.StreamId, ChannelType.Preview, new byte[] { 8 });
        Assert.Equal(ChannelType.Preview, (await previews.NextAsync()).Channel);

        // RunContinuationsAsynchronously keeps the awaiting test code from running inline inside
        // the link's event callback.
        var promoted = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        second.ViewOnlyChanged += (_, viewOnly) => promoted.TrySetResult(viewOnly);
        await first.DisposeAsync();
        Assert.Equal(firstStream.StreamId, await closedStreams.NextAsync());
        // A result of false means the second console is no longer view-only, so it now controls.
        Assert.False(await promoted.Task.WaitAsync(Wait));
        var changed = await kinds.NextAsync();
        Assert.Equal((secondStream.StreamId, StreamKind.Control), (changed.StreamId, changed.Kind));

        var closed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        second.Closed += (_, _) => closed.TrySetResult();
        // Disposing the host must raise Closed on the remaining console.
        await host.DisposeAsync();
        await closed.Task.WaitAsync(Wait);
    }

    [Fact]
    public async Task RefusedConnectsCarryTheServerStatus()
    {
        await using var server = await SignalingServer.StartAsync();
        await using var nobody = new RemoteLink(server.Url, Kx, Cipher);
        // No host has connected on slot 9, so the server reports "offline".
        var offline = await Assert.ThrowsAsync<SignalingException>(() => nobody.ConnectAsync(PeerRole.Console, 9, "token"));
        Assert.Equal("offline", offline.Status);

        await using var host = new AgentLink(server.Url, Kx, Cipher);
        // The only difference from a normal host connect is the empty token, which is refused as
        // "unauthorized".
        var unauthorized = await Assert.ThrowsAsync<SignalingException>(() => host.ConnectAsync(9, "", "installation", "1.0"));
        Assert.Equal("unauthorized", unauthorized.Status);
    }
}
