namespace NorroFen.Manager;

/// <summary>
/// 카드 한 줄에 놓는 개수. 이 값으로 카드 폭을 직접 정한다.
/// </summary>
public static class TilesPerRow
{
    public const int Default = 4;

    public const int Min = 2;

    public const int Max = 8;

    /// <summary>카드 폭의 하한.</summary>
    public const double MinTileWidth = 80;

    /// <summary>0 이하면 <see cref="Default"/>, 범위 밖이면 한도로 맞춘다.</summary>
    public static int Normalize(int value) => value > 0 ? Math.Clamp(value, Min, Max) : Default;

    /// <summary>
    /// The step is applied to the normalized value, so 0 starts from Default: Step(0, 1) gives 5.
    /// </summary>
    public static int Step(int value, int delta) => Math.Clamp(Normalize(value) + delta, Min, Max);

    /// <summary>
    /// Returns null for blank or non-numeric text; numbers outside the range, including zero and
    /// negatives, are clamped, unlike Normalize.
    /// </summary>
    public static int? Parse(string? text)
        => int.TryParse(text?.Trim(), System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture, out var value)
            ? Math.Clamp(value, Min, Max) : null;

    public static string Label(int value) => $"한 줄에 {value}개";

    /// <summary>콤보 목록. 많이 놓는 쪽부터.</summary>
    public static IReadOnlyList<int> Presets { get; } = [.. Enumerable.Range(Min, Max - Min + 1).Reverse()];

    /// <summary>
    /// 한 줄에 놓을 카드의 폭과 높이. Width는 <c>Math.Floor</c>로 내려 둔다 —
    /// 카드 폭의 합이 주어진 폭을 넘지 않아야 수평 스크롤이 생기지 않는다.
    /// 높이는 폭의 9:16으로 계산한다.
    /// </summary>
    public static (double Width, double Height) Size(double availableWidth, int perRow)
    {
        // For a width of 1000 and 3 per row, the width is 333 and the height round(187.3) = 187.
        var n = Normalize(perRow);
        // Non-finite or non-positive widths fall back to MinTileWidth, so the card never collapses
        // to zero.
        var width = Math.Max(
            double.IsFinite(availableWidth) && availableWidth > 0 ? Math.Floor(availableWidth / n) : 0,
            MinTileWidth);
        return (width, Math.Round(width * 9 / 16));
    }
}
