using NorroFen.Core;

namespace NorroFen.Transport;

/// <summary>
/// 직결/펀치가 확정된 피어와의 UDP 채널 약속(결정 #10·#13).
/// ConnectionManager가 DataChannel 대신 이 채널로 프레임을 나르고,
/// Control 링크 실패 시 Preview 링크를 그대로 대체할 수 있도록 채널만 쓰는 인터페이스다.
/// </summary>
public interface IDirectLink : IAsyncDisposable
{
    /// <summary>수신 프레임(Control 또는 Preview).</summary>
    event EventHandler<ChannelDataEventArgs> FrameReceived;

    /// <summary>채널 종료(상대 소멸·타임아웃 3회·내가 닫음).</summary>
    event EventHandler? Closed;

    /// <summary>
    /// This turns false once Closed has been raised.
    /// </summary>
    bool IsConnected { get; }

    /// <summary>Direct(원격=공인) 또는 Punch(NAT 관통).</summary>
    ConnectMode Mode { get; }

    /// <summary>
    /// One link carries both Control and Preview frames, and the channel argument picks which.
    /// </summary>
    Task SendAsync(ChannelType channel, ReadOnlyMemory<byte> payload,
        CancellationToken ct = default);
}
