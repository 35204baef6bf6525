namespace NorroFen.Clipboard;

/// <summary>클립보드에 지원하는 내용. 그 밖의 형식은 종류만 알린다.</summary>
public sealed record ClipboardSnapshot(ClipboardContentKind Kind, string Text, IReadOnlyList<string> Files)
{
    /// <summary>
    /// Empty and Other both carry empty text and no files, so callers must tell them apart by Kind.
    /// </summary>
    public static ClipboardSnapshot Empty { get; } = new(ClipboardContentKind.Empty, string.Empty, Array.Empty<string>());
    public static ClipboardSnapshot Other { get; } = new(ClipboardContentKind.Other, string.Empty, Array.Empty<string>());
    public static ClipboardSnapshot OfText(string text) => new(ClipboardContentKind.Text, text, Array.Empty<string>());
    public static ClipboardSnapshot OfFiles(IReadOnlyList<string> files) => new(ClipboardContentKind.Files, string.Empty, files);
}

/// <summary>클립보드 변경 이벤트 정보. <see cref="OwnWrite"/>가 true면 이 앱이 방금 쓴 변경.</summary>
public sealed class ClipboardChangedEventArgs : EventArgs
{
    public ClipboardChangedEventArgs(bool ownWrite) => OwnWrite = ownWrite;
    public bool OwnWrite { get; }
}
