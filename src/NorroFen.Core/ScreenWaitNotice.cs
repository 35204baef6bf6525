namespace NorroFen.Core;

/// <summary>
/// 호스트가 첫 화면을 기다리는지(모니터 절전 등) 알린다. [종류 11][상태 1] — 제어 채널.
/// </summary>
public static class ScreenWaitNotice
{
    private const byte Kind = 11;
    private const int Length = 2;

    public static bool TryParse(ReadOnlySpan<byte> data, out ScreenWaitState state)
    {
        state = default;
        if (data.Length < Length || data[0] != Kind || !Enum.IsDefined((ScreenWaitState)data[1]))
            return false;
        state = (ScreenWaitState)data[1];
        return true;
    }
}
