namespace NorroFen.Manager;

/// <summary>두 패널 사이에서 전송을 시작하기 직전에 한 번 계산하는 결과입니다.</summary>
/// <param name="Paths">실제로 보낼 항목의 전체 경로들.</param>
/// <param name="Target">보낼 이름들을 사람이 읽는 형태로 묶은 것.</param>
/// <param name="Error">사용자에게 보여 줄 거절의 이유. 드라이브만 고른 경우에 채워집니다
///     (<see cref="FilePaneLogic.BuildSelection"/>).</param>
public sealed record TransferSelection(
    IReadOnlyList<string> Paths,
    string Target,
    string? Error);
