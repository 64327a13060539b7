/*
 * Finds the page quadrilateral in a photographed or scanned document and warps it flat, with extra
 * handling for an open book that shows two facing leaves. Detect first runs AnalyzeFacingPages,
 * which searches for a seam both along the page's vertical axis and along its horizontal axis.
 * When one complete leaf is chosen, that leaf is cropped and run through single-page detection,
 * which uses contours and a curved-edge fitter. Its binding edge is then pushed out to the spine
 * and its outer edges are trimmed to measured paper surface breaks. Single-page candidates are
 * checked against detected text lines and widened step by step until the lines sit a safety margin
 * inside. Corners are handled in the order OrderCorners produces: top-left, top-right,
 * bottom-right, bottom-left, and the per-index corner edits and WarpPerspective depend on that
 * order.
 */
using OpenCvSharp;
using Point = OpenCvSharp.Point;
using BraroFen.Models;

namespace BraroFen.Services;

/// <summary>
/// Holds no mutable state: the only fields are constants, so every result depends only on the
/// arguments and whatever the DocumentPageEnvelopeRectifier calls return.
/// </summary>
internal static class DocumentBoundaryDetector
{
    /// <summary>
    /// Longest side, in pixels, of the working copy made by ResizeForAnalysis. Every analysis scale
    /// factor is this value divided by the source's longest side, or 1 when the image is already
    /// this small.
    /// </summary>
    private const int AnalysisMaximumDimension = 1600;
    /// <summary>
    /// Cap on the area of the warped output. 150 million pixels is about 12,247 pixels on each side
    /// of a square.
    /// </summary>
    private const long MaximumWarpedPixelCount = 150_000_000;
    /// <summary>
    /// Several unrelated steps share this value as a 0.08 factor: the upper clamp of the
    /// side-margin fraction, the tallest accepted text line, the seam search's first row, the wide
    /// inward buffer, the lead the horizontal axis needs, and the row insets for side and paper-row
    /// sampling. Changing it moves all of them together.
    /// </summary>
    private const double MinimumSeamTextPrimaryAnchorFraction = 0.08;

    /// <summary>
    /// Throws ArgumentNullException for null and ArgumentException for an empty Mat. The returned
    /// corners are in source pixels, and the facing-page selection and confidence always travel
    /// with the result.
    /// </summary>
    public static DocumentBoundaryDetection Detect(Mat source)
    {
        ArgumentNullException.ThrowIfNull(source);
        if (source.Empty()) throw new ArgumentException("A document image is required.", nameof(source));

        // The facing-page analysis runs on every call, including plain single sheets. It reports
        // None when the frame is under 62% as wide as it is tall, under 480 pixels wide, or shows
        // no convincing seam on either axis.
        var facing = AnalyzeFacingPages(source);
        if (facing.Selection is FacingPageSelection.LeftOnly or FacingPageSelection.RightOnly)
        {
            // For a horizontal split, Left and Right stand for the top and bottom leaf, after the
            // remapping in MapClockwiseDecisionToSource.
            var selectedRegion = facing.Selection == FacingPageSelection.LeftOnly ? facing.Left.Region : facing.Right.Region;
            // An OpenCV region-of-interest header over the source's pixels. It is disposed when
            // this block ends, after every reader is done with it.
            using var selected = new Mat(source, selectedRegion);
            // The content region leaves out the inward buffer that AnalyzeVerticalFacingPages
            // added past the split. Ink from the neighbouring leaf's edge therefore does not count
            // as this leaf's content.
            var selectedLeafReferenceRegion = CreateSelectedLeafReferenceRegion(facing, selectedRegion);
            // The leaf proper is passed as the content region and the whole crop as the text
            // envelope. RetainsReliableText then checks every line in the crop that puts at least
            // 8% of its area on the leaf proper.
            var detected = DetectSinglePage(
                selected,
                selectedLeafReferenceRegion,
                new Rect(0, 0, selected.Width, selected.Height));
            // Detection ran in crop coordinates. Adding the crop origin moves the corners back to
            // source pixels, which the spine and surface steps need because they measure the whole
            // source.
            var localCorners = detected.Corners.Select(point => new Point2f(
                point.X + selectedRegion.X,
                point.Y + selectedRegion.Y)).ToArray();
            // Order matters here: the binding edge is widened first and the outer edges are
            // trimmed afterwards, so the trim's text check judges the widened shape.
            localCorners = ExpandSelectedLeafBindingEdgeToSpine(
                localCorners,
                facing,
                selectedRegion,
                source.Width,
                source.Height);
            localCorners = RefineSelectedLeafOuterSurface(source, localCorners, facing, selectedRegion);
            // The blend leans on the facing-page confidence and stays between 0.58 and 0.93. For
            // example, 0.8 from detection and 0.7 from the split give 0.28 + 0.455 = 0.735.
            return new DocumentBoundaryDetection(
                localCorners,
                Math.Clamp(detected.Confidence * 0.35 + facing.Confidence * 0.65, 0.58, 0.93),
                false,
                facing.Selection,
                facing.Confidence);
        }

        if (facing.Selection is FacingPageSelection.Both or FacingPageSelection.Ambiguous)
        {
            // Two complete leaves, or a split that cannot be resolved, come back as the whole
            // frame flagged as full frame, with a confidence of at least 0.42.
            return FullFrame(source.Width, source.Height, Math.Max(0.42, facing.Confidence), facing.Selection, facing.Confidence);
        }

        // Reached for any selection other than the four handled above, such as None.
        return DetectSinglePage(source);
    }

    /// <summary>
    /// Trims the selected leaf's outer edges inward to paper surface breaks and never moves them
    /// outward: side corners move only towards the spine, top corners only down, bottom corners
    /// only up. Each group of moves is applied all together or not at all, and only when every move
    /// fits its budget. The result is kept only if it is still a safe quadrilateral that keeps the
    /// leaf's text; otherwise the input corners are returned unchanged. Horizontal splits are
    /// returned untouched.
    /// </summary>
    private static Point2f[] RefineSelectedLeafOuterSurface(
        Mat source,
        Point2f[] corners,
        FacingPageDecision facing,
        Rect selectedRegion)
    {
        if (facing.SplitAxis != FacingPageSplitAxis.Vertical)
        {
            return corners;
        }

        // The break measurements use the downscaled frame. Positions are multiplied by
        // analysisScale to index it and divided by it to come back to source pixels.
        using var analysis = ResizeForAnalysis(source, out var analysisScale);
        var refined = corners.ToArray();
        // The budget for one horizontal move. A 4000-pixel source with a 2000-pixel leaf allows
        // max(480, 360) = 480 pixels.
        var maximumCorrection = Math.Max(source.Width * 0.12, selectedRegion.Width * 0.18);
        // The gap kept between an edge and its measured break is 0.2% of the width, held between 2
        // and 5 pixels. A width of 4000 gives 8, which is clamped to 5.
        var surfaceClearance = Math.Clamp(source.Width * 0.002, 2.0, 5);
        if (facing.Selection == FacingPageSelection.RightOnly &&
            DocumentPageEnvelopeRectifier.TryMeasureRightPaperSurfaceBreak(
                analysis,
                out var rightBreaks,
                CancellationToken.None,
                true))
        {
            // rightBreaks is indexed by analysis row. The median break around each right corner's
            // row gives that corner's cut, which is then converted back to source pixels.
            var topCut = SampleSideBreak(rightBreaks, refined[1].Y * analysisScale, analysis.Height) / analysisScale;
            var bottomCut = SampleSideBreak(rightBreaks, refined[2].Y * analysisScale, analysis.Height) / analysisScale;
            var rightCorrectedX = Math.Min(refined[1].X, topCut + surfaceClearance);
            var bottomRightCorrectedX = Math.Min(refined[2].X, bottomCut + surfaceClearance);
            // The two right corners move together; if either would move past the budget, neither
            // moves.
            if (refined[1].X - rightCorrectedX <= maximumCorrection &&
                refined[2].X - bottomRightCorrectedX <= maximumCorrection)
            {
                refined[1].X = (float)rightCorrectedX;
                refined[2].X = (float)bottomRightCorrectedX;
            }
        }
        else if (facing.Selection == FacingPageSelection.LeftOnly &&
            DocumentPageEnvelopeRectifier.TryMeasureLeftPaperSurfaceBreak(
                analysis,
                out var leftSweep,
                out _,
                CancellationToken.None,
                true))
        {
            // This mirrors the right-leaf case: the left corners, indices 0 and 3, may only move
            // right, to the break minus the clearance.
            var topCut = SampleSideBreak(leftSweep, refined[0].Y * analysisScale, analysis.Height) / analysisScale;
            var bottomCut = SampleSideBreak(leftSweep, refined[3].Y * analysisScale, analysis.Height) / analysisScale;
            var topLeftCorrectedX = Math.Max(refined[0].X, topCut - surfaceClearance);
            var bottomLeftCorrectedX = Math.Max(refined[3].X, bottomCut - surfaceClearance);
            if (topLeftCorrectedX - refined[0].X <= maximumCorrection &&
                bottomLeftCorrectedX - refined[3].X <= maximumCorrection)
            {
                refined[0].X = (float)topLeftCorrectedX;
                refined[3].X = (float)bottomLeftCorrectedX;
            }
        }

        // Top and bottom breaks are measured only inside the selected leaf's part of the analysis
        // frame, so the break arrays are indexed by column within that crop. Corner X values are
        // shifted by the crop's X, and the cuts by its Y.
        var sideReferenceRegion = ScaleReferenceRegion(selectedRegion, analysisScale, analysis.Width, analysis.Height);
        using var sideRegionImage = new Mat(analysis, sideReferenceRegion);
        if (DocumentPageEnvelopeRectifier
            .TryMeasureHorizontalPaperSurfaceBreaks(sideRegionImage, out var topBreaks, out var bottomBreaks, CancellationToken.None))
        {
            // The vertical clearance and budget mirror the horizontal ones but use heights. A
            // 3000-pixel-high source with a 3000-pixel leaf allows 540 pixels.
            var measuredVerticalCorrection = Math.Clamp(source.Height * 0.002, 2.0, 5);
            var leafCorrectionBudget = Math.Max(source.Height * 0.12, selectedRegion.Height * 0.18);
            // SampleSideBreak is reused here with columns instead of rows: the corner's analysis
            // X, less the crop origin, picks the window, and the crop width bounds it.
            var topMeasuredCut = (SampleSideBreak(
                topBreaks,
                refined[0].X * analysisScale - sideReferenceRegion.X,
                sideRegionImage.Width) + sideReferenceRegion.Y) / analysisScale;
            var topRightMeasuredCut = (SampleSideBreak(
                topBreaks,
                refined[1].X * analysisScale - sideReferenceRegion.X,
                sideRegionImage.Width) + sideReferenceRegion.Y) / analysisScale;
            // Top corners may only move down, to the larger of their current Y and the cut minus
            // the clearance.
            var topLeftY = Math.Max(refined[0].Y, topMeasuredCut - measuredVerticalCorrection);
            var topRightY = Math.Max(refined[1].Y, topRightMeasuredCut - measuredVerticalCorrection);

            var bottomLeftMeasuredCut = (SampleSideBreak(
                bottomBreaks,
                refined[2].X * analysisScale - sideReferenceRegion.X,
                sideRegionImage.Width) + sideReferenceRegion.Y) / analysisScale;
            var bottomRightMeasuredCut = (SampleSideBreak(
                bottomBreaks,
                refined[3].X * analysisScale - sideReferenceRegion.X,
                sideRegionImage.Width) + sideReferenceRegion.Y) / analysisScale;
            // Bottom corners may only move up. In OrderCorners order, index 2 is the bottom-right
            // corner and index 3 the bottom-left.
            var bottomLeftY = Math.Min(refined[2].Y, bottomLeftMeasuredCut + measuredVerticalCorrection);
            var bottomRightY = Math.Min(refined[3].Y, bottomRightMeasuredCut + measuredVerticalCorrection);
            // All four vertical moves are applied together, and only if each one stays within the
            // budget.
            if (topLeftY - refined[0].Y <= leafCorrectionBudget &&
                topRightY - refined[1].Y <= leafCorrectionBudget &&
                refined[2].Y - bottomLeftY <= leafCorrectionBudget &&
                refined[3].Y - bottomRightY <= leafCorrectionBudget)
            {
                refined[0].Y = (float)topLeftY;
                refined[1].Y = (float)topRightY;
                refined[2].Y = (float)bottomLeftY;
                refined[3].Y = (float)bottomRightY;
            }
        }
        else if (DocumentPageEnvelopeRectifier.TryMeasureTopPaperSurfaceBreak(
            sideRegionImage,
            out var topOnlyBreaks,
            CancellationToken.None))
        {
            var topVerticalCorrection = Math.Clamp(source.Height * 0.002, 2.0, 5);
            var leafCorrectionBudget = Math.Max(source.Height * 0.12, selectedRegion.Height * 0.18);
            var topMeasuredCut = (SampleSideBreak(
                topOnlyBreaks,
                refined[0].X * analysisScale - sideReferenceRegion.X,
                sideRegionImage.Width) + sideReferenceRegion.Y) / analysisScale;
            var topRightMeasuredCut = (SampleSideBreak(
                topOnlyBreaks,
                refined[1].X * analysisScale - sideReferenceRegion.X,
                sideRegionImage.Width) + sideReferenceRegion.Y) / analysisScale;
            var topLeftY = Math.Max(refined[0].Y, topMeasuredCut - topVerticalCorrection);
            var topRightY = Math.Max(refined[1].Y, topRightMeasuredCut - topVerticalCorrection);
            if (topLeftY - refined[0].Y <= leafCorrectionBudget &&
                topRightY - refined[1].Y <= leafCorrectionBudget)
            {
                refined[0].Y = (float)topLeftY;
                refined[1].Y = (float)topRightY;
            }
        }

        // Re-sorting is needed because the moves can change which points are the top or bottom
        // pair. Anything that is no longer convex, covers under 8% of the frame, or is too skewed
        // falls back to the input.
        refined = OrderCorners(refined);
        if (!IsSafeQuadrilateral(refined, source.Width, source.Height)) return corners;

        // The text check runs on the analysis frame, so it receives a copy of the corners scaled
        // into that frame; the corners returned stay at source scale.
        var restored = refined.Select(point => new Point2f(
            (float)(point.X * analysisScale),
            (float)(point.Y * analysisScale))).ToArray();
        return RetainsSelectedLeafTextAtPhysicalEdges(analysis, restored, sideReferenceRegion)
            ? refined
            : corners;
    }

