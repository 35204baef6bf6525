namespace NorroFen.Manager;

/// <summary>
/// Outcome of a remote system command:
///   Accepted — the remote confirmed the command.
///   Failed   — refused or timed out.
///   NoReply  — the outcome could not be confirmed.
/// </summary>
public enum SystemCommandOutcome
{
    Accepted,
    Failed,
    /// <summary>
    /// Unlike Failed, the command may still have run remotely.
    /// </summary>
    NoReply,
}
