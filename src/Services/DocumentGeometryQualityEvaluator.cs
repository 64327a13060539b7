/*
 * Measures how level and straight the text lines of a document image are, and tries rotation or
 * vertical remapping corrections that are kept only when those measurements improve without losing
 * content. Analyze downsizes the image and binarizes it. It joins text into horizontal bands with
 * a morphological close, then summarizes each band's fitted angle and residual curvature together
 * with ink share, Laplacian sharpness and foreground bounds. The three TryApply methods warp the
 * source, re-run Analyze on each candidate, and accept it only through IsMeasurableImprovement.
 * Each returns a new Mat owned by the caller, either the accepted candidate or a clone of the
 * source, and sets resultQuality to match it. GetFinalOutputRejectionReason applies stricter tests
 * against a faithful baseline and names the first test that fails.
 */
using System.Runtime.InteropServices;
using OpenCvSharp;

namespace BraroFen.Services;

internal static class DocumentGeometryQualityEvaluator
{
    /// <summary>
    /// ResizeForAnalysis scales an image so its longer side is at most this many pixels, so
    /// thresholds written as fractions of image size behave alike on small and large scans.
    /// </summary>
    private const int MaximumAnalysisDimension = 1400;
    /// <summary>
    /// Analyze marks a result as having reliable text lines only when at least four bands pass
    /// measurement, and RetainsContent applies its line-count test only to baselines that reach
    /// this count.
    /// </summary>
    private const int MinimumReliableLineCount = 4;

    // The faithful processed image is the correctness baseline. A rectified
    // candidate must retain this measured share of ink and detail. The behavior
    // contract allows normal deskew expansion, while the sharpness floor detects
    // blur introduced by a bad warp.
    private const double MinimumInkRetention = 0.97;
    private const double MinimumSharpnessRetention = 0.65;
    /// <summary>
    /// RetainsContent rejects a candidate whose foreground box is narrower or shorter than 96% of
    /// the baseline box; the Final constants below are the tighter limits used by
    /// GetFinalOutputRejectionReason.
    /// </summary>
    private const double MinimumForegroundExtentRetention = 0.96;
    /// <summary>
    /// The final line test needs ceil(count × 0.97) lines; for 30 faithful lines that is ceil(29.1)
    /// = 30, so no line may be lost, while 34 lines give ceil(32.98) = 33 and allow one loss.
    /// </summary>
    private const double MinimumFinalLineRetention = 0.97;
    private const double MinimumFinalForegroundExtentRetention = 0.985;
    /// <summary>
    /// Each edge of the candidate foreground box may move inward by this share of the baseline
    /// width or height, with a floor of 2 pixels; a 1000 pixel wide box allows 47.5 pixels here and
    /// 12 pixels under the final fraction.
    /// </summary>
    private const double MaximumForegroundInsetFraction = 0.0475;
    private const double MaximumFinalForegroundInsetFraction = 0.012;
    /// <summary>
    /// Lower scores count as better here: a candidate must score more than 0.03 below its baseline,
    /// so a baseline of 0.50 needs a candidate below 0.47.
    /// </summary>
    private const double MinimumScoreImprovement = 0.03;
    /// <summary>
    /// Both flatten methods return a plain copy above this pixel count; 6000 × 4000 is exactly the
    /// limit and is still processed, while 6001 × 4000 is skipped.
    /// </summary>
    private const long MaximumLineFlattenPixelCount = 24_000_000L;
    /// <summary>
    /// Number of column slices sampled per text band in TrySampleLine and number of page-width
    /// buckets pooled in TryEstimateSharedLineCurve.
    /// </summary>
    private const int CurveBucketCount = 32;
    /// <summary>
    /// Caps how fast the shared flatten offset may change between neighbouring columns, in pixels
    /// of vertical shift per pixel of width, after strength is applied.
    /// </summary>
    private const double MaximumResidualHorizontalShear = 0.05241;

    /// <summary>
    /// Throws for a null or empty image. All measurements are taken on a copy no larger than
    /// MaximumAnalysisDimension, so ForegroundBounds and line boxes are in analysis-image
    /// coordinates rather than source coordinates.
    /// </summary>
    public static DocumentGeometryQuality Analyze(Mat source, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(source);
        if (source.Empty())
        {
            throw new ArgumentException("A document image is required.", nameof(source));
        }

        cancellationToken.ThrowIfCancellationRequested();
        using var analysis = ResizeForAnalysis(source);
        using var gray = ToGray(analysis);
        using var foreground = new Mat();
        // Otsu picks the threshold from the histogram, and the inverted output marks dark ink as
        // 255, so CountNonZero counts ink pixels; this plain binary feeds the ink and bounds
        // metrics, while line detection uses the illumination-normalized binary.
        Cv2.Threshold(gray, foreground, 0, 255, ThresholdTypes.Otsu | ThresholdTypes.BinaryInv);
        // Blanking a thin frame stops dark scan edges from counting as ink and from stretching the
        // foreground bounds to the image edge.
        ClearNarrowOuterBorder(foreground);
        using var alignmentBinary = CreateLineDetectionBinary(analysis);

        // MatType.CV_64FC1 avoids unsigned saturation in the Laplacian response.
        using var laplacian = new Mat();
        Cv2.Laplacian(gray, laplacian, MatType.CV_64FC1, ksize: 1, borderType: BorderTypes.Replicate);
        // Sharpness is the variance of the Laplacian, the squared standard deviation;
        // interpolation blur lowers it, and RetainsContent compares it between baseline and
        // candidate as a ratio.
        Cv2.MeanStdDev(laplacian, out _, out var stdDev);
        var sharpness = stdDev.Val0 * stdDev.Val0;
        // The Max(1, …) guard only avoids division by zero; the result is the share of analysis
        // pixels that are ink.
        var inkFraction = Cv2.CountNonZero(foreground) / Math.Max(1d, (double)foreground.Width * foreground.Height);
        var foregroundBounds = GetForegroundBounds(foreground);

        // The kernel is one row tall and about one forty-fifth of the width, clamped to 9..45
        // pixels; at 1400 pixels wide it is 31 pixels, and at 300 pixels wide the raw 6 is raised
        // to 9. Closing with it bridges gaps between letters and words along a row without joining
        // rows above or below.
        using var horizontalKernel = Cv2.GetStructuringElement(
            MorphShapes.Rect,
            new Size(Math.Clamp(alignmentBinary.Width / 45, 9, 45), 1));
        using var connectedLines = new Mat();
        Cv2.MorphologyEx(alignmentBinary, connectedLines, MorphTypes.Close, horizontalKernel);
        var measurements = MeasureReliableLines(alignmentBinary, connectedLines, cancellationToken);
        // Absolute values keep lines tilted in opposite directions from cancelling, but the sign
        // is lost, which is why TryApplySafeDeskew tries both rotation directions.
        var lineAngles = measurements.Select(item => Math.Abs(item.AngleDegrees)).ToList();
        var curvatures = measurements.Select(item => item.NormalizedCurvature).ToList();
        // The side margin is 1.8% of the width with a floor of 3 pixels, 26 pixels at 1400 wide; a
        // band whose box starts or ends within it is counted as side-clipped, and the retention
        // checks compare this count between baseline and candidate.
        var sideMargin = Math.Max(3, (int)Math.Ceiling(alignmentBinary.Width * 0.018));
        var sideClippedLineCount = 0;
        foreach (var measurement in measurements)
        {
            if (measurement.Bounds.X <= sideMargin ||
                measurement.Bounds.Right >= alignmentBinary.Width - sideMargin)
            {
                sideClippedLineCount++;
            }
        }

        // Median and Percentile read by index and expect ascending input, so both lists must be
        // sorted first.
        lineAngles.Sort();
        curvatures.Sort();
        var count = lineAngles.Count;
        // The reliability flag is true with four or more measured bands; with none, every median
        // and percentile is 0 because of the empty-list handling in Median and Percentile.
        return new DocumentGeometryQuality(
            count >= MinimumReliableLineCount,
            count,
            Median(lineAngles),
            Percentile(lineAngles, 0.95),
            Median(curvatures),
            inkFraction,
            sharpness,
            foregroundBounds,
            Percentile(curvatures, 0.95),
            sideClippedLineCount);
    }

    /// <summary>
    /// Returns the individual band measurements from the illumination-normalized binary, in
    /// analysis-image coordinates.
    /// </summary>
    internal static IReadOnlyList<DocumentGeometryLineMeasurement> AnalyzeLineMeasurements(
        Mat source,
        CancellationToken cancellationToken = default)
    {
        return AnalyzeLineMeasurementsCore(source, useIlluminationNormalizedProxy: true, cancellationToken);
    }

    /// <summary>
    /// Same measurements, but from a plain Otsu threshold of the grey image without background
    /// division.
    /// </summary>
    internal static IReadOnlyList<DocumentGeometryLineMeasurement> AnalyzeRawLineMeasurements(
        Mat source,
        CancellationToken cancellationToken = default)
    {
        return AnalyzeLineMeasurementsCore(source, useIlluminationNormalizedProxy: false, cancellationToken);
    }

