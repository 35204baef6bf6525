using System.Globalization;

namespace NorroFen.Manager;

/// <summary>
/// 화면 갱신주기(ms)의 기본값·범위·칸과 표시 글을 한곳에 모읍니다.
/// </summary>
public static class PreviewRefresh
{
    /// <summary>기본 화면 간격입니다.</summary>
    public const int Default = 1000;
    public const int Min = 100;
    public const int Max = 5000;

    /// <summary>
    /// 슬라이더의 한 칸(ms).
    /// </summary>
    public const int Step = 100;

    public const int HighLoadMs = 100;

    /// <summary>
    /// 구형 에이전트에게 화면을 요청하는 최소 간격(ms).
    /// </summary>
    public const int LegacyAgentMinMs = 500;

    /// <summary>
    /// 저장된 값을 가장 가까운 칸으로 맞추고 범위 안으로 자릅니다.
    /// 0 이하는 "정한 값이 없다"이므로 기본값으로 한다.
    /// </summary>
    public static int Normalize(int value)
    {
        if (value <= 0)
        {
            return Default;
        }

        // Rounds to the nearest 100 ms, with halves going up: 150 becomes 200 and 149 becomes 100.
        // The result is then clamped, so 7000 becomes 5000.
        var steps = (int)Math.Round(value / (double)Step, MidpointRounding.AwayFromZero);
        return Math.Clamp(steps * Step, Min, Max);
    }

    /// <summary>눈금·표시글. 값에 따라 글이 바뀐다.</summary>
    public static string Label(int value) => (value / 1000.0).ToString("0.#", CultureInfo.InvariantCulture) + "초마다";

    /// <summary>워치독 주기. 갱신주기의 절반을 50~250ms 로 자른다.</summary>
    public static int TickMs(int intervalMs) => Math.Clamp(intervalMs / 2, 50, 250);
}
