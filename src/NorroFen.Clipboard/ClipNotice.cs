namespace NorroFen.Clipboard;

/// <summary>앱이 로컬에 보여 줄 알림.</summary>
public sealed record ClipNotice(ClipNoticeKind Kind, string Text);
