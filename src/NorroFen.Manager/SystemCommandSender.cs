using NorroFen.Client;
using NorroFen.Core;
using NorroFen.Security;
using NorroFen.Transport;

namespace NorroFen.Manager;

/// <summary>
/// 한 번만 쓰고 끊는 system 명령 송신기. 카드마다 RemoteSession을 만들지 않고
/// 링크 하나로 명령을 보내고 응답을 기다린다. 만든 링크는 항상 닫는다.
/// </summary>
public static class SystemCommandSender
{
    /// <summary>
    /// Default reply timeout when the caller passes no replyWait.
    /// </summary>
    internal static readonly TimeSpan ReplyWait = TimeSpan.FromSeconds(10);

    public static async Task<SystemCommandOutcome> SendAsync(
        Uri signalingUrl, int slot, string? authToken, IKeyExchange keyExchange, IAeadCipher cipher,
        SystemAction action, TimeSpan? replyWait = null, CancellationToken cancellationToken = default)
    {
        await using var link = new RemoteLink(signalingUrl, keyExchange, cipher);
        // 응답을 놓치지 않도록 연결 전에 받을 통로부터 세운다.
        var replied = new TaskCompletionSource<SystemCommandResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Only a reply for the same action completes the wait; other channels and unparsable
        // payloads are ignored.
        link.FrameReceived += (_, e) =>
        {
            if (e.Channel != ChannelType.SystemCommand) return;
            if (!SystemCommandReply.TryParse(e.Payload.Span, out var reply)) return;
            // TrySetResult keeps the first matching reply and ignores later duplicates.
            if (reply.Action == action) replied.TrySetResult(reply.Result);
        };
        // The frame handler is attached before connecting so a fast reply cannot arrive unheard.
        await link.ConnectAsync(PeerRole.Console, slot, authToken, null, UpdateService.ResolveAppVersion(), LinkMode.Control, cancellationToken).ConfigureAwait(false);
        await link.SendAsync(ChannelType.SystemCommand,
            new SystemCommand(action).Serialize(), cancellationToken).ConfigureAwait(false);
        try
        {
            // Cancellation is not caught here and propagates; only the timeout becomes NoReply.
            var result = await replied.Task.WaitAsync(replyWait ?? ReplyWait, cancellationToken).ConfigureAwait(false);
            // Any result other than Accepted counts as Failed.
            return result == SystemCommandResult.Accepted ? SystemCommandOutcome.Accepted : SystemCommandOutcome.Failed;
        }
        catch (TimeoutException)
        {
            return SystemCommandOutcome.NoReply;
        }
    }
}
