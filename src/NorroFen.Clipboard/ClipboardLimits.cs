/*
 * Size and time limits for clipboard text and file lists; each value can be overridden through an
 * initializer, and Default carries the stock values.
 */
namespace NorroFen.Clipboard;

/// <summary>클립보드·파일 목록 크기 제한.</summary>
public sealed class ClipboardLimits
{
    /// <summary>
    /// 1024 * 1024 is 1,048,576 bytes.
    /// </summary>
    public int MaxTextBytes { get; init; } = 1024 * 1024;
    public int MaxFileItems { get; init; } = 2_000;
    public long MaxFileBytes { get; init; } = 500L * 1024 * 1024;
    public TimeSpan RequestTimeout { get; init; } = TimeSpan.FromSeconds(15);
    public TimeSpan SendTimeout { get; init; } = TimeSpan.FromSeconds(5);
    public static ClipboardLimits Default { get; } = new();
}
