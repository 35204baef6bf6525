namespace NorroFen.Manager;

/// <summary>
/// 재접속 실패를 알릴지 정한다. 창이 닫히지 않았고, 되돌림을 시작할 때의 Slot과 전환 차수가
/// 지금과 같을 때만 알린다.
/// </summary>
internal static class VideoFallbackPolicy
{
    /// <summary>
    /// A stale failure from an earlier slot or switch, or for a closed window, is suppressed.
    /// </summary>
    public static bool ShouldShowReconnectFailure(bool closed, int fallbackSlot, int currentSlot, int fallbackSwitch, int currentSwitch)
        => !closed && fallbackSlot == currentSlot && fallbackSwitch == currentSwitch;
}
