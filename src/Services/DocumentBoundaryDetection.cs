/*
 * Carries detected page corners in pixels with a confidence, and scales the corners to 0–1
 * coordinates clamped to the frame.
 */
using OpenCvSharp;
using BraroFen.Models;

namespace BraroFen.Services;

internal sealed record DocumentBoundaryDetection(Point2f[] Corners, double Confidence, bool UsedFullFrame, FacingPageSelection FacingSelection = FacingPageSelection.None, double FacingConfidence = 0)
{
    public IReadOnlyList<DocumentCorrectionPoint> ToNormalized(int width, int height)
    {
        // Dividing by width-1 maps the last pixel to 1 (x=639 at width 640 gives 1); Max(1, …)
        // keeps one-pixel sizes from dividing by zero.
        return Corners.Select(point => new DocumentCorrectionPoint(
            Math.Clamp(point.X / Math.Max(1, width - 1d), 0, 1),
            Math.Clamp(point.Y / Math.Max(1, height - 1d), 0, 1))).ToArray();
    }
}
