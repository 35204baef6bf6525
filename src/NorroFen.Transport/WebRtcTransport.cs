/*
 * Implements ITransport, exposing the connection mode and state read-only to callers along with
 * events for state changes and incoming channel data.
 */
using NorroFen.Core;

namespace NorroFen.Transport;

/// <summary>
/// ITransport의 1차 구현(결정 #4). WebRTC DataChannel로 구현한다.
/// 현재는 계약 시그니처만 제공한다.
/// </summary>
public sealed class WebRtcTransport : ITransport
{
    public ConnectMode Mode { get; private set; }
    public bool IsConnected { get; private set; }

    public event EventHandler<TransportStateChangedEventArgs>? StateChanged;
    public event EventHandler<ChannelDataEventArgs>? DataReceived;

    public Task ConnectAsync(PeerInfo remotePeer, CancellationToken cancellationToken = default)
    {
        throw new NotImplementedException("TODO(P0): WebRTC ICE/DTLS 핸드셰이크 구현. Mode는 ICE 선택 후보에 따라 Direct/Punch/Relay로 설정.");
    }

    public ValueTask SendAsync(ChannelType channel, ReadOnlyMemory<byte> payload,
        CancellationToken cancellationToken = default)
    {
        throw new NotImplementedException("TODO(P0): DataChannel 전송 구현.");
    }

    /// <summary>
    /// Completes immediately because the class holds nothing that needs releasing.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        return ValueTask.CompletedTask;
    }
}
