namespace NorroFen.Transport;

/// <summary>
/// 두 개의 UDP 링크(§4.1). Control=마우스/키보드/제어 과부하, Preview=화면 스트림.
/// </summary>
public enum LinkMode
{
    /// <summary>
    /// Input and control traffic stays apart from the heavier Preview screen stream.
    /// </summary>
    Control,
    Preview,
}
