using System.Windows;

namespace NorroFen.Manager;

/// <summary>
/// Validation of a saved frame before it is applied — a window restored fully off-screen is
/// a window the user believes is gone.
///
/// All logic: it takes the usable screen as a Rect and says whether what remains is
/// worth restoring. Null means "let the platform place it".
/// </summary>
public static class WindowPlacement
{
    /// <summary>Offset between windows opened from identical bounds.</summary>
    public const double CascadeStep = 28;

    /// <summary>
    /// Height of the strip tested in Fit. At least 16 of its 32 must be on screen.
    /// </summary>
    private const double TitleBarHeight = 32;
    private const double MinGrabWidth = 100;

    /// <summary>
    /// The saved frame, shrunk to the screen, or null if too little of it would be reachable to trust.
    /// The bar is deliberately loose: at least a 100pt stretch of title bar, 16pt high, on screen.
    /// </summary>
    public static WindowBounds? Fit(WindowBounds? saved, Rect screen)
    {
        // NaN, infinite or non-positive sizes can't be placed, so the platform decides.
        if (saved is null
            || !double.IsFinite(saved.Left) || !double.IsFinite(saved.Top)
            || !double.IsFinite(saved.Width) || !double.IsFinite(saved.Height)
            || saved.Width <= 0 || saved.Height <= 0)
            return null;

        // Shrink an oversized frame but never move it — open at its top-left.
        var fitted = saved with
        {
            Width = Math.Min(saved.Width, screen.Width),
            Height = Math.Min(saved.Height, screen.Height),
        };

        // The check intersects the top *strip* (the only grab target),
        // so a tall sliver of window left on-screen can't pass it off as reachable.
        var strip = new Rect(fitted.Left, fitted.Top, fitted.Width, TitleBarHeight);
        // With no overlap the strip becomes Rect.Empty.
        strip.Intersect(screen);
        // A frame whose left edge sits 60 beyond the screen's right minus 60 leaves a 60-wide
        // strip, which is under 100, so it returns null.
        return strip.IsEmpty || strip.Width < MinGrabWidth || strip.Height < 16 ? null : fitted;
    }

    /// <summary>
    /// The cascade origin for a window opened from <paramref name="bounds"/>, stepping by
    /// <see cref="CascadeStep"/> and wrapping back to the start rather than walking off-screen.
    /// </summary>
    public static WindowBounds Cascade(WindowBounds bounds, int index, Rect screen)
    {
        ArgumentNullException.ThrowIfNull(bounds);
        // Whole steps left before the right or bottom edge overruns. A right edge at 1800 on a
        // 1920 screen gives floor(120/28) = 4. The smaller of the two axes wins.
        var maxSteps = Math.Min(
            Math.Floor((screen.Right - (bounds.Left + bounds.Width)) / CascadeStep),
            Math.Floor((screen.Bottom - (bounds.Top + bounds.Height)) / CascadeStep));
        // A frame that already overruns gives 0 steps, so every index opens at the original spot.
        var steps = (int)Math.Max(0, Math.Min(maxSteps, double.MaxValue));
        // A negative index counts as 0. With 4 steps, index 5 wraps to 0 and index 6 to 1.
        var offset = Math.Max(0, index) % (steps + 1);
        return bounds with
        {
            Left = bounds.Left + offset * CascadeStep,
            Top = bounds.Top + offset * CascadeStep,
        };
    }
}
