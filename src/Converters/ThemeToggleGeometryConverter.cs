/*
 * Supplies the icon shape for the theme toggle by choosing between two path geometries that are
 * parsed once and shared by every binding.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace BraroFen.Converters;

/// <summary>
/// Converts a dark-theme bool to a sun/moon icon geometry for the theme toggle button.
/// IsDark = true → show moon
/// IsDark = false → show sun
/// </summary>
public sealed class ThemeToggleGeometryConverter : IValueConverter
{
    private static readonly Geometry SunIcon = Parse(
        "M12,7.8 A4.2,4.2 0 1 1 12,16.2 A4.2,4.2 0 1 1 12,7.8 " +
        "M12,3 V5.1 M12,18.9 V21 M3,12 H5.1 M18.9,12 H21 M5.6,5.6 L7.1,7.1 M16.9,16.9 L18.4,18.4 M5.6,18.4 L7.1,16.9 M16.9,7.1 L18.4,5.6");

    private static readonly Geometry MoonIcon = Parse(
        "M17.7,16.6 C16.4,17.5 14.8,18 13,18 C9.2,18 6,14.8 6,11 C6,8.3 7.6,5.9 10,4.8 C9.8,5.5 9.7,6.3 9.7,7.1 C9.7,10.9 12.8,14 16.6,14 C17.4,14 18.2,13.9 18.9,13.6 C18.7,14.8 18.3,15.8 17.7,16.6");

    /// <summary>
    /// Any non-bool value, null included, falls back to the sun icon.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value is bool isDark
            ? (isDark ? MoonIcon : SunIcon)
            : SunIcon;

    /// <summary>
    /// One-way only; the icon can't be mapped back to a theme flag.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();

    private static Geometry Parse(string data)
    {
        var g = Geometry.Parse(data);
        // Freezing makes the geometry read-only and shareable across threads, which lets one
        // static instance serve every window and binding.
        g.Freeze();
        return g;
    }
}