    /// <summary>
    /// Builds the axis-aligned rectangle bounded by the innermost corner coordinates on each side
    /// and clipped to the leaf envelope. It then asks RetainsReliableText whether the envelope's
    /// text lines that overlap this rectangle stay a safety margin inside the quadrilateral.
    /// Returns false at once when the rectangle is under 40% of the envelope's width or height.
    /// </summary>
    internal static bool RetainsSelectedLeafTextAtPhysicalEdges(
        Mat source,
        Point2f[] corners,
        Rect selectedLeafEnvelope)
    {
        // Left and top take the ceiling and right and bottom take the floor plus one, so the
        // rectangle stays inside the quadrilateral. For example, corners at X 10.2 and 12 give a
        // left edge of 12.
        var left = Math.Max(selectedLeafEnvelope.X, (int)Math.Ceiling(Math.Max(corners[0].X, corners[3].X)));
        var top = Math.Max(selectedLeafEnvelope.Y, (int)Math.Ceiling(Math.Max(corners[0].Y, corners[1].Y)));
        var right = Math.Min(selectedLeafEnvelope.Right, (int)Math.Floor(Math.Min(corners[1].X, corners[2].X)) + 1);
        var bottom = Math.Min(selectedLeafEnvelope.Bottom, (int)Math.Floor(Math.Min(corners[2].Y, corners[3].Y)) + 1);
        // For example, a 500-pixel-wide envelope needs at least 200 pixels of width left.
        if (right - left < selectedLeafEnvelope.Width * 0.4 ||
            bottom - top < selectedLeafEnvelope.Height * 0.4) return false;

        var luminescentResidualVeto = new Rect(
            left,
            top,
            right - left,
            bottom - top);
        return RetainsReliableText(
                source,
                corners,
                luminescentResidualVeto,
                selectedLeafEnvelope);
    }

    /// <summary>
    /// Returns the median of the values in a window around an index, with a half-width of
    /// sourceHeight/80 held between 5 and 24. At 1200 that is 15 either side, or 31 values. The
    /// median means one stray break cannot move a corner. The centre is clamped to the image size
    /// and the window end to the array length.
    /// </summary>
    private static double SampleSideBreak(
        IReadOnlyList<double> values,
        double cornerY,
        int sourceHeight)
    {
        var center = Math.Clamp((int)Math.Round(cornerY), 0, sourceHeight - 1);
        var half = Math.Clamp(sourceHeight / 80, 5, 24);
        var start = Math.Max(0, center - half);
        var end = Math.Min(values.Count - 1, center + half);
        var window = new double[end - start + 1];
        for (var index = start; index <= end; index++) window[index - start] = values[index];
        Array.Sort(window);
        return window[window.Length / 2];
    }

    /// <summary>
    /// Pushes the edge that faces the split out to at least inset pixels past it, clamped to the
    /// frame, and never pulls it back. The side is chosen by comparing the region's centre with the
    /// split position, not by the Left/Right labels. The inset is 0.3% of the frame dimension
    /// across the split, held between 2 and 8 pixels: a width of 3000 gives ceil(9) = 9, clamped to
    /// 8.
    /// </summary>
    private static Point2f[] ExpandSelectedLeafBindingEdgeToSpine(
        IReadOnlyList<Point2f> corners,
        FacingPageDecision facing,
        Rect selectedRegion,
        int sourceWidth,
        int sourceHeight)
    {
        var expanded = corners.ToArray();
        var inset = facing.SplitAxis == FacingPageSplitAxis.Vertical
            ? Math.Clamp((int)Math.Ceiling(sourceWidth * 0.003), 2, 8)
            : Math.Clamp((int)Math.Ceiling(sourceHeight * 0.003), 2, 8);
        if (facing.SplitAxis == FacingPageSplitAxis.Vertical)
        {
            var selectedCenter = selectedRegion.X + selectedRegion.Width / 2.0;
            if (selectedCenter >= facing.SplitPosition)
            {
                var boundX = Math.Max(0, facing.SplitPosition - inset);
                expanded[0].X = Math.Min(expanded[0].X, boundX);
                expanded[3].X = Math.Min(expanded[3].X, boundX);
            }
            else
            {
                var boundX = Math.Min(sourceWidth - 1, facing.SplitPosition + inset);
                expanded[1].X = Math.Max(expanded[1].X, boundX);
                expanded[2].X = Math.Max(expanded[2].X, boundX);
            }
        }
        else
        {
            var selectedCenter = selectedRegion.Y + selectedRegion.Height / 2.0;
            if (selectedCenter >= facing.SplitPosition)
            {
                var boundY = Math.Max(0, facing.SplitPosition - inset);
                expanded[0].Y = Math.Min(expanded[0].Y, boundY);
                expanded[1].Y = Math.Min(expanded[1].Y, boundY);
            }
            else
            {
                var boundY = Math.Min(sourceHeight - 1, facing.SplitPosition + inset);
                expanded[2].Y = Math.Max(expanded[2].Y, boundY);
                expanded[3].Y = Math.Max(expanded[3].Y, boundY);
            }
        }
        // The edge moves can change which points form the top or bottom pair, so the corners are
        // re-sorted.
        return OrderCorners(expanded);
    }

    /// <summary>
    /// Single-page entry point: the whole image serves as both the content region and the text
    /// envelope.
    /// </summary>
    internal static DocumentBoundaryDetection DetectSinglePage(Mat source)
    {
        return DetectSinglePage(source, new Rect(0, 0, source.Width, source.Height));
    }

    /// <summary>
    /// Finds the best four-sided convex contour on a blurred, edge-closed downscaled copy, compares
    /// it with the curved-paper fitter, and widens the winner with ExpandBoundaryToRetainText.
    /// Regions are given in source pixels and scaled into the copy, and the returned corners are
    /// scaled back out. Without any candidate it returns the full frame at confidence 0.34 and
    /// skips the text check.
    /// </summary>
    private static DocumentBoundaryDetection DetectSinglePage(
        Mat source,
        Rect contentReferenceRegion,
        Rect? reliableTextEnvelopeRegion = null)
    {
        using var analysis = ResizeForAnalysis(source, out var scale);
        using var gray = new Mat();
        using var blurred = new Mat();
        using var edges = new Mat();
        using var closed = new Mat();

        Cv2.CvtColor(analysis, gray, ColorConversionCodes.BGR2GRAY);
        Cv2.GaussianBlur(gray, blurred, new Size(5, 5), 0);
        var median = EstimateMedian(blurred);
        // The Canny thresholds follow the image's brightness. A median of 150 gives 67.5 and
        // 202.5; the low threshold never goes below 20 and the high one never goes above 240.
        Cv2.Canny(blurred, edges, Math.Max(20, median * 0.45), Math.Min(240, median * 1.35));
        using var kernel = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(7, 7));
        // A 7×7 closing bridges small gaps in the page outline so that it becomes one closed
        // contour.
        Cv2.MorphologyEx(edges, closed, MorphTypes.Close, kernel);
        // List retrieval also returns nested contours, so an inner border or a page lying inside a
        // larger outline can still be chosen.
        Cv2.FindContours(closed, out var contours, out _, RetrievalModes.List, ContourApproximationModes.ApproxSimple);

        var imageArea = (double)analysis.Width * analysis.Height;
        Point2f[]? bestCorners = null;
        var bestScore = 0.0;

        foreach (var contour in contours)
        {
            var areaRatio = Math.Abs(Cv2.ContourArea(contour)) / imageArea;
            // Contours under 18% of the frame are too small to be the page; those over 99.5% are
            // essentially the frame itself.
            if (areaRatio is < 0.18 or > 0.995) continue;
            var perimeter = Cv2.ArcLength(contour, true);
            // The approximation tolerance is 2% of the perimeter, and at least 2 pixels. Only
            // convex four-point results go on.
            var approximation = Cv2.ApproxPolyDP(contour, Math.Max(2, perimeter * 0.02), true);
            if (approximation.Length != 4 || !Cv2.IsContourConvex(approximation)) continue;

            var candidate = OrderCorners(approximation.Select(point => new Point2f(point.X, point.Y)).ToArray());
            var angleScore = ScoreAngles(candidate);
            var borderScore = ScoreBorderSupport(candidate, analysis.Width, analysis.Height);
            // Area counts up to 72% of the frame and then saturates. For example, an area of 0.5,
            // an angle score of 0.98 and two corners near the border give 0.403 + 0.294 + 0.06 ≈
            // 0.757.
            var score = Math.Min(1.0, areaRatio / 0.72) * 0.58 + angleScore * 0.30 + borderScore * 0.12;
            // With equal scores, the contour found first is kept.
            if (score <= bestScore) continue;
            bestScore = score;
            bestCorners = candidate;
        }

        // The curved candidate replaces the contour only when it scores more than 0.04 higher, or
        // when no contour qualified.
        var curvedBoundary = TryDetectCurvedPaperBoundary(analysis);
        if (curvedBoundary is not null && (bestCorners is null || curvedBoundary.Score > bestScore + 0.04))
        {
            bestCorners = curvedBoundary.Corners;
            bestScore = curvedBoundary.Score;
        }

        if (bestCorners is null) return FullFrame(source.Width, source.Height, 0.34);

