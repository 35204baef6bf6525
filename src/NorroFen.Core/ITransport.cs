/*
 * Peer data link: ConnectAsync to a PeerInfo, then send byte payloads tagged by ChannelType;
 * incoming data and state changes arrive as events.
 */
namespace NorroFen.Core;

public interface ITransport : IAsyncDisposable
{
    ConnectMode Mode { get; }
    bool IsConnected { get; }
    event EventHandler<TransportStateChangedEventArgs>? StateChanged;
    event EventHandler<ChannelDataEventArgs>? DataReceived;
    Task ConnectAsync(PeerInfo remotePeer, CancellationToken cancellationToken = default);
    ValueTask SendAsync(ChannelType channel, ReadOnlyMemory<byte> payload, CancellationToken cancellationToken = default);
}
