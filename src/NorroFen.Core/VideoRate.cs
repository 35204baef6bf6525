namespace NorroFen.Core;

/// <summary>
/// 콘솔이 보내는 목표 프레임 레이트 + 해상도 배율(비율이지 픽셀이 아님). [종류 5][fps][배율%].
/// </summary>
public readonly record struct VideoRate(byte MaxFps, byte ScalePercent)
{
    private const byte Kind = 5;
    private const int Length = 3;
    public byte[] Serialize() => [Kind, MaxFps, ScalePercent];
    public static bool TryParse(ReadOnlySpan<byte> data, out VideoRate rate)
    {
        rate = default;
        // fps must be at least 1, and the scale must be between 1 and 100 percent.
        if (data.Length < Length || data[0] != Kind || data[1] == 0 || data[2] == 0 || data[2] > 100)
            return false;
        rate = new VideoRate(data[1], data[2]);
        return true;
    }
}