    /// <summary>
    /// Repeats Analyze's resize, binarize and horizontal close so both entry points measure the
    /// same bands that Analyze would find with the chosen binary.
    /// </summary>
    private static IReadOnlyList<DocumentGeometryLineMeasurement> AnalyzeLineMeasurementsCore(
        Mat source,
        bool useIlluminationNormalizedProxy,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(source);
        if (source.Empty())
        {
            throw new ArgumentException("A document image is required.", nameof(source));
        }

        cancellationToken.ThrowIfCancellationRequested();
        using var analysis = ResizeForAnalysis(source);
        using var binary = useIlluminationNormalizedProxy
            ? CreateLineDetectionBinary(analysis)
            : CreateRawBinary(analysis);
        using var kernel = Cv2.GetStructuringElement(
            MorphShapes.Rect,
            new Size(Math.Clamp(binary.Width / 45, 9, 45), 1));
        using var connectedLines = new Mat();
        Cv2.MorphologyEx(binary, connectedLines, MorphTypes.Close, kernel);
        return MeasureReliableLines(binary, connectedLines, cancellationToken);
    }

    /// <summary>
    /// Finds outer contours of the closed image and keeps boxes that look like text rows. At a 1400
    /// × 1000 analysis size, a row must be at least 252 pixels wide, 3 to 65 pixels tall and at
    /// least five times as wide as tall. Angle and curvature are then measured on the unclosed
    /// binary so the gap-filling of the close does not bias the fit.
    /// </summary>
    private static IReadOnlyList<DocumentGeometryLineMeasurement> MeasureReliableLines(
        Mat binary,
        Mat connectedLines,
        CancellationToken cancellationToken)
    {
        Cv2.FindContours(
            connectedLines,
            out var contours,
            out _,
            RetrievalModes.External,
            ContourApproximationModes.ApproxSimple);

        var candidates = contours
            .Select(contour => Cv2.BoundingRect(contour))
            .Where(bounds =>
                bounds.Width >= binary.Width * 0.18 &&
                bounds.Height >= 3 &&
                bounds.Height <= binary.Height * 0.065 &&
                (double)bounds.Width / bounds.Height >= 5.0)
            .ToArray();

        var measurements = new List<DocumentGeometryLineMeasurement>();
        // Merged boxes are tested again because the union of several pieces can grow too tall or
        // too square to pass.
        foreach (var bounds in MergeCoRowBounds(candidates, binary.Width))
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (bounds.Width < binary.Width * 0.18 ||
                bounds.Height < 3 ||
                bounds.Height > binary.Height * 0.065 ||
                (double)bounds.Width / bounds.Height < 5.0 ||
                !TryMeasureLine(
                    binary,
                    bounds,
                    out var angle,
                    out var curvature,
                    out var populatedBinCount))
            {
                continue;
            }

            // The crop is a view into the binary over the box; fill is the share of its pixels
            // that are ink.
            using var crop = new Mat(binary, bounds);
            var fill = Cv2.CountNonZero(crop) / Math.Max(1d, (double)bounds.Width * bounds.Height);
            // Counts columns in the box holding any ink; a low share marks a band built mostly
            // from closed-over gaps.
            var populatedColumns = 0;
            for (var column = 0; column < crop.Width; column++)
            {
                using var strip = crop.Col(column);
                if (Cv2.CountNonZero(strip) > 0)
                {
                    populatedColumns++;
                }
            }

            // Width and height are stored as fractions of the analysis image so the values compare
            // across image sizes.
            measurements.Add(new DocumentGeometryLineMeasurement(
                bounds,
                angle,
                curvature,
                (double)bounds.Width / binary.Width,
                (double)bounds.Height / binary.Height,
                fill,
                populatedColumns / Math.Max(1d, bounds.Width),
                populatedBinCount));
        }

