/*
 * Computes an element width from a viewport width, minus optional horizontal padding and capped by
 * an optional converter parameter. It works as a single-value or a multi-value converter, and both
 * paths share GetCappedWidth. A missing, NaN, infinite or non-positive width returns
 * Binding.DoNothing, so the target keeps its current value.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace BraroFen.Converters;

public sealed class ViewportWidthCapConverter : IValueConverter, IMultiValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is not double viewportWidth ||
            double.IsNaN(viewportWidth) ||
            double.IsInfinity(viewportWidth) ||
            viewportWidth <= 0) {
            return Binding.DoNothing;
        }

        return GetCappedWidth(viewportWidth, parameter, 0);
    }

    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        if (values.Length == 0 ||
            values[0] is not double viewportWidth ||
            double.IsNaN(viewportWidth) ||
            double.IsInfinity(viewportWidth) ||
            viewportWidth <= 0) {
            return Binding.DoNothing;
        }

        // Only a Thickness in the second slot counts; its left and right sides are subtracted and
        // vertical padding is ignored.
        double horizontalInset = values.Length > 1 && values[1] is Thickness padding
            ? padding.Left + padding.Right
            : 0;

        return GetCappedWidth(viewportWidth, parameter, horizontalInset);
    }

    /// <summary>
    /// Example: width 800, padding 16 on each side and parameter "720" give available 768, so the
    /// result is 720; with "1000" the result is 768.
    /// </summary>
    private static double GetCappedWidth(double width, object parameter, double horizontalInset)
    {
        // Clamped at zero so padding wider than the viewport never yields a negative width.
        double availableWidth = Math.Max(0, width - horizontalInset);
        if (parameter is null) {
            return availableWidth;
        }

        // Parsed with the invariant culture so "720.5" reads the same in every locale; a string
        // that fails to parse is treated as no cap.
        if (parameter is string text &&
            double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double stringWidth)) {
            return Math.Min(availableWidth, stringWidth);
        }

        if (parameter is double cap) {
            return Math.Min(availableWidth, cap);
        }

        return availableWidth;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
