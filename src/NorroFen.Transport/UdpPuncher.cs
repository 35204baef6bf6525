using System.Net;
using System.Net.Sockets;

namespace NorroFen.Transport;

/// <summary>
/// 양쪽 probe 교환(ARCHITECTURE.md §3.4). 소켓은 호출부가 소유한다 — 여기서 찾은 경로의
/// 소켓을 그대로 핸드셰이크와 암호화된 전송에 이어 쓴다.
/// </summary>
public static class UdpPuncher
{
    /// <summary>probe를 보낼 상대 후보 endpoint 수의 상한.</summary>
    public const int MaxTargets = 16;

    /// <summary>기본 probe 간격 — 후보마다 초당 10회.</summary>
    public static readonly TimeSpan DefaultProbeInterval = TimeSpan.FromMilliseconds(100);

    /// <summary>
    /// 경로가 확인된 뒤 선택된 상대에게 probe-ack를 몇 번 더 보내는지 — 한 번 보낸 ack가
    /// 유실돼도 상대가 경로를 확인할 수 있게.
    /// </summary>
    private const int TrailingAcks = 3;

    /// <summary>
    /// 일치하는 probe-ack가 돌아온 상대 endpoint를 돌려준다. 후보가 하나도 없거나 예산이
    /// 만료되면 null, 호출부의 취소는 <see cref="OperationCanceledException"/>.
    /// </summary>
    /// <returns>성공한 상대 경로, 실패하면 null.</returns>
    public static async Task<IPEndPoint?> PunchAsync(
        UdpClient client,
        IReadOnlyList<string> remoteCandidates,
        byte[] token,
        TimeSpan timeout,
        TimeSpan probeInterval,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(client);
        ArgumentNullException.ThrowIfNull(remoteCandidates);
        ArgumentNullException.ThrowIfNull(token);

        var targets = new List<IPEndPoint>();
        foreach (var text in remoteCandidates)
        {
            if (UdpSockets.TryParseEndpoint(text, out var endPoint))
            {
                targets.Add(endPoint);
                // Candidates past the cap are ignored, bounding probes to 16 per interval.
                if (targets.Count == MaxTargets)
                {
                    break;
                }
            }
        }

        if (targets.Count == 0)
        {
            return null;
        }

        var probe = UdpDatagram.Build(UdpDatagramType.Probe, token);
        var probeAck = UdpDatagram.Build(UdpDatagramType.ProbeAck, token);

        using var lifetime = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The linked source ends on either the caller's cancel or the timeout; the filter below
        // tells the two apart.
        lifetime.CancelAfter(timeout);

        var senderTask = SendProbesAsync(client, targets, probe, probeInterval, lifetime.Token);

        IPEndPoint? selected = null;
        try
        {
            try
            {
                while (!lifetime.IsCancellationRequested)
                {
                    UdpReceiveResult result;
                    try
                    {
                        result = await client.ReceiveAsync(lifetime.Token).ConfigureAwait(false);
                    }
                    catch (SocketException)
                    {
                        // Windows: 이미 사라진 상대가 남긴 ICMP 포트-도달 불가가 다음 수신을
                        // 던진다 — 하나의 거절이 교환 전체를 끊어서는 안 된다.
                        continue;
                    }

                    if (!UdpDatagram.TryParse(result.Buffer, out var type, out var payload)
                        || !PunchToken.Matches(payload.Span, token))
                    {
                        continue;
                    }

                    // Answering probes lets the peer confirm a path even when our own probes to it
                    // were lost.
                    if (type == UdpDatagramType.Probe)
                    {
                        // 상대의 probe가 도착했으므로 그 source로 probe-ack를 돌려보내 상대가
                        // 경로를 확인하게 한다.
                        await TrySendAsync(client, probeAck, result.RemoteEndPoint, lifetime.Token).ConfigureAwait(false);
                        continue;
                    }

                    if (type == UdpDatagramType.ProbeAck)
                    {
                        // 첫 probe-ack를 보낸 상대로 수렴한다(ARCHITECTURE.md §3.4).
                        selected = result.RemoteEndPoint;
                        // The first valid ack wins, even from an address outside the candidate
                        // list, e.g. a port remapped by a router.
                        break;
                    }
                }
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                // 자체 예산 만료는 타임아웃이다 — 호출부가 Relay로 내려간다.
            }
        }
        finally
        {
            await lifetime.CancelAsync().ConfigureAwait(false);
            // The sender must finish before the socket goes back to the caller for the handshake.
            await senderTask.ConfigureAwait(false);
        }

        if (selected is null)
        {
            return null;
        }

        // 선택된 경로로 probe-ack를 몇 번 더 보낸다 — 단발이면 유실에 약하다.
        for (var i = 0; i < TrailingAcks; i++)
        {
            // CancellationToken.None is used because the lifetime token is already cancelled here.
            await TrySendAsync(client, probeAck, selected, CancellationToken.None).ConfigureAwait(false);
        }

        return selected;
    }

    private static async Task SendProbesAsync(
        UdpClient client,
        List<IPEndPoint> targets,
        byte[] probe,
        TimeSpan interval,
        CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                foreach (var endPoint in targets)
                {
                    await TrySendAsync(client, probe, endPoint, ct).ConfigureAwait(false);
                }

                await Task.Delay(interval, ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>소켓이 사라진 쪽으로 보낸 probe는 Windows ICMP 거절로 되돌아와 던져진다 —
    /// 한 후보의 거절은 다른 후보 시도를 멈추는 신호가 아니다(ARCHITECTURE.md §3.4).</summary>
    private static async Task TrySendAsync(UdpClient client, byte[] datagram, IPEndPoint to, CancellationToken ct)
    {
        try
        {
            await client.SendAsync(datagram, to, ct).ConfigureAwait(false);
        }
        catch (SocketException)
        {
        }
        catch (ObjectDisposedException)
        {
            // 소유자가 닫은 소켓 — 취소 경로가 바로 이어진다.
        }
    }
}
