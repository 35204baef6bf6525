// Part of the signaling server's stand-in (see SignalingServer.cs): the reflector, which answers a
// UDP datagram or a TCP connection with the address and port it came from.
using System.Net;
using System.Net.Sockets;

namespace NorroFen.Stubs;

/// <summary>
/// Reflector over UDP and TCP on one port. Request: "OXRF", version 1, an 8-byte txid, zero-filled
/// to 32 bytes. Answer: the first 13 bytes of the request, the family (4 or 6), the address seen and
/// the port seen (big-endian).
/// </summary>
public sealed class Reflector : IAsyncDisposable
{
    private const int HeaderLength = 13;
    private const int RequestLength = 32;
    private static readonly byte[] Magic = "OXRF"u8.ToArray();

    private readonly UdpClient _udp;
    private readonly TcpListener _tcp;
    private readonly CancellationTokenSource _stop = new();
    private readonly Task _udpLoop;
    private readonly Task _tcpLoop;

    private Reflector(UdpClient udp, TcpListener tcp)
    {
        _udp = udp;
        _tcp = tcp;
        _udpLoop = Task.Run(UdpLoopAsync);
        _tcpLoop = Task.Run(TcpLoopAsync);
    }

    public int Port => ((IPEndPoint)_udp.Client.LocalEndPoint!).Port;

    /// <summary>Binds UDP and TCP on <paramref name="port"/>; port 0 takes a port free for both.</summary>
    public static Reflector Start(IPAddress address, int port)
    {
        for (var attempt = 0; ; attempt++)
        {
            var udp = new UdpClient(new IPEndPoint(address, port));
            var tcp = new TcpListener(address, ((IPEndPoint)udp.Client.LocalEndPoint!).Port);
            try
            {
                tcp.Start();
                return new Reflector(udp, tcp);
            }
            catch (SocketException) when (port == 0 && attempt < 10)
            {
                // The port the OS gave for UDP is taken for TCP: try another.
                udp.Dispose();
            }
        }
    }

    /// <summary>The answer to <paramref name="request"/> as seen from <paramref name="seen"/>, or null.</summary>
    internal static byte[]? Answer(ReadOnlySpan<byte> request, IPEndPoint seen)
    {
        if (request.Length < HeaderLength || !request[..4].SequenceEqual(Magic) || request[4] != 1)
            return null;
        var address = seen.Address.IsIPv4MappedToIPv6 ? seen.Address.MapToIPv4() : seen.Address;
        var bytes = address.GetAddressBytes();
        var answer = new byte[HeaderLength + 1 + bytes.Length + 2];
        request[..HeaderLength].CopyTo(answer);
        answer[HeaderLength] = (byte)(bytes.Length == 4 ? 4 : 6);
        bytes.CopyTo(answer, HeaderLength + 1);
        answer[^2] = (byte)(seen.Port >> 8);
        answer[^1] = (byte)seen.Port;
        return answer;
    }

    private async Task UdpLoopAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            try
            {
                var request = await _udp.ReceiveAsync(_stop.Token);
                if (Answer(request.Buffer, request.RemoteEndPoint) is { } answer)
                    await _udp.SendAsync(answer, request.RemoteEndPoint, _stop.Token);
            }
            catch (SocketException) { }
            catch (Exception) { return; }
        }
    }

    private async Task TcpLoopAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            try
            {
                var client = await _tcp.AcceptTcpClientAsync(_stop.Token);
                _ = Task.Run(() => AnswerTcpAsync(client));
            }
            catch (SocketException) { }
            catch (Exception) { return; }
        }
    }

    private static async Task AnswerTcpAsync(TcpClient client)
    {
        using (client)
        {
            try
            {
                using var budget = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                var stream = client.GetStream();
                var request = new byte[RequestLength];
                await stream.ReadExactlyAsync(request, budget.Token);
                if (Answer(request, (IPEndPoint)client.Client.RemoteEndPoint!) is { } answer)
                    await stream.WriteAsync(answer, budget.Token);
            }
            catch (Exception) { }
        }
    }

    public async ValueTask DisposeAsync()
    {
        _stop.Cancel();
        _udp.Dispose();
        _tcp.Stop();
        await Task.WhenAll(_udpLoop, _tcpLoop);
        _stop.Dispose();
    }
}
