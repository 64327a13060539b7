/*
 * Defines an inheritable attached string property, Placeholder, with null-checked get and set
 * accessors for use from XAML or code.
 */
using System.Windows;

namespace BraroFen.Controls;

public static class PlaceholderAssist
{
    /// <summary>
    /// Inherits means a value set on a container reaches every descendant that does not set its own
    /// value; the default is an empty string.
    /// </summary>
    public static readonly DependencyProperty PlaceholderProperty =
        DependencyProperty.RegisterAttached(
            "Placeholder",
            typeof(string),
            typeof(PlaceholderAssist),
            new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.Inherits));

    public static void SetPlaceholder(DependencyObject element, string value)
    {
        ArgumentNullException.ThrowIfNull(element);
        element.SetValue(PlaceholderProperty, value);
    }

    public static string GetPlaceholder(DependencyObject element)
    {
        ArgumentNullException.ThrowIfNull(element);
        return (string)element.GetValue(PlaceholderProperty);
    }
}
