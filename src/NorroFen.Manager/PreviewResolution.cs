namespace NorroFen.Manager;

/// <summary>
/// 전송 해상도의 한 칸. 화면 크기 비율과 JPEG 품질을 묶는다.
/// </summary>
public sealed record PreviewResolutionLevel(int Level, string Name, double SizeFactor, int JpegQuality);

public static class PreviewResolution
{
    /// <summary>기본은 두 번째 칸(보통)이다.</summary>
    public const int Default = 1;

    /// <summary>네 칸. 낮을수록 화면이 작고 흐릿해져 전송량이 줄고, 높을수록 또렷해지는 대신 무거워진다.</summary>
    public static IReadOnlyList<PreviewResolutionLevel> Presets { get; } =
    [
        new(0, "낮음", 0.50, 50),
        new(1, "보통", 1.00, 60),
        new(2, "높음", 1.00, 80),
        new(3, "최고", 1.00, 95),
    ];

    /// <summary>
    /// Out-of-range levels clamp to the nearest preset: -1 gives 0 and 9 gives 3. Get therefore
    /// never indexes outside Presets.
    /// </summary>
    public static int Normalize(int level) => Math.Clamp(level, 0, Presets.Count - 1);

    public static PreviewResolutionLevel Get(int level) => Presets[Normalize(level)];
}
