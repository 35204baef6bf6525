/*
 * Integration tests for direct peer paths, run over real loopback sockets: TCP dialing through a
 * candidate list, UDP and TCP hole punching, reflexive address probes against a running signaling
 * server, UPnP lease renewal with a fake router, preview direct tickets and parsing of
 * direct-signal messages. A shared key exchange, cipher and ten-second Wait are used throughout,
 * and each await that could hang is bounded by Wait so a stuck path fails the test.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Mono.Nat;
using NorroFen.Core;
using NorroFen.Security;
using NorroFen.Stubs;
using NorroFen.Transport;

namespace NorroFen.Tests;

public class DirectPathTests
{
    internal static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);
    internal static readonly EcdhKeyExchange Kx = new();
    internal static readonly AesGcmCipher Cipher = new();

    /// <summary>
    /// Supplies a fixed list of local IPv4 addresses in place of the machine's own interfaces.
    /// </summary>
    private sealed class FixedAddresses(params string[] ips) : ILocalAddressSource
    {
        public IReadOnlyList<string> Ipv4Addresses() => ips;
    }

    /// <summary>
    /// The handler must be attached before the peer sends, or the frame could arrive unseen;
    /// TrySetResult keeps only the first frame, and asynchronous continuations keep the test's code
    /// off the link's receive path.
    /// </summary>
    private static Task<ChannelDataEventArgs> NextFrame(IDirectLink link)
    {
        var frame = new TaskCompletionSource<ChannelDataEventArgs>(TaskCreationOptions.RunContinuationsAsynchronously);
        link.FrameReceived += (_, e) => frame.TrySetResult(e);
        return frame.Task.WaitAsync(Wait);
    }

    [Fact]
    public async Task DirectTcpLinkSkipsRefusedCandidateCarriesFramesAndSeesPeerClose()
    {
        using var listener = new DirectListener();
        // No listener is started on the first candidate's port, so the connector has to move past
        // it to the listener's port.
        var dialing = DirectConnector.ConnectAsync([$"127.0.0.1:{FakeWebServer.FreePort()}", $"127.0.0.1:{listener.Port}"], Wait, default);
        var accepted = await listener.AcceptAsync(default).WaitAsync(Wait);
        var dialed = await dialing;
        Assert.NotNull(dialed);

        var nonce = RandomNumberGenerator.GetBytes(32);
        // One side's setup is started before the other is awaited, since both need each other;
        // both use the same nonce.
        var establishing = DirectSessionLink.EstablishAsync(dialed, Kx, Cipher, nonce, default);
        var agent = await DirectSessionLink.EstablishAsync(accepted, Kx, Cipher, nonce, default);
        await using var manager = await establishing;
        // Subscribe before sending so neither frame is missed.
        var atAgent = NextFrame(agent);
        var atManager = NextFrame(manager);
        await manager.SendAsync(ChannelType.Input, new byte[] { 1, 2, 3 });
        await agent.SendAsync(ChannelType.Screen, new byte[] { 4 });
        Assert.Equal((ChannelType.Input, "1,2,3"), ((await atAgent).Channel, string.Join(",", (await atAgent).Payload.ToArray())));
        Assert.Equal(ChannelType.Screen, (await atManager).Channel);

        var closed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // Disposing the agent end must make the manager end raise Closed.
        manager.Closed += (_, _) => closed.TrySetResult();
        await agent.DisposeAsync();
        await closed.Task.WaitAsync(Wait);
    }

    [Fact]
    public async Task UdpPunchThenLinkCarriesFrameLargerThanOneDatagram()
    {
        var a = UdpSockets.Create(IPAddress.Loopback);
        var b = UdpSockets.Create(IPAddress.Loopback);
        var nonce = RandomNumberGenerator.GetBytes(32);
        // Both punchers use a token derived from the shared nonce, and each is pointed at the
        // other socket's port.
        var token = PunchToken.Derive(nonce);
        var punchA = UdpPuncher.PunchAsync(a, [$"127.0.0.1:{UdpSockets.LocalPort(b)}"], token, Wait, UdpPuncher.DefaultProbeInterval, default);
        var punchB = UdpPuncher.PunchAsync(b, [$"127.0.0.1:{UdpSockets.LocalPort(a)}"], token, Wait, UdpPuncher.DefaultProbeInterval, default);
        var (peerOfA, peerOfB) = (await punchA, await punchB);
        // A finds B at B's own local port.
        Assert.Equal(UdpSockets.LocalPort(b), peerOfA?.Port);

        var establishing = UdpDirectLink.EstablishAsync(a, peerOfA!, nonce, Kx, Cipher, UdpLinkOptions.Default, default);
        await using var linkB = await UdpDirectLink.EstablishAsync(b, peerOfB!, nonce, Kx, Cipher, UdpLinkOptions.Default, default);
        await using var linkA = await establishing;
        var received = NextFrame(linkB);
        // Five times the chunk size forces the frame to be split across datagrams and reassembled.
        var big = RandomNumberGenerator.GetBytes(UdpFragmenter.DefaultMaxChunk * 5);
        await linkA.SendAsync(ChannelType.Screen, big);
        Assert.Equal(big, (await received).Payload.ToArray());
        Assert.Equal(ConnectMode.Punch, linkA.Mode);
    }

    [Fact]
    public async Task TcpPunchRetriesUntilThePeerOpensAndLeavesFromTheReservedPort()
    {
        using var reservation = TcpPuncher.Reserve();
        var port = FakeWebServer.FreePort();
        // Punching starts before the peer listens; after the 400 ms delay the early attempts have
        // nowhere to connect, so the connect only succeeds by retrying.
        var punching = TcpPuncher.ConnectAsync(reservation.Port, [new IPEndPoint(IPAddress.Loopback, port)], Wait, TcpPuncher.DefaultAttemptTimeout, default);
        await Task.Delay(400);
        var peer = new TcpListener(IPAddress.Loopback, port);
        peer.Start();
        try
        {
            using var stream = await punching;
            Assert.NotNull(stream);
            using var accepted = await peer.AcceptTcpClientAsync().WaitAsync(Wait);
            // The connection's source port equals the reserved port, which shows the connector
            // dialed out from it.
            Assert.Equal(reservation.Port, ((IPEndPoint)accepted.Client.RemoteEndPoint!).Port);
        }
        finally
        {
            peer.Stop();
        }
    }

    [Fact]
    public async Task AddressProbesAskTheReflectorAndJoinTheCandidates()
    {
        await using var server = await SignalingServer.StartAsync();
        // The probe finds the reflector through this variable, and it is cleared in the finally
        // block so later tests do not see it.
        Environment.SetEnvironmentVariable("EVDEBEX_REFLECTOR_PORT", server.ReflectorPort.ToString());
        try
        {
            using var udp = UdpSockets.Create(IPAddress.Loopback);
            var local = new FixedAddresses("203.0.113.9", "192.168.1.7", "127.0.0.1", "169.254.3.3", "10.0.0.2");
            var set = await PunchCandidates.GatherAsync(udp, local, ServerReflexiveProbe.ForSignaling(server.Url), Wait, default);
            var port = UdpSockets.LocalPort(udp);
            Assert.Equal($"127.0.0.1:{port}", set.Reflexive);
            Assert.Equal([$"192.168.1.7:{port}", $"10.0.0.2:{port}", $"203.0.113.9:{port}", $"127.0.0.1:{port}"], set.Endpoints);

            using var reservation = TcpPuncher.Reserve();
            // The TCP probe reports the reserved port as the server saw it.
            var seen = await new ServerTcpReflexiveProbe(server.Url).QueryAsync(reservation.Port, Wait, default);
            Assert.Equal($"127.0.0.1:{reservation.Port}", seen);
        }
        finally
        {
            Environment.SetEnvironmentVariable("EVDEBEX_REFLECTOR_PORT", null);
        }
    }

    /// <summary>
    /// Each grant returns public port plus 1000 and a lifetime of 10 times the grant count, so the
    /// first grant lasts 10 seconds and the second 20; calls are logged under a lock.
    /// </summary>
    private sealed class FakeRouter : INatDevice
    {
        public readonly List<string> Calls = [];
        private int _grants;

        public Task<IPAddress> GetExternalIPAsync() => Task.FromResult(IPAddress.Parse("203.0.113.7"));

        public Task<Mapping> CreatePortMapAsync(Mapping mapping)
        {
            lock (Calls) Calls.Add($"map {mapping.PrivatePort} {mapping.Description}");
            return Task.FromResult(new Mapping(Protocol.Tcp, mapping.PrivatePort, mapping.PublicPort + 1000, 10 * ++_grants, ""));
        }

        public Task<Mapping> DeletePortMapAsync(Mapping mapping)
        {
            lock (Calls) Calls.Add($"unmap {mapping.PrivatePort} {mapping.PublicPort}");
            return Task.FromResult(mapping);
        }
    }

    [Fact]
    public async Task PortMapLeaseMapsRenewsAtHalfTheGrantAndUnmaps()
    {
        var router = new FakeRouter();
        var mapper = new UpnpPortMapper((_, _) => Task.FromResult<INatDevice?>(router));
        var waits = new List<TimeSpan>();
        var renewed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // Stands in for the lease's delay: the first wait returns at once so a renewal follows
        // straight away, and the second signals `renewed` and then blocks until its token is
        // cancelled.
        Task Delay(TimeSpan wait, CancellationToken ct)
        {
            lock (waits) waits.Add(wait);
            if (waits.Count == 1) return Task.CompletedTask;
            renewed.TrySetResult();
            return Task.Delay(Timeout.Infinite, ct);
        }

        // 3600 seconds are asked for, but the fake router grants only 10.
        var lease = await PortMapLease.AcquireAsync(mapper, 5000, "preview", 3600, Wait, default, Delay);
        Assert.Equal(new PortMapping("203.0.113.7", 6000, 5000, 10), lease?.Mapping);
        await renewed.Task.WaitAsync(Wait);
        Assert.Equal(20, lease!.Mapping.LifetimeSeconds);
        // Each wait is half the lifetime just granted: 10 seconds gives 5, then 20 gives 10.
        Assert.Equal([TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(10)], waits);
        await lease.DisposeAsync();
        // Two grants, then one unmap that uses the public port 6000 from the last mapping.
        Assert.Equal(["map 5000 preview", "map 5000 preview", "unmap 5000 6000"], router.Calls);

        var noGateway = new UpnpPortMapper((_, _) => Task.FromResult<INatDevice?>(null));
        // With no gateway found, no lease is returned.
        Assert.Null(await PortMapLease.AcquireAsync(noGateway, 5000, "preview", 3600, Wait, default));
    }

    [Fact]
    public async Task PreviewDirectTicketAcceptsTheAgentAfterItsHello()
    {
        var noGateway = new UpnpPortMapper((_, _) => Task.FromResult<INatDevice?>(null));
        // The last argument turns a port into the candidate list; with no local addresses, only
        // the loopback entry is offered.
        await using var acceptor = new PreviewDirectAcceptor(Kx, Cipher, noGateway, new FixedAddresses(), port => [$"127.0.0.1:{port}"]);
        using var ticket = acceptor.Prepare();
        // The offer payload carries the nonce, ticket bytes and endpoints the agent needs to
        // connect.
        Assert.True(PreviewDirectSignal.TryParseOffer(ticket.OfferPayload, out var nonce, out var ticketBytes, out var endpoints));

        await using var agent = await PreviewDirectConnector.ConnectAsync(nonce, ticketBytes, endpoints, Kx, Cipher, Wait);
        Assert.NotNull(agent);
        // The manager's link task completes only after this hello has been sent.
        await PreviewDirectConnector.SendHelloAsync(agent);
        await using var manager = await ticket.LinkTask.WaitAsync(Wait);
        Assert.NotNull(manager);
        var atAgent = NextFrame(agent);
        await manager.SendAsync(ChannelType.Preview, new byte[] { 9 });
        Assert.Equal(ChannelType.Preview, (await atAgent).Channel);
    }

    [Fact]
    public void DirectSignalsParseAndSwitchFrameCountsOnlyOnItsChannel()
    {
        var sw = Encoding.UTF8.GetBytes(DirectSignal.Serialize(new DirectSwitchMessage("direct-switch")));
        // A switch frame is recognized only on the DirectSignal channel and only with the switch
        // type.
        Assert.True(DirectSignal.IsSwitchFrame(ChannelType.DirectSignal, sw));
        Assert.False(DirectSignal.IsSwitchFrame(ChannelType.Clipboard, sw));
        Assert.False(DirectSignal.IsSwitchFrame(ChannelType.DirectSignal, "{\"type\":\"punch-offer\"}"u8));

        var offer = DirectSignal.Serialize(new PunchOfferMessage(PunchSignal.OfferType, "n", ["127.0.0.1:1"]));
        Assert.Equal(PunchSignal.OfferType, DirectSignal.PeekType(offer));
        Assert.Equal(["127.0.0.1:1"], DirectSignal.Deserialize<PunchOfferMessage>(offer)!.Endpoints);
        // Text that is not JSON gives a null type rather than an exception.
        Assert.Null(DirectSignal.PeekType("not json"));

        // Only public endpoints are kept, in their given order; the 10.x address, the loopback one
        // and the unparsable entry are dropped.
        var targets = TcpPunchTargets.FromPublicCandidates(["10.0.0.1:5", "127.0.0.1:5", "bad", "203.0.113.1:5", "198.51.100.2:6"]);
        Assert.Equal(["203.0.113.1:5", "198.51.100.2:6"], targets.Select(t => t.ToString()));
    }
}
