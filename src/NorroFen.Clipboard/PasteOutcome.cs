namespace NorroFen.Clipboard;

/// <summary>불러오기의 바깥쪽 결과. <see cref="Ready"/>가 true면 클립보드를 붙여 넣어도 된다.</summary>
public sealed record PasteOutcome(bool Ready, string Message);
