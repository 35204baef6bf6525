// Part of the signaling server's stand-in (see SignalingServer.cs): the relay between the host of a
// slot (AgentLink) and the managers and viewers of that slot (RemoteLink).
using System.Buffers.Binary;
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Http;

namespace NorroFen.Stubs;

/// <summary>
/// One WebSocket per peer; its first text message is the hello
/// {"v":3,"role":"host"|"console","slot":n,"token":"…","linkMode":"control"|"preview",…}.
/// An empty token is answered {"status":"unauthorized"}, a console's slot with no host
/// {"status":"offline"}, and the socket is closed. A host is answered {"status":"waiting"}. A console
/// gets one stream on its slot's host: "preview" for the preview link mode, else "paired" (control)
/// or "watch" while another stream controls the slot. The console is told the status first, then the
/// host {"status":…,"streamId":id}. Binary messages are relayed: from a console as they are, to the
/// host behind the stream id (4 bytes, big-endian), and back. When a console leaves the host gets
/// "stream-closed" for its stream, and the oldest watcher of a control stream that left is told
/// "control" (so is the host, for its stream). When the host leaves each console gets
/// "stream-closed" and its socket is closed.
/// </summary>
internal sealed class Relay(CancellationToken stopping)
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private sealed record Hello(string? Role, int Slot, string? Token, string? LinkMode);

    private sealed class Peer(WebSocket socket)
    {
        private readonly SemaphoreSlim _send = new(1, 1);

        public WebSocket Socket { get; } = socket;

        /// <summary>Sends one message; a peer that is gone is cleaned up by its own loop.</summary>
        public async Task SendAsync(ReadOnlyMemory<byte> data, WebSocketMessageType type)
        {
            await _send.WaitAsync();
            try { await Socket.SendAsync(data, type, endOfMessage: true, CancellationToken.None); }
            catch (Exception) { }
            finally { _send.Release(); }
        }

        public Task SendStatusAsync(string status, int? streamId = null, string? message = null) =>
            SendAsync(JsonSerializer.SerializeToUtf8Bytes(new { status, streamId, message }, Json), WebSocketMessageType.Text);

        public async Task CloseAsync()
        {
            await _send.WaitAsync();
            try
            {
                if (Socket.State is WebSocketState.Open or WebSocketState.CloseReceived)
                    await Socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
            }
            catch (Exception) { }
            finally { _send.Release(); }
        }
    }

    private sealed class Host(Peer peer)
    {
        public Peer Peer { get; } = peer;
        public Dictionary<int, Console> Streams { get; } = [];
    }

    private sealed class Console(int id, Peer peer, string kind)
    {
        public int Id { get; } = id;
        public Peer Peer { get; } = peer;
        public string Kind { get; set; } = kind;
        public bool Controls => Kind is "paired" or "control";
    }

    private readonly object _gate = new();
    private readonly Dictionary<int, Host> _hosts = [];
    private int _lastStreamId;

    public async Task HandleAsync(HttpContext context)
    {
        if (!context.WebSockets.IsWebSocketRequest)
        {
            context.Response.StatusCode = StatusCodes.Status400BadRequest;
            return;
        }

        using var socket = await context.WebSockets.AcceptWebSocketAsync();
        var peer = new Peer(socket);
        try
        {
            var (type, data) = await ReceiveAsync(socket);
            var hello = type == WebSocketMessageType.Text ? JsonSerializer.Deserialize<Hello>(data, Json) : null;
            if (hello is null)
                return;
            if (string.IsNullOrEmpty(hello.Token))
                await peer.SendStatusAsync("unauthorized", message: "인증 토큰이 없습니다.");
            else if (hello.Role == "host")
                await RunHostAsync(peer, hello.Slot);
            else
                await RunConsoleAsync(peer, hello);
        }
        catch (Exception)
        {
            // A peer that breaks off or sends garbage is simply dropped.
        }
        finally
        {
            await peer.CloseAsync();
        }
    }

    private async Task RunHostAsync(Peer peer, int slot)
    {
        var host = new Host(peer);
        lock (_gate) _hosts[slot] = host;
        await peer.SendStatusAsync("waiting");
        try
        {
            while (true)
            {
                var (type, data) = await ReceiveAsync(peer.Socket);
                if (type == WebSocketMessageType.Close)
                    break;
                if (type != WebSocketMessageType.Binary || data.Length < 4)
                    continue;
                Console? console;
                lock (_gate) host.Streams.TryGetValue(BinaryPrimitives.ReadInt32BigEndian(data), out console);
                if (console is not null)
                    await console.Peer.SendAsync(data.AsMemory(4), WebSocketMessageType.Binary);
            }
        }
        finally
        {
            Console[] consoles;
            lock (_gate)
            {
                if (_hosts.GetValueOrDefault(slot) == host)
                    _hosts.Remove(slot);
                consoles = [.. host.Streams.Values];
                host.Streams.Clear();
            }
            foreach (var console in consoles)
            {
                await console.Peer.SendStatusAsync("stream-closed");
                await console.Peer.CloseAsync();
            }
        }
    }

    private async Task RunConsoleAsync(Peer peer, Hello hello)
    {
        Host? host;
        Console? console = null;
        lock (_gate)
        {
            if (_hosts.TryGetValue(hello.Slot, out host))
            {
                var kind = hello.LinkMode == "preview" ? "preview"
                    : host.Streams.Values.Any(s => s.Controls) ? "watch" : "paired";
                console = new Console(++_lastStreamId, peer, kind);
                host.Streams[console.Id] = console;
            }
        }
        if (host is null || console is null)
        {
            await peer.SendStatusAsync("offline", message: "호스트가 대기 중이 아닙니다.");
            return;
        }

        await peer.SendStatusAsync(console.Kind);
        await host.Peer.SendStatusAsync(console.Kind, console.Id);
        try
        {
            while (true)
            {
                var (type, data) = await ReceiveAsync(peer.Socket);
                if (type == WebSocketMessageType.Close)
                    break;
                if (type != WebSocketMessageType.Binary)
                    continue;
                var framed = new byte[4 + data.Length];
                BinaryPrimitives.WriteInt32BigEndian(framed, console.Id);
                data.CopyTo(framed, 4);
                await host.Peer.SendAsync(framed, WebSocketMessageType.Binary);
            }
        }
        finally
        {
            Console? promoted = null;
            bool removed;
            lock (_gate)
            {
                removed = host.Streams.Remove(console.Id);
                if (removed && console.Controls)
                {
                    promoted = host.Streams.Values.Where(s => s.Kind == "watch").MinBy(s => s.Id);
                    promoted?.Kind = "control";
                }
            }
            if (removed)
                await host.Peer.SendStatusAsync("stream-closed", console.Id);
            if (promoted is not null)
            {
                await promoted.Peer.SendStatusAsync("control");
                await host.Peer.SendStatusAsync("control", promoted.Id);
            }
        }
    }

    /// <summary>One whole message; a close gives an empty Close message.</summary>
    private async Task<(WebSocketMessageType Type, byte[] Data)> ReceiveAsync(WebSocket socket)
    {
        using var message = new MemoryStream();
        var buffer = new byte[64 * 1024];
        WebSocketReceiveResult result;
        do
        {
            result = await socket.ReceiveAsync(buffer, stopping);
            if (result.MessageType == WebSocketMessageType.Close)
                return (WebSocketMessageType.Close, []);
            message.Write(buffer, 0, result.Count);
        }
        while (!result.EndOfMessage);
        return (result.MessageType, message.ToArray());
    }
}
