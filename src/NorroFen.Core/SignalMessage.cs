namespace NorroFen.Core;

/// <summary>
/// Signaling payload exchanged through the signaling channel.
/// </summary>
public sealed record SignalMessage(SignalKind Kind, string? Payload);

/// <summary>
/// Envelope for signaling payloads. Includes the source peer ID.
/// </summary>
public sealed class SignalMessageEventArgs : EventArgs
{
    /// <summary>
    /// FromPeerId identifies the sending peer, and Message holds the kind plus an optional payload
    /// that may be null.
    /// </summary>
    public SignalMessageEventArgs(string fromPeerId, SignalMessage message)
    {
        FromPeerId = fromPeerId;
        Message = message;
    }

    public string FromPeerId { get; }

    public SignalMessage Message { get; }
}

/// <summary>
/// Transport connection state changed notification.
/// </summary>
public sealed class TransportStateChangedEventArgs : EventArgs
{
    /// <summary>
    /// Mode tells which connection path changed, and IsConnected gives its new state.
    /// </summary>
    public TransportStateChangedEventArgs(ConnectMode mode, bool isConnected)
    {
        Mode = mode;
        IsConnected = isConnected;
    }

    public ConnectMode Mode { get; }

    public bool IsConnected { get; }
}

/// <summary>
/// Data received from a specific channel.
/// </summary>
public sealed class ChannelDataEventArgs : EventArgs
{
    /// <summary>
    /// Payload is a ReadOnlyMemory view that this class stores as given, without copying the bytes.
    /// </summary>
    public ChannelDataEventArgs(ChannelType channel, ReadOnlyMemory<byte> payload)
    {
        Channel = channel;
        Payload = payload;
    }

    public ChannelType Channel { get; }

    public ReadOnlyMemory<byte> Payload { get; }
}
