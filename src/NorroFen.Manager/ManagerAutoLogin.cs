namespace NorroFen.Manager;

// 자동 로그인을 시도할지 정한다. 건너뛰기 인수가 있으면 시도하지 않고,
// 없으면 사용자 설정을 따른다.
public static class ManagerAutoLogin
{
    /// <summary>
    /// The skip argument wins even when auto login is enabled.
    /// </summary>
    public static bool ShouldTry(bool skipAutoLoginArg, bool autoLoginEnabled)
        => !skipAutoLoginArg && autoLoginEnabled;
}
