/*
 * Converts normalized corner points between source-image coordinates and a view rotated by whole
 * quarter turns. For each rotation, SourceToDisplay and DisplayToSource are inverses of each
 * other. Dragging a point works by mapping it to display space, adding the pointer delta and
 * mapping it back. Rotation counts of any sign are first reduced to the range 0 to 3.
 */
using BraroFen.Models;

namespace BraroFen.Views.Pages;

/// <summary>
/// Pure coordinate translation between normalized source pixels and the
/// normalized bitmap that WPF renders after whole display rotation.
/// </summary>
internal static class DocumentCornerCoordinateTransform
{
    public static DocumentCorrectionPoint SourceToDisplay(
        DocumentCorrectionPoint sourcePoint,
        int rotationQuarterTurns)
    {
        ArgumentNullException.ThrowIfNull(sourcePoint);

        // One quarter turn maps (x, y) to (1 - y, x): source (0.2, 0.1) shows at (0.9, 0.2), and
        // the top-left corner lands at the top-right.
        return NormalizeQuarterTurns(rotationQuarterTurns) switch
        {
            0 => sourcePoint,
            1 => new DocumentCorrectionPoint(1d - sourcePoint.Y, sourcePoint.X),
            2 => new DocumentCorrectionPoint(1d - sourcePoint.X, 1d - sourcePoint.Y),
            _ => new DocumentCorrectionPoint(sourcePoint.Y, 1d - sourcePoint.X)
        };
    }

    public static DocumentCorrectionPoint DisplayToSource(
        DocumentCorrectionPoint displayPoint,
        int rotationQuarterTurns)
    {
        ArgumentNullException.ThrowIfNull(displayPoint);

        // Each branch undoes the matching SourceToDisplay branch; with one turn, display (0.9,
        // 0.2) maps back to source (0.2, 0.1).
        return NormalizeQuarterTurns(rotationQuarterTurns) switch
        {
            0 => displayPoint,
            1 => new DocumentCorrectionPoint(displayPoint.Y, 1d - displayPoint.X),
            2 => new DocumentCorrectionPoint(1d - displayPoint.X, 1d - displayPoint.Y),
            _ => new DocumentCorrectionPoint(1d - displayPoint.Y, displayPoint.X)
        };
    }

    public static DocumentCorrectionPoint MoveSourceByDisplayDelta(
        DocumentCorrectionPoint sourcePoint,
        double displayDeltaX,
        double displayDeltaY,
        int rotationQuarterTurns)
    {
        ArgumentNullException.ThrowIfNull(sourcePoint);

        // A zero delta returns the same instance without a round trip.
        if (displayDeltaX == 0d && displayDeltaY == 0d)
        {
            return sourcePoint;
        }

        // With one turn, source (0.2, 0.1) shows at (0.9, 0.2). A display delta of (+0.1, 0) gives
        // (1.0, 0.2), which maps back to source (0.2, 0.0). Results are not clamped to the 0 to 1
        // range.
        DocumentCorrectionPoint displayPoint = SourceToDisplay(sourcePoint, rotationQuarterTurns);
        return DisplayToSource(
            new DocumentCorrectionPoint(displayPoint.X + displayDeltaX, displayPoint.Y + displayDeltaY),
            rotationQuarterTurns);
    }

    public static int GetVisualCornerIndex(int sourceCornerIndex, int rotationQuarterTurns)
    {
        if (sourceCornerIndex is < 0 or > 3)
        {
            throw new ArgumentOutOfRangeException(nameof(sourceCornerIndex));
        }

        // Adds the normalized turn count modulo 4; for example, source index 3 with one turn gives
        // visual index 0.
        return (sourceCornerIndex + NormalizeQuarterTurns(rotationQuarterTurns)) % 4;
    }

    /// <summary>
    /// True for one or three turns, where the displayed width and height swap.
    /// </summary>
    public static bool SwapsAxes(int rotationQuarterTurns) => NormalizeQuarterTurns(rotationQuarterTurns) % 2 != 0;

    public static int NormalizeQuarterTurns(int rotationQuarterTurns)
    {
        // Adding 4 before the second modulo keeps negative counts in range: -1 becomes 3, and 5
        // becomes 1.
        return (rotationQuarterTurns % 4 + 4) % 4;
    }
}
