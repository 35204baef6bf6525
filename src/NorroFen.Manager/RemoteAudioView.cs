namespace NorroFen.Manager;

/// <summary>
/// What the remote machine's audio is doing, as the session sees it.
/// </summary>
public enum RemoteAudioView
{
    /// <summary>Resting default — audio was not requested.</summary>
    Off,

    /// <summary>Start requested; awaiting an answer.</summary>
    Waiting,

    /// <summary>The peer is actively streaming audio.</summary>
    On,

    /// <summary>No negotiated audio path.</summary>
    Unsupported,

    /// <summary>The peer found no audio device. Retryable.</summary>
    NoRemoteDevice,

    /// <summary>The peer reported a failure starting the stream.</summary>
    RemoteFailed,

    /// <summary>We have no local playback device.</summary>
    NoLocalDevice,
}
