/*
 * Works out where text marks go on a page and how big they are, using the page's own units.
 * MeasureText turns PdfSharp font metrics into a padded box. That box size feeds either
 * CreateSinglePlacement, which picks one center from a corner, the middle or custom percentages,
 * or the two tiling methods, which return grids of centers. Every result stores the mark's center,
 * its unrotated size and its angle. GetRotatedBounds supplies the axis-aligned extent that the
 * corner and tiling math use to keep rotated marks inside the page.
 */
using PdfSharp.Drawing;
using BraroFen.Models;

namespace BraroFen.Services;

public static class VisualMarkLayoutEngine
{
    /// <summary>
    /// Gap kept between a corner-placed mark's rotated bounds and the page edge.
    /// </summary>
    public const double PlacementMargin = 36;

    public static VisualMarkSize MeasureText(XGraphics graphics, string text, XFont font)
    {
        ArgumentNullException.ThrowIfNull(graphics);
        ArgumentNullException.ThrowIfNull(font);

        // A trailing space adds slack to the width, and empty text is measured as one space so the
        // height is not zero.
        string measuringText = string.IsNullOrEmpty(text) ? " " : text + " ";
        XSize measured = graphics.MeasureString(measuringText, font);
        // Padding grows with font size above a floor: size 10 gives max(14, 9) = 14 per side, and
        // size 30 gives 27.
        double horizontalInset = Math.Max(14, font.Size * 0.9);
        double verticalInset = Math.Max(9, font.Size * 0.7);

        return new VisualMarkSize(
            Math.Max(1, measured.Width + horizontalInset * 2),
            Math.Max(1, measured.Height + verticalInset * 2));
    }

    public static VisualMarkPlacement CreateSinglePlacement(
        double pageWidth,
        double pageHeight,
        double markWidth,
        double markHeight,
        double rotationDegrees,
        PdfVisualMarkPlacement placement,
        double customXPercent,
        double customYPercent)
    {
        XPoint center = ResolveCenter(
            pageWidth,
            pageHeight,
            markWidth,
            markHeight,
            rotationDegrees,
            placement,
            customXPercent,
            customYPercent);

        return new VisualMarkPlacement(center.X, center.Y, markWidth, markHeight, rotationDegrees);
    }

    public static IReadOnlyList<VisualMarkPlacement> CreateTiledPlacements(
        double pageWidth,
        double pageHeight,
        double markWidth,
        double markHeight,
        double rotationDegrees,
        int tileSpacingPercent,
        double minimumStepX,
        double minimumStepY,
        double extraGapX,
        double extraGapY)
    {
        // Spacing is clamped to 60–220 percent; for example, 100 gives 1.0 and 300 gives 2.2. With
        // markWidth 100, extraGapX 20 and minimumStepX 50 at 100 percent, stepX = max(50, 120 ×
        // 1.0) = 120.
        double spacing = Math.Clamp(tileSpacingPercent, 60, 220) / 100d;
        double stepX = Math.Max(minimumStepX, Math.Max(minimumStepX, markWidth + extraGapX) * spacing);
        double stepY = Math.Max(minimumStepY, Math.Max(minimumStepY, markHeight + extraGapY) * spacing);
        VisualMarkSize rotatedBounds = GetRotatedBounds(markWidth, markHeight, rotationDegrees);
        // Half of the rotated extent, capped at half the page, so a mark bigger than the page is
        // still centered on it.
        double halfWidth = Math.Min(pageWidth / 2, rotatedBounds.Width / 2);
        double halfHeight = Math.Min(pageHeight / 2, rotatedBounds.Height / 2);
        // The first center is at least 18 units in from the edge, and max is never below min, so
        // each axis gets at least one position.
        double minX = Math.Max(halfWidth, 18);
        double maxX = Math.Max(minX, pageWidth - halfWidth);
        double minY = Math.Max(halfHeight, 18);
        double maxY = Math.Max(minY, pageHeight - halfHeight);
        List<VisualMarkPlacement> placements = [];

        // The 0.1 tolerance keeps a final row or column that lands on the max value despite
        // floating-point drift.
        for (double y = minY; y <= maxY + 0.1; y += stepY)
        {
            for (double x = minX; x <= maxX + 0.1; x += stepX)
            {
                placements.Add(new VisualMarkPlacement(x, y, markWidth, markHeight, rotationDegrees));
            }
        }

        // Fallback of one page-centered mark, with its size clipped to the page.
        if (placements.Count == 0)
        {
            placements.Add(new VisualMarkPlacement(
                pageWidth / 2,
                pageHeight / 2,
                Math.Min(markWidth, pageWidth),
                Math.Min(markHeight, pageHeight),
                rotationDegrees));
        }

        return placements;
    }

