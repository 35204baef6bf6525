namespace NorroFen.Manager;

/// <summary>
/// Where a failure came from, so controls mirror the channel that failed instead of coalescing all
/// faults into one session card. Local failures (OS/device) and remote failures (peer refusal or 'no
/// device') have different recovery owners.
/// </summary>
public enum PaneErrorSource
{
    /// <summary>Whole-connection failure.</summary>
    Session,

    /// <summary>A queued file action (e.g. upload) failed.</summary>
    Transfer,

    /// <summary>OUR side: e.g. no output device, decoder could not initialize.</summary>
    Local,

    /// <summary>THEIR side: peer failed, refused, or reported no device.</summary>
    Remote,
}
