namespace NorroFen.Manager;

/// <summary>
/// Which kind of window a restored one was, so each keeps its own saved frame.
/// </summary>
public enum WindowRole
{
    /// <summary>
    /// Each value keys its own saved frame.
    /// </summary>
    Main,
    Session,
}
