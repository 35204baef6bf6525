namespace NorroFen.Manager;

// 로그 창에 보여 줄 로그 본문 한 쪽. 잘렸는지와 읽기 문제를 함께 담는다.
internal sealed record LogPage(string Text, bool Truncated, string? Problem = null);
