/*
 * Code-behind for a user control that exposes three string dependency properties, Label,
 * DisplayPath and FullPath, to the XAML markup that InitializeComponent loads. Each property is a
 * plain CLR wrapper over GetValue and SetValue and carries no validation or change callbacks.
 */
using System.Windows;
using System.Windows.Controls;

namespace BraroFen.Controls;

public partial class OutputLocationSummary : UserControl
{
    /// <summary>
    /// All three properties default to string.Empty, so bindings see an empty string rather than
    /// null when nothing is set.
    /// </summary>
    public static readonly DependencyProperty LabelProperty =
        DependencyProperty.Register(nameof(Label), typeof(string), typeof(OutputLocationSummary), new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty DisplayPathProperty =
        DependencyProperty.Register(nameof(DisplayPath), typeof(string), typeof(OutputLocationSummary), new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty FullPathProperty =
        DependencyProperty.Register(nameof(FullPath), typeof(string), typeof(OutputLocationSummary), new PropertyMetadata(string.Empty));

    public OutputLocationSummary()
    {
        InitializeComponent();
    }

    public string Label
    {
        get => (string)GetValue(LabelProperty);
        set => SetValue(LabelProperty, value);
    }

    public string DisplayPath
    {
        get => (string)GetValue(DisplayPathProperty);
        set => SetValue(DisplayPathProperty, value);
    }

    public string FullPath
    {
        get => (string)GetValue(FullPathProperty);
        set => SetValue(FullPathProperty, value);
    }
}
