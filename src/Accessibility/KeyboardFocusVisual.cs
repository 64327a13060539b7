/*
 * Draws a keyboard-focus indicator as a Border that asks for no layout space and paints one of two
 * shapes when rendered. Kind chooses between a rounded rectangle that fills the arranged size with
 * the border's own brushes and a small rounded bar inset from the left edge and centered
 * vertically. GetRenderedAccentBounds computes the bar's rectangle for drawing and for outside
 * callers. It reads RenderSize, so results are only meaningful after arrangement. The size
 * properties reject negative, infinite and NaN values, and changing them triggers a redraw.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace BraroFen.Accessibility;

public sealed class KeyboardFocusVisual : Border
{
    public static readonly DependencyProperty KindProperty =
        DependencyProperty.Register(
            nameof(Kind), typeof(KeyboardFocusVisualKind), typeof(KeyboardFocusVisual),
            new FrameworkPropertyMetadata(KeyboardFocusVisualKind.Surface,
                FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty AccentWidthProperty =
        DependencyProperty.Register(
            nameof(AccentWidth), typeof(double), typeof(KeyboardFocusVisual),
            new FrameworkPropertyMetadata(3.0, FrameworkPropertyMetadataOptions.AffectsRender),
            IsFiniteNonNegativeDouble);

    public static readonly DependencyProperty AccentHeightProperty =
        DependencyProperty.Register(
            nameof(AccentHeight), typeof(double), typeof(KeyboardFocusVisual),
            new FrameworkPropertyMetadata(18.0, FrameworkPropertyMetadataOptions.AffectsRender),
            IsFiniteNonNegativeDouble);

    public static readonly DependencyProperty EdgeInsetProperty =
        DependencyProperty.Register(
            nameof(EdgeInset), typeof(double), typeof(KeyboardFocusVisual),
            new FrameworkPropertyMetadata(2.0, FrameworkPropertyMetadataOptions.AffectsRender),
            IsFiniteNonNegativeDouble);

    public KeyboardFocusVisualKind Kind
    {
        get => (KeyboardFocusVisualKind)GetValue(KindProperty);
        set => SetValue(KindProperty, value);
    }

    public double AccentWidth
    {
        get => (double)GetValue(AccentWidthProperty);
        set => SetValue(AccentWidthProperty, value);
    }

    public double AccentHeight
    {
        get => (double)GetValue(AccentHeightProperty);
        set => SetValue(AccentHeightProperty, value);
    }

    public double EdgeInset
    {
        get => (double)GetValue(EdgeInsetProperty);
        set => SetValue(EdgeInsetProperty, value);
    }

    /// <summary>
    /// Returning a zero size skips Border's usual measuring of child and padding, so the drawn size
    /// comes entirely from what the parent arranges.
    /// </summary>
    protected override Size MeasureOverride(Size constraint) => default;

    protected override void OnRender(DrawingContext drawingContext)
    {
        double width = RenderSize.Width;
        double height = RenderSize.Height;
        // Nothing is drawn until arrangement gives both dimensions a positive size.
        if (width <= 0 || height <= 0) return;

        if (Kind == KeyboardFocusVisualKind.Accent)
        {
            DrawAccent(drawingContext, width, height);
            return;
        }

        DrawSurface(drawingContext, width, height);
    }

    private void DrawSurface(DrawingContext drawingContext, double width, double height)
    {
        // DrawRoundedRectangle takes a single pen, so the thickest side is used as a uniform
        // stroke. For example, a thickness of 1,2,1,4 draws a 4-wide stroke on all sides.
        double strokeThickness = Math.Max(
            Math.Max(BorderThickness.Left, BorderThickness.Top),
            Math.Max(BorderThickness.Right, BorderThickness.Bottom));
        // The pen is centered on the outline, so shifting by half the stroke keeps it inside the
        // render bounds. For example, a 4-wide stroke on 100x40 gives the rect (2,2,96,36).
        double inset = strokeThickness / 2;
        var rect = new Rect(inset, inset,
            Math.Max(0, width - strokeThickness),
            Math.Max(0, height - strokeThickness));
        if (rect.IsEmpty) return;

        // As with the stroke, the largest corner radius is applied to all four corners.
        double radius = Math.Max(
            Math.Max(CornerRadius.TopLeft, CornerRadius.TopRight),
            Math.Max(CornerRadius.BottomRight, CornerRadius.BottomLeft));

        Pen? strokePen = null;
        if (strokeThickness > 0 && BorderBrush is not null)
        {
            strokePen = new Pen(BorderBrush, strokeThickness);
            if (strokePen.CanFreeze) strokePen.Freeze();
        }

        drawingContext.DrawRoundedRectangle(Background, strokePen, rect, radius, radius);
    }

    private void DrawAccent(DrawingContext drawingContext, double width, double height)
    {
        // The accent has no outline, so without a Background there is nothing to draw.
        if (Background is null) return;

        Rect accentBounds = GetRenderedAccentBounds();
        if (accentBounds.IsEmpty) return;

        // The radius is capped at 2 and at half the smaller side. The default 3x18 bar gets a
        // radius of 1.5, which fully rounds its ends.
        double radius = Math.Min(2, Math.Min(accentBounds.Width, accentBounds.Height) / 2);
        drawingContext.DrawRoundedRectangle(Background, null, accentBounds, radius, radius);
    }

    public Rect GetRenderedAccentBounds()
    {
        double width = RenderSize.Width;
        double height = RenderSize.Height;
        // EdgeInset is reserved on both sides for the width but not for the height. For example, a
        // width of 6 with an inset of 2 leaves 2, which clamps the default AccentWidth of 3 down
        // to 2.
        double availableWidth = Math.Max(0, width - 2 * EdgeInset);
        double accentWidth = Math.Min(AccentWidth, availableWidth);
        double accentHeight = Math.Min(AccentHeight, height);
        if (accentWidth <= 0 || accentHeight <= 0) return Rect.Empty;

        double x = EdgeInset;
        double y = Math.Max(0, (height - accentHeight) / 2);
        return new Rect(x, y, accentWidth, accentHeight);
    }

    private static bool IsFiniteNonNegativeDouble(object value)
    {
        // The value arrives boxed as a double, and returning false makes WPF reject the
        // assignment.
        var number = (double)value;
        return number >= 0 && !double.IsInfinity(number) && !double.IsNaN(number);
    }
}
