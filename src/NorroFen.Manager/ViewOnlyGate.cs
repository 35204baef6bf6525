using System.Threading;

namespace NorroFen.Manager;

/// <summary>
/// The single source of truth for "is the local user only viewing this session".
/// Input, direct upgrades, file transfer and clipboard all consult it.
/// </summary>
public sealed class ViewOnlyGate
{
    /// <summary>
    /// Holds 0 or 1 as an int so Interlocked.Exchange can swap it.
    /// </summary>
    private int _viewOnly;

    /// <summary>Raised on the thread that called <see cref="Set"/>, only when the value changes.</summary>
    public event EventHandler<bool>? Changed;

    public bool IsViewOnly => Volatile.Read(ref _viewOnly) != 0;

    /// <summary>Forwarded input. Files and the clipboard are governed by AllowsFileTransfer / AllowsClipboard below.</summary>
    public bool AllowsInput => !IsViewOnly;

    /// <summary>Direct connection upgrades are suppressed while only viewing.</summary>
    public bool AllowsDirectUpgrade => !IsViewOnly;

    /// <summary>Queueing a transfer is suppressed while only viewing.</summary>
    public bool AllowsFileTransfer => !IsViewOnly;

    /// <summary>Clipboard sharing is suppressed while only viewing.</summary>
    public bool AllowsClipboard => !IsViewOnly;

    public void Set(bool viewOnly)
    {
        var value = viewOnly ? 1 : 0;
        // Exchange returns the old value. Setting the current value again raises nothing, even
        // when two calls race.
        if (Interlocked.Exchange(ref _viewOnly, value) != value)
            Changed?.Invoke(this, viewOnly);
    }
}
