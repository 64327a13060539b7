/*
 * A UserControl that shows two images with a label for each, for comparing a before state with an
 * after state. All four values are dependency properties, so they can be bound from XAML or
 * styled. The companion markup, loaded by InitializeComponent, decides how they are drawn.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace BraroFen.Controls;

public partial class BeforeAfterPreview : UserControl
{
    /// <summary>
    /// The labels default to an empty string and are never null. The image sources have no default
    /// value, so they start out null.
    /// </summary>
    public static readonly DependencyProperty BeforeLabelProperty =
        DependencyProperty.Register(nameof(BeforeLabel), typeof(string), typeof(BeforeAfterPreview), new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty AfterLabelProperty =
        DependencyProperty.Register(nameof(AfterLabel), typeof(string), typeof(BeforeAfterPreview), new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty BeforeSourceProperty =
        DependencyProperty.Register(nameof(BeforeSource), typeof(ImageSource), typeof(BeforeAfterPreview));

    public static readonly DependencyProperty AfterSourceProperty =
        DependencyProperty.Register(nameof(AfterSource), typeof(ImageSource), typeof(BeforeAfterPreview));

    public BeforeAfterPreview()
    {
        InitializeComponent();
    }

    public string BeforeLabel
    {
        get => (string)GetValue(BeforeLabelProperty);
        set => SetValue(BeforeLabelProperty, value);
    }

    public string AfterLabel
    {
        get => (string)GetValue(AfterLabelProperty);
        set => SetValue(AfterLabelProperty, value);
    }

    public ImageSource? BeforeSource
    {
        get => (ImageSource?)GetValue(BeforeSourceProperty);
        set => SetValue(BeforeSourceProperty, value);
    }

    public ImageSource? AfterSource
    {
        get => (ImageSource?)GetValue(AfterSourceProperty);
        set => SetValue(AfterSourceProperty, value);
    }
}
