/*
 * Describes each facing-page candidate's region and coverage scores, and the decision on which
 * pages to keep around a split position.
 */
using OpenCvSharp;

namespace BraroFen.Services;

internal sealed record FacingPageLeafCandidate(
    Rect Region,
    double Completeness,
    double PaperCoverage,
    double TextCoverage,
    bool IsComplete,
    bool IsClearlyPartial);

internal sealed record FacingPageDecision(
    FacingPageSelection Selection,
    int SplitPosition,
    double Confidence,
    FacingPageLeafCandidate Left,
    FacingPageLeafCandidate Right,
    FacingPageSplitAxis SplitAxis = FacingPageSplitAxis.Vertical)
{
    public bool HasSpine => Selection != FacingPageSelection.None;
    /// <summary>
    /// Returns SplitPosition whatever the SplitAxis, so it is a row when the split is horizontal.
    /// </summary>
    public int SplitColumn => SplitPosition;

    /// <summary>
    /// Both lists left before right; None yields an empty list.
    /// </summary>
    public IReadOnlyList<Rect> SelectedRegions => Selection switch
    {
        FacingPageSelection.Both => [Left.Region, Right.Region],
        FacingPageSelection.LeftOnly => [Left.Region],
        FacingPageSelection.RightOnly => [Right.Region],
        _ => []
    };
}
