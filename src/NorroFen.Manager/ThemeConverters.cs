/*
 * Two one-way WPF value converters for bindings: one shows an element only when the bound value is
 * null, the other picks one of two brushes set as properties, based on the bound flag. Both throw
 * on ConvertBack, so their bindings must stay one-way.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace NorroFen.Manager;

/// <summary>
/// 값이 null 이면 Visible, 값이 있으면 Collapsed.
/// </summary>
[ValueConversion(typeof(object), typeof(System.Windows.Visibility))]
public sealed class NullToVisibleConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value == null ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>경로 목록 점의 연결 여부(bool → 브러시 프로퍼티).</summary>
[ValueConversion(typeof(bool), typeof(System.Windows.Media.Brush))]
public sealed class OnlineToBrushConverter : IValueConverter
{
    /// <summary>
    /// Set in XAML where the converter is declared; the converter never creates brushes itself.
    /// </summary>
    public System.Windows.Media.Brush? Online { get; set; }
    public System.Windows.Media.Brush? Offline { get; set; }

    /// <summary>
    /// Only a boxed true selects Online; false, null or any non-bool value selects Offline, and an
    /// unset brush property comes back as null.
    /// </summary>
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is true ? Online! : Offline!;

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
