using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace NorroFen.Transport;

/// <summary>
/// 반사 서버(Reflector) 질의의 UDP 경로 — <see cref="TcpReflexiveProbe"/>의 짝. 펀칭에 쓸 소켓으로
/// 요청을 보내 서버가 본 공인 IP:포트를 돌려받는다. 실패·타임아웃·취소는 null.
/// </summary>
public sealed class ServerReflexiveProbe : IReflexiveProbe
{
    /// <summary>응답이 없으면 요청을 다시 보내는 간격 — UDP 요청은 유실될 수 있다.</summary>
    private static readonly TimeSpan ResendInterval = TimeSpan.FromMilliseconds(250);

    private readonly Uri _signalingUrl;

    private ServerReflexiveProbe(Uri signalingUrl) => _signalingUrl = signalingUrl;

    /// <summary>시그널링 서버의 호스트에 있는 반사 서버로 묻는 probe.</summary>
    public static IReflexiveProbe ForSignaling(Uri signalingUrl)
    {
        ArgumentNullException.ThrowIfNull(signalingUrl);
        return new ServerReflexiveProbe(signalingUrl);
    }

    public async Task<string?> ProbeAsync(UdpClient client, TimeSpan timeout, CancellationToken ct)
    {
        using var budget = CancellationTokenSource.CreateLinkedTokenSource(ct);
        budget.CancelAfter(timeout);
        try
        {
            var (host, port) = ReflectorProtocol.FromSignalingUrl(_signalingUrl);
            var target = await ReflectorProtocol.ResolveIPv4Async(host, budget.Token).ConfigureAwait(false);
            if (target is null)
                return null;

            var reflector = new IPEndPoint(target, port);
            var txid = RandomNumberGenerator.GetBytes(ReflectorProtocol.TxIdLength);
            var request = ReflectorProtocol.BuildRequest(txid);
            while (true)
            {
                await client.SendAsync(request, reflector, budget.Token).ConfigureAwait(false);
                using var wait = CancellationTokenSource.CreateLinkedTokenSource(budget.Token);
                wait.CancelAfter(ResendInterval);
                try
                {
                    while (true)
                    {
                        var result = await client.ReceiveAsync(wait.Token).ConfigureAwait(false);
                        // Datagrams from anyone else, or answers to another request, are dropped.
                        if (result.RemoteEndPoint.Equals(reflector)
                            && ReflectorProtocol.TryParseResponse(result.Buffer, out var tx, out var mapped)
                            && tx.AsSpan().SequenceEqual(txid))
                        {
                            return mapped.ToString();
                        }
                    }
                }
                catch (OperationCanceledException) when (!budget.IsCancellationRequested)
                {
                    // 응답 없음 — 요청을 다시 보낸다.
                }
            }
        }
        catch (Exception)
        {
            // Every failure, timeout or cancellation gives null; candidates go on without it.
            return null;
        }
    }
}
