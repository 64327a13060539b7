/*
 * Defines a user control whose code-behind holds only two string dependency properties, Text and
 * DetailsText, both empty by default and without change callbacks, so what is shown from them is
 * left to the control's markup.
 */
using System.Windows;
using System.Windows.Controls;

namespace BraroFen.Controls;

public partial class WorkflowTrustBanner : UserControl
{
    public static readonly DependencyProperty TextProperty =
        DependencyProperty.Register(
            nameof(Text),
            typeof(string),
            typeof(WorkflowTrustBanner),
            new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty DetailsTextProperty =
        DependencyProperty.Register(
            nameof(DetailsText),
            typeof(string),
            typeof(WorkflowTrustBanner),
            new PropertyMetadata(string.Empty));

    public WorkflowTrustBanner()
    {
        InitializeComponent();
    }

    public string Text
    {
        get => (string)GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    public string DetailsText
    {
        get => (string)GetValue(DetailsTextProperty);
        set => SetValue(DetailsTextProperty, value);
    }
}