    /// <summary>
    /// Maps spacing to the preview grid size: up to 78 gives 4, 79–154 gives 3, and 155 or more
    /// gives 2. The input is not clamped, so values below 60 also give 4.
    /// </summary>
    public static int ResolvePreviewTileCount(int tileSpacingPercent)
    {
        if (tileSpacingPercent <= 78)
        {
            return 4;
        }

        if (tileSpacingPercent < 155)
        {
            return 3;
        }

        return 2;
    }

    public static IReadOnlyList<VisualMarkPlacement> CreatePreviewMatchedTiledPlacements(
        double pageWidth,
        double pageHeight,
        double markWidth,
        double markHeight,
        double rotationDegrees,
        int tileSpacingPercent)
    {
        int tilesPerAxis = ResolvePreviewTileCount(tileSpacingPercent);
        List<VisualMarkPlacement> placements = new(tilesPerAxis * tilesPerAxis);

        for (int row = 0; row < tilesPerAxis; row++)
        {
            // Centers sit in the middle of equal bands and ignore the mark's size. For example, 3
            // rows on a 900-high page give y = 150, 450 and 750.
            double y = ((row + 0.5) * pageHeight) / tilesPerAxis;
            for (int column = 0; column < tilesPerAxis; column++)
            {
                double x = ((column + 0.5) * pageWidth) / tilesPerAxis;
                placements.Add(new VisualMarkPlacement(x, y, markWidth, markHeight, rotationDegrees));
            }
        }

        return placements;
    }

    public static VisualMarkSize GetRotatedBounds(double width, double height, double rotationDegrees)
    {
        // Absolute values make +θ and −θ give the same bounds. For example, 100×40 at 90° becomes
        // 40×100, and at 45° both sides are about 99.
        double radians = Math.Abs(rotationDegrees) * Math.PI / 180;
        double sin = Math.Abs(Math.Sin(radians));
        double cos = Math.Abs(Math.Cos(radians));

        return new VisualMarkSize(
            width * cos + height * sin,
            width * sin + height * cos);
    }

    private static XPoint ResolveCenter(
        double pageWidth,
        double pageHeight,
        double markWidth,
        double markHeight,
        double rotationDegrees,
        PdfVisualMarkPlacement placement,
        double customXPercent,
        double customYPercent)
    {
        // Custom percentages are clamped to 0–100 of the page size, so the center can sit on the
        // edge with part of the mark off the page.
        if (placement == PdfVisualMarkPlacement.Custom)
        {
            return new XPoint(
                Math.Clamp(customXPercent, 0, 100) / 100 * pageWidth,
                Math.Clamp(customYPercent, 0, 100) / 100 * pageHeight);
        }

        // TilePage uses the page center here.
        if (placement == PdfVisualMarkPlacement.TilePage)
        {
            return new XPoint(pageWidth / 2, pageHeight / 2);
        }

        VisualMarkSize rotatedBounds = GetRotatedBounds(markWidth, markHeight, rotationDegrees);
        double halfWidth = Math.Min(pageWidth / 2, rotatedBounds.Width / 2);
        double halfHeight = Math.Min(pageHeight / 2, rotatedBounds.Height / 2);
        double minX = PlacementMargin + halfWidth;
        double maxX = pageWidth - PlacementMargin - halfWidth;
        double minY = PlacementMargin + halfHeight;
        double maxY = pageHeight - PlacementMargin - halfHeight;

        // If the mark plus both margins is wider than the page, it is centered on that axis
        // instead.
        if (maxX < minX)
        {
            minX = maxX = pageWidth / 2;
        }

        if (maxY < minY)
        {
            minY = maxY = pageHeight / 2;
        }

        // Top corners use minY, because y grows downward in XGraphics page coordinates.
        return placement switch
        {
            PdfVisualMarkPlacement.TopLeft => new XPoint(minX, minY),
            PdfVisualMarkPlacement.TopRight => new XPoint(maxX, minY),
            PdfVisualMarkPlacement.BottomLeft => new XPoint(minX, maxY),
            PdfVisualMarkPlacement.BottomRight => new XPoint(maxX, maxY),
            _ => new XPoint(pageWidth / 2, pageHeight / 2)
        };
    }
}

/// <summary>
/// Measured or rotated extent, in the same units as the page.
/// </summary>
public sealed record VisualMarkSize(double Width, double Height);

/// <summary>
/// Position is the mark's center, and the size is before rotation.
/// </summary>
public sealed record VisualMarkPlacement(
    double CenterX,
    double CenterY,
    double Width,
    double Height,
    double RotationDegrees);
