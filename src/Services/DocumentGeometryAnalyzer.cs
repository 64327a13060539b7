/*
 * Holds text-line geometry measurements of a document image: one record per line, and one
 * aggregate summary that derives a flatness verdict and a weighted score, with lower scores
 * better.
 */
using OpenCvSharp;

namespace BraroFen.Services;

internal sealed record DocumentGeometryQuality(
    bool HasReliableTextLines,
    int ReliableLineCount,
    double MedianAbsoluteLineAngleDegrees,
    double P95AbsoluteLineAngleDegrees,
    double MedianNormalizedCurvature,
    double InkFraction,
    double Sharpness,
    Rect ForegroundBounds,
    double P95NormalizedCurvature = 0,
    int SideClippedLineCount = 0)
{
    /// <summary>
    /// With zero reliable lines this is 0, which avoids dividing by zero; 3 clipped lines out of 12
    /// gives 0.25.
    /// </summary>
    public double SideClippedLineFraction =>
        ReliableLineCount == 0 ? 0 : SideClippedLineCount / (double)ReliableLineCount;

    public bool IsFlat =>
        HasReliableTextLines &&
        MedianAbsoluteLineAngleDegrees <= 0.5 &&
        P95AbsoluteLineAngleDegrees <= 1.0 &&
        MedianNormalizedCurvature <= 0.25 &&
        P95NormalizedCurvature <= 0.42;

    /// <summary>
    /// Angles 0.4 and 1.0, curvatures 0.1 and 0.2, and no clipping give 0.4 + 0.35 + 0.2 + 0.15 =
    /// 1.1.
    /// </summary>
    public double Score => HasReliableTextLines
        ? MedianAbsoluteLineAngleDegrees +
          P95AbsoluteLineAngleDegrees * 0.35 +
          MedianNormalizedCurvature * 2.0 +
          P95NormalizedCurvature * 0.75 +
          SideClippedLineFraction * 3.0
        : double.PositiveInfinity;
}

internal sealed record DocumentGeometryLineMeasurement(
    Rect Bounds,
    double AngleDegrees,
    double NormalizedCurvature,
    double WidthFraction,
    double HeightFraction,
    double InkFraction,
    double HorizontalInkCoverage,
    int PopulatedBinCount);
