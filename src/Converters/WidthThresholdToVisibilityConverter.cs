/*
 * Shows or hides an element by comparing a width against the threshold in the parameter. Any input
 * it can't use, such as a non-double value, a missing or malformed parameter or an unknown
 * keyword, gives Collapsed.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace BraroFen.Converters;

/// <summary>
/// Maps a double width to <see cref="Visibility"/> using a string parameter of the form
/// <c>Below:756</c> or <c>AtLeast:756</c>.
/// </summary>
public sealed class WidthThresholdToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is not double width || parameter is not string condition) {
            return Visibility.Collapsed;
        }

        // Splits on the first colon only and trims both parts, so "Below : 756" is accepted.
        string[] parts = condition.Split(':', 2, StringSplitOptions.TrimEntries);
        if (parts.Length != 2 || !double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double threshold)) {
            return Visibility.Collapsed;
        }

        // Keywords are case-sensitive. At width 756, "Below:756" collapses and "AtLeast:756"
        // shows, so a pair with the same threshold never shows both elements.
        bool show = parts[0] switch {
            "Below" => width < threshold,
            "AtLeast" => width >= threshold,
            _ => false
        };
        return show ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Returns DoNothing instead of throwing, so a two-way binding leaves its source untouched.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => Binding.DoNothing;
}
