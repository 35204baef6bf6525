namespace NorroFen.Manager;

// 로그아웃 확인 대화상자 문구. 열린 원격 조종 창이 있으면 그 수와 함께
// 끊긴다고 알린다.
public static class LogoutPrompt
{
    public const string Title = "로그아웃";

    public static string Message(int openSessions)
    {
        // A zero or negative count gives the short question with no session notice.
        if (openSessions <= 0) return "로그아웃하시겠습니까?";
        return $"로그아웃하시겠습니까?\n\n열려 있는 원격 조종 창 {openSessions}개와 진행 중인 파일 전송도 함께 끊깁니다.";
    }
}
