namespace NorroFen.Transport;

/// <summary>
/// 바이너리 스트림 종류(§7.4). 0=제어, 1=미리보기, 2=관전.
/// </summary>
public enum StreamKind
{
    /// <summary>
    /// These numbers travel as stream identifiers, so they must not be renumbered.
    /// </summary>
    Control = 0,
    Preview = 1,
    Watch = 2,
}
