using NorroFen.Core;

namespace NorroFen.Transport;

/// <summary>스트림 하나가 협상을 마쳐 열렸다.</summary>
public sealed class StreamOpenedEventArgs(int streamId, StreamKind kind, bool isSupport) : EventArgs
{
    public int StreamId { get; } = streamId;

    /// <summary>열릴 때의 종류. 뒤의 <see cref="StreamKindChangedEventArgs"/>가 이를 바꾼다.</summary>
    public StreamKind Kind { get; } = kind;

    /// <summary>서버가 paired 상태에 support 표시를 실어 열었는지.</summary>
    public bool IsSupport { get; } = isSupport;
}

/// <summary>열린 스트림의 종류가 바뀌었다(watch ↔ control).</summary>
public sealed class StreamKindChangedEventArgs(int streamId, StreamKind kind) : EventArgs
{
    public int StreamId { get; } = streamId;

    public StreamKind Kind { get; } = kind;
}

/// <summary>스트림에서 복호화한 페이로드 하나.</summary>
public sealed class StreamFrameEventArgs(int streamId, ChannelType channel, byte[] payload) : EventArgs
{
    public int StreamId { get; } = streamId;

    public ChannelType Channel { get; } = channel;

    public byte[] Payload { get; } = payload;
}
