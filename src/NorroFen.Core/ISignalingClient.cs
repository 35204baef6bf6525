/*
 * Signaling link contract: connect with an auth token, send a SignalMessage to a peer id, receive
 * through MessageReceived.
 */
namespace NorroFen.Core;

public interface ISignalingClient : IAsyncDisposable
{
    bool IsConnected { get; }
    event EventHandler<SignalMessageEventArgs>? MessageReceived;

    Task ConnectAsync(string authToken, CancellationToken cancellationToken = default);

    Task SendAsync(string targetPeerId, SignalMessage message, CancellationToken cancellationToken = default);
}
