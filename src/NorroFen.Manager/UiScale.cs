/*
 * Snaps a requested scale to the nearest preset, labels it as a percentage, and applies it to an
 * element's LayoutTransform. A value within 0.001 of 1 uses the identity transform.
 */
using System.Windows;
using System.Windows.Media;
using NorroFen.Client;

namespace NorroFen.Manager;

/// <summary>
/// 화면 배율. 글자만이 아니라 레이아웃째로 키운다(LayoutTransform).
/// </summary>
public static class UiScale
{
    public const double Default = 1;

    public static IReadOnlyList<double> Presets { get; } = [0.7, 0.8, 0.9, 1, 1.1, 1.25, 1.5, 1.75, 2];

    /// <summary>
    /// Non-finite or non-positive values give Default. Otherwise the nearest preset wins, so 1.2
    /// becomes 1.25 (0.05 away, against 0.1 from 1.1).
    /// </summary>
    public static double Normalize(double value)
        => double.IsFinite(value) && value > 0
            ? Presets.MinBy(p => Math.Abs(p - value))
            : Default;

    /// <summary>
    /// For example, 1.25 gives "125%".
    /// </summary>
    public static string Label(double value)
        => FormattableString.Invariant($"{Math.Round(value * 100)}%");

    /// <summary>1배면 변환을 걸지 않는다.</summary>
    public static void Apply(FrameworkElement root, double scale)
    {
        ArgumentNullException.ThrowIfNull(root);
        root.LayoutTransform = Math.Abs(scale - 1) < 0.001
            ? Transform.Identity
            : new ScaleTransform(scale, scale);
    }
}
