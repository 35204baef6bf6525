/*
 * Asks a reflector server over TCP which public IPv4 address and port it sees, connecting from the
 * local port that hole punching will later use. The URL overload takes the reflector host and port
 * from the signaling URL and passes them on. The host/port overload resolves an IPv4 address,
 * binds through TcpPuncher, sends a request with a random transaction id and reads until a reply
 * with that id parses. Any failure inside that sequence returns null instead of throwing.
 */
using System.Net;
using System.Net.Sockets;

namespace NorroFen.Transport;

/// <summary>
/// 반사 서버(Reflector) 질의의 TCP 경로. 펀칭에 쓸 로컬 포트에서 접속해
/// 서버가 본 공인 IP:포트를 돌려받는다. 짧은 타임아웃으로 시동을 잡지 않는다.
/// </summary>
public static class TcpReflexiveProbe
{
    public static Task<string?> QueryAsync(
        Uri signalingUrl,
        int localPort,
        TimeSpan timeout,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(signalingUrl);

        (string host, int port) = ReflectorProtocol.FromSignalingUrl(signalingUrl);

        return QueryAsync(host, port, localPort, timeout, ct);
    }

    /// <summary>성공하면 반사 IP:포트 문자열, 실패/타임아웃/취소면 null.</summary>
    public static async Task<string?> QueryAsync(
        string host,
        int port,
        int localPort,
        TimeSpan timeout,
        CancellationToken ct)
    {
        using CancellationTokenSource budget = CancellationTokenSource.CreateLinkedTokenSource(ct);

        // One linked budget covers resolving, connecting, writing and every read together, and
        // cancellation by the caller still applies.
        budget.CancelAfter(timeout);

        try
        {
            IPAddress? target = await ReflectorProtocol.ResolveIPv4Async(host, budget.Token).ConfigureAwait(false);

            if(target == null)
                return null; // 현 릴리스는 IPv4만

            using Socket? socket = TcpPuncher.NewBoundSocket(localPort, AddressFamily.InterNetwork);

            if(socket == null)
                return null; // 바인딩 실패

            await socket.ConnectAsync(new IPEndPoint(target, port), budget.Token).ConfigureAwait(false);

            // The socket is disposed by its own using, so the stream does not take ownership of
            // it.
            using var stream = new NetworkStream(socket, ownsSocket: false);
            byte[] txid = System.Security.Cryptography.RandomNumberGenerator.GetBytes(ReflectorProtocol.TxIdLength);

            await stream.WriteAsync(ReflectorProtocol.BuildRequest(txid), budget.Token).ConfigureAwait(false);

            // Replies are capped at 64 bytes, and if the buffer fills without a match the method
            // returns null.
            var buf = new byte[64];
            int got = 0;

            // 다른 요청의 응답은 txid로 거른다.
            while(got < buf.Length)
            {
                int n = await stream.ReadAsync(buf.AsMemory(got), budget.Token).ConfigureAwait(false);

                if(n == 0)
                    break;

                got += n;

                // Parsing is retried after each read because TCP may deliver the reply in pieces,
                // and a reply with a different txid keeps the loop reading.
                if(ReflectorProtocol.TryParseResponse(buf.AsSpan(0, got), out byte[] tx, out IPEndPoint mapped)
                    && tx.AsSpan().SequenceEqual(txid))
                {
                    return mapped.ToString();
                }
            }

            return null;
        }
        catch(Exception)
        {
            return null; // 시동을 잡지 않는다
        }
    }
}
