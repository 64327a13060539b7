/*
 * Draws the application's SVG logo, loaded through SvgLogoDrawingLoader, centred and uniformly
 * scaled inside a square layout slot. Measuring reports a square whose side is the smaller
 * available dimension. Each render resolves the asset path from the current High Contrast state,
 * loads the drawing, and maps its view box into the control's actual size with three stacked
 * transforms. SvgResourcePath follows an application resource and forces a re-render when it
 * changes, but the drawing itself uses the path resolved from the contrast mode.
 */
using System.Windows;
using System.Windows.Media;
using BraroFen.Shell;

namespace BraroFen.Controls;

/// <summary>
/// The application's SVG mark, scaled to fit a square layout slot.
/// </summary>
public sealed class BrandLogo : FrameworkElement
{
    /// <summary>
    /// Resource path of the logo asset, bound to the AppLogoSvgResourcePath resource.
    /// Rendering resolves its own path from the current contrast mode.
    /// </summary>
    public static readonly DependencyProperty SvgResourcePathProperty =
        DependencyProperty.Register(
            nameof(SvgResourcePath),
            typeof(string),
            typeof(BrandLogo),
            new FrameworkPropertyMetadata(
                DefaultSvgPath,
                FrameworkPropertyMetadataOptions.AffectsRender));

    private const string DefaultSvgPath = "Assets/Brand/brarofen.svg";
    private const string BlackSvgPath = "Assets/Brand/brarofen-black.svg";
    private const string WhiteSvgPath = "Assets/Brand/brarofen-white.svg";

    public BrandLogo()
    {
        SetResourceReference(SvgResourcePathProperty, nameof(AppVisualStyleCatalog.AppLogoSvgResourcePath));
        SnapsToDevicePixels = true;
        IsHitTestVisible = false;
        Focusable = false;
    }

    public string SvgResourcePath
    {
        get => (string)GetValue(SvgResourcePathProperty);
        set => SetValue(SvgResourcePathProperty, value);
    }

    public string ActualSvgResourcePath => ResolveSvgResourcePath();

    protected override Size MeasureOverride(Size availableSize)
    {
        // An unbounded side, as inside a StackPanel or ScrollViewer, falls back to 128. The result
        // is a square of the smaller side, never below 1: an available 200x80 gives 80x80, and
        // infinite x 50 gives 50x50.
        var width = double.IsInfinity(availableSize.Width) ? 128 : availableSize.Width;
        var height = double.IsInfinity(availableSize.Height) ? 128 : availableSize.Height;
        var side = Math.Max(1, Math.Min(width, height));
        return new Size(side, side);
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        base.OnRender(drawingContext);

        var svg = SvgLogoDrawingLoader.Load(ResolveSvgResourcePath());
        // Skips drawing when the loaded drawing has no extent or the control has no area, so the
        // scale below never divides into a zero size.
        if (svg.Drawing.Bounds.IsEmpty || ActualWidth <= 0 || ActualHeight <= 0)
        {
            return;
        }

        // Uniform fit that keeps the aspect ratio. A 100x50 view box in an 80x80 control gives
        // scale 0.8 and a drawn size of 80x40, so x = 0 and y = (80 - 40) / 2 = 20.
        var scale = Math.Min(ActualWidth / svg.ViewBox.Width, ActualHeight / svg.ViewBox.Height);
        var x = (ActualWidth - svg.ViewBox.Width * scale) / 2;
        var y = (ActualHeight - svg.ViewBox.Height * scale) / 2;

        // Pushed transforms apply innermost first: shift the view-box origin to 0,0, then scale,
        // then offset to centre. The three Pop calls must match these three pushes.
        drawingContext.PushTransform(new TranslateTransform(x, y));
        drawingContext.PushTransform(new ScaleTransform(scale, scale));
        drawingContext.PushTransform(new TranslateTransform(-svg.ViewBox.X, -svg.ViewBox.Y));
        drawingContext.DrawDrawing(svg.Drawing);
        drawingContext.Pop();
        drawingContext.Pop();
        drawingContext.Pop();
    }

    private string ResolveSvgResourcePath()
    {
        // In High Contrast the mark switches to plain black or white artwork.
        if (!SystemParameters.HighContrast)
        {
            return DefaultSvgPath;
        }

        var color = SystemColors.WindowColor;
        // Rec. 709 luma weights on 0-255 channels, with 127.5 as the midpoint. A white window
        // colour gives 255 and selects the black artwork; black gives 0 and selects the white
        // artwork.
        var luminance = (0.2126 * color.R) + (0.7152 * color.G) + (0.0722 * color.B);
        return luminance >= 127.5 ? BlackSvgPath : WhiteSvgPath;
    }

}
