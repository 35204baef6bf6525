namespace NorroFen.Manager;

/// <summary>Manager를 종료할 때 보여 주는 확인 문구.</summary>
public static class ExitPrompt
{
    public const string Title = "LandaRia Manager 종료";

    /// <summary>
    /// <paramref name="openSessions"/>가 0 이하면 함께 끊기는 것에 대한 줄은 빠진다.
    /// </summary>
    public static string Message(int openSessions) => openSessions <= 0
        ? "LandaRia Manager 를 종료하시겠습니까?"
        : "LandaRia Manager 를 종료하시겠습니까?\n\n"
          + $"열려 있는 원격 조종 창 {openSessions}개와 진행 중인 파일 전송도 함께 끊깁니다.";
}
