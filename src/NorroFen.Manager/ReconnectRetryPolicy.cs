namespace NorroFen.Manager;

/// <summary>관리자 GUI 재연결 판단 — 일시적 원격 실패(denied·busy)만 자동 재연결한다.</summary>
internal static class ReconnectRetryPolicy
{
    /// <summary>해당 종료 상태에서 GUI 가 사람 개입 없이 재연결을 시도해도 되는가.</summary>
    public static bool ShouldRetry(string status) =>
        status is "denied" or "busy";
}