        // Without a separate envelope, the content region doubles as the text envelope, which
        // keeps RetainsReliableText in its non-exact mode.
        var retainedContentRegion = ScaleReferenceRegion(contentReferenceRegion, scale, analysis.Width, analysis.Height);
        var reliableTextRegion = reliableTextEnvelopeRegion.HasValue
            ? ScaleReferenceRegion(reliableTextEnvelopeRegion.Value, scale, analysis.Width, analysis.Height)
            : retainedContentRegion;
        (bestCorners, bestScore, var isFullFrame) = ExpandBoundaryToRetainText(analysis, bestCorners, bestScore, retainedContentRegion, reliableTextRegion);
        return new DocumentBoundaryDetection(
            bestCorners.Select(point => new Point2f((float)(point.X / scale), (float)(point.Y / scale))).ToArray(),
            Math.Clamp(bestScore, 0, 1),
            isFullFrame);
    }

    /// <summary>
    /// Turns four corners given in 0..1 units into ordered pixel corners with confidence 1. Scaling
    /// uses width−1 and height−1, at least 1, so a value of 1.0 lands on the last pixel. Throws
    /// when there are not exactly four points, when any point reports that it is not normalized, or
    /// when the shape is not convex, covers under 8% of the frame, or is too skewed.
    /// </summary>
    public static DocumentBoundaryDetection FromNormalizedCorners(
        IReadOnlyList<DocumentCorrectionPoint> corners,
        int width,
        int height)
    {
        if (corners.Count != 4 || corners.Any(point => !point.IsNormalized))
        {
            throw new ArgumentException("Exactly four normalized document corners are required.", nameof(corners));
        }
        var candidate = OrderCorners(corners.Select(point => new Point2f(
            (float)(point.X * Math.Max(1, width - 1)),
            (float)(point.Y * Math.Max(1, height - 1)))).ToArray());
        if (!IsSafeQuadrilateral(candidate, width, height))
        {
            throw new ArgumentException("The selected document corners do not form a safe page boundary.", nameof(corners));
        }
        return new DocumentBoundaryDetection(candidate, 1, UsedFullFrame: false);
    }

    /// <summary>
    /// Maps the quadrilateral onto an upright rectangle. Each output side takes the longer of its
    /// two opposite edges, with a minimum of 64 pixels. It uses Lanczos interpolation and fills
    /// with white. Corners must be in top-left, top-right, bottom-right, bottom-left order, and the
    /// caller owns and disposes the returned Mat.
    /// </summary>
    public static Mat WarpPerspective(Mat source, DocumentBoundaryDetection detection)
    {
        var corners = detection.Corners;
        var targetWidthValue = Math.Max(Distance(corners[0], corners[1]), Distance(corners[3], corners[2]));
        var targetHeightValue = Math.Max(Distance(corners[0], corners[3]), Distance(corners[1], corners[2]));
        var targetWidth = Math.Max(64, (int)Math.Round(targetWidthValue));
        var targetHeight = Math.Max(64, (int)Math.Round(targetHeightValue));
        var outputPixels = (long)targetWidth * targetHeight;
        // An oversized output is shrunk evenly in both directions. For example, 20000×10000 is
        // 200M pixels, the scale is √0.75 ≈ 0.866, and the result is about 17321×8660.
        if (outputPixels > MaximumWarpedPixelCount)
        {
            var scale = Math.Sqrt(MaximumWarpedPixelCount / (double)outputPixels);
            targetWidth = Math.Max(64, (int)Math.Round(targetWidth * scale));
            targetHeight = Math.Max(64, (int)Math.Round(targetHeight * scale));
        }
        // The destination order matches the corner order, so index 0 maps to the top-left pixel.
        var destination = new[]
        {
            new Point2f(0, 0),
            new Point2f(targetWidth - 1, 0),
            new Point2f(targetWidth - 1, targetHeight - 1),
            new Point2f(0, targetHeight - 1)
        };
        using var matrix = Cv2.GetPerspectiveTransform(corners, destination);
        var output = new Mat();
        Cv2.WarpPerspective(
            source,
            output,
            matrix,
            new Size(targetWidth, targetHeight),
            InterpolationFlags.Lanczos4,
            BorderTypes.Constant,
            Scalar.White);
        return output;
    }

    /// <summary>
    /// Pads the left and right sides with white when there are at least three reliable text lines
    /// and at least one of them is closer to a side than the safety margin. Otherwise it returns a
    /// clone. In both cases the caller owns a new Mat.
    /// </summary>
    internal static Mat EnsureVisibleTextSideMargin(Mat source, double safetyMarginFraction = 0.02)
    {
        ArgumentNullException.ThrowIfNull(source);
        var measurement = MeasureReliableTextSideMargin(source, safetyMarginFraction);
        if (measurement.ReliableLineCount < 3 || measurement.LinesInsideSafetyMargin == 0)
        {
            return source.Clone();
        }

        // The padding is the larger of 8 pixels and width × max(0.025, fraction + 0.005): 2000
        // wide with 0.02 gives 50 pixels on each side. It uses the fraction as passed, while the
        // measurement clamps it.
        var horizontalMargin = Math.Max(8, (int)Math.Ceiling(source.Width * Math.Max(0.025, safetyMarginFraction + 0.005)));
        var output = new Mat();
        Cv2.CopyMakeBorder(
            source,
            output,
            0,
            0,
            horizontalMargin,
            horizontalMargin,
            BorderTypes.Constant,
            Scalar.White);
        return output;
    }

    /// <summary>
    /// Finds text lines by thresholding and horizontal closing, then reports how many line-shaped,
    /// moderately inked blobs there are, how many sit within the safety margin of either side, and
    /// the smallest side clearance as a fraction of the width. With no lines the clearance is 1.0.
    /// All of this is measured on the downscaled copy, so clearances are relative rather than in
    /// source pixels.
    /// </summary>
    internal static ReliableTextSideMarginMeasurement MeasureReliableTextSideMargin(
        Mat source,
        double safetyMarginFraction = 0.02)
    {
        ArgumentNullException.ThrowIfNull(source);
        if (source.Empty()) throw new ArgumentException("A document image is required.", nameof(source));
        // The fraction is held between 0.005 and 0.08.
        safetyMarginFraction = Math.Clamp(
            safetyMarginFraction,
            0.005,
            MinimumSeamTextPrimaryAnchorFraction);

        using var analysis = ResizeForAnalysis(source, out _);
        using var gray = new Mat();
        // Grey, BGRA and BGR inputs are all reduced to a single grey channel before thresholding.
        if (analysis.Channels() == 1)
        {
            analysis.CopyTo(gray);
        }
        else
        {
            Cv2.CvtColor(
                analysis,
                gray,
                analysis.Channels() == 4 ? ColorConversionCodes.BGRA2GRAY : ColorConversionCodes.BGR2GRAY);
        }

        using var foreground = new Mat();
        // Otsu picks the threshold automatically, and the inverted binary output makes dark ink
        // white so it can be counted.
        Cv2.Threshold(gray, foreground, 0, 255, ThresholdTypes.Otsu | ThresholdTypes.BinaryInv);
        using var joined = new Mat();
        // Closing with a wide kernel one row high joins the words on a line into one blob. A
        // 1600-pixel copy gives a 35-pixel kernel.
        var kernelWidth = Math.Clamp(analysis.Width / 45, 9, 45);
        using (var kernel = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(kernelWidth, 1)))
        {
            Cv2.MorphologyEx(foreground, joined, MorphTypes.Close, kernel);
        }

        // External retrieval keeps only outer outlines, so the holes inside letters are not
        // counted as lines.
        Cv2.FindContours(
            joined,
            out var contours,
            out _,
            RetrievalModes.External,
            ContourApproximationModes.ApproxSimple);
        // With a 1600-pixel copy and a fraction of 0.02, a line closer than 32 pixels to either
        // side counts as inside the margin.
        var minimumClearance = Math.Max(3, (int)Math.Ceiling(analysis.Width * safetyMarginFraction));
        var reliableLineCount = 0;
        var linesInsideMargin = 0;
        var closestClearance = 1.0;
        foreach (var contour in contours)
        {
            var bounds = Cv2.BoundingRect(contour);
            // Ignore noise and intentionally sparse seam marks.
            if (bounds.Width < analysis.Width * 0.12 ||
                bounds.Height < 3 ||
                bounds.Height > analysis.Height * MinimumSeamTextPrimaryAnchorFraction ||
                (double)bounds.Width / bounds.Height < 2.25)
            {
                continue;
            }

            // Ink is counted in the mask before closing, so the filled gaps do not raise coverage.
            // Boxes with under 0.4% or over 62% ink, such as solid bars, are dropped.
            using var lineMask = new Mat(foreground, bounds);
            var ink = Cv2.CountNonZero(lineMask);
            var inkCoverage = ink / Math.Max(1.0, (double)bounds.Width * bounds.Height);
            if (ink < Math.Max(18, bounds.Width / 10) || inkCoverage < 0.004 || inkCoverage > 0.62)
            {
                continue;
            }

            reliableLineCount++;
            // Clearance uses the nearer side, so a line hugging either edge counts.
            var clearance = Math.Min(bounds.X, analysis.Width - bounds.Right);
            closestClearance = Math.Min(closestClearance, clearance / (double)analysis.Width);
            if (clearance < minimumClearance) linesInsideMargin++;
        }

        return new ReliableTextSideMarginMeasurement(
            reliableLineCount,
            linesInsideMargin,
            reliableLineCount == 0 ? 1.0 : closestClearance);
    }

    /// <summary>
    /// Returns true only for a vertical split that selects both leaves or one of them. For a
    /// horizontal-axis decision, splitColumn falls back to half the width. The confidence is
    /// reported in every case.
    /// </summary>
    public static bool ShouldSplitFacingPages(
        Mat page,
        out int splitColumn,
        out double confidence)
    {
        var decision = AnalyzeFacingPages(page);
        splitColumn = decision.SplitAxis == FacingPageSplitAxis.Vertical
            ? decision.SplitPosition
            : page.Width / 2;
        confidence = decision.Confidence;
        return decision.SplitAxis == FacingPageSplitAxis.Vertical &&
            decision.Selection is not FacingPageSelection.None and not FacingPageSelection.Ambiguous;
    }

    /// <summary>
    /// Runs the seam search on the page and on a copy rotated clockwise, whose vertical seam is a
    /// horizontal seam in the page, then picks an axis. An axis with a None result yields to the
    /// other. After that: a portrait page keeps a decisive vertical result; an axis that sees one
    /// complete leaf beats a competitor that sees two; a single-leaf result beats an ambiguous one;
    /// otherwise the horizontal axis needs a confidence lead of at least 0.08.
    /// </summary>
    public static FacingPageDecision AnalyzeFacingPages(Mat page)
    {
        ArgumentNullException.ThrowIfNull(page);
        // Throws ArgumentNullException for null and ArgumentException for an empty image.
        if (page.Empty()) throw new ArgumentException("A document image is required.", nameof(page));

        var vertical = AnalyzeVerticalFacingPages(page);
        using var clockwise = new Mat();
        Cv2.Rotate(page, clockwise, RotateFlags.Rotate90Clockwise);
        // The rotated decision is mapped back so that its split and regions are in page
        // coordinates.
        var horizontal = MapClockwiseDecisionToSource(AnalyzeVerticalFacingPages(clockwise), page.Width, page.Height);
        if (vertical.Selection == FacingPageSelection.None) return horizontal;
        if (horizontal.Selection == FacingPageSelection.None) return vertical;

        // Portrait booklets keep the vertical-axis decision.
        const double bookletPortraitRatio = 1.08;
        var looksLikePortraitBooklet =
            page.Height > page.Width * bookletPortraitRatio &&
            vertical.Selection is FacingPageSelection.Both or FacingPageSelection.LeftOnly or
                FacingPageSelection.RightOnly;
        if (looksLikePortraitBooklet)
        {
            return vertical;
        }
        if (ShouldPreferSingleCompleteLeafAxis(vertical, horizontal))
        {
            return vertical;
        }
        if (ShouldPreferSingleCompleteLeafAxis(horizontal, vertical))
        {
            return horizontal;
        }

        if (vertical.Selection is FacingPageSelection.LeftOnly or FacingPageSelection.RightOnly &&
            horizontal.Selection == FacingPageSelection.Ambiguous)
        {
            return vertical;
        }
        if (horizontal.Selection is FacingPageSelection.LeftOnly or FacingPageSelection.RightOnly &&
            vertical.Selection == FacingPageSelection.Ambiguous)
        {
            return horizontal;
        }

        // For example, vertical at 0.60 against horizontal at 0.67 keeps the vertical result;
        // horizontal would need 0.68.
        return horizontal.Confidence >= vertical.Confidence + MinimumSeamTextPrimaryAnchorFraction
            ? horizontal
            : vertical;
    }

    /// <summary>
    /// True when the competing axis sees two leaves, but this axis sees one complete leaf beside a
    /// clearly partial one. The complete leaf needs completeness of at least 0.64, text coverage of
    /// at least 0.38, and text coverage at least 0.22 above the competitor's better leaf. For
    /// example, 0.70 against a best competitor of 0.45 passes because 0.70 ≥ 0.67.
    /// </summary>
    private static bool ShouldPreferSingleCompleteLeafAxis(
        FacingPageDecision singleLeafAxis,
        FacingPageDecision competingAxis)
    {
        if (competingAxis.Selection != FacingPageSelection.Both) return false;
        var selected = singleLeafAxis.Selection switch
        {
            FacingPageSelection.LeftOnly => singleLeafAxis.Left,
            FacingPageSelection.RightOnly => singleLeafAxis.Right,
            _ => null
        };
        var discarded = singleLeafAxis.Selection switch
        {
            FacingPageSelection.LeftOnly => singleLeafAxis.Right,
            FacingPageSelection.RightOnly => singleLeafAxis.Left,
            _ => null
        };
        if (selected is null || discarded is null || !selected.IsComplete ||
            !discarded.IsClearlyPartial || selected.Completeness < 0.64 ||
            selected.TextCoverage < 0.38) return false;

        var competingTextCoverage = Math.Max(
            competingAxis.Left.TextCoverage,
            competingAxis.Right.TextCoverage);
        return selected.TextCoverage >= competingTextCoverage + 0.22;
    }

    /// <summary>
    /// Scans candidate seam columns across a downscaled grey copy and scores each one as a dark,
    /// edged, continuous valley. It then judges the leaves on either side of the best column and
    /// picks a selection. Split positions and leaf regions are returned in page pixels.
    /// </summary>
    private static FacingPageDecision AnalyzeVerticalFacingPages(Mat page)
    {
        var midpoint = page.Width / 2;
        var emptyLeft = EmptyLeaf(new Rect(0, 0, midpoint, page.Height));
        var emptyRight = EmptyLeaf(new Rect(midpoint, 0, page.Width - midpoint, page.Height));
        // Returns None with zero confidence and two empty leaves when the page is under 62% as
        // wide as it is tall or under 480 pixels wide.
        if (page.Width < page.Height * 0.62 || page.Width < 480)
        {
            return new FacingPageDecision(
                FacingPageSelection.None,
                midpoint,
                0,
                emptyLeft,
                emptyRight);
        }

        using var analysis = ResizeForAnalysis(page, out var analysisScale);
        using var gray = new Mat();
        Cv2.CvtColor(analysis, gray, ColorConversionCodes.BGR2GRAY);
        using var gradient = new Mat();
        // The horizontal Sobel derivative responds to brightness changes across columns, such as a
        // gutter's edges.
        Cv2.Sobel(gray, gradient, MatType.CV_16SC1, 1, 0, 3);
        using var gradientMagnitude = new Mat();
        Cv2.ConvertScaleAbs(gradient, gradientMagnitude);

        // Rows from 8% to 94% of the height are used, which skips the top and bottom margins. Seam
        // centres range from 16% to 84% of the width.
        var top = Math.Clamp((int)Math.Round(analysis.Height * MinimumSeamTextPrimaryAnchorFraction), 0, analysis.Height - 1);
        var bottom = Math.Clamp((int)Math.Round(analysis.Height * 0.94), top + 1, analysis.Height);
        var minimumCenter = Math.Clamp((int)Math.Round(analysis.Width * 0.16), 1, analysis.Width - 2);
        var maximumCenter = Math.Clamp((int)Math.Round(analysis.Width * 0.84), minimumCenter + 1, analysis.Width - 2);
        // At 1600 pixels wide, each strip is 7 columns (half-width 3), neighbours are sampled 57
        // columns away, and candidates are 3 columns apart.
        var stripHalfWidth = Math.Max(1, analysis.Width / 420);
        var neighbourhoodOffset = Math.Max(8, analysis.Width / 28);
        var candidateStep = Math.Max(1, analysis.Width / 500);

        using (var interior = new Mat(gray, new Rect(0, top, gray.Width, bottom - top)))
        {
            var interiorMean = Cv2.Mean(interior).Val0;
            var breakScore = 0.0;
            var bestCenter = analysis.Width / 2;
            for (var centerX = minimumCenter; centerX <= maximumCenter; centerX += candidateStep)
            {
                var center = MeanVerticalStrip(gray, centerX, stripHalfWidth, top, bottom);
                var edge = MeanVerticalStrip(gradientMagnitude, centerX, stripHalfWidth, top, bottom);
                var leftNeighbour = MeanVerticalStrip(gray, centerX - neighbourhoodOffset, stripHalfWidth, top, bottom);
                var rightNeighbour = MeanVerticalStrip(gray, centerX + neighbourhoodOffset, stripHalfWidth, top, bottom);
                var neighbourhood = (leftNeighbour + rightNeighbour) / 2;

                // The seam must be darker than both the interior mean and its neighbours. With an
                // interior of 200, neighbours of 190 and a seam of 171, the valley scores
                // (200−171)/38 ≈ 0.76. A gap of 38 grey levels or more scores 1.
                var valley = Math.Clamp((Math.Max(interiorMean, neighbourhood) - center) / 38, 0, 1);
                // Gradient strength saturates at 54 and the side contrast at 70 grey levels.
                var gradientScore = Math.Clamp(edge / 54, 0, 1);
                var sideContrast = Math.Clamp(Math.Abs(leftNeighbour - rightNeighbour) / 70, 0, 1);
                var bindingContinuity = MeasureBindingContinuity(
                    gray,
                    centerX,
                    neighbourhoodOffset,
                    stripHalfWidth,
                    top,
                    bottom);
                var relativeX = centerX / (double)analysis.Width;
                // Columns near the frame sides are damped, with full weight only from 22% inward.
                // The first candidate, at 16%, gets 0.16/0.22 ≈ 0.73.
                var bindingBias = Math.Clamp(Math.Min(relativeX, 1 - relativeX) / 0.22, 0, 1);
                var score =
                    (valley * 0.48 +
                        gradientScore * 0.25 +
                        bindingContinuity * 0.22 +
                        sideContrast * 0.05) * bindingBias;
                // When scores are equal, the leftmost column is kept. If every score is zero, the
                // centre column stays.
                if (score <= breakScore) continue;
                breakScore = score;
                bestCenter = centerX;
            }

            // Back in page pixels, the split is held between 14% and 86% of the width.
            var splitX = Math.Clamp(
                (int)Math.Round(bestCenter / analysisScale),
                Math.Max(1, (int)Math.Round(page.Width * 0.14)),
                Math.Min(page.Width - 1, (int)Math.Round(page.Width * 0.86)));
            var leftRegion = new Rect(0, 0, splitX, page.Height);
            var rightRegion = new Rect(splitX, 0, page.Width - splitX, page.Height);
            // The left leaf has its binding on the right, and the right leaf on the left. This
            // only sets which edge MeasureForegroundInset measures.
            var leftLeaf = MeasureLeafCompleteness(page, leftRegion, true);
            var rightLeaf = MeasureLeafCompleteness(page, rightRegion, false);
            var gradientBreadth = MeasureBindingBreadth(
                gray,
                bestCenter,
                neighbourhoodOffset,
                stripHalfWidth,
                top,
                bottom);
            // Narrow valleys are discounted: a breadth of 0 keeps 62% of the break score and a
            // breadth of 1 keeps all of it. For example, 0.7 becomes 0.434 or 0.7.
            var paddedBreakScore = Math.Clamp(
                breakScore * (0.62 + gradientBreadth * 0.38),
                0,
                1);
            // The confidence reported with the decision comes mostly from the padded break score,
            // with 22% from the more complete leaf.
            var selectedCompletenessSignal = Math.Clamp(
                paddedBreakScore * 0.78 + Math.Max(leftLeaf.Completeness, rightLeaf.Completeness) * 0.22,
                0,
                1);
            var mixedLeafSignal = leftLeaf.IsComplete && rightLeaf.IsClearlyPartial ||
                rightLeaf.IsComplete && leftLeaf.IsClearlyPartial;
            // This rises from 0 to 1 as the two leaves' completeness differs by 0.18 to 0.28. It
            // lowers the break score a mixed pair needs from 0.44 down to 0.30.
            var vividBackground = Math.Clamp(
                (Math.Abs(leftLeaf.Completeness - rightLeaf.Completeness) - 0.18) / 0.10,
                0,
                1);
            var minimumMixedLeafBreaksScore = 0.44 - vividBackground * 0.14;
            // A mixed pair needs only the lowered raw break score. Otherwise the seam must be
            // broad (at least 0.60) and strong (padded score at least 0.56). Failing this returns
            // None, but with the measured split and leaves still filled in.
            if (!(mixedLeafSignal ? breakScore >= minimumMixedLeafBreaksScore : gradientBreadth >= 0.60 && paddedBreakScore >= 0.56))
            {
                return new FacingPageDecision(
                    FacingPageSelection.None,
                    splitX,
                    selectedCompletenessSignal,
                    leftLeaf,
                    rightLeaf);
            }
            // Two complete leaves are checked before either single-leaf case.
            if (leftLeaf.IsComplete && rightLeaf.IsComplete)
            {
                return new FacingPageDecision(
                    FacingPageSelection.Both,
                    splitX,
                    selectedCompletenessSignal,
                    leftLeaf,
                    rightLeaf);
            }
            if (leftLeaf.IsComplete && rightLeaf.IsClearlyPartial)
            {
                if (selectedCompletenessSignal >= 0.61 ||
                    mixedLeafSignal && breakScore >= minimumMixedLeafBreaksScore)
                {
                    // The kept leaf is widened past the split by 8% of the width, held between 4
                    // and an eighth of the width, when the valley is narrow; otherwise by
                    // width/200, held between 1 and 12. A 3000-pixel page gives 240 or 12 pixels.
                    var inwardBuffer = gradientBreadth < 0.45
                        ? Math.Clamp((int)Math.Round(page.Width * MinimumSeamTextPrimaryAnchorFraction), 4, Math.Max(4, page.Width / 8))
                        : Math.Clamp(page.Width / 200, 1, 12);
                    var expandedLeftLeaf = leftLeaf with
                    {
                        Region = leftLeaf.Region with
                        {
                            Width = Math.Min(page.Width - leftLeaf.Region.X, leftLeaf.Region.Width + inwardBuffer)
                        }
                    };
                    return new FacingPageDecision(
                        FacingPageSelection.LeftOnly,
                        splitX,
                        selectedCompletenessSignal,
                        expandedLeftLeaf,
                        rightLeaf);
                }
            }
            if (rightLeaf.IsComplete && leftLeaf.IsClearlyPartial)
            {
                if (selectedCompletenessSignal >= 0.61 ||
                    mixedLeafSignal && breakScore >= minimumMixedLeafBreaksScore)
                {
                    var inwardBuffer = gradientBreadth < 0.45
                        ? Math.Clamp((int)Math.Round(page.Width * MinimumSeamTextPrimaryAnchorFraction), 4, Math.Max(4, page.Width / 8))
                        : Math.Clamp(page.Width / 200, 1, 12);
                    // For the right leaf, widening moves X to the left while the right edge stays
                    // on the frame.
                    var expandedX = Math.Max(0, rightLeaf.Region.X - inwardBuffer);
                    var expandedRightLeaf = rightLeaf with
                    {
                        Region = rightLeaf.Region with
                        {
                            X = expandedX,
                            Width = page.Width - expandedX
                        }
                    };
                    return new FacingPageDecision(
                        FacingPageSelection.RightOnly,
                        splitX,
                        selectedCompletenessSignal,
                        leftLeaf,
                        expandedRightLeaf);
                }
            }
            // Bright, mostly blank paper on both sides is treated as no split rather than an
            // ambiguous one.
            if (Math.Max(leftLeaf.TextCoverage, rightLeaf.TextCoverage) < 0.12 &&
                Math.Min(leftLeaf.PaperCoverage, rightLeaf.PaperCoverage) >= 0.85 &&
                interiorMean >= 180)
            {
                return new FacingPageDecision(
                    FacingPageSelection.None,
                    splitX,
                    selectedCompletenessSignal,
                    leftLeaf,
                    rightLeaf);
            }
            // Every remaining case, such as two partial leaves, is reported as Ambiguous.
            return new FacingPageDecision(
                FacingPageSelection.Ambiguous,
                splitX,
                selectedCompletenessSignal,
                leftLeaf,
                rightLeaf);
        }
    }

    /// <summary>
    /// Converts a decision made on the clockwise-rotated page back to page coordinates. Rotated
    /// column c is page row H−1−c, so the rotated left leaf covers the page's bottom. The leaves
    /// and the LeftOnly/RightOnly labels therefore swap, and afterwards Left and Right mean top and
    /// bottom. The split becomes H − split, which is the first row of the bottom leaf, and the axis
    /// is marked Horizontal.
    /// </summary>
    private static FacingPageDecision MapClockwiseDecisionToSource(
        FacingPageDecision rotated,
        int sourceWidth,
        int sourceHeight)
    {
        var sourceSplit = Math.Clamp(sourceHeight - rotated.SplitPosition, 1, Math.Max(1, sourceHeight - 1));
        var sourceLeft = MapClockwiseLeafToSource(rotated.Right, sourceWidth, sourceHeight);
        var sourceRight = MapClockwiseLeafToSource(rotated.Left, sourceWidth, sourceHeight);
        var sourceSelection = rotated.Selection switch
        {
            FacingPageSelection.LeftOnly => FacingPageSelection.RightOnly,
            FacingPageSelection.RightOnly => FacingPageSelection.LeftOnly,
            _ => rotated.Selection
        };
        return new FacingPageDecision(
            sourceSelection,
            sourceSplit,
            rotated.Confidence,
            sourceLeft,
            sourceRight,
            FacingPageSplitAxis.Horizontal);
    }

    private static FacingPageLeafCandidate MapClockwiseLeafToSource(
        FacingPageLeafCandidate leaf,
        int sourceWidth,
        int sourceHeight)
    {
        // The rotated rectangle's Y becomes page X, its right edge becomes page row H − Right, and
        // the width and height swap.
        var region = new Rect(
            Math.Clamp(leaf.Region.Y, 0, Math.Max(0, sourceWidth - 1)),
            Math.Clamp(sourceHeight - leaf.Region.Right, 0, Math.Max(0, sourceHeight - 1)),
            Math.Clamp(leaf.Region.Height, 1, sourceWidth),
            Math.Clamp(leaf.Region.Width, 1, sourceHeight));
        // The rectangle is trimmed to the page, at least one pixel each way.
        var right = Math.Min(sourceWidth, region.Right);
        var bottom = Math.Min(sourceHeight, region.Bottom);
        region = new Rect(
            region.X,
            region.Y,
            Math.Max(1, right - region.X),
            Math.Max(1, bottom - region.Y));
        return leaf with { Region = region };
    }

    /// <summary>
    /// All scores are zero, the leaf is not complete and it is flagged as clearly partial, so no
    /// selection can choose it.
    /// </summary>
    private static FacingPageLeafCandidate EmptyLeaf(Rect region) => new(region, 0, 0, 0, false, true);

    /// <summary>
    /// Mean of the first channel over columns x±halfWidth and rows top to bottom−1. Clamping means
    /// strips past the frame use the edge columns, and every strip is at least one column wide.
    /// </summary>
    private static double MeanVerticalStrip(Mat source, int x, int halfWidth, int top, int bottom)
    {
        var left = Math.Clamp(x - halfWidth, 0, source.Width - 1);
        var right = Math.Clamp(x + halfWidth + 1, left + 1, source.Width);
        using var strip = new Mat(source, new Rect(left, top, right - left, bottom - top));
        return Cv2.Mean(strip).Val0;
    }

    /// <summary>
    /// The fraction of 31 evenly spaced rows in which the seam is at least 11 grey levels darker
    /// than the average of its two neighbours. A seam that is dark in 24 of the 31 rows scores
    /// about 0.77.
    /// </summary>
    private static double MeasureBindingContinuity(
        Mat gray,
        int x,
        int neighbourhoodOffset,
        int stripHalfWidth,
        int top,
        int bottom)
    {
        const int sampleCount = 31;
        var breaks = 0;
        for (var sample = 0; sample < sampleCount; sample++)
        {
            var rawY = (int)Math.Round(top + (bottom - top - 1) * sample / (double)(sampleCount - 1));
            var y = Math.Clamp(rawY, top, bottom - 1);
            var center = MeanHorizontalSample(gray, x, y, stripHalfWidth);
            var leftNeighbour = MeanHorizontalSample(gray, x - neighbourhoodOffset, y, stripHalfWidth);
            var rightNeighbour = MeanHorizontalSample(gray, x + neighbourhoodOffset, y, stripHalfWidth);
            if (center + 11 <= (leftNeighbour + rightNeighbour) / 2) breaks++;
        }

        return breaks / (double)sampleCount;
    }

    /// <summary>
    /// Finds the longest run of adjacent single columns, within max(5, width/32) of the seam, whose
    /// mean is more than 10 levels below the neighbour mean. The run length is divided by max(4,
    /// 0.75% of the width) and capped at 1. At 1600 wide, a full score needs 12 columns, so a
    /// 6-column run gives 0.5.
    /// </summary>
    private static double MeasureBindingBreadth(
        Mat gray,
        int centreX,
        int neighbourhoodOffset,
        int stripHalfWidth,
        int top,
        int bottom)
    {
        var neighbourhood = (
            MeanVerticalStrip(gray, centreX - neighbourhoodOffset, stripHalfWidth, top, bottom) +
            MeanVerticalStrip(gray, centreX + neighbourhoodOffset, stripHalfWidth, top, bottom)) / 2;
        var searchHalfWidth = Math.Max(5, gray.Width / 32);
        var start = Math.Max(0, centreX - searchHalfWidth);
        var end = Math.Min(gray.Width - 1, centreX + searchHalfWidth);
        var bestContiguousColumns = 0;
        var contiguousColumns = 0;
        for (var candidateX = start; candidateX <= end; candidateX++)
        {
            var mean = MeanVerticalStrip(gray, candidateX, 0, top, bottom);
            if (mean + 10 < neighbourhood)
            {
                contiguousColumns++;
                bestContiguousColumns = Math.Max(bestContiguousColumns, contiguousColumns);
            }
            else
            {
                contiguousColumns = 0;
            }
        }

        var minimumColumns = Math.Max(4, gray.Width * 0.0075);
        return Math.Clamp(bestContiguousColumns / minimumColumns, 0, 1);
    }

    /// <summary>
    /// Mean over a single row across columns x±halfWidth, clamped the same way as
    /// MeanVerticalStrip.
    /// </summary>
    private static double MeanHorizontalSample(Mat gray, int x, int y, int halfWidth)
    {
        var left = Math.Clamp(x - halfWidth, 0, gray.Width - 1);
        var right = Math.Clamp(x + halfWidth + 1, left + 1, gray.Width);
        using var strip = new Mat(gray, new Rect(left, y, right - left, 1));
        return Cv2.Mean(strip).Val0;
    }

    /// <summary>
    /// Scores how much a region looks like a whole page from its proportions, paper coverage, rows
    /// that are mostly paper, text coverage and the gap before content; the weights sum to 1.
    /// Complete needs an aspect of 0.42–1.02, completeness of at least 0.64 and paper coverage of
    /// at least 0.52. Clearly partial means an aspect under 0.40, completeness of 0.47 or less, or
    /// little text on little paper. A region can be neither, and a region under 16 pixels in either
    /// direction is empty.
    /// </summary>
    private static FacingPageLeafCandidate MeasureLeafCompleteness(Mat page, Rect region, bool bindingOnRight)
    {
        if (region.Width < 16 || region.Height < 16) return EmptyLeaf(region);
        using var leaf = new Mat(page, region);
        using var gray = new Mat();
        Cv2.CvtColor(leaf, gray, ColorConversionCodes.BGR2GRAY);
        using var paperMask = CreatePaperMask(leaf);
        var paperCoverage = Cv2.CountNonZero(paperMask) / Math.Max(1.0, (double)region.Width * region.Height);
        using var foreground = new Mat();
        var threshold = EstimatePercentile(gray, 0.82);
        // Ink is anything 34 levels darker than the 82nd percentile, which follows the paper's
        // brightness. The threshold is held between 70 and 220.
        Cv2.Threshold(gray, foreground, Math.Clamp(threshold - 34, 70, 220), 255, ThresholdTypes.BinaryInv);
        ClearLeafBorderNoise(foreground);

        var textCoverage = MeasureTextCoverage(foreground);
        var bindingInset = MeasureForegroundInset(foreground, bindingOnRight);
        var aspect = region.Width / (double)region.Height;
        // An aspect of 0.68 scores 1, and an aspect of 0.5 gives 1 − 0.18/0.36 = 0.5. The signal
        // reaches zero below 0.32 or above 1.04.
        var aspectSignal = Math.Clamp(1 - Math.Abs(aspect - 0.68) / 0.36, 0, 1);
        var paperRowContinuity = MeasurePaperRowContinuity(paperMask);
        var completeness = Math.Clamp(
            aspectSignal * 0.43 +
                paperCoverage * 0.17 +
                paperRowContinuity * 0.14 +
                textCoverage * 0.18 +
                bindingInset * 0.08,
            0,
            1);
        var isComplete = aspect is >= 0.42 and <= 1.02 &&
            completeness >= 0.64 &&
            paperCoverage >= 0.52;
        var isClearlyPartial = aspect < 0.40 ||
            completeness <= 0.47 ||
            textCoverage < 0.16 && paperCoverage < 0.5;
        return new FacingPageLeafCandidate(
            region,
            completeness,
            paperCoverage,
            textCoverage,
            isComplete,
            isClearlyPartial);
    }

    /// <summary>
    /// Fills a band of min(width, height)/100 pixels, held between 2 and 10, with black on every
    /// side of the ink mask, so dark page edges and the seam are not counted as ink.
    /// </summary>
    private static void ClearLeafBorderNoise(Mat foreground)
    {
        var border = Math.Clamp(Math.Min(foreground.Width, foreground.Height) / 100, 2, 10);
        Cv2.Rectangle(foreground, new Rect(0, 0, foreground.Width, border), Scalar.Black, -1);
        Cv2.Rectangle(
            foreground,
            new Rect(0, foreground.Height - border, foreground.Width, border),
            Scalar.Black,
            -1);
        Cv2.Rectangle(foreground, new Rect(0, 0, border, foreground.Height), Scalar.Black, -1);
        Cv2.Rectangle(
            foreground,
            new Rect(foreground.Width - border, 0, border, foreground.Height),
            Scalar.Black,
            -1);
    }

    /// <summary>
    /// Joins words into line blobs and keeps those at least 16% of the width wide and 2 pixels to
    /// 7.5% of the height tall. Line count saturates at 8. For example, four lines spanning half
    /// the height give 0.5 × 0.58 + 0.5 × 0.42 = 0.5. No lines gives 0.
    /// </summary>
    private static double MeasureTextCoverage(Mat foreground)
    {
        using var joined = new Mat();
        var kernelWidth = Math.Clamp(foreground.Width / 55, 7, 35);
        using (var kernel = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(kernelWidth, 1)))
        {
            Cv2.MorphologyEx(foreground, joined, MorphTypes.Close, kernel);
        }

        Cv2.FindContours(joined, out var contours, out _, RetrievalModes.External, ContourApproximationModes.ApproxSimple);
        var lines = contours
            .Select(Cv2.BoundingRect)
            .Where(bounds => bounds.Width >= foreground.Width * 0.16 &&
                bounds.Height >= 2 &&
                bounds.Height <= foreground.Height * 0.075)
            .ToArray();
        if (lines.Length == 0) return 0;

        var verticalSpan = lines.Max(line => line.Bottom) - lines.Min(line => line.Y);
        var verticalCoverage = verticalSpan / (double)foreground.Height;
        var lineCoverage = Math.Clamp(lines.Length / 8.0, 0, 1);
        return Math.Clamp(lineCoverage * 0.58 + verticalCoverage * 0.42, 0, 1);
    }

    /// <summary>
    /// Measures the gap between the leaf's left edge and the leftmost content when bindingOnRight
    /// is true, and otherwise the gap at the right edge. Blobs under 0.002% of the area are
    /// ignored. A gap of 3.5% of the width scores 1: a 1000-pixel leaf with a 20-pixel gap gives
    /// about 0.57. No content gives 0.
    /// </summary>
    private static double MeasureForegroundInset(Mat foreground, bool bindingOnRight)
    {
        Cv2.FindContours(foreground, out var contours, out _, RetrievalModes.External, ContourApproximationModes.ApproxSimple);
        var contentMinimumArea = foreground.Width * foreground.Height * 0.00002;
        var bounds = contours
            .Select(Cv2.BoundingRect)
            .Where(bounds => bounds.Width * (double)bounds.Height >= contentMinimumArea)
            .ToArray();
        if (bounds.Length == 0) return 0;
        var rawInset = bindingOnRight
            ? bounds.Min(bounds => bounds.X)
            : foreground.Width - bounds.Max(bounds => bounds.Right);
        return Math.Clamp(rawInset / (double)foreground.Width / 0.035, 0, 1);
    }

    /// <summary>
    /// Samples 11 rows from 8% to about 92% of the height and returns the share in which at least
    /// 68% of the pixels are paper.
    /// </summary>
    private static double MeasurePaperRowContinuity(Mat paperMask)
    {
        const int sampleRows = 11;
        var continuousRows = 0;
        for (var row = 0; row < sampleRows; row++)
        {
            var rawY = (int)Math.Round(paperMask.Height * (MinimumSeamTextPrimaryAnchorFraction + row * 0.084));
            var y = Math.Clamp(rawY, 0, paperMask.Height - 1);
            using var line = new Mat(paperMask, new Rect(0, y, paperMask.Width, 1));
            if (Cv2.CountNonZero(line) / (double)paperMask.Width < 0.68) continue;
            continuousRows++;
        }

        return continuousRows / (double)sampleRows;
    }

    /// <summary>
    /// Returns, in the selected region's own coordinates, the part on the chosen leaf's side of the
    /// split, without the inward buffer. LeftOnly keeps from 0 to the split, at least one pixel;
    /// any other selection is treated as the right or bottom leaf and keeps from the split to the
    /// end.
    /// </summary>
    private static Rect CreateSelectedLeafReferenceRegion(FacingPageDecision decision, Rect selectedRegion)
    {
        if (decision.SplitAxis == FacingPageSplitAxis.Vertical)
        {
            if (decision.Selection == FacingPageSelection.LeftOnly)
            {
                var splitInWindow = Math.Clamp(
                    decision.SplitPosition - selectedRegion.X,
                    1,
                    selectedRegion.Width);
                return new Rect(0, 0, splitInWindow, selectedRegion.Height);
            }
            var outerX = Math.Clamp(
                decision.SplitPosition - selectedRegion.X,
                0,
                Math.Max(0, selectedRegion.Width - 1));
            return new Rect(outerX, 0, selectedRegion.Width - outerX, selectedRegion.Height);
        }

        if (decision.Selection == FacingPageSelection.LeftOnly)
        {
            var splitInWindow = Math.Clamp(
                decision.SplitPosition - selectedRegion.Y,
                1,
                selectedRegion.Height);
            return new Rect(0, 0, selectedRegion.Width, splitInWindow);
        }
        var outerY = Math.Clamp(
            decision.SplitPosition - selectedRegion.Y,
            0,
            Math.Max(0, selectedRegion.Height - 1));
        return new Rect(0, outerY, selectedRegion.Width, selectedRegion.Height - outerY);
    }

    /// <summary>
    /// Floors the left and top and ceils the right and bottom, so the scaled region covers the
    /// original and is at least one pixel each way. For example, X from 101 to 601 at scale 0.4
    /// becomes columns 40 to 241.
    /// </summary>
    private static Rect ScaleReferenceRegion(Rect source, double scale, int width, int height)
    {
        var left = Math.Clamp((int)Math.Floor(source.X * scale), 0, Math.Max(0, width - 1));
        var top = Math.Clamp((int)Math.Floor(source.Y * scale), 0, Math.Max(0, height - 1));
        var right = Math.Clamp((int)Math.Ceiling(source.Right * scale), left + 1, width);
        var bottom = Math.Clamp((int)Math.Ceiling(source.Bottom * scale), top + 1, height);
        return new Rect(left, top, right - left, bottom - top);
    }

    /// <summary>
    /// Returns the input unchanged when the text is already kept. Otherwise it builds an
    /// outward-only target that reaches the reliable-text region plus a margin, with no margin when
    /// an exact envelope is given. Corners move towards the target in eighths, first with a target
    /// that changes only X, then with the full target. The first step that gives a safe
    /// quadrilateral keeping the text wins.
    /// </summary>
    internal static (Point2f[] Corners, double Score, bool IsFullFrame) ExpandBoundaryToRetainText(
        Mat source,
        Point2f[] corners,
        double score,
        Rect contentReferenceRegion,
        Rect? reliableTextEnvelopeRegion = null)
    {
        var reliableRegion = reliableTextEnvelopeRegion ?? contentReferenceRegion;
        if (RetainsReliableText(source, corners, contentReferenceRegion, reliableRegion))
            return (corners, score, false);

        // The envelope is exact only when one was passed and it differs from the content region;
        // then no extra margin is added around it.
        var exactEnvelope = reliableTextEnvelopeRegion.HasValue &&
            !reliableTextEnvelopeRegion.Value.Equals(contentReferenceRegion);
        var marginX = exactEnvelope ? 0 : GetReliableTextSafetyMarginX(contentReferenceRegion.Width);
        var marginY = exactEnvelope ? 0 : GetReliableTextSafetyMarginY(contentReferenceRegion.Height);
        var reliableLeft = Math.Max(0, reliableRegion.X - marginX);
        var reliableTop = Math.Max(0, reliableRegion.Y - marginY);
        var reliableRight = Math.Min(source.Width - 1, reliableRegion.Right - 1 + marginX);
        var reliableBottom = Math.Min(source.Height - 1, reliableRegion.Bottom - 1 + marginY);

        var minimum = new Point2f(
            Math.Min(corners[0].X, reliableLeft),
            Math.Min(corners[0].Y, reliableTop));
        var maximum = new Point2f(
            Math.Max(corners[1].X, reliableRight),
            Math.Min(corners[1].Y, reliableTop));
        var lowerMaximum = new Point2f(
            Math.Max(corners[2].X, reliableRight),
            Math.Max(corners[2].Y, reliableBottom));
        var lowerMinimum = new Point2f(
            Math.Min(corners[3].X, reliableLeft),
            Math.Max(corners[3].Y, reliableBottom));
        // Text-safe uniform expansion must not cancel paper-corner evidence. For example,
        // preserving the text left margin cannot also pull the top edge across an empty
        // right-hand area near the scanner bed, leaving a needlessly huge capture quadrilateral.
        var axisLimitedCorners = new[]
        {
            new Point2f(minimum.X, corners[0].Y),
            new Point2f(maximum.X, corners[1].Y),
            new Point2f(lowerMaximum.X, corners[2].Y),
            new Point2f(lowerMinimum.X, corners[3].Y)
        };
        var expandedCorners = new[] { minimum, maximum, lowerMaximum, lowerMinimum };
        foreach (var target in new[] { axisLimitedCorners, expandedCorners })
        {
            for (var step = 1; step <= 8; step++)
            {
                var fraction = step / 8.0;
                var expanded = corners.Select((point, index) => new Point2f(
                    (float)(point.X + (target[index].X - point.X) * fraction),
                    (float)(point.Y + (target[index].Y - point.Y) * fraction))).ToArray();
                if (!IsSafeQuadrilateral(expanded, source.Width, source.Height) ||
                    !RetainsReliableText(source, expanded, contentReferenceRegion, reliableRegion))
                {
                    continue;
                }
                // The score drops by 0.16 over a full move and never falls below 0.42. For
                // example, 0.80 at step 3 becomes 0.80 − 0.06 = 0.74.
                return (
                    expanded,
                    Math.Max(0.42, score - fraction * 0.16),
                    IsFullFrame(expanded, source.Width, source.Height));
            }
        }

        var fullCorners = new[]
        {
            new Point2f(0, 0),
            new Point2f(source.Width - 1, 0),
            new Point2f(source.Width - 1, source.Height - 1),
            new Point2f(0, source.Height - 1)
        };
        // When no step passes, the full target is accepted at a score of at most 0.48 if it keeps
        // the text, without the quadrilateral check. Otherwise the whole frame is returned at a
        // score of at most 0.40.
        if (RetainsReliableText(source, expandedCorners, contentReferenceRegion, reliableRegion))
            return (expandedCorners, Math.Min(score, 0.48), IsFullFrame(expandedCorners, source.Width, source.Height));
        return (fullCorners, Math.Min(score, 0.40), true);
    }

    /// <summary>
    /// Finds text lines in the image and checks that their ink lies at least a safety margin inside
    /// the quadrilateral. Returns true when fewer than three lines qualify. Otherwise 99.5% of all
    /// counted ink, and 98.5% of each line's ink, must fall inside the protected area.
    /// </summary>
    internal static bool RetainsReliableText(
        Mat source,
        Point2f[] corners,
        Rect contentReferenceRegion,
        Rect? reliableTextEnvelopeRegion = null)
    {
        var reliableRegion = reliableTextEnvelopeRegion ?? contentReferenceRegion;
        var exactEnvelope = reliableTextEnvelopeRegion.HasValue &&
            !reliableTextEnvelopeRegion.Value.Equals(contentReferenceRegion);
        using var gray = new Mat();
        Cv2.CvtColor(source, gray, ColorConversionCodes.BGR2GRAY);
        using var foreground = new Mat();
        Cv2.Threshold(gray, foreground, 0, 255, ThresholdTypes.Otsu | ThresholdTypes.BinaryInv);
        using var joined = new Mat();
        // An exact envelope uses a wider kernel, width/28 held between 11 and 64, so words join
        // into lines even at larger scales.
        var kernelWidth = exactEnvelope
            ? Math.Clamp(reliableRegion.Width / 28, 11, 64)
            : Math.Clamp(contentReferenceRegion.Width / 55, 7, 35);
        using (var kernel = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(kernelWidth, 1)))
        {
            Cv2.MorphologyEx(foreground, joined, MorphTypes.Close, kernel);
        }
        Cv2.FindContours(joined, out var contours, out _, RetrievalModes.External, ContourApproximationModes.ApproxSimple);

        using var paperMask = CreatePaperMask(source);
        using var cornerMask = new Mat(source.Height, source.Width, MatType.CV_8UC1, Scalar.Black);
        Cv2.FillConvexPoly(
            cornerMask,
            corners.Select(point => new Point((int)Math.Round(point.X), (int)Math.Round(point.Y))).ToArray(),
            Scalar.White);
        // A 3×3 dilation adds one pixel around the rounded polygon, so rounding alone does not
        // drop ink that lies right on its edge.
        using (var softening = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(3, 3)))
        {
            Cv2.Dilate(cornerMask, cornerMask, softening);
        }
        // For a 1600×1200 envelope, the margins are 32 pixels horizontally and 10 vertically.
        var safetyX = GetReliableTextSafetyMarginX(reliableRegion.Width);
        var safetyY = GetReliableTextSafetyMarginY(reliableRegion.Height);
        using var protectedMask = new Mat();
        using (var boundaryProtection = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(safetyX * 2 + 1, safetyY * 2 + 1)))
        {
            // Erosion leaves only pixels at least the margin inside the polygon. The black border
            // value also erodes along the image frame, so ink within the margin of the frame never
            // counts as kept.
            Cv2.Erode(
                cornerMask,
                protectedMask,
                boundaryProtection,
                borderType: BorderTypes.Constant,
                borderValue: Scalar.Black);
        }
        var reliableLines = 0;
        var assessableInk = 0L;
        var retainedInk = 0L;
        var shortestRetainedRatio = 1.0;

        foreach (var contour in contours)
        {
            var bounds = Cv2.BoundingRect(contour);
            var lineInReference = Intersect(bounds, reliableRegion);
            // A line counts only if its part inside the envelope is at least 6.5% of the
            // envelope's width, between 2 pixels and 6.5% of its height tall, at least 2.2 times
            // wider than tall, and at least 58% of the line's full box.
            if (lineInReference.Width < reliableRegion.Width * 0.065 ||
                lineInReference.Height < 2 ||
                lineInReference.Height > reliableRegion.Height * 0.065 ||
                (double)lineInReference.Width / lineInReference.Height < 2.2 ||
                (double)lineInReference.Width * lineInReference.Height < bounds.Width * bounds.Height * 0.58)
            {
                continue;
            }
            if (exactEnvelope)
            {
                // With an exact envelope, at least 8% of the line's in-envelope area must also
                // fall inside the content region.
                var contentLine = Intersect(lineInReference, contentReferenceRegion);
                if (contentLine.Width <= 0 ||
                    contentLine.Height <= 0 ||
                    (double)contentLine.Width * contentLine.Height <
                    (double)lineInReference.Width * lineInReference.Height * 0.08)
                {
                    continue;
                }
            }

            using var paperCoverage = new Mat(paperMask, lineInReference);
            // At least 42% of the line's area must be paper, so marks on a dark background do not
            // count.
            if (Cv2.CountNonZero(paperCoverage) / Math.Max(1.0, (double)lineInReference.Width * lineInReference.Height) < 0.42)
                continue;

            using var lineMask = new Mat(foreground, lineInReference);
            var ink = Cv2.CountNonZero(lineMask);
            // A line needs at least 12 ink pixels and at least one per nine columns.
            if (ink < Math.Max(12, lineInReference.Width / 9)) continue;
            using var retainedMask = new Mat(protectedMask, lineInReference);
            using var overlap = new Mat();
            Cv2.BitwiseAnd(lineMask, retainedMask, overlap);
            var retainedLineInk = Cv2.CountNonZero(overlap);
            reliableLines++;
            assessableInk += ink;
            retainedInk += retainedLineInk;
            shortestRetainedRatio = Math.Min(shortestRetainedRatio, retainedLineInk / (double)ink);
        }

        if (reliableLines < 3 || assessableInk == 0) return true;
        return retainedInk / (double)assessableInk >= 0.995 && shortestRetainedRatio >= 0.985;
    }

    /// <summary>
    /// The margin is 2% of the width, held between 6 and 32 pixels.
    /// </summary>
    private static int GetReliableTextSafetyMarginX(int width) =>
        Math.Clamp((int)Math.Ceiling(width * 0.020), 6, 32);

    /// <summary>
    /// The margin is 0.8% of the height, held between 5 and 18 pixels.
    /// </summary>
    private static int GetReliableTextSafetyMarginY(int height) =>
        Math.Clamp((int)Math.Ceiling(height * 0.008), 5, 18);

    /// <summary>
    /// Returns the default empty rectangle when the two do not overlap, so callers' size checks
    /// reject it.
    /// </summary>
    private static Rect Intersect(Rect first, Rect second)
    {
        var left = Math.Max(first.X, second.X);
        var top = Math.Max(first.Y, second.Y);
        var right = Math.Min(first.Right, second.Right);
        var bottom = Math.Min(first.Bottom, second.Bottom);
        return right <= left || bottom <= top ? default : new Rect(left, top, right - left, bottom - top);
    }

    /// <summary>
    /// Each corner must lie within max(2, 0.5% of the dimension) pixels of its own frame corner.
    /// </summary>
    private static bool IsFullFrame(IReadOnlyList<Point2f> corners, int width, int height)
    {
        var horizontalTolerance = Math.Max(2, width * 0.005);
        var verticalTolerance = Math.Max(2, height * 0.005);
        return corners[0].X <= horizontalTolerance &&
            corners[0].Y <= verticalTolerance &&
            corners[1].X >= width - 1 - horizontalTolerance &&
            corners[1].Y <= verticalTolerance &&
            corners[2].X >= width - 1 - horizontalTolerance &&
            corners[2].Y >= height - 1 - verticalTolerance &&
            corners[3].X <= horizontalTolerance &&
            corners[3].Y >= height - 1 - verticalTolerance;
    }

    private static DocumentBoundaryDetection FullFrame(
        int width,
        int height,
        double confidence,
        FacingPageSelection facingSelection = FacingPageSelection.None,
        double facingConfidence = 0) => new(
        new[] { new Point2f(0, 0), new Point2f(width - 1, 0), new Point2f(width - 1, height - 1), new Point2f(0, height - 1) },
        confidence,
        true,
        facingSelection,
        facingConfidence);

    /// <summary>
    /// Always returns a new Mat, either a clone or a resized copy, which the caller must dispose.
    /// Area interpolation is used when shrinking. For example, 4000×3000 gives a scale of 0.4 and a
    /// 1600×1200 copy.
    /// </summary>
    private static Mat ResizeForAnalysis(Mat source, out double scale)
    {
        var longest = Math.Max(source.Width, source.Height);
        if (longest <= AnalysisMaximumDimension)
        {
            scale = 1;
            return source.Clone();
        }

        scale = AnalysisMaximumDimension / (double)longest;
        var analysis = new Mat();
        Cv2.Resize(
            source,
            analysis,
            new Size(Math.Max(1, (int)Math.Round(source.Width * scale)), Math.Max(1, (int)Math.Round(source.Height * scale))),
            0,
            0,
            InterpolationFlags.Area);
        return analysis;
    }

    /// <summary>
    /// The two smallest Y values form the top pair and the two largest the bottom pair, each sorted
    /// by X. The result is top-left, top-right, bottom-right, bottom-left. Throws unless there are
    /// exactly four points.
    /// </summary>
    private static Point2f[] OrderCorners(Point2f[] points)
    {
        if (points.Length != 4) throw new ArgumentException("A page boundary must have four points.", nameof(points));
        var top = points.OrderBy(point => point.Y).ThenBy(point => point.X).Take(2).OrderBy(point => point.X).ToArray();
        var bottom = points.OrderByDescending(point => point.Y).ThenBy(point => point.X).Take(2).OrderBy(point => point.X).ToArray();
        return [top[0], top[1], bottom[1], bottom[0]];
    }

    /// <summary>
    /// The rounded outline must be convex, cover at least 8% of the frame, and have an average
    /// corner squareness of at least 0.18.
    /// </summary>
    private static bool IsSafeQuadrilateral(Point2f[] corners, int width, int height)
    {
        var contour = corners.Select(point => new Point((int)Math.Round(point.X), (int)Math.Round(point.Y))).ToArray();
        var area = Math.Abs(Cv2.ContourArea(contour));
        return Cv2.IsContourConvex(contour) && area >= (double)width * height * 0.08 && ScoreAngles(corners) >= 0.18;
    }

    /// <summary>
    /// Averages 1 − |cosine| of each corner's angle: 1 for a rectangle, 0.5 for a 60° or 120°
    /// corner, and 0 for collinear edges. A zero-length edge counts as a cosine of 1.
    /// </summary>
    private static double ScoreAngles(Point2f[] corners)
    {
        var invalidAngle = 0.0;
        for (var index = 0; index < 4; index++)
        {
            var previous = corners[(index + 3) % 4];
            var current = corners[index];
            var next = corners[(index + 1) % 4];
            var ax = previous.X - current.X;
            var ay = previous.Y - current.Y;
            var bx = next.X - current.X;
            var by = next.Y - current.Y;
            var denominator = Math.Sqrt((ax * ax + ay * ay) * (bx * bx + by * by));
            var cosine = denominator <= double.Epsilon ? 1 : Math.Abs((ax * bx + ay * by) / denominator);
            invalidAngle += 1 - Math.Clamp(cosine, 0, 1);
        }
        return invalidAngle / 4;
    }

    /// <summary>
    /// The share of corners within 6% of any frame edge. For example, two such corners give 0.5.
    /// </summary>
    private static double ScoreBorderSupport(Point2f[] corners, int width, int height)
    {
        var marginX = width * 0.06;
        var marginY = height * 0.06;
        return corners.Count(point => point.X <= marginX || point.X >= width - marginX || point.Y <= marginY || point.Y >= height - marginY) / 4.0;
    }

    /// <summary>
    /// Takes the median grey level of a 128×128 area-resampled copy (16,384 samples), read as raw
    /// bytes, so it expects a single-channel 8-bit image.
    /// </summary>
    private static double EstimateMedian(Mat gray)
    {
        using var small = new Mat();
        Cv2.Resize(gray, small, new Size(128, 128), 0, 0, InterpolationFlags.Area);
        var bytes = new byte[small.Rows * small.Cols];
        System.Runtime.InteropServices.Marshal.Copy(small.Data, bytes, 0, bytes.Length);
        Array.Sort(bytes);
        return bytes[bytes.Length / 2];
    }

    /// <summary>
    /// Runs the curved-edge fitter on the image and on a clockwise-rotated copy, so that both
    /// landscape and portrait pages can be fitted. The rotated result is used when the direct one
    /// failed or when it scores strictly higher.
    /// </summary>
    private static FittedBoundaryCandidate? TryDetectCurvedPaperBoundary(Mat source)
    {
        var verticalEnvelope = TryDetectHorizontalCurvedPaperBoundary(source);

        using var rotated = new Mat();
        Cv2.Rotate(source, rotated, RotateFlags.Rotate90Clockwise);
        var rotatedEnvelope = TryDetectHorizontalCurvedPaperBoundary(rotated);
        if (rotatedEnvelope is null) return verticalEnvelope;
        // Inverts the clockwise rotation: rotated point (x, y) becomes source point (y, H−1−x).
        var restoredEnvelope = new FittedBoundaryCandidate(
            OrderCorners(rotatedEnvelope.Corners.Select(point => new Point2f(
                point.Y,
                source.Height - 1 - point.X)).ToArray()),
            rotatedEnvelope.Score);
        return verticalEnvelope is null || restoredEnvelope.Score > verticalEnvelope.Score
            ? restoredEnvelope
            : verticalEnvelope;
    }

    /// <summary>
    /// Fits straight top and bottom paper edges from Hough segments, then fits the left and right
    /// sides from paper-mask runs sampled between them. Corners are the four edge intersections. It
    /// returns null when any step lacks support or the shape fails the area, paper-content or
    /// quadrilateral checks.
    /// </summary>
    private static FittedBoundaryCandidate? TryDetectHorizontalCurvedPaperBoundary(Mat source)
    {
        // Only landscape frames at least 6% wider than tall and at least 480×360 are handled.
        // Portrait pages arrive here through the caller's rotated pass.
        if (source.Width < source.Height * 1.06 || source.Width < 480 || source.Height < 360) return null;
        using var gray = new Mat();
        using var blurred = new Mat();
        using var edges = new Mat();
        Cv2.CvtColor(source, gray, ColorConversionCodes.BGR2GRAY);
        Cv2.GaussianBlur(gray, blurred, new Size(5, 5), 0);
        var median = EstimateMedian(blurred);
        Cv2.Canny(blurred, edges, Math.Max(20, median * 0.38), Math.Min(240, median * 1.28));
        // Probabilistic Hough with 1-pixel and 0.25° resolution. The vote threshold is max(45,
        // width/18), the minimum length max(140, 28% of the width), and gaps up to max(18, 7.5% of
        // the width) are bridged.
        var lines = Cv2.HoughLinesP(
                edges,
                1,
                Math.PI / 720,
                Math.Max(45, source.Width / 18),
                Math.Max(140, source.Width * 0.28),
                Math.Max(18, source.Width * 0.075))
            .Select(line => FittedLine.TryCreate(line, source.Width, source.Height))
            .Where(line => line is not null)
            .Cast<FittedLine>()
            .ToArray();

        // The top edge must cross the middle column between 6.5% and 46% of the height, and the
        // highest TopBoundaryScore wins. The bottom edge works the same way between 54% and 96%.
        var top = lines
            .Where(line => line.CenterY >= source.Height * 0.065 && line.CenterY <= source.Height * 0.46)
            .OrderByDescending(line => line.TopBoundaryScore)
            .FirstOrDefault();
        var bottom = lines
            .Where(line => line.CenterY >= source.Height * 0.54 && line.CenterY <= source.Height * 0.96)
            .OrderByDescending(line => line.BottomBoundaryScore)
            .FirstOrDefault();
        // Rejected when the two edges are less than 42% of the height apart, or when either covers
        // under 28% of the width.
        if (top is null || bottom is null || bottom.CenterY - top.CenterY < source.Height * 0.42 ||
            top.Coverage < 0.28 || bottom.Coverage < 0.28) return null;

        using var paperMask = CreatePaperMask(source);
        var sideSamples = SamplePaperSides(paperMask, top, bottom);
        // At least 7 of the 17 sampled rows must give a wide paper run.
        if (sideSamples.Count < 7) return null;

        // Each sample is passed as (row, column), so each side is fitted as column against row.
        var left = FitOuterSide(
            sideSamples.Select(sample => new Point2d(sample.Y, sample.LeftX)).ToArray(),
            true,
            source.Width);
        var right = FitOuterSide(
            sideSamples.Select(sample => new Point2d(sample.Y, sample.RightX)).ToArray(),
            false,
            source.Width);
        if (left is null || right is null) return null;

        var corners = OrderCorners(
        [
            Intersect(top, left, source.Width, source.Height),
            Intersect(top, right, source.Width, source.Height),
            Intersect(bottom, right, source.Width, source.Height),
            Intersect(bottom, left, source.Width, source.Height)
        ]);
        if (!IsSafeQuadrilateral(corners, source.Width, source.Height)) return null;
        var contour = corners.Select(point => new Point((int)Math.Round(point.X), (int)Math.Round(point.Y))).ToArray();
        var areaRatio = Math.Abs(Cv2.ContourArea(contour)) / Math.Max(1.0, (double)source.Width * source.Height);
        // The fitted area must cover 32% to 96.5% of the frame.
        if (areaRatio is < 0.32 or > 0.965) return null;

        using var candidateMask = new Mat(source.Height, source.Width, MatType.CV_8UC1, Scalar.Black);
        Cv2.FillConvexPoly(candidateMask, contour, Scalar.White);
        // The mean of the 0/255 mask inside the polygon, divided by 255, is the share of the
        // polygon that is paper; at least 56% is required.
        var containedPaper = Cv2.Mean(paperMask, candidateMask).Val0 / 255.0;
        if (containedPaper < 0.56) return null;

        var fittedCoverage = Math.Min(1.0, (top.Coverage + bottom.Coverage) / 1.35);
        var reasonableArea = 1.0 - Math.Min(1.0, Math.Abs(areaRatio - 0.72) / 0.50);
        // Scores run from a base of 0.43 up to 0.93. For example, 90% paper, coverages of 0.6 and
        // 0.5, and an area of 0.6 give 0.43 + 0.252 + 0.155 + 0.076 ≈ 0.913.
        var score = Math.Clamp(0.43 + containedPaper * 0.28 + fittedCoverage * 0.19 + reasonableArea * 0.10, 0, 0.93);
        return new FittedBoundaryCandidate(corners, score);
    }

    /// <summary>
    /// Marks pale, not-too-dark pixels as paper using thresholds taken from the image's own
    /// saturation and brightness, then closes and smooths the mask. The caller owns and disposes
    /// the returned Mat.
    /// </summary>
    private static Mat CreatePaperMask(Mat source)
    {
        using var hsv = new Mat();
        Cv2.CvtColor(source, hsv, ColorConversionCodes.BGR2HSV);
        // Split returns three new Mats owned here; the finally block disposes them even when a
        // later step throws.
        var channels = Cv2.Split(hsv);
        try
        {
            // The saturation ceiling is the 75th percentile plus 18, held between 45 and 100. The
            // brightness floor is the 10th percentile minus 5, held between 55 and 150. Hue is
            // unrestricted.
            var paleSaturation = Math.Clamp(EstimatePercentile(channels[1], 0.75) + 18, 45, 100);
            var minimumValue = Math.Clamp(EstimatePercentile(channels[2], 0.10) - 5, 55, 150);
            using var paper = new Mat();
            Cv2.InRange(hsv, new Scalar(0, 0, minimumValue), new Scalar(180, paleSaturation, 255), paper);
            using var closed = new Mat();
            // The closing kernel is width/80 by height/240, made odd, so a 1600×1200 image gives
            // 21×5.
            var closingWidth = MakeOdd(Math.Clamp(source.Width / 80, 5, 31));
            var closingHeight = MakeOdd(Math.Clamp(source.Height / 240, 3, 11));
            using (var closing = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(closingWidth, closingHeight)))
            {
                Cv2.MorphologyEx(paper, closed, MorphTypes.Close, closing);
            }
            using var blurred = new Mat();
            var blurKernel = MakeOdd(Math.Clamp(Math.Min(source.Width, source.Height) / 55, 9, 25));
            // A box blur followed by a threshold at 140 keeps a pixel only where about 55% of its
            // neighbourhood is paper. This drops thin specks and fills small holes.
            Cv2.Blur(closed, blurred, new Size(blurKernel, blurKernel));
            var mask = new Mat();
            Cv2.Threshold(blurred, mask, 140, 255, ThresholdTypes.Binary);
            return mask;
        }
        finally
        {
            foreach (var channel in channels) channel.Dispose();
        }
    }

    /// <summary>
    /// Samples 17 rows between the two fitted edges, inset 8% of their gap at the middle column.
    /// For each row it takes the contiguous paper run that includes the paper pixel nearest the
    /// middle column. Rows with no paper nearby, or with a run narrower than 52% of the width, are
    /// skipped.
    /// </summary>
    private static IReadOnlyList<PaperSideSample> SamplePaperSides(
        Mat paperMask,
        FittedLine top,
        FittedLine bottom)
    {
        var middle = paperMask.Width / 2;
        var topY = top.YAt(middle);
        var bottomY = bottom.YAt(middle);
        var verticalInset = (bottomY - topY) * MinimumSeamTextPrimaryAnchorFraction;
        var firstY = Math.Clamp((int)Math.Round(topY + verticalInset), 0, paperMask.Height - 1);
        var lastY = Math.Clamp((int)Math.Round(bottomY - verticalInset), firstY + 1, paperMask.Height - 1);
        var samples = new List<PaperSideSample>(17);
        for (var index = 0; index < 17; index++)
        {
            var sampleY = (int)Math.Round(firstY + (lastY - firstY) * index / 16.0);
            // The search radius is max(24, width/8) pixels either side of the middle.
            var insideX = FindNearestPaperPixel(
                paperMask,
                sampleY,
                middle,
                Math.Max(24, paperMask.Width / 8));
            if (insideX < 0) continue;
            var left = insideX;
            while (left > 0 && paperMask.At<byte>(sampleY, left - 1) != 0) left--;
            var right = insideX;
            while (right < paperMask.Width - 1 && paperMask.At<byte>(sampleY, right + 1) != 0) right++;
            if (right - left < paperMask.Width * 0.52) continue;
            samples.Add(new PaperSideSample(sampleY, left, right));
        }
        return samples;
    }

    /// <summary>
    /// Checks the centre, then steps outward one pixel at a time, testing left before right at each
    /// distance. Returns −1 when no paper lies within the radius.
    /// </summary>
    private static int FindNearestPaperPixel(Mat mask, int y, int centerX, int radius)
    {
        if (mask.At<byte>(y, centerX) != 0) return centerX;
        for (var distance = 1; distance <= radius; distance++)
        {
            var left = centerX - distance;
            if (left >= 0 && mask.At<byte>(y, left) != 0) return left;
            var right = centerX + distance;
            if (right < mask.Width && mask.At<byte>(y, right) != 0) return right;
        }
        return -1;
    }

    /// <summary>
    /// Draws a straight side through the averages of the first three and the last three samples,
    /// where X holds the row and Y the column, so the slope is columns per row. The line is then
    /// shifted outward until no sample lies more than 5.5% of the width outside it, plus a 2–5
    /// pixel clearance. Returns null with fewer than six samples, equal average rows, or non-finite
    /// results.
    /// </summary>
    private static FittedSide? FitOuterSide(
        IReadOnlyList<Point2d> samples,
        bool left,
        int imageWidth)
    {
        if (samples.Count < 6) return null;
        var firstGroup = samples.Take(3).ToArray();
        var lastGroup = samples.TakeLast(3).ToArray();
        var firstX = firstGroup.Average(sample => sample.X);
        var firstY = firstGroup.Average(sample => sample.Y);
        var lastX = lastGroup.Average(sample => sample.X);
        var lastY = lastGroup.Average(sample => sample.Y);

        // The support for each end is the 70th percentile of seven sample columns on a left side
        // and the 30th on a right side, which is the more inward value in both cases.
        var rawFirstX = MeasureInwardEndpointSupport(samples.Take(7).Select(sample => sample.Y), left);
        var rawLastX = MeasureInwardEndpointSupport(samples.TakeLast(7).Select(sample => sample.Y), left);
        // A support sitting on the frame edge is replaced by a point inset from it, so a page
        // running off the frame does not pin a corner to the border.
        rawFirstX = ApplyFailClosedFrameInset(rawFirstX, left, imageWidth);
        rawLastX = ApplyFailClosedFrameInset(rawLastX, left, imageWidth);
        var denominator = lastX - firstX;
        if (Math.Abs(denominator) <= double.Epsilon) return null;
        var slope = (lastY - firstY) / denominator;
        var intercept = firstY - slope * firstX;
        var fittedSigns = samples.Select(sample => left
            ? slope * sample.X + intercept - sample.Y
            : sample.Y - (slope * sample.X + intercept)).ToArray();
        var residualAllowance = imageWidth * 0.055;
        // For a left side, a positive residual means the sample lies left of the line. Only the
        // excess over the allowance moves the line; a 1600-pixel width allows 88 pixels.
        var signedCorrection = Math.Max(0, fittedSigns.Max() - residualAllowance);
        var cornerClearance = Math.Clamp(imageWidth * 0.002, 2.0, 5.0);
        var spineClearance = Math.Clamp(imageWidth * 0.0025, 2.0, 5.0);
        intercept += left ? -signedCorrection - cornerClearance : signedCorrection + cornerClearance;
        return slope is double.NaN or double.PositiveInfinity or double.NegativeInfinity ||
            intercept is double.NaN or double.PositiveInfinity or double.NegativeInfinity
            ? null
            : new FittedSide(slope, intercept, left, firstX, rawFirstX, lastX, rawLastX, spineClearance);
    }

    private static double MeasureInwardEndpointSupport(IEnumerable<double> samples, bool left)
    {
        var ordered = samples.OrderBy(value => value).ToArray();
        if (ordered.Length == 0) return 0;
        const double paperFraction = 0.70;
        var index = (int)Math.Round((ordered.Length - 1) * (left ? paperFraction : 1 - paperFraction));
        return ordered[Math.Clamp(index, 0, ordered.Length - 1)];
    }

    /// <summary>
    /// When the support lies within max(2, 0.5% of the width) of its own frame edge, it is replaced
    /// by a point 2% of the width inside that edge, held between 8 and 32 pixels. A width of 1600
    /// gives 32.
    /// </summary>
    private static double ApplyFailClosedFrameInset(double support, bool left, int imageWidth)
    {
        var nearFrameTolerance = Math.Max(2.0, imageWidth * 0.005);
        var requiredInset = Math.Clamp(imageWidth * 0.02, 8.0, 32.0);
        if (left && support <= nearFrameTolerance) return requiredInset;
        if (!left && support >= imageWidth - 1.0 - nearFrameTolerance)
            return imageWidth - 1.0 - requiredInset;
        return support;
    }

    /// <summary>
    /// Solves column = s·row + c together with row = m·column + b, giving x = (s·b + c)/(1 − s·m).
    /// When |1 − s·m| is under 0.001, x falls back to the side's intercept. A corner above the
    /// first sample row or below the last is held at least CornerSupportInset inward of that end's
    /// support column, and its row is recomputed. The result is clamped to the frame.
    /// </summary>
    private static Point2f Intersect(
        FittedLine boundary,
        FittedSide side,
        int width,
        int height)
    {
        var denominator = 1 - side.Slope * boundary.Slope;
        var x = Math.Abs(denominator) < 0.001
            ? side.Intercept
            : (side.Slope * boundary.Intercept + side.Intercept) / denominator;
        var y = boundary.YAt(x);
        if (y < side.FirstY)
        {
            x = side.IsLeft
                ? Math.Max(x, side.FirstX + side.CornerSupportInset)
                : Math.Min(x, side.FirstX - side.CornerSupportInset);
            y = boundary.YAt(x);
        }
        else if (y > side.LastY)
        {
            x = side.IsLeft
                ? Math.Max(x, side.LastX + side.CornerSupportInset)
                : Math.Min(x, side.LastX - side.CornerSupportInset);
            y = boundary.YAt(x);
        }
        return new Point2f((float)Math.Clamp(x, 0, width - 1), (float)Math.Clamp(y, 0, height - 1));
    }

    /// <summary>
    /// Takes the percentile of a 128×128 area-resampled copy read as raw bytes, so the input must
    /// be single-channel 8-bit. For example, 0.82 reads sorted index round(16383 × 0.82) = 13434.
    /// </summary>
    private static double EstimatePercentile(Mat channel, double percentile)
    {
        using var small = new Mat();
        Cv2.Resize(channel, small, new Size(128, 128), 0, 0, InterpolationFlags.Area);
        var bytes = new byte[small.Rows * small.Cols];
        System.Runtime.InteropServices.Marshal.Copy(small.Data, bytes, 0, bytes.Length);
        Array.Sort(bytes);
        var index = (int)Math.Round((bytes.Length - 1) * percentile);
        return bytes[Math.Clamp(index, 0, bytes.Length - 1)];
    }

    /// <summary>
    /// Rounds an even size up to the next odd value so the kernel has a centre pixel; 10 becomes
    /// 11.
    /// </summary>
    private static int MakeOdd(int value) => value % 2 == 0 ? value + 1 : value;

    private static double Distance(Point2f first, Point2f second) =>
        Math.Sqrt(Math.Pow(first.X - second.X, 2) + Math.Pow(first.Y - second.Y, 2));

    /// <summary>
    /// A fitted corner set with its score, in the coordinates of the image that was searched.
    /// </summary>
    private sealed record FittedBoundaryCandidate(Point2f[] Corners, double Score);

    /// <summary>
    /// A sampled row with the first and last column of its contiguous paper run.
    /// </summary>
    private sealed record PaperSideSample(int Y, int LeftX, int RightX);

    /// <summary>
    /// A side line in which the column is a linear function of the row. FirstY and LastY are the
    /// average rows of the end sample groups, FirstX and LastX are the inward support columns, and
    /// CornerSupportInset is the clearance Intersect keeps from those columns.
    /// </summary>
    private sealed record FittedSide(
        double Slope,
        double Intercept,
        bool IsLeft,
        double FirstY,
        double FirstX,
        double LastY,
        double LastX,
        double CornerSupportInset);

    /// <summary>
    /// A near-horizontal segment stored as y = Slope·x + Intercept, with its y at the middle
    /// column, its length as a share of the width, and scores that reward length and nearness to
    /// the top or bottom of the frame.
    /// </summary>
    private sealed record FittedLine(
        double Slope,
        double Intercept,
        double CenterY,
        double Coverage,
        double TopBoundaryScore,
        double BottomBoundaryScore)
    {
        public double YAt(double x) => Slope * x + Intercept;

        /// <summary>
        /// Rejects segments under one pixel wide and segments more than 18° from horizontal, in
        /// either direction. Coverage is length over width, capped at 1.
        /// </summary>
        public static FittedLine? TryCreate(LineSegmentPoint segment, int width, int height)
        {
            var dx = segment.P2.X - segment.P1.X;
            var dy = segment.P2.Y - segment.P1.Y;
            if (Math.Abs(dx) < 1) return null;
            var angle = Math.Atan2(dy, dx) * 180 / Math.PI;
            while (angle > 90) angle -= 180;
            while (angle < -90) angle += 180;
            if (Math.Abs(angle) > 18) return null;

            var length = Math.Sqrt(dx * dx + dy * dy);
            var coverage = Math.Min(1, length / Math.Max(1.0, width));
            var slope = (double)dy / dx;
            var intercept = segment.P1.Y - slope * segment.P1.X;
            var centerY = slope * ((width - 1) / 2.0) + intercept;
            var upper = Math.Clamp((0.5 - centerY / height) / 0.46, 0, 1);
            var lower = Math.Clamp((centerY / height - 0.5) / 0.46, 0, 1);
            return new FittedLine(slope, intercept, centerY, coverage, coverage * 0.4 + upper * 0.6, coverage * 0.4 + lower * 0.6);
        }
    }
}