        return measurements;
    }

    /// <summary>
    /// Returns the input unchanged for zero or one box; otherwise each output box is the union of
    /// one row group.
    /// </summary>
    private static IReadOnlyList<Rect> MergeCoRowBounds(IReadOnlyList<Rect> bounds, int imageWidth)
    {
        if (bounds.Count < 2)
        {
            return bounds;
        }

        // Connect only detections on the same text row which are nearby on
        // either axis. This preserves each line as an independent rigid source
        // while preventing a word/symbol segment from creating a false ripple.
        var medianHeight = Median(bounds.Select(item => (double)item.Height).Order().ToArray());
        // With a median box height of 20 pixels, centres may differ by up to 8.4 pixels; at 1400
        // pixels wide, pieces may be up to 224 pixels apart horizontally.
        var maximumCenterDelta = Math.Max(3, medianHeight * .42);
        var maximumHorizontalGap = Math.Max(24, imageWidth * .16);
        var groups = new List<List<Rect>>();

        // Items arrive top to bottom, then left to right. Each joins the group whose mean centre
        // is closest among those within both limits; if no group qualifies, it starts a new one.
        foreach (var item in bounds.OrderBy(CenterY).ThenBy(item => item.X))
        {
            var group = groups
                .Where(candidate =>
                    Math.Abs(CenterY(item) - candidate.Average(CenterY)) <= maximumCenterDelta &&
                    HorizontalGap(UnionBounds(candidate), item) <= maximumHorizontalGap)
                .OrderBy(candidate => Math.Abs(CenterY(item) - candidate.Average(CenterY)))
                .FirstOrDefault();
            if (group is null)
            {
                groups.Add([item]);
                continue;
            }

            group.Add(item);
        }

        // Every group holds at least one rectangle, so UnionBounds always has input here.
        return groups.Select(UnionBounds).ToArray();
    }

    /// <summary>
    /// Bottom is exclusive, so the last covered row is Bottom − 1; a box at Y = 10 with height 5
    /// has centre (10 + 14) / 2 = 12.
    /// </summary>
    private static double CenterY(Rect bounds) => (bounds.Y + bounds.Bottom - 1) / 2d;

    /// <summary>
    /// Smallest rectangle covering every input box; callers pass non-empty groups.
    /// </summary>
    private static Rect UnionBounds(IEnumerable<Rect> bounds)
    {
        var array = bounds.ToArray();
        var minimumX = array.Min(item => item.X);
        var minimumY = array.Min(item => item.Y);
        var maximumRight = array.Max(item => item.Right);
        var maximumBottom = array.Max(item => item.Bottom);
        return new Rect(minimumX, minimumY, maximumRight - minimumX, maximumBottom - minimumY);
    }

    /// <summary>
    /// Right is exclusive, so boxes whose ranges overlap or touch return 0. A box spanning 0..10
    /// and one starting at 15 return 5.
    /// </summary>
    private static int HorizontalGap(Rect first, Rect second)
    {
        if (first.Right < second.X)
        {
            return second.X - first.Right;
        }

        if (second.Right < first.X)
        {
            return first.X - second.Right;
        }

        return 0;
    }

    /// <summary>
    /// Tests run in order: both results must have reliable lines, content must be retained, median
    /// and tail curvature must not regress, and only then is the score compared.
    /// </summary>
    public static bool IsMeasurableImprovement(DocumentGeometryQuality baseline, DocumentGeometryQuality candidate)
    {
        ArgumentNullException.ThrowIfNull(baseline);
        ArgumentNullException.ThrowIfNull(candidate);

        if (!baseline.HasReliableTextLines || !candidate.HasReliableTextLines)
        {
            return false;
        }

        if (!RetainsContent(baseline, candidate))
        {
            return false;
        }

        if (IntroducesGeometryRegression(baseline, candidate))
        {
            return false;
        }

        return candidate.Score + MinimumScoreImprovement < baseline.Score;
    }

    /// <summary>
    /// Attempts a rigid rotation only when the median line tilt is between 0.15 and 3 degrees and
    /// the 95th percentile stays within max(1.5, 2.5 × median). A median of 1.0 allows a tail up to
    /// 2.5 degrees, and a median of 0.4 allows up to 1.5; a wider spread means the lines disagree
    /// too much for one rotation.
    /// </summary>
    public static Mat TryApplySafeDeskew(
        Mat source,
        DocumentGeometryQuality quality,
        out DocumentGeometryQuality resultQuality,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(quality);

        resultQuality = quality;
        if (!quality.HasReliableTextLines
            || quality.MedianAbsoluteLineAngleDegrees < .15
            || quality.MedianAbsoluteLineAngleDegrees > 3.0
            || quality.P95AbsoluteLineAngleDegrees >
                Math.Max(1.5, quality.MedianAbsoluteLineAngleDegrees * 2.5))
        {
            return source.Clone();
        }

        // Use the measured median sign first. Testing the opposite sign afterward
        // keeps the conservative fast path when the first direction is safe.
        foreach (var angle in new[]
        {
            quality.MedianAbsoluteLineAngleDegrees,
            -quality.MedianAbsoluteLineAngleDegrees
        })
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Skip a rotation which would push measured content off the page.
            if (!CanRotateWithoutCropping(source.Size(), quality.ForegroundBounds, angle))
            {
                continue;
            }

            // Rotation is about the image centre at scale 1; in OpenCV a positive angle turns
            // counter-clockwise in image coordinates.
            using var matrix = Cv2.GetRotationMatrix2D(
                new Point2f(source.Width / 2f, source.Height / 2f),
                angle,
                1);
            var candidate = new Mat();
            // The output keeps the source size, so rotated corners leave the frame and exposed
            // areas fill with white; CanRotateWithoutCropping is checked first so that no measured
            // content falls outside.
            Cv2.WarpAffine(
                source,
                candidate,
                matrix,
                source.Size(),
                InterpolationFlags.Cubic,
                BorderTypes.Constant,
                Scalar.White);
            // The candidate is analysed at full strength like the original, so the two quality
            // records compare like for like.
            var candidateQuality = Analyze(candidate, cancellationToken);
            // The first direction that passes is returned, and the opposite sign is then never
            // tried.
            if (IsMeasurableImprovement(quality, candidateQuality))
            {
                resultQuality = candidateQuality;
                return candidate;
            }

            // The rejected warp is released before the next direction is built.
            candidate.Dispose();
        }

        // No rotation improved line alignment without measurable content loss.
        // Return an unwarped equivalent copy in this case.
        return source.Clone();
    }

    /// <summary>
    /// Corrects a bend shared by the whole page by shifting each column vertically by one curve
    /// applied to every row. It is skipped when lines are unreliable, the input is already flat, or
    /// the image is too large. Strengths from BuildResidualStrengthSchedule are tried strongest
    /// first, and the best accepted candidate is kept.
    /// </summary>
    public static Mat TryApplySafeLineFlatten(
        Mat source,
        DocumentGeometryQuality quality,
        out DocumentGeometryQuality resultQuality,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(quality);

        resultQuality = quality;
        if (!quality.HasReliableTextLines
            || quality.IsFlat
            || (long)source.Width * source.Height > MaximumLineFlattenPixelCount)
        {
            return source.Clone();
        }

        cancellationToken.ThrowIfCancellationRequested();
        using var analysis = ResizeForAnalysis(source);
        // The estimated curve has one value per analysis column, measured in analysis pixels.
        if (!TryEstimateSharedLineCurve(analysis, out var analysisCurve, cancellationToken))
        {
            // Without a page-wide curve there is nothing safe to apply.
            return source.Clone();
        }

        // Resample to the full-resolution raster. The final Remap preserves its
        // channel count, so a colour scan remains colour rather than becoming a
        // grayscale PDF source.
        var scaleY = (double)source.Height / analysis.Height;
        var fullCurve = new float[source.Width];
        var maximumResidual = 0f;
        for (var x = 0; x < source.Width; x++)
        {
            // Maps each source column onto the analysis curve and blends its two neighbours
            // linearly. For a 2800 wide source and 1400 wide analysis, x = 1000 maps to about
            // 499.8, blending columns 499 and 500 with weights 0.2 and 0.8.
            var sourceX = x * (analysis.Width - 1d) / Math.Max(1, source.Width - 1d);
            var left = Math.Clamp((int)Math.Floor(sourceX), 0, analysisCurve.Length - 1);
            var right = Math.Min(analysisCurve.Length - 1, left + 1);
            var fraction = sourceX - left;
            fullCurve[x] = (float)((analysisCurve[left] * (1 - fraction) + analysisCurve[right] * fraction) * scaleY);
            maximumResidual = MathF.Max(maximumResidual, MathF.Abs(fullCurve[x]));
        }

        // A curve whose largest shift is under 0.35 source pixels is treated as nothing to
        // correct.
        if (maximumResidual < .35f)
        {
            return source.Clone();
        }

        // Largest change in offset between neighbouring columns, in pixels per pixel, before any
        // strength is applied.
        var maximumHorizontalSlope = 0d;
        for (var x = 1; x < fullCurve.Length; x++)
        {
            maximumHorizontalSlope = Math.Max(
                maximumHorizontalSlope,
                Math.Abs(fullCurve[x] - fullCurve[x - 1]));
        }

        // Columns are never moved in this method, so the x map is the identity and is built once
        // outside the strength loop.
        using var xMap = new Mat(source.Height, source.Width, MatType.CV_32FC1);
        var identityColumns = Enumerable.Range(0, source.Width).Select(value => (float)value).ToArray();
        for (var y = 0; y < source.Height; y++)
        {
            Marshal.Copy(identityColumns, 0, xMap.Ptr(y), identityColumns.Length);
        }

        // Strength is at most 1 (full correction) and is lowered so the largest shift stays within
        // 4.5% of the height; at 2000 pixels tall the limit is 90 pixels, so a 120 pixel maximum
        // offset gives a strength of 0.75.
        var maximumDisplacement = Math.Min(
            1.0,
            source.Height * 0.045 / maximumResidual);
        // A steep curve lowers the strength further; a slope of 0.1 per column caps it at 0.5241.
        if (maximumHorizontalSlope > MaximumResidualHorizontalShear)
        {
            var slopeBoundedDisplacement =
                MaximumResidualHorizontalShear / maximumHorizontalSlope;
            maximumDisplacement = Math.Min(maximumDisplacement, slopeBoundedDisplacement);
        }

        // The best candidate is owned here until returned; the finally block disposes it unless it
        // was handed to the caller by setting the local to null.
        Mat? bestCandidate = null;
        var bestQuality = quality;
        try
        {
            foreach (var displacement in BuildResidualStrengthSchedule(maximumDisplacement, maximumResidual))
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Remap reads the source at (x, y + offset × strength), so where the curve is
                // positive content is pulled up from lower rows, undoing a downward bend at that
                // column.
                using var yMap = new Mat(source.Height, source.Width, MatType.CV_32FC1);
                var row = new float[source.Width];
                for (var y = 0; y < source.Height; y++)
                {
                    for (var x = 0; x < source.Width; x++)
                    {
                        // Every row follows the same shared page curve.
                        row[x] = y + (float)(fullCurve[x] * displacement);
                    }

                    Marshal.Copy(row, 0, yMap.Ptr(y), row.Length);
                }

                var candidate = new Mat();
                Cv2.Remap(
                    source,
                    candidate,
                    xMap,
                    yMap,
                    InterpolationFlags.Cubic,
                    BorderTypes.Constant,
                    Scalar.White);
                var candidateQuality = Analyze(candidate, cancellationToken);
                // A candidate must improve on the original input and also beat the best so far;
                // bestQuality starts as the input's quality, so the first accepted candidate
                // passes both tests against the input.
                if (!IsMeasurableImprovement(quality, candidateQuality) ||
                    !IsPreferredResidualCandidate(bestQuality, candidateQuality))
                {
                    candidate.Dispose();
                    continue;
                }

                bestCandidate?.Dispose();
                bestCandidate = candidate;
                bestQuality = candidateQuality;
                // The schedule runs from strongest to weakest, so once a flat result is found,
                // weaker ones are not tried.
                if (candidateQuality.IsFlat)
                {
                    break;
                }
            }

            if (bestCandidate is null)
            {
                return source.Clone();
            }

            resultQuality = bestQuality;
            // Clearing bestCandidate before returning keeps the finally block from disposing the
            // Mat given to the caller.
            var result = bestCandidate;
            bestCandidate = null;
            return result;
        }
        finally
        {
            bestCandidate?.Dispose();
        }
    }

    /// <summary>
    /// Corrects bends that change down the page. Each row gets its own offset curve, blended
    /// between measured text lines, plus a local rotation near the nearest line so glyphs on a
    /// sloped stretch turn with it. Unlike TryApplySafeLineFlatten, this runs even when the input
    /// is already flat, and every strength must pass the mesh shape check before the image is
    /// warped.
    /// </summary>
    public static Mat TryApplySafeSpatialLineFlatten(
        Mat source,
        DocumentGeometryQuality quality,
        out DocumentGeometryQuality resultQuality,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(quality);

        resultQuality = quality;
        if (!quality.HasReliableTextLines
            || (long)source.Width * source.Height > MaximumLineFlattenPixelCount)
        {
            return source.Clone();
        }

        cancellationToken.ThrowIfCancellationRequested();
        using var analysis = ResizeForAnalysis(source);
        if (!TryEstimateSpatialLineField(analysis, out var observations, cancellationToken))
        {
            return source.Clone();
        }

        var scaleY = (double)source.Height / analysis.Height;
        // Each observation is moved to source coordinates: its row centre is scaled by the height
        // ratio, its curve is resampled to source width with offsets scaled by scaleY, and its
        // support box size is scaled on each axis.
        var fullObservations = observations
            .Select(observation => new SpatialLineObservation(
                observation.CenterY * source.Height / Math.Max(1d, analysis.Height),
                ResampleCurve(observation.Curve, source.Width, scaleY),
                observation.SupportHeight * scaleY,
                observation.SupportWidth * source.Width / Math.Max(1d, analysis.Width)))
            .OrderBy(observation => observation.CenterY)
            .ToArray();
        // InterpolateSpatialOffsets and FindNearestSpatialFrame need a non-empty list sorted by
        // row centre; four lines is the minimum kept from the estimate.
        if (fullObservations.Length < 4)
        {
            return source.Clone();
        }

        // A first pass over every row finds the largest absolute offset so the strength can be
        // bounded before any map is built.
        var row = new float[source.Width];
        var maximumResidual = 0f;
        for (var y = 0; y < source.Height; y++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            InterpolateSpatialOffsets(fullObservations, y, source.Height, row);
            for (var x = 0; x < row.Length; x++)
            {
                var residual = row[x];
                maximumResidual = MathF.Max(maximumResidual, MathF.Abs(residual));
            }
        }

        if (maximumResidual < .35f)
        {
            return source.Clone();
        }

        // Same bound as the shared flatten: full strength at most, with the largest shift kept
        // within 4.5% of the height; no slope cap is applied here.
        var maximumDisplacement = Math.Min(
            1.0,
            source.Height * 0.045 / maximumResidual);
        maximumDisplacement = Math.Clamp(maximumDisplacement, 0d, 1d);
        // The text-band mask is warped with the same maps, using nearest sampling and a black
        // border, so IsLocallyShapeSafe can judge the maps against where text lands before the
        // more costly image remap.
        using var textBandMask = DocumentBaselineMeshRectifier.CreateTextBandMask(source);
        Mat? bestCandidate = null;
        var bestQuality = quality;
        try
        {
            foreach (var strength in BuildResidualStrengthSchedule(maximumDisplacement, maximumResidual))
            {
                cancellationToken.ThrowIfCancellationRequested();
                using var xMap = new Mat(source.Height, source.Width, MatType.CV_32FC1);
                using var yMap = new Mat(source.Height, source.Width, MatType.CV_32FC1);
                var mapX = new float[source.Width];
                var mapY = new float[source.Width];
                for (var y = 0; y < source.Height; y++)
                {
                    InterpolateSpatialOffsets(fullObservations, y, source.Height, row);
                    var frame = FindNearestSpatialFrame(fullObservations, y, source.Height);
                    for (var x = 0; x < source.Width; x++)
                    {
                        // The local slope is a centred difference of the offset curve times
                        // strength, turned into an angle; a difference of 0.4 over two columns at
                        // strength 0.5 gives atan(0.1) ≈ 0.0997 radians.
                        var left = Math.Max(0, x - 1);
                        var right = Math.Min(source.Width - 1, x + 1);
                        var tangent = Math.Atan((row[right] - row[left]) / Math.Max(1d, right - left) * strength);
                        // Signed vertical distance from this row to the nearest observed line
                        // centre; the local rotation pivots about that centre.
                        var lineDistance = y - frame.Observation.CenterY;
                        // The weight is 0 on the line and reaches 1 at the band radius; the
                        // influence 1 − SmoothStep(weight) fades the rotation smoothly, so halfway
                        // to the radius it is 0.5 and beyond the radius it is 0.
                        var frameWeight = Math.Clamp(
                            Math.Abs(lineDistance) / Math.Max(1d, frame.BandRadius),
                            0d,
                            1d);
                        var influence = 1d - SmoothStep(frameWeight);
                        var rotationSine = Math.Sin(tangent);
                        var rotationCosine = Math.Cos(tangent);
                        // Rotating the offset (0, d) by the tangent moves the source point by
                        // (−sin·d, (cos − 1)·d); together with the vertical row offset, this turns
                        // the strip around the line instead of only sliding columns up or down.
                        mapX[x] = (float)(x - rotationSine * lineDistance * influence);
                        mapY[x] = (float)(y + row[x] * strength + (rotationCosine - 1d) * lineDistance * influence);
                    }

                    Marshal.Copy(mapX, 0, xMap.Ptr(y), mapX.Length);
                    Marshal.Copy(mapY, 0, yMap.Ptr(y), mapY.Length);
                }

                using var warpedMask = new Mat();
                Cv2.Remap(
                    textBandMask,
                    warpedMask,
                    xMap,
                    yMap,
                    InterpolationFlags.Nearest,
                    BorderTypes.Constant,
                    Scalar.Black);
                // Maps rejected by the shape check are dropped without building or analysing a
                // candidate image.
                if (!DocumentBaselineMeshRectifier.IsLocallyShapeSafe(xMap, yMap, warpedMask))
                {
                    continue;
                }

                var candidate = new Mat();
                Cv2.Remap(
                    source,
                    candidate,
                    xMap,
                    yMap,
                    InterpolationFlags.Cubic,
                    BorderTypes.Constant,
                    Scalar.White);
                var candidateQuality = Analyze(candidate, cancellationToken);
                // The acceptance and preference rules are the same as in TryApplySafeLineFlatten,
                // so the strongest passing strength is kept unless a weaker one is flat or scores
                // more than 0.002 lower.
                if (!IsMeasurableImprovement(quality, candidateQuality) ||
                    !IsPreferredResidualCandidate(bestQuality, candidateQuality))
                {
                    candidate.Dispose();
                    continue;
                }

                bestCandidate?.Dispose();
                bestCandidate = candidate;
                bestQuality = candidateQuality;
                if (candidateQuality.IsFlat)
                {
                    break;
                }
            }

            if (bestCandidate is null)
            {
                return source.Clone();
            }

            resultQuality = bestQuality;
            var result = bestCandidate;
            bestCandidate = null;
            return result;
        }
        finally
        {
            bestCandidate?.Dispose();
        }
    }

    /// <summary>
    /// With a maximum strength of 0.5 and a largest offset of 2 pixels, the factors give offsets of
    /// 1, 0.82, 0.64, 0.46, 0.30, 0.20, 0.12 and 0.07 pixels, so the first six strengths are kept.
    /// Rounding to five places and DistinctBy remove duplicates. A zero maximum gives an empty
    /// schedule, and the callers then return a copy of the source.
    /// </summary>
    private static IReadOnlyList<double> BuildResidualStrengthSchedule(
        double maximumStrength,
        double maximumOffset)
    {
        // The first candidate is the bounded maximum. Weaker candidates are
        // kept while they still move the largest offset by at least 0.15 pixel.
        return new[] { 1.0, .82, .64, .46, .30, .20, .12, .07 }
            .Select(factor => maximumStrength * factor)
            .Where(strength => strength > 0 && maximumOffset * strength >= .15)
            .Select(strength => Math.Round(strength, 5))
            .DistinctBy(strength => strength)
            .ToArray();
    }

    /// <summary>
    /// The caller passes the best quality so far, which starts as the input's quality; since
    /// strengths run from strongest down, the 0.002 margin keeps an earlier, stronger result unless
    /// a weaker one is clearly better.
    /// </summary>
    private static bool IsPreferredResidualCandidate(
        DocumentGeometryQuality current,
        DocumentGeometryQuality candidate)
    {
        // A fully flattened result is preferred even if its scalar score is
        // not lower. Otherwise improve only a measurable score gap.
        return (candidate.IsFlat && !current.IsFlat) ||
            candidate.Score + .002 < current.Score;
    }

    /// <summary>
    /// Returns false when the baseline has almost no ink, because the ink ratio would be
    /// meaningless.
    /// </summary>
    internal static bool RetainsContent(
        DocumentGeometryQuality baseline,
        DocumentGeometryQuality candidate)
    {
        if (baseline.InkFraction <= .0001)
        {
            return false;
        }

        var inkRatio = candidate.InkFraction / baseline.InkFraction;
        // A baseline with near-zero sharpness gives a ratio of 1, so the sharpness floor cannot
        // reject it.
        var sharpnessRatio = baseline.Sharpness <= .0001
            ? 1
            : candidate.Sharpness / baseline.Sharpness;
        var baselineBounds = baseline.ForegroundBounds;
        var candidateBounds = candidate.ForegroundBounds;

        // Rigid rotation or text-baseline flattening must not lose a material
        // share of the measured text lines.
        if (baseline.ReliableLineCount >= MinimumReliableLineCount &&
            candidate.ReliableLineCount < Math.Ceiling(baseline.ReliableLineCount * .86))
        {
            return false;
        }

        // Both conditions must hold: more clipped lines and a clipped share more than 3.5
        // percentage points higher.
        if (candidate.SideClippedLineCount > baseline.SideClippedLineCount &&
            candidate.SideClippedLineFraction > baseline.SideClippedLineFraction + .035)
        {
            return false;
        }

        if (baselineBounds.Width > 0 && baselineBounds.Height > 0)
        {
            // Admit a small content shift while still rejecting output whose
            // content would get materially smaller or move outside its
            // original rectangle.
            var horizontalInset = Math.Max(
                2,
                baselineBounds.Width * MaximumForegroundInsetFraction);
            var verticalInset = Math.Max(
                2,
                baselineBounds.Height * MaximumForegroundInsetFraction);
            // A 1000 × 800 baseline box allows insets of 47.5 and 38 pixels and needs a candidate
            // box at least 960 × 768. Edges may move outward freely; only inward movement past the
            // inset fails.
            var exactExtent =
                candidateBounds.Width >= baselineBounds.Width * MinimumForegroundExtentRetention &&
                candidateBounds.Height >= baselineBounds.Height * MinimumForegroundExtentRetention;
            var contained =
                candidateBounds.X <= baselineBounds.X + horizontalInset &&
                candidateBounds.Right >= baselineBounds.Right - horizontalInset &&
                candidateBounds.Y <= baselineBounds.Y + verticalInset &&
                candidateBounds.Bottom >= baselineBounds.Bottom - verticalInset;
            if (!exactExtent || !contained)
            {
                return false;
            }
        }

        // Ink must stay between 97% and 118% of the baseline, and sharpness at or above 65%.
        return inkRatio >= MinimumInkRetention &&
            inkRatio <= 1.18 &&
            sharpnessRatio >= MinimumSharpnessRetention;
    }

    internal static bool IsSafeFinalOutput(
        DocumentGeometryQuality faithful,
        DocumentGeometryQuality candidate)
    {
        return GetFinalOutputRejectionReason(faithful, candidate) is null;
    }

    /// <summary>
    /// The main test is the 0.97 line share. Otherwise a few lost lines are tolerated only when ink
    /// and sharpness are almost unchanged.
    /// </summary>
    internal static bool RetainsMeasuredLineEvidence(
        DocumentGeometryQuality faithful,
        DocumentGeometryQuality candidate)
    {
        ArgumentNullException.ThrowIfNull(faithful);
        ArgumentNullException.ThrowIfNull(candidate);

        if (candidate.ReliableLineCount >= Math.Ceiling(faithful.ReliableLineCount * MinimumFinalLineRetention))
        {
            return true;
        }

        // A few lost lines are tolerated only when ink and sharpness are
        // nearly unchanged.
        var inkRatio = candidate.InkFraction / Math.Max(.0001, faithful.InkFraction);
        var sharpnessRatio = faithful.Sharpness <= .0001 ? 1 : candidate.Sharpness / faithful.Sharpness;
        // With 20 faithful lines, the main test needs 20, and this fallback accepts ceil(17.2) =
        // 18 lines when ink is within 97–105% and sharpness is at least 90%.
        return inkRatio >= MinimumInkRetention &&
            inkRatio <= 1.05 &&
            sharpnessRatio >= .9 &&
            candidate.ReliableLineCount >= Math.Ceiling(faithful.ReliableLineCount * .86);
    }

    /// <summary>
    /// Returns null when every test passes; otherwise it returns a short code for the first failing
    /// test, so the order of the checks decides which reason is reported.
    /// </summary>
    internal static string? GetFinalOutputRejectionReason(
        DocumentGeometryQuality faithful,
        DocumentGeometryQuality candidate)
    {
        ArgumentNullException.ThrowIfNull(faithful);
        ArgumentNullException.ThrowIfNull(candidate);

        if (!faithful.HasReliableTextLines || !candidate.HasReliableTextLines)
        {
            return "MissingReliableTextLines";
        }

        // Keep both the intermediate and the stricter final tests.
        if (!RetainsContent(faithful, candidate))
        {
            return "IntermediateContentRetention";
        }

        if (!RetainsMeasuredLineEvidence(faithful, candidate))
        {
            // The ratios are recomputed only to report them in the message.
            var inkRatio = candidate.InkFraction / Math.Max(.0001, faithful.InkFraction);
            var sharpnessRatio = faithful.Sharpness <= .0001 ? 1 : candidate.Sharpness / faithful.Sharpness;
            return $"ReliableLineCount:{faithful.ReliableLineCount}->{candidate.ReliableLineCount};" +
                $"ink={inkRatio:F4};sharp={sharpnessRatio:F4}";
        }

        // Any additional side-clipped line rejects the final output.
        if (candidate.SideClippedLineCount > faithful.SideClippedLineCount ||
            candidate.SideClippedLineFraction > faithful.SideClippedLineFraction + .01)
        {
            return $"SideClipping:{faithful.SideClippedLineCount}->{candidate.SideClippedLineCount}";
        }

        // Same box test as RetainsContent, with tighter limits: a 1000 pixel wide box allows 12
        // pixels of inward movement and needs at least 985 pixels of width.
        var faithfulBounds = faithful.ForegroundBounds;
        var candidateBounds = candidate.ForegroundBounds;
        if (faithfulBounds.Width > 0 && faithfulBounds.Height > 0)
        {
            var horizontalInset = Math.Max(2, faithfulBounds.Width * MaximumFinalForegroundInsetFraction);
            var verticalInset = Math.Max(2, faithfulBounds.Height * MaximumFinalForegroundInsetFraction);
            var exactExtent =
                candidateBounds.Width >= faithfulBounds.Width * MinimumFinalForegroundExtentRetention &&
                candidateBounds.Height >= faithfulBounds.Height * MinimumFinalForegroundExtentRetention;
            var contained =
                candidateBounds.X <= faithfulBounds.X + horizontalInset &&
                candidateBounds.Right >= faithfulBounds.Right - horizontalInset &&
                candidateBounds.Y <= faithfulBounds.Y + verticalInset &&
                candidateBounds.Bottom >= faithfulBounds.Bottom - verticalInset;
            if (!exactExtent || !contained)
            {
                return $"ForegroundBounds:{faithfulBounds}->{candidateBounds}";
            }
        }

        // These are absolute allowances; IntroducesGeometryRegression allows larger margins during
        // intermediate steps.
        if (candidate.MedianNormalizedCurvature > faithful.MedianNormalizedCurvature + .005 ||
            candidate.P95NormalizedCurvature > faithful.P95NormalizedCurvature + .010)
        {
            return "CurvatureRegression:" +
                $"{faithful.MedianNormalizedCurvature:F4}/{faithful.P95NormalizedCurvature:F4}" +
                $"->{candidate.MedianNormalizedCurvature:F4}/{candidate.P95NormalizedCurvature:F4}";
        }

        // The final output must also be flat as judged by the candidate's IsFlat.
        if (!candidate.IsFlat)
        {
            return "NotAbsolutelyFlat:" +
                $"angle={candidate.MedianAbsoluteLineAngleDegrees:F3}/{candidate.P95AbsoluteLineAngleDegrees:F3};" +
                $"curve={candidate.MedianNormalizedCurvature:F3}/{candidate.P95NormalizedCurvature:F3}";
        }

        if (candidate.Score + MinimumScoreImprovement >= faithful.Score)
        {
            return $"InsufficientScore:{faithful.Score:F4}->{candidate.Score:F4}";
        }

        return null;
    }

    private static bool IntroducesGeometryRegression(
        DocumentGeometryQuality baseline,
        DocumentGeometryQuality candidate)
    {
        // A warp can straighten some lines while bending others. A materially
        // worse median or tail curvature rejects the candidate even if another
        // text line became straighter.
        var maximumMedian = Math.Max(baseline.MedianNormalizedCurvature + .025, baseline.MedianNormalizedCurvature * 1.08);
        var maximumP95 = Math.Max(baseline.P95NormalizedCurvature + .040, baseline.P95NormalizedCurvature * 1.10);
        return candidate.MedianNormalizedCurvature > maximumMedian ||
            candidate.P95NormalizedCurvature > maximumP95;
    }

    /// <summary>
    /// Pools the bend of every qualifying text line into 32 page-width buckets, then returns one
    /// smooth offset per column of the given image. On failure, the curve is left empty and the
    /// method returns false.
    /// </summary>
    private static bool TryEstimateSharedLineCurve(
        Mat source,
        out double[] curve,
        CancellationToken cancellationToken)
    {
        curve = [];
        using var binary = CreateLineDetectionBinary(source);
        using var kernel = Cv2.GetStructuringElement(
            MorphShapes.Rect,
            new Size(Math.Clamp(binary.Width / 45, 9, 45), 1));
        using var connectedLines = new Mat();
        Cv2.MorphologyEx(binary, connectedLines, MorphTypes.Close, kernel);
        Cv2.FindContours(
            connectedLines,
            out var contours,
            out _,
            RetrievalModes.External,
            ContourApproximationModes.ApproxSimple);

        var buckets = Enumerable.Range(0, CurveBucketCount).Select(_ => new List<double>()).ToArray();
        var contributingLines = 0;
        foreach (var contour in contours)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var bounds = Cv2.BoundingRect(contour);

            // Only wide, thin text rows away from the side border contribute.
            if (bounds.Width < binary.Width * .18 ||
                bounds.Height < 3 ||
                bounds.Height > binary.Height * .065 ||
                (double)bounds.Width / bounds.Height < 5 ||
                bounds.X <= 1 ||
                bounds.Right >= binary.Width - 1)
            {
                continue;
            }

            // TrySampleLine needs at least 14 of its 32 slices to hold ink.
            if (!TrySampleLine(binary, bounds, out var samples))
            {
                continue;
            }

            // A least-squares line per text row; subtracting it removes each row's own tilt and
            // height, so only its bend enters the buckets.
            var averageX = samples.Average(point => point.X);
            var averageY = samples.Average(point => point.Y);
            var denominator = samples.Sum(point => (point.X - averageX) * (point.X - averageX));
            if (denominator <= double.Epsilon)
            {
                continue;
            }

            var slope = samples.Sum(point => (point.X - averageX) * (point.Y - averageY)) / denominator;
            var intercept = averageY - slope * averageX;
            foreach (var point in samples)
            {
                // Buckets are placed by position across the page, not within the row; at 1400
                // pixels wide, x = 700 gives 700 × 31 / 1399 ≈ 15.5, which rounds to bucket 16.
                var bucket = Math.Clamp(
                    (int)Math.Round(point.X * (CurveBucketCount - 1) / Math.Max(1d, binary.Width - 1)),
                    0,
                    CurveBucketCount - 1);
                buckets[bucket].Add(point.Y - (slope * point.X + intercept));
            }

            contributingLines++;
        }

        // Require at least four contributing lines and enough populated
        // buckets, so the curve is estimated from the page's text lines as a
        // whole rather than from one line in isolation.
        if (contributingLines < 4 || buckets.Count(values => values.Count >= 2) < CurveBucketCount * .45)
        {
            return false;
        }

        // A median per bucket keeps a single stray residual from moving the curve.
        var robustBuckets = new double?[CurveBucketCount];
        for (var bucket = 0; bucket < robustBuckets.Length; bucket++)
        {
            if (buckets[bucket].Count == 0)
            {
                continue;
            }

            buckets[bucket].Sort();
            robustBuckets[bucket] = Median(buckets[bucket]);
        }

        // Buckets with no values are filled from their neighbours so the smoothing below can read
        // every bucket.
        FillMissingBuckets(robustBuckets);
        var smoothed = new double[CurveBucketCount];
        // A running median over up to five buckets, two on each side and fewer at the ends,
        // removes isolated spikes.
        for (var bucket = 0; bucket < smoothed.Length; bucket++)
        {
            var first = Math.Max(0, bucket - 2);
            var last = Math.Min(smoothed.Length - 1, bucket + 2);
            var neighbourhood = Enumerable.Range(first, last - first + 1)
                .Select(valueBucket => robustBuckets[valueBucket]!.Value)
                .Order()
                .ToArray();
            smoothed[bucket] = Median(neighbourhood);
        }

        // Remove the fitted global slope so a mild whole-page angle is not
        // mistaken for a curved text line.
        RemoveLinearTrend(smoothed);

        // Expands the 32 bucket values to one per column by linear interpolation between
        // neighbouring buckets.
        curve = new double[source.Width];
        for (var x = 0; x < source.Width; x++)
        {
            var scaledBucket = x * (CurveBucketCount - 1d) / Math.Max(1d, source.Width - 1d);
            var left = Math.Clamp((int)Math.Floor(scaledBucket), 0, CurveBucketCount - 1);
            var right = Math.Min(CurveBucketCount - 1, left + 1);
            var fraction = scaledBucket - left;
            curve[x] = smoothed[left] * (1 - fraction) + smoothed[right] * fraction;
        }

        return true;
    }

    /// <summary>
    /// Unlike the shared curve, each bent line keeps its own curve and vertical position, so the
    /// bend can vary down the page. Returns false unless at least four well-separated lines remain
    /// and they cover at least 22% of the height.
    /// </summary>
    private static bool TryEstimateSpatialLineField(
        Mat source,
        out IReadOnlyList<SpatialLineObservation> observations,
        CancellationToken cancellationToken)
    {
        observations = [];
        using var binary = CreateLineDetectionBinary(source);
        using var kernel = Cv2.GetStructuringElement(
            MorphShapes.Rect,
            new Size(Math.Clamp(binary.Width / 45, 9, 45), 1));
        using var connectedLines = new Mat();
        Cv2.MorphologyEx(binary, connectedLines, MorphTypes.Close, kernel);
        Cv2.FindContours(
            connectedLines,
            out var contours,
            out _,
            RetrievalModes.External,
            ContourApproximationModes.ApproxSimple);

        var candidates = new List<SpatialLineObservation>();
        foreach (var contour in contours)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var bounds = Cv2.BoundingRect(contour);
            if (bounds.Width < binary.Width * .18 ||
                bounds.Height < 3 ||
                bounds.Height > binary.Height * .065 ||
                (double)bounds.Width / bounds.Height < 5 ||
                bounds.X <= 1 ||
                bounds.Right >= binary.Width - 1 ||
                !TrySampleLine(binary, bounds, out var samples))
            {
                continue;
            }

            var meanX = samples.Average(point => point.X);
            var meanY = samples.Average(point => point.Y);
            var denominator = samples.Sum(point => (point.X - meanX) * (point.X - meanX));
            if (denominator <= double.Epsilon)
            {
                continue;
            }

            var slope = samples.Sum(point => (point.X - meanX) * (point.Y - meanY)) / denominator;
            var intercept = meanY - slope * meanX;
            // Residuals are sorted by x because InterpolateResidualCurve walks them with a
            // forward-only pointer.
            var residual = samples
                .Select(point => new Point2d(point.X, point.Y - (slope * point.X + intercept)))
                .OrderBy(point => point.X)
                .ToArray();
            var curve = InterpolateResidualCurve(residual, source.Width, bounds);
            SmoothCurve(curve);
            // Lines whose smoothed curve never exceeds 0.2 pixels are dropped, so only visibly
            // bent lines become observations.
            if (curve.Max(value => Math.Abs(value)) < .2)
            {
                continue;
            }

            // CenterY is the mean sample row, not the centre of the bounding box.
            candidates.Add(new SpatialLineObservation(meanY, curve, bounds.Height, bounds.Width));
        }

        var ordered = candidates.OrderBy(candidate => candidate.CenterY).ToArray();
        if (ordered.Length < 4)
        {
            return false;
        }

        // With a median support height of 20 pixels, lines whose centres are closer than 7 pixels
        // are chained together.
        var medianHeight = Median(ordered.Select(item => item.SupportHeight).Order().ToArray());
        var mergeDistance = Math.Max(3, medianHeight * .35);
        var merged = new List<SpatialLineObservation>();
        for (var index = 0; index < ordered.Length;)
        {
            var end = index + 1;
            // A chain extends while each next centre lies within the merge distance of the
            // previous one, so a cluster can span more than one merge distance.
            while (end < ordered.Length && ordered[end].CenterY - ordered[end - 1].CenterY < mergeDistance)
            {
                end++;
            }

            // Rows closer than the merge distance are ambiguous; only isolated
            // observations are kept.
            if (end - index == 1)
            {
                merged.Add(ordered[index]);
            }

            index = end;
        }

        // At a height of 1400 pixels, the first and last kept lines must be at least 308 pixels
        // apart.
        if (merged.Count < 4 || merged[^1].CenterY - merged[0].CenterY < source.Height * .22)
        {
            return false;
        }

        observations = merged;
        return true;
    }

    /// <summary>
    /// Within the box columns, values are interpolated linearly between neighbouring samples.
    /// Columns before the first sample or after the last take that sample's value, and columns
    /// outside the box repeat the value at the box edge. Samples must be non-empty and sorted by x.
    /// </summary>
    private static double[] InterpolateResidualCurve(
        IReadOnlyList<Point2d> samples,
        int width,
        Rect bounds)
    {
        var curve = new double[width];
        var nextSample = 0;
        for (var x = Math.Max(0, bounds.X); x < Math.Min(width, bounds.Right); x++)
        {
            // Moves to the last sample lying left of x; since x only grows, the pointer never
            // moves back.
            while (nextSample + 1 < samples.Count && samples[nextSample + 1].X < x)
            {
                nextSample++;
            }

            var leftSample = samples[Math.Clamp(nextSample, 0, samples.Count - 1)];
            var rightSample = samples[Math.Min(samples.Count - 1, nextSample + 1)];
            var fraction = rightSample.X - leftSample.X <= double.Epsilon
                ? 0
                : Math.Clamp((x - leftSample.X) / (rightSample.X - leftSample.X), 0d, 1d);
            var value = leftSample.Y * (1d - fraction) + rightSample.Y * fraction;
            curve[x] = value;
        }

        var left = Math.Clamp(bounds.X, 0, width - 1);
        var right = Math.Clamp(bounds.Right - 1, left, width - 1);
        for (var x = 0; x < left; x++)
        {
            curve[x] = curve[left];
        }

        for (var x = right + 1; x < width; x++)
        {
            curve[x] = curve[right];
        }

        return curve;
    }

    /// <summary>
    /// Smooths in two passes, each reading from a snapshot so new values do not feed back within
    /// the pass. A running median removes spikes, then a triangular weighted mean smooths the
    /// curve. At 1400 columns the median radius is 9 (clamped from 10) and the mean radius is 31;
    /// at 500 columns they are 3 and 12.
    /// </summary>
    private static void SmoothCurve(double[] curve)
    {
        var snapshot = curve.ToArray();
        var medianRadius = Math.Clamp(curve.Length / 140, 3, 9);
        for (var x = 0; x < curve.Length; x++)
        {
            var first = Math.Max(0, x - medianRadius);
            var last = Math.Min(curve.Length - 1, x + medianRadius);
            var window = snapshot[first..(last + 1)];
            Array.Sort(window);
            curve[x] = Median(window);
        }

        snapshot = curve.ToArray();
        var radius = Math.Clamp(curve.Length / 45, 12, 45);
        for (var x = 0; x < curve.Length; x++)
        {
            var first = Math.Max(0, x - radius);
            var last = Math.Min(curve.Length - 1, x + radius);
            double sum = 0;
            double weightTotal = 0;
            for (var neighbour = first; neighbour <= last; neighbour++)
            {
                // Weights fall linearly from radius + 1 at the centre to 1 at the window edge;
                // with radius 31 they run from 32 down to 1.
                var weight = radius + 1 - Math.Abs(neighbour - x);
                sum += snapshot[neighbour] * weight;
                weightTotal += weight;
            }

            curve[x] = sum / Math.Max(1d, weightTotal);
        }
    }

    /// <summary>
    /// Linear resampling to a new width, with every value multiplied by scaleY so offsets are in
    /// destination pixels.
    /// </summary>
    private static double[] ResampleCurve(double[] source, int width, double scaleY)
    {
        var destination = new double[width];
        for (var x = 0; x < width; x++)
        {
            var scaled = x * (source.Length - 1d) / Math.Max(1d, width - 1d);
            var left = Math.Clamp((int)Math.Floor(scaled), 0, source.Length - 1);
            var right = Math.Min(source.Length - 1, left + 1);
            var fraction = scaled - left;
            destination[x] = (source[left] * (1d - fraction) + source[right] * fraction) * scaleY;
        }

        return destination;
    }

    /// <summary>
    /// Rows above the first observation or below the last copy that observation's curve. Between
    /// two observations, the curves are blended by SmoothStep of the relative position. With lines
    /// at rows 100 and 200, row 125 gives t = 0.25, a weight of 0.15625, and so about 84% of the
    /// upper curve. The observations must be sorted and non-empty.
    /// </summary>
    private static void InterpolateSpatialOffsets(
        IReadOnlyList<SpatialLineObservation> observations,
        int y,
        int height,
        float[] destination)
    {
        var first = observations[0];
        var last = observations[^1];
        if (y <= first.CenterY)
        {
            for (var x = 0; x < destination.Length; x++)
            {
                destination[x] = (float)first.Curve[x];
            }

            return;
        }

        if (y >= last.CenterY)
        {
            for (var x = 0; x < destination.Length; x++)
            {
                destination[x] = (float)last.Curve[x];
            }

            return;
        }

        // Finds the first observation whose centre is not above y; it stops before the end because
        // y is above the last centre.
        var right = 1;
        while (right < observations.Count && observations[right].CenterY < y)
        {
            right++;
        }

        var rightObservation = observations[right];
        var leftObservation = observations[right - 1];
        var frame = SmoothStep(Math.Clamp(
            (y - leftObservation.CenterY) / Math.Max(1, rightObservation.CenterY - leftObservation.CenterY),
            0,
            1));
        for (var x = 0; x < destination.Length; x++)
        {
            destination[x] = (float)(leftObservation.Curve[x] * (1 - frame) + rightObservation.Curve[x] * frame);
        }
    }

    /// <summary>
    /// Picks the observation with the nearest centre, keeping the earlier one on ties. The band
    /// radius is based on the gap to the neighbouring lines, or to the top or bottom edge for the
    /// first or last line. It is 0.46 of the smaller gap, at least 8 before scaling, and then
    /// clamped to [6, max(8, 3.5% of height)]. Gaps of 40 and 60 at a height of 2000 give 18.4.
    /// </summary>
    private static SpatialLineFrame FindNearestSpatialFrame(
        IReadOnlyList<SpatialLineObservation> observations,
        int y,
        int height)
    {
        var index = 0;
        var distance = Math.Abs(y - observations[0].CenterY);
        for (var candidate = 1; candidate < observations.Count; candidate++)
        {
            var candidateDistance = Math.Abs(y - observations[candidate].CenterY);
            if (candidateDistance < distance)
            {
                index = candidate;
                distance = candidateDistance;
            }
        }

        var observation = observations[index];
        var previous = index == 0 ? observation.CenterY : observation.CenterY - observations[index - 1].CenterY;
        var next = index == observations.Count - 1
            ? height - 1 - observation.CenterY
            : observations[index + 1].CenterY - observation.CenterY;
        var localRadius = Math.Clamp(Math.Max(8, Math.Min(previous > 1 ? previous : next, next > 1 ? next : previous)) * .46, 6, Math.Max(8, height * .035));
        return new SpatialLineFrame(observation, localRadius);
    }

    /// <summary>
    /// Cubic ease that maps 0 to 0, 0.5 to 0.5 and 1 to 1 with zero slope at both ends; callers
    /// clamp the input to [0, 1] first.
    /// </summary>
    private static double SmoothStep(double value)
    {
        return value * value * (3 - 2 * value);
    }

    /// <summary>
    /// Splits the box into 32 column slices and records, for each slice holding ink, the slice
    /// centre and the median ink row. A 320 pixel wide box gives 10 column slices, the first
    /// centred at x + 4.5. The clamps keep at least one column per slice even for boxes narrower
    /// than 32. Succeeds with at least 14 samples.
    /// </summary>
    private static bool TrySampleLine(Mat binary, Rect bounds, out IReadOnlyList<Point2d> samples)
    {
        var list = new List<Point2d>(CurveBucketCount);
        for (var bucket = 0; bucket < CurveBucketCount; bucket++)
        {
            var firstColumn = bounds.X + (int)Math.Floor(bounds.Width * bucket / (double)CurveBucketCount);
            var lastColumn = bounds.X + (int)Math.Ceiling(bounds.Width * (bucket + 1d) / CurveBucketCount);
            firstColumn = Math.Clamp(firstColumn, bounds.X, bounds.Right - 1);
            lastColumn = Math.Clamp(lastColumn, firstColumn + 1, bounds.Right);

            var values = new List<int>();
            for (var y = bounds.Y; y < bounds.Bottom; y++)
            {
                for (var x = firstColumn; x < lastColumn; x++)
                {
                    if (binary.At<byte>(y, x) != 0)
                    {
                        values.Add(y);
                    }
                }
            }

            if (values.Count == 0)
            {
                continue;
            }

            values.Sort();
            // For an even count this takes the upper of the two middle rows, not their mean.
            list.Add(new Point2d((firstColumn + lastColumn - 1) / 2d, values[values.Count / 2]));
        }

        samples = list;
        return list.Count >= 14;
    }

    /// <summary>
    /// Leading and trailing gaps copy the nearest known value; interior gaps are filled linearly.
    /// Known values 2 at index 3 and 8 at index 6 fill indices 4 and 5 with 4 and 6. The caller
    /// guarantees at least one known bucket.
    /// </summary>
    private static void FillMissingBuckets(double?[] buckets)
    {
        var first = Array.FindIndex(buckets, value => value.HasValue);
        var last = Array.FindLastIndex(buckets, value => value.HasValue);
        for (var index = 0; index < first; index++)
        {
            buckets[index] = buckets[first];
        }

        for (var index = last + 1; index < buckets.Length; index++)
        {
            buckets[index] = buckets[last];
        }

        var knownStart = first;
        for (var index = first + 1; index <= last; index++)
        {
            if (!buckets[index].HasValue)
            {
                continue;
            }

            var startValue = buckets[knownStart]!.Value;
            var endValue = buckets[index]!.Value;
            for (var middle = knownStart + 1; middle < index; middle++)
            {
                var fraction = (middle - knownStart) / (double)(index - knownStart);
                buckets[middle] = startValue * (1 - fraction) + endValue * fraction;
            }

            knownStart = index;
        }
    }

    /// <summary>
    /// Subtracts the least-squares line over the index, leaving values with zero mean and no fitted
    /// slope; [0, 1, 2] becomes [0, 0, 0].
    /// </summary>
    private static void RemoveLinearTrend(double[] values)
    {
        var meanX = (values.Length - 1d) / 2;
        var meanY = values.Average();
        double denominator = Enumerable.Range(0, values.Length).Sum(index => (index - meanX) * (index - meanX));
        var slope = Enumerable.Range(0, values.Length).Sum(index => (index - meanX) * (values[index] - meanY)) / denominator;
        var intercept = meanY - slope * meanX;
        for (var index = 0; index < values.Length; index++)
        {
            values[index] -= slope * index + intercept;
        }
    }

    /// <summary>
    /// Takes the median ink row in 14 column bins, fits a line, and needs at least 8 populated
    /// bins. The angle is atan(slope) in degrees, positive when the line falls to the right because
    /// image y grows downward. Curvature is the RMS residual divided by the box height, so 1.5
    /// pixels in a 20 pixel tall box gives 0.075. On failure the out values are 0, except the bin
    /// count.
    /// </summary>
    private static bool TryMeasureLine(
        Mat binary,
        Rect bounds,
        out double angleDegrees,
        out double normalizedCurvature,
        out int populatedBinCount)
    {
        const int bins = 14;
        var points = new List<Point2d>(bins);
        for (var index = 0; index < bins; index++)
        {
            var firstColumn = bounds.X + (int)Math.Floor(bounds.Width * index / (double)bins);
            var lastColumn = bounds.X + (int)Math.Ceiling(bounds.Width * (index + 1d) / bins);
            firstColumn = Math.Clamp(firstColumn, bounds.X, bounds.Right - 1);
            lastColumn = Math.Clamp(lastColumn, firstColumn + 1, bounds.Right);
            var centers = new List<int>();

            for (var y = bounds.Y; y < bounds.Bottom; y++)
            {
                for (var x = firstColumn; x < lastColumn; x++)
                {
                    if (binary.At<byte>(y, x) != 0)
                    {
                        centers.Add(y);
                    }
                }
            }

            if (centers.Count == 0)
            {
                continue;
            }

            centers.Sort();
            points.Add(new Point2d((firstColumn + lastColumn - 1) / 2d, centers[centers.Count / 2]));
        }

        if (points.Count < 8)
        {
            angleDegrees = 0;
            normalizedCurvature = 0;
            populatedBinCount = points.Count;
            return false;
        }

        var meanX = points.Average(point => point.X);
        var meanY = points.Average(point => point.Y);
        var denominator = points.Sum(point => (point.X - meanX) * (point.X - meanX));
        if (denominator <= double.Epsilon)
        {
            angleDegrees = 0;
            normalizedCurvature = 0;
            populatedBinCount = points.Count;
            return false;
        }

        var slope = points.Sum(point => (point.X - meanX) * (point.Y - meanY)) / denominator;
        var intercept = meanY - slope * meanX;
        var residualAmplitude = points.Sum(point =>
        {
            var value = point.Y - (slope * point.X + intercept);
            return value * value;
        });
        angleDegrees = Math.Atan(slope) * 180d / Math.PI;
        normalizedCurvature = Math.Sqrt(residualAmplitude / points.Count) / Math.Max(1d, bounds.Height);
        populatedBinCount = points.Count;
        return !double.IsNaN(angleDegrees) && !double.IsInfinity(angleDegrees) && !double.IsNaN(normalizedCurvature) && !double.IsInfinity(normalizedCurvature);
    }

    private static bool CanRotateWithoutCropping(Size size, Rect bounds, double angleDegrees)
    {
        // With no measured foreground there is nothing to check against, so no rotation is
        // allowed.
        if (bounds.Width <= 0 || bounds.Height <= 0)
        {
            return false;
        }

        // The margins needed by a rotation about the image centre do not
        // depend on the angle's sign, so either tested direction is validated
        // by the same inequalities.
        var radians = Math.Abs(angleDegrees) * Math.PI / 180d;
        // For a 2000 × 1000 image at 1 degree, the content needs about 10.9 pixels of side margin
        // and 19.5 pixels of top and bottom margin, including the fixed 2 pixels.
        var extentX = size.Height * Math.Sin(radians) / 2
            + size.Width * (1 - Math.Cos(radians)) / 2 + 2;
        var extentY = size.Width * Math.Sin(radians) / 2
            + size.Height * (1 - Math.Cos(radians)) / 2 + 2;
        return bounds.X >= extentX && size.Width - bounds.Right >= extentX &&
            bounds.Y >= extentY && size.Height - bounds.Bottom >= extentY;
    }

    /// <summary>
    /// Images within the limit are cloned unchanged. Larger ones are scaled with area averaging so
    /// the longer side becomes 1400; 4200 × 2800 becomes 1400 × 933. The result is a new Mat owned
    /// by the caller.
    /// </summary>
    private static Mat ResizeForAnalysis(Mat source)
    {
        var maximumDimension = Math.Max(source.Width, source.Height);
        if (maximumDimension <= MaximumAnalysisDimension)
        {
            return source.Clone();
        }

        var scale = MaximumAnalysisDimension / (double)maximumDimension;
        var result = new Mat();
        Cv2.Resize(
            source,
            result,
            new Size(
                Math.Max(1, (int)Math.Round(source.Width * scale)),
                Math.Max(1, (int)Math.Round(source.Height * scale))),
            0,
            0,
            InterpolationFlags.Area);
        return result;
    }

    /// <summary>
    /// A single-channel input is cloned; four channels are treated as BGRA and any other count as
    /// BGR.
    /// </summary>
    private static Mat ToGray(Mat source)
    {
        if (source.Channels() == 1)
        {
            return source.Clone();
        }

        var result = new Mat();
        Cv2.CvtColor(
            source,
            result,
            source.Channels() == 4 ? ColorConversionCodes.BGRA2GRAY : ColorConversionCodes.BGR2GRAY);
        return result;
    }

    /// <summary>
    /// Divides the grey image by a heavily blurred copy of itself to flatten shading, scaled so
    /// that paper comes out near 255. The blur sigma is the smaller side / 50, clamped to 8..32, so
    /// 20 at 1400 × 1000. An inverted Otsu threshold then marks ink as 255 and the border is
    /// cleared. The result is a new Mat owned by the caller.
    /// </summary>
    internal static Mat CreateLineDetectionBinary(Mat source)
    {
        ArgumentNullException.ThrowIfNull(source);
        if (source.Empty())
        {
            throw new ArgumentException("A document image is required.", nameof(source));
        }

        using var gray = ToGray(source);
        using var background = new Mat();
        var kernel = Math.Clamp(Math.Min(gray.Width, gray.Height) / 50d, 8d, 32d);
        Cv2.GaussianBlur(gray, background, new Size(0, 0), kernel, kernel, BorderTypes.Replicate);
        using var normalized = new Mat();
        Cv2.Divide(gray, background, normalized, 255d);
        var binary = new Mat();
        Cv2.Threshold(normalized, binary, 0, 255, ThresholdTypes.Otsu | ThresholdTypes.BinaryInv);
        ClearNarrowOuterBorder(binary);
        return binary;
    }

    /// <summary>
    /// Same threshold and border clearing as CreateLineDetectionBinary, but without background
    /// division.
    /// </summary>
    private static Mat CreateRawBinary(Mat source)
    {
        using var gray = ToGray(source);
        var binary = new Mat();
        Cv2.Threshold(gray, binary, 0, 255, ThresholdTypes.Otsu | ThresholdTypes.BinaryInv);
        ClearNarrowOuterBorder(binary);
        return binary;
    }

    /// <summary>
    /// Blanks a frame of min(width, height) / 250 pixels, clamped to 1..5, in place; a 1000 pixel
    /// short side gives 4.
    /// </summary>
    private static void ClearNarrowOuterBorder(Mat binary)
    {
        var margin = Math.Clamp(Math.Min(binary.Width, binary.Height) / 250, 1, 5);
        Cv2.Rectangle(binary, new Rect(0, 0, binary.Width, margin), Scalar.Black, -1);
        Cv2.Rectangle(binary, new Rect(0, binary.Height - margin, binary.Width, margin), Scalar.Black, -1);
        Cv2.Rectangle(binary, new Rect(0, 0, margin, binary.Height), Scalar.Black, -1);
        Cv2.Rectangle(binary, new Rect(binary.Width - margin, 0, margin, binary.Height), Scalar.Black, -1);
    }

    /// <summary>
    /// Union of the boxes of all outer ink contours. With no ink it returns an empty rectangle,
    /// which the bounds tests skip and CanRotateWithoutCropping rejects.
    /// </summary>
    private static Rect GetForegroundBounds(Mat binary)
    {
        Cv2.FindContours(
            binary,
            out var contours,
            out _,
            RetrievalModes.External,
            ContourApproximationModes.ApproxSimple);
        if (contours.Length == 0)
        {
            return default;
        }

        var left = int.MaxValue;
        var top = int.MaxValue;
        var right = 0;
        var bottom = 0;
        foreach (var contour in contours)
        {
            var bounds = Cv2.BoundingRect(contour);
            left = Math.Min(left, bounds.X);
            top = Math.Min(top, bounds.Y);
            right = Math.Max(right, bounds.Right);
            bottom = Math.Max(bottom, bounds.Bottom);
        }

        return new Rect(left, top, right - left, bottom - top);
    }

    /// <summary>
    /// Expects ascending input and returns 0 for an empty list; an even count averages the two
    /// middle values.
    /// </summary>
    private static double Median(IReadOnlyList<double> sortedValues)
    {
        if (sortedValues.Count == 0)
        {
            return 0;
        }

        var middle = sortedValues.Count / 2;
        return sortedValues.Count % 2 == 0
            ? (sortedValues[middle - 1] + sortedValues[middle]) / 2
            : sortedValues[middle];
    }

    /// <summary>
    /// Nearest rank rounded up on ascending input: up to 20 values, the 0.95 index is the largest
    /// value, and with 21 values it is index 19, the second largest. Returns 0 for an empty list.
    /// </summary>
    private static double Percentile(IReadOnlyList<double> sortedValues, double percentile)
    {
        if (sortedValues.Count == 0)
        {
            return 0;
        }

        var index = (int)Math.Clamp(Math.Ceiling((sortedValues.Count - 1) * percentile), 0, sortedValues.Count - 1);
        return sortedValues[index];
    }

    /// <summary>
    /// One bent text line: its mean sample row, a per-column vertical offset curve, and the height
    /// and width of its bounding box.
    /// </summary>
    private sealed record SpatialLineObservation(
        double CenterY,
        double[] Curve,
        double SupportHeight,
        double SupportWidth);

    /// <summary>
    /// The observation nearest a row and the radius over which the local rotation fades from full
    /// to none.
    /// </summary>
    private sealed record SpatialLineFrame(
        SpatialLineObservation Observation,
        double BandRadius);
}
