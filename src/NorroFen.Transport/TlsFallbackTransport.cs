/*
 * Placeholder ITransport whose connect and send throw NotSupportedException. Because of this, Mode
 * and IsConnected keep their defaults, StateChanged and DataReceived are never raised, and
 * disposing completes at once without releasing anything.
 */
using NorroFen.Core;

namespace NorroFen.Transport;

/// <summary>TLS1.3 릴레이 폴백 (ADR-001,009,010). 아직 연결·전송을 지원하지 않는 스켈레톤.</summary>
public sealed class TlsFallbackTransport : ITransport
{
    public ConnectMode Mode { get; private set; }
    public bool IsConnected { get; private set; }

    public event EventHandler<TransportStateChangedEventArgs>? StateChanged;
    public event EventHandler<ChannelDataEventArgs>? DataReceived;

    public Task ConnectAsync(PeerInfo remotePeer, CancellationToken cancellationToken = default)
        => throw new NotSupportedException("TLS1.3 SslStream 연결 및 상호 인증은 아직 지원되지 않습니다.");

    public ValueTask SendAsync(ChannelType channel, ReadOnlyMemory<byte> payload, CancellationToken cancellationToken = default)
        => throw new NotSupportedException("프레이밍 전송은 아직 지원되지 않습니다.");

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
