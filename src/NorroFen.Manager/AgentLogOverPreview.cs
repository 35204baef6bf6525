using NorroFen.Client;
using NorroFen.Core;
using NorroFen.Security;
using NorroFen.Transport;

namespace NorroFen.Manager;

/// <summary>설정의 에이전트 진단 로그 보기 전용 단발 연결. 터널만 맺고 진단 요청·응답을 주고받은
/// 뒤 닫는다.</summary>
public static class AgentLogOverPreview
{
    public static async Task<AgentLogReply?> FetchAsync(
        Uri signalingUrl, int slot, string authToken,
        IKeyExchange keyExchange, IAeadCipher cipher,
        int daysAgo, TimeSpan? replyWait = null, CancellationToken cancellationToken = default)
    {
        // The link is disposed when this method returns, whether the reply came, timed out or
        // failed.
        await using var link = new RemoteLink(signalingUrl, keyExchange, cipher);
        var fetcher = new AgentLogFetcher((payload, ct) => link.SendAsync(ChannelType.Log, payload, ct));
        // The handler is attached before connecting so a reply cannot arrive before anyone is
        // listening.
        link.FrameReceived += (_, e) =>
        {
            if (e.Channel == ChannelType.Log) fetcher.TryComplete(e.Payload.Span);
        };
        // A link that closes before the reply ends the wait at once instead of at the timeout.
        link.Closed += (_, _) => fetcher.CancelAll();
        // Preview mode sets up only the tunnel; the agent reply is read from the Log channel.
        await link.ConnectAsync(PeerRole.Console, slot, authToken, null, UpdateService.ResolveAppVersion(), LinkMode.Preview, cancellationToken).ConfigureAwait(false);
        // Replies are capped at 4 MiB (4,194,304 bytes).
        return await fetcher.FetchAsync(daysAgo, 4 * 1024 * 1024, replyWait ?? AgentLogFetcher.DefaultTimeout, cancellationToken).ConfigureAwait(false);
    }
}
