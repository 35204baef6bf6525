namespace NorroFen.Clipboard;

/// <summary>다른 프로그램이 클립보드를 써서 여는 데 실패했다(재시도 소진).</summary>
public sealed class ClipboardUnavailableException : Exception
{
    /// <summary>
    /// The parameterless form carries a fixed Korean user-facing message.
    /// </summary>
    public ClipboardUnavailableException() : base("클립보드를 다른 프로그램이 쓰고 있습니다.") { }
    public ClipboardUnavailableException(string message) : base(message) { }
    public ClipboardUnavailableException(string message, Exception innerException) : base(message, innerException) { }
}
