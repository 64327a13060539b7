/*
 * Straightens curved or tilted text lines in a document image with a per-pixel vertical remap
 * built from fitted baselines, keeping a warp only when it passes local shape checks and
 * DocumentGeometryQualityEvaluator rates it as an improvement. TryApplyCore runs one projected
 * pass on the image and then up to two residual passes on the result. Each pass downsamples,
 * groups line blobs, fits a robust quadratic per line, turns the fits into per-column offsets and
 * tries a descending strength schedule. Residual maps are composed into the accepted map, so the
 * original image is resampled only once. Further helpers bound the gradients of a dense
 * displacement field and build maps from locally rotated text bands.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using OpenCvSharp;

namespace BraroFen.Services;

/// <summary>
/// Rectifies every reliably measured horizontal text line against its own nonlinear baseline
/// without constraining the correction to a single global transform. A candidate remap is only
/// accepted when the text keeps its local shape and the measured page geometry improves.
/// </summary>
internal static class DocumentBaselineMeshRectifier
{
    /// <summary>
    /// Longest edge, in pixels, of the downsampled copy used for baseline detection; larger images
    /// are reduced by area interpolation so contour and fit work stays bounded.
    /// </summary>
    private const int MaximumAnalysisDimension = 1400;
    /// <summary>
    /// Fewest fragments, fitted lines or scaled controls a pass accepts; fewer gives too little
    /// vertical coverage to interpolate a mesh between lines.
    /// </summary>
    private const int MinimumReliableLineCount = 4;
    /// <summary>
    /// Number of equal-width column strips sampled along each line blob; TrySampleBaseline needs at
    /// least 10 of them to contain ink.
    /// </summary>
    private const int CurveSampleCount = 32;
    /// <summary>
    /// Images above this many pixels are returned unchanged; for example 6000 x 4000 equals the
    /// limit exactly and is still processed because the test is strictly greater.
    /// </summary>
    private const long MaximumPixelCount = 24_000_000;
    /// <summary>
    /// Caps the largest applied offset at this fraction of the image height; with height 2000 and a
    /// measured offset of 180 px, strength becomes 90 / 180 = 0.5.
    /// </summary>
    private const double MaximumOffsetFraction = 0.045;
    /// <summary>
    /// Largest singular value of the local map Jacobian allowed at any text pixel, so glyphs are
    /// never stretched by more than 18 percent in any direction.
    /// </summary>
    private const double MaximumAbsoluteLocalStretch = 1.18;
    /// <summary>
    /// Smallest singular value allowed at a text pixel; it is also reused as the second step of
    /// both the residual alpha list and the strength schedule.
    /// </summary>
    private const double MinimumAbsoluteLocalStretch = 0.82;
    /// <summary>
    /// At most one percent of sampled text pixels may have a condition number above this value.
    /// </summary>
    private const double MaximumP99LocalCondition = 1.10;
    /// <summary>
    /// No sampled text pixel may have a condition number above this value, whatever the one-percent
    /// tail does.
    /// </summary>
    private const double MaximumAbsoluteLocalCondition = 1.18;

    /// <summary>
    /// Public entry that discards the diagnostic string. Every return path hands back a new Mat the
    /// caller owns and must dispose, even when nothing is changed; resultQuality is the input
    /// quality unless a warp is accepted.
    /// </summary>
    public static Mat? TryApply(
        Mat source,
        DocumentGeometryQuality quality,
        out DocumentGeometryQuality resultQuality,
        CancellationToken cancellationToken = default)
    {
        return TryApplyCore(source, quality, out resultQuality, out _, cancellationToken);
    }

    /// <summary>
    /// Same as TryApply but also reports why a pass was rejected or which strengths and alphas were
    /// tried, as a semicolon- and pipe-separated string.
    /// </summary>
    internal static Mat? TryApplyForDiagnostics(
        Mat source,
        DocumentGeometryQuality quality,
        out DocumentGeometryQuality resultQuality,
        out string diagnosticReason,
        CancellationToken cancellationToken = default)
    {
        return TryApplyCore(source, quality, out resultQuality, out diagnosticReason, cancellationToken);
    }

    /// <summary>
    /// Runs the first projected pass, then refines the accepted result with residual passes
    /// composed into one map of output pixels to original source pixels. The quality passed in is
    /// the baseline every candidate must beat, and all Mats created here are disposed except the
    /// one returned.
    /// </summary>
    private static Mat? TryApplyCore(
        Mat source,
        DocumentGeometryQuality quality,
        out DocumentGeometryQuality resultQuality,
        out string diagnosticReason,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(quality);

        resultQuality = quality;
        diagnosticReason = "NotStarted";
        // The product is taken as long so a very large width times height cannot overflow int
        // before the pixel limit is compared.
        if (!quality.HasReliableTextLines || quality.IsFlat || (long)source.Width * source.Height > MaximumPixelCount)
        {
            diagnosticReason = !quality.HasReliableTextLines ? "NoReliableLines" : quality.IsFlat ? "AlreadyFlat" : "PixelLimit";
            // A clone rather than source itself is returned so the caller can always dispose the
            // result without touching its input.
            return source.Clone();
        }

        cancellationToken.ThrowIfCancellationRequested();
        // The text mask of the original image is built once and reused for every composed check,
        // because composed maps always point back into original source coordinates.
        using var sourceTextBand = CreateTextBandMask(source);
        if (!TryCreateBestProjectedPass(
                source,
                quality,
                sourceTextBand,
                out var selectedCandidate,
                out var selectedMapX,
                out var selectedMapY,
                out var selectedQuality,
                out var firstPassReason,
                cancellationToken) ||
            selectedCandidate is null ||
            selectedMapX is null ||
            selectedMapY is null)
        {
            diagnosticReason = firstPassReason;
            // A pass that reports failure can still have produced partial outputs, so each one is
            // disposed here before falling back to an unchanged clone.
            selectedCandidate?.Dispose();
            selectedMapX?.Dispose();
            selectedMapY?.Dispose();
            return source.Clone();
        }

        var passDiagnostics = new List<string> { $"pass1({firstPassReason})" };
        try
        {
            // At most two residual passes run, and none once the accepted candidate is already
            // rated flat.
            for (var residualPass = 1; residualPass <= 2 && !selectedQuality.IsFlat; residualPass++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // The residual pass measures lines on the current candidate, so its own shape
                // check needs a mask of that candidate rather than of the original.
                using var residualTextBand = CreateTextBandMask(selectedCandidate);
                if (!TryCreateBestProjectedPass(
                        selectedCandidate,
                        selectedQuality,
                        residualTextBand,
                        out var residualCandidate,
                        out var residualMapX,
                        out var residualMapY,
                        out var residualQuality,
                        out var residualReason,
                        cancellationToken) ||
                    residualCandidate is null ||
                    residualMapX is null ||
                    residualMapY is null)
                {
                    passDiagnostics.Add($"residual{residualPass}({residualReason})");
                    residualCandidate?.Dispose();
                    residualMapX?.Dispose();
                    residualMapY?.Dispose();
                    break;
                }

                // The residual candidate image is disposed unused; only the residual maps matter,
                // since the final image is regenerated from the original source.
                using (residualCandidate)
                using (residualMapX)
                using (residualMapY)
                {
                    var acceptedResidual = false;
                    // Residual strengths tried from full down to a tenth; the first alpha whose
                    // composed map passes every check is kept and the rest are skipped.
                    foreach (var alpha in new[] { 1.0, MinimumAbsoluteLocalStretch, 0.64, 0.46, 0.30, 0.20, 0.10 })
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        // Blends the residual map toward identity by alpha, so alpha 0 would leave
                        // the accepted map unchanged.
                        ScaleResidualMap(
                            residualMapX,
                            residualMapY,
                            alpha,
                            out var scaledMapX,
                            out var scaledMapY);
                        using (scaledMapX)
                        using (scaledMapY)
                        using (var remappedMapX = new Mat())
                        using (var remappedMapY = new Mat())
                        {
                            // Remapping the accepted maps through the scaled residual maps
                            // composes them: each output pixel p gets selectedMap(scaledMap(p)), a
                            // coordinate in the original source, so two warps become a single
                            // lookup.
                            Cv2.Remap(
                                selectedMapX,
                                remappedMapX,
                                scaledMapX,
                                scaledMapY,
                                InterpolationFlags.Linear,
                                BorderTypes.Replicate);
                            Cv2.Remap(
                                selectedMapY,
                                remappedMapY,
                                scaledMapX,
                                scaledMapY,
                                InterpolationFlags.Linear,
                                BorderTypes.Replicate);
                            using var composedSharpTextBand = new Mat();
                            // Nearest interpolation keeps the warped mask strictly binary, and a
                            // black border marks pixels that fall outside the source as non-text.
                            Cv2.Remap(
                                sourceTextBand,
                                composedSharpTextBand,
                                remappedMapX,
                                remappedMapY,
                                InterpolationFlags.Nearest,
                                BorderTypes.Constant,
                                Scalar.Black);
                            // The composed field is checked as a whole because two individually
                            // safe maps can still compound into excessive stretch or shear.
                            if (!IsLocallyShapeSafe(
                                    remappedMapX,
                                    remappedMapY,
                                    composedSharpTextBand,
                                    out var composedShapeReason))
                            {
                                passDiagnostics.Add(
                                    $"residual{residualPass}({residualReason});alpha={alpha:F2};composeShape({composedShapeReason})");
                                continue;
                            }

                            var remappedSelected = new Mat();
                            // The output is resampled once from the original image with cubic
                            // interpolation, so blur does not build up across passes; uncovered
                            // areas become white paper.
                            Cv2.Remap(
                                source,
                                remappedSelected,
                                remappedMapX,
                                remappedMapY,
                                InterpolationFlags.Cubic,
                                BorderTypes.Constant,
                                Scalar.White);
                            var remappedQuality = DocumentGeometryQualityEvaluator.Analyze(
                                remappedSelected,
                                cancellationToken);
                            // The candidate must improve on the untouched input, improve on the
                            // current selection, keep the content that the input had, and either
                            // become flat when the selection was not or lower the score by more
                            // than 0.001.
                            var safe = DocumentGeometryQualityEvaluator.IsMeasurableImprovement(quality, remappedQuality);
                            var monotonic = DocumentGeometryQualityEvaluator.IsMeasurableImprovement(selectedQuality, remappedQuality);
                            var retainsContent = DocumentGeometryQualityEvaluator.RetainsContent(
                                quality,
                                remappedQuality);
                            var preferred = remappedQuality.IsFlat && !selectedQuality.IsFlat ||
                                            remappedQuality.Score + 0.001 < selectedQuality.Score;
                            passDiagnostics.Add(FormattableString.Invariant($"residual{residualPass}({residualReason});alpha={alpha:F2};composeShape({composedShapeReason});angle={remappedQuality.MedianAbsoluteLineAngleDegrees:F3}/{remappedQuality.P95AbsoluteLineAngleDegrees:F3};curve={remappedQuality.MedianNormalizedCurvature:F3}/{remappedQuality.P95NormalizedCurvature:F3};score={remappedQuality.Score:F4};original={safe};residual={monotonic};content={retainsContent};preferred={preferred}"));
                            if (!safe || !monotonic || !retainsContent || !preferred)
                            {
                                remappedSelected.Dispose();
                                continue;
                            }

                            // Ownership moves to the selection; the composed maps are cloned
                            // because the using blocks dispose the originals when this iteration
                            // ends.
                            selectedCandidate.Dispose();
                            selectedCandidate = remappedSelected;
                            selectedMapX.Dispose();
                            selectedMapX = remappedMapX.Clone();
                            selectedMapY.Dispose();
                            selectedMapY = remappedMapY.Clone();
                            selectedQuality = remappedQuality;
                            acceptedResidual = true;
                            break;
                        }
                    }

                    // When no alpha passes, the loop stops instead of trying another residual pass
                    // on an unchanged candidate.
                    if (!acceptedResidual)
                    {
                        break;
                    }
                }
            }

            resultQuality = selectedQuality;
            // The diagnostic lists the first-pass reason followed by every residual and alpha
            // attempt, joined with double pipes.
            diagnosticReason = "ComposedSingleRemap:" + string.Join("||", passDiagnostics);
            var result = selectedCandidate;
            // Clearing the local stops the finally block from disposing the Mat being returned.
            selectedCandidate = null;
            return result;
        }
        finally
        {
            selectedCandidate?.Dispose();
            // Both maps are non-null here, since the null case returned before the try block and
            // accepted residuals always replace them with clones.
            selectedMapX.Dispose();
            selectedMapY.Dispose();
        }
    }

    /// <summary>
    /// Estimates baselines on a downsampled copy, scales them to source size, and tries each
    /// strength in a descending schedule. A strength yields a map whose x is identity and whose y
    /// is the row plus a gradient-limited offset; the best candidate that passes shape and quality
    /// checks is returned with its maps, which the caller then owns.
    /// </summary>
    private static bool TryCreateBestProjectedPass(
        Mat source,
        DocumentGeometryQuality quality,
        Mat sourceTextBand,
        out Mat? selectedCandidate,
        out Mat? selectedMapX,
        out Mat? selectedMapY,
        out DocumentGeometryQuality resultQuality,
        out string diagnosticReason,
        CancellationToken cancellationToken)
    {
        selectedCandidate = null;
        selectedMapX = null;
        selectedMapY = null;
        resultQuality = quality;
        // The analysis copy may be the same size as source or smaller; scaleX and scaleY below
        // convert its coordinates back.
        using var analysis = ResizeForAnalysis(source);
        if (!TryEstimateBaselineMeshCore(analysis, out var analysisLines, out var analysisMeshReason, cancellationToken))
        {
            diagnosticReason = "BaselineControlsUnavailable:" + analysisMeshReason;
            return false;
        }

        // Each control's row, center and slope are converted to source units, and its offset curve
        // is resampled to the source width and multiplied by scaleY because offsets are vertical
        // pixel distances.
        var scaleY = (double)source.Height / analysis.Height;
        var scaleX = (double)source.Width / analysis.Width;
        var lines = analysisLines
            .Select(line => new BaselineControl(
                line.TargetY * scaleY,
                line.CenterX * scaleX,
                line.CommonSlope * scaleY / scaleX,
                Resample(line.Offset, source.Width, scaleY)))
            .OrderBy(line => line.TargetY)
            .ToArray();

        // Repeats the minimum check on the scaled controls before any map is built.
        if (lines.Length < MinimumReliableLineCount)
        {
            diagnosticReason = $"ScaledControls={lines.Length}";
            return false;
        }

        // Measures the largest absolute offset anywhere on the page to size the strength; this
        // uses the smoothstep interpolation, which fades offsets to zero at the top and bottom
        // rows.
        var offsetBuffer = new float[source.Width];
        var maximumOffset = 0.0;
        for (var y = 0; y < source.Height; y++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            InterpolateOffsets(lines, y, source.Height, offsetBuffer);
            for (var x = 0; x < source.Width; x++)
            {
                maximumOffset = Math.Max(maximumOffset, Math.Abs(offsetBuffer[x]));
            }
        }

        // Offsets under about a third of a pixel would change nothing visible after resampling, so
        // the pass reports nothing to do.
        if (maximumOffset < 0.35)
        {
            diagnosticReason = $"OffsetTooSmall:{maximumOffset:F4};controls={lines.Length}";
            return false;
        }

        // Strength is the fraction of measured offsets applied, kept between 0 and 1; the 1.02
        // bound is then cut back to 1 by the clamp.
        var maximumStrength = Math.Clamp(
            Math.Min(1.02, source.Height * MaximumOffsetFraction / maximumOffset),
            0,
            1);
        if (maximumStrength <= 0)
        {
            diagnosticReason = $"StrengthUnavailable:offset={maximumOffset:F4};controls={lines.Length}";
            return false;
        }

        // Candidates compete against this quality, starting from the input so the first accepted
        // one must already beat it.
        var selectedQuality = quality;
        var selectedStrengthReasons = new List<string>();
        var selectedStrength = 0.0;
        using var identityMapX = CreateIdentityMapX(source.Size());
        foreach (var strength in BuildStrengthSchedule(maximumStrength, maximumOffset))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Scales each control's offsets by strength and enforces bounded gradients along and
            // between lines before the dense map is filled.
            var lattice = ProjectControlLattice(lines, source.Width, strength);
            using var mapY = new Mat(source.Height, source.Width, MatType.CV_32FC1);
            var columnValues = new float[source.Width];
            for (var y = 0; y < source.Height; y++)
            {
                // Between control rows the lattice is blended linearly, and beyond the first or
                // last row it is held constant.
                InterpolateProjectedOffsets(lines, lattice, y, columnValues);
                for (var x = 0; x < source.Width; x++)
                {
                    // Adding y turns a displacement into an absolute source row, because Remap
                    // expects coordinates rather than offsets.
                    columnValues[x] += y;
                }

                // Copies one float row into the single-channel map through its row pointer, which
                // keeps each row's layout independent of the Mat's step.
                Marshal.Copy(columnValues, 0, mapY.Ptr(y), columnValues.Length);
            }

            using var remappedTextBand = new Mat();
            // Warps the text mask with the candidate map so the shape test looks at output pixels
            // where text will land.
            Cv2.Remap(
                sourceTextBand,
                remappedTextBand,
                identityMapX,
                mapY,
                InterpolationFlags.Nearest,
                BorderTypes.Constant,
                Scalar.Black);
            // Rejected shapes are logged and skipped without evaluating quality, which avoids a
            // costly cubic remap and page analysis.
            if (!IsLocallyShapeSafe(identityMapX, mapY, remappedTextBand, out var shapeReason))
            {
                selectedStrengthReasons.Add($"s={strength:F3}:shape({shapeReason})");
                continue;
            }

            var candidate = new Mat();
            // Pixels mapped from outside the source are filled white to match the page background.
            Cv2.Remap(
                source,
                candidate,
                identityMapX,
                mapY,
                InterpolationFlags.Cubic,
                BorderTypes.Constant,
                Scalar.White);
            var scheduleQuality = DocumentGeometryQualityEvaluator.Analyze(candidate, cancellationToken);
            // Reaching flat counts as preferred even if the score is not lower; otherwise the
            // score must drop by more than 0.001 against the current selection.
            var flatPromotion = scheduleQuality.IsFlat && !selectedQuality.IsFlat;
            var measuredImprovement = flatPromotion || scheduleQuality.Score + 0.001 < selectedQuality.Score;
            var decision = DocumentGeometryQualityEvaluator.IsMeasurableImprovement(quality, scheduleQuality);
            var retainsContent = DocumentGeometryQualityEvaluator.RetainsContent(quality, scheduleQuality);
            selectedStrengthReasons.Add(FormattableString.Invariant($"s={strength:F3}:angle={scheduleQuality.MedianAbsoluteLineAngleDegrees:F3}/{scheduleQuality.P95AbsoluteLineAngleDegrees:F3};curve={scheduleQuality.MedianNormalizedCurvature:F3}/{scheduleQuality.P95NormalizedCurvature:F3};score={scheduleQuality.Score:F4};lines={scheduleQuality.ReliableLineCount};measurable={decision};content={retainsContent};preferred={measuredImprovement}"));
            if (!decision || !retainsContent || !measuredImprovement)
            {
                candidate.Dispose();
                continue;
            }

            // dispose the previous selection
            selectedCandidate?.Dispose();
            selectedCandidate = candidate;
            selectedMapX?.Dispose();
            // The identity x map is cloned because the loop-level identityMapX is disposed when
            // the method returns.
            selectedMapX = identityMapX.Clone();
            selectedMapY?.Dispose();
            selectedMapY = mapY.Clone();
            selectedQuality = scheduleQuality;
            selectedStrength = strength;
            // Strengths run from strongest down, so the first flat result is kept and weaker
            // strengths are not tried.
            if (scheduleQuality.IsFlat)
            {
                break;
            }
        }

        // Any strength rejected for shape or quality leaves these null, and the pass fails with
        // every attempt listed in the reason.
        if (selectedCandidate is null || selectedMapX is null || selectedMapY is null)
        {
            diagnosticReason = FormattableString.Invariant($"Rejected:{analysisMeshReason};offset={maximumOffset:F4};maxStrength={maximumStrength:F3};{string.Join('|', selectedStrengthReasons)}");
            return false;
        }

        resultQuality = selectedQuality;
        diagnosticReason = FormattableString.Invariant($"Accepted:{analysisMeshReason};offset={maximumOffset:F4};strength={selectedStrength:F3};angle={selectedQuality.MedianAbsoluteLineAngleDegrees:F3}/{selectedQuality.P95AbsoluteLineAngleDegrees:F3};curve={selectedQuality.MedianNormalizedCurvature:F3}/{selectedQuality.P95NormalizedCurvature:F3}");
        return true;
    }

    /// <summary>
    /// Convenience wrapper that drops the diagnostic string.
    /// </summary>
    private static bool TryEstimateBaselineMesh(
        Mat source,
        out IReadOnlyList<BaselineControl> lines,
        CancellationToken cancellationToken)
    {
        return TryEstimateBaselineMeshCore(source, out lines, out _, cancellationToken);
    }

    /// <summary>
    /// Finds horizontal text lines in the image, fits each with a robust quadratic, and returns
    /// their per-column offset controls sorted by row. It fails unless at least
    /// MinimumReliableLineCount lines survive and they span at least 22 percent of the image
    /// height.
    /// </summary>
    private static bool TryEstimateBaselineMeshCore(
        Mat source,
        out IReadOnlyList<BaselineControl> lines,
        out string diagnosticReason,
        CancellationToken cancellationToken)
    {
        lines = Array.Empty<BaselineControl>();
        diagnosticReason = "NotStarted";
        // The binary image is owned here and disposed in the finally block on every return path.
        var binary = DocumentGeometryQualityEvaluator.CreateLineDetectionBinary(source);
        try
        {

        using var connected = new Mat();
        // Kernel width is a forty-fifth of the width, kept between 9 and 45 pixels; for a
        // 1400-wide image that is 31, enough to close gaps between letters and words.
        var kernelWidth = Math.Clamp(binary.Width / 45, 9, 45);
        using (var horizontal = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(kernelWidth, 1)))
        {
            Cv2.MorphologyEx(binary, connected, MorphTypes.Close, horizontal);
        }

        Cv2.FindContours(connected, out var contours, out _, RetrievalModes.External, ContourApproximationModes.ApproxSimple);
        var fragments = new List<BaselineFragment>();
        foreach (var contour in contours)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var bounds = Cv2.BoundingRect(contour);
            // Keeps blobs at least 18 percent of the page wide, 3 px to 6.5 percent of the height
            // tall, at least five times wider than tall, and not touching the left or right edge,
            // where lines are likely cut off.
            if (bounds.Width < binary.Width * 0.18 || bounds.Height < 3 || bounds.Height > binary.Height * 0.065 ||
                (double)bounds.Width / bounds.Height < 5 || bounds.X <= 1 || bounds.Right >= binary.Width - 1)
            {
                continue;
            }

            if (!TrySampleBaseline(binary, bounds, out var samples))
            {
                continue;
            }

            // A fragment's center row is the mean of its sampled ink rows, which later groups
            // fragments of the same line.
            fragments.Add(new BaselineFragment(samples.Average(point => point.Y), bounds, samples));
        }

        if (fragments.Count < MinimumReliableLineCount)
        {
            diagnosticReason = $"contours={contours.Length};fragments={fragments.Count}";
            return false;
        }

        // Median expects sorted input, hence Order() before every call here.
        var medianFragmentHeight = Median(fragments.Select(item => (double)item.Bounds.Height).Order().ToArray());
        // Fragments join a line when their center is within 42 percent of a typical fragment
        // height, never less than 3 px; with median height 20 that is 8.4 px.
        var maximumLineDeviation = Math.Max(3, medianFragmentHeight * 0.42);
        // Two pieces of one line may be separated by up to three kernel widths or 16 percent of
        // the page, whichever is larger.
        var maximumLinearGap = Math.Max((double)kernelWidth * 3, binary.Width * 0.16);
        var groups = new List<List<BaselineFragment>>();
        // Sorting by center row then left edge means each fragment is compared only with the most
        // recent group, so lines with overlapping rows but a larger horizontal gap start a new
        // group.
        foreach (var fragment in fragments.OrderBy(item => item.CenterY).ThenBy(item => item.Bounds.X))
        {
            var current = groups.LastOrDefault();
            if (current is null ||
                Math.Abs(fragment.CenterY - current.Average(item => item.CenterY)) > maximumLineDeviation ||
                HorizontalGap(UnionBounds(current.Select(item => item.Bounds)), fragment.Bounds) > maximumLinearGap)
            {
                groups.Add(new List<BaselineFragment> { fragment });
            }
            else
            {
                current.Add(fragment);
            }
        }

        var measured = new List<MeasuredBaseline>();
        var wideGroups = 0;
        var fittedGroups = 0;
        var imageMiddle = Math.Max(1, (binary.Width - 1) / 2.0);
        foreach (var group in groups)
        {
            var bounds = UnionBounds(group.Select(item => item.Bounds));
            var samples = group.SelectMany(item => item.Samples).OrderBy(point => point.X).ToArray();
            var localFragmentHeight = Median(group.Select(item => (double)item.Bounds.Height).Order().ToArray());
            // Groups narrower than 18 percent of the page carry too little curve information to
            // fit.
            if (bounds.Width < binary.Width * 0.18)
            {
                continue;
            }

            wideGroups++;
            if (!TryFitRobustQuadratic(samples, binary.Width, out var coefficients, out var rms))
            {
                continue;
            }

            fittedGroups++;
            // The line's target row is the fitted curve evaluated at the mean sample x, which is
            // where the straightened baseline will sit.
            var centerX = samples.Average(point => point.X);
            var targetY = Evaluate(coefficients, centerX, imageMiddle);
            var slope = Derivative(coefficients, centerX, imageMiddle);
            // Rejects noisy fits whose residual exceeds 15 percent of the group's fragment height,
            // never under 1.5 px, and lines tilted more than 0.2 px per pixel at their center.
            if (rms > Math.Max(1.5, localFragmentHeight * 0.15) || Math.Abs(slope) > 0.20)
            {
                continue;
            }

            measured.Add(new MeasuredBaseline(targetY, centerX, slope, bounds, coefficients, rms));
        }

        if (measured.Count < MinimumReliableLineCount)
        {
            diagnosticReason = $"contours={contours.Length};fragments={fragments.Count};groups={groups.Count};wide={wideGroups};fit={fittedGroups};measured={measured.Count}";
            return false;
        }

        var controls = measured
            .OrderBy(line => line.TargetY)
            .Select(line => CreateControl(line, binary.Width))
            .ToArray();
        // Controls must cover at least 22 percent of the page height; lines bunched in one band
        // cannot support interpolation across the page.
        if (controls.Length < MinimumReliableLineCount ||
            controls[^1].TargetY - controls[0].TargetY < binary.Height * 0.22)
        {
            var verticalSpan = controls.Length == 0 ? 0 : controls[^1].TargetY - controls[0].TargetY;
            diagnosticReason = $"contours={contours.Length};fragments={fragments.Count};groups={groups.Count};wide={wideGroups};fit={fittedGroups};measured={measured.Count};controls={controls.Length};span={verticalSpan:F2}/{binary.Height}";
            return false;
        }

        lines = controls;
        diagnosticReason = $"contours={contours.Length};fragments={fragments.Count};groups={groups.Count};wide={wideGroups};fit={fittedGroups};measured={measured.Count};controls={controls.Length};span={controls[^1].TargetY - controls[0].TargetY:F2}/{binary.Height}";
        return true;
        }
        finally
        {
            binary.Dispose();
        }
    }

    /// <summary>
    /// Builds a per-column vertical offset from the fitted curve to the line's target row. Inside
    /// the line's bounds offset[x] = curve(x) − TargetY; outside, the edge values are held
    /// constant, then the whole curve is smoothed. CommonSlope is set to 0 because tilt is already
    /// carried by the offset curve.
    /// </summary>
    private static BaselineControl CreateControl(MeasuredBaseline line, int width)
    {
        var middle = Math.Max(1, (width - 1) / 2.0);
        var offset = new double[width];
        var start = Math.Clamp(line.Bounds.X, 0, width - 1);
        // End is clamped to at least start so a zero-width bound still yields one valid column.
        var end = Math.Clamp(line.Bounds.Right - 1, start, width - 1);
        for (var x = start; x <= end; x++)
        {
            var value = Evaluate(line.Coefficients, x, middle);
            offset[x] = value - line.TargetY;
        }

        for (var x = 0; x < start; x++)
        {
            offset[x] = offset[start];
        }

        for (var x = end + 1; x < width; x++)
        {
            offset[x] = offset[end];
        }

        // Smoothing radius is width/90, kept between 5 and 19 columns, which removes jitter left
        // by holding the edge values constant.
        SmoothLowFrequency(offset, Math.Clamp(width / 90, 5, 19));
        return new BaselineControl(line.TargetY, line.CenterX, 0, offset);
    }

    /// <summary>
    /// Splits the bounding box into CurveSampleCount strips and, for each, takes the median row of
    /// every foreground pixel in it. Each sample sits at the strip's center column; strips with no
    /// ink are skipped.
    /// </summary>
    private static bool TrySampleBaseline(
        Mat binary,
        Rect bounds,
        out IReadOnlyList<Point2d> samples)
    {
        var result = new List<Point2d>(CurveSampleCount);
        for (var sample = 0; sample < CurveSampleCount; sample++)
        {
            var start = bounds.X + (int)Math.Floor(bounds.Width * sample / (double)CurveSampleCount);
            var end = bounds.X + (int)Math.Ceiling(bounds.Width * (sample + 1.0) / CurveSampleCount);
            // The clamps guarantee each strip has at least one column even when the box is
            // narrower than CurveSampleCount.
            start = Math.Clamp(start, bounds.X, bounds.Right - 1);
            end = Math.Clamp(end, start + 1, bounds.Right);
            var rows = new List<int>();
            for (var y = bounds.Y; y < bounds.Bottom; y++)
            {
                for (var x = start; x < end; x++)
                {
                    if (binary.At<byte>(y, x) != 0)
                    {
                        // A row is added once per ink pixel, so rows with more ink weigh more in
                        // the median.
                        rows.Add(y);
                    }
                }
            }

            if (rows.Count == 0)
            {
                continue;
            }

            rows.Sort();
            // rows[Count/2] is the upper median for an even count; for rows {10, 11, 12, 13} it
            // picks 12.
            result.Add(new Point2d((start + end - 1.0) / 2.0, rows[rows.Count / 2]));
        }

        samples = result;
        return result.Count >= 10;
    }

    /// <summary>
    /// Fits y = a·n² + b·n + c with n the column normalized to [−1, 1] across the image width,
    /// using iteratively reweighted least squares. After each solve, residuals beyond a robust
    /// threshold are down-weighted in proportion to their size. The returned rms is unweighted over
    /// all samples, so outliers still count against the fit.
    /// </summary>
    private static bool TryFitRobustQuadratic(
        IReadOnlyList<Point2d> samples,
        int width,
        out double[] coefficients,
        out double rms)
    {
        coefficients = Array.Empty<double>();
        rms = double.PositiveInfinity;
        if (samples.Count < 8)
        {
            return false;
        }

        var halfWidth = Math.Max(1, (width - 1) / 2.0);
        // All samples start with equal weight, so the first solve is plain least squares.
        var weights = Enumerable.Repeat(1.0, samples.Count).ToArray();
        var fit = new double[3];
        for (var iteration = 0; iteration < 4; iteration++)
        {
            if (!SolveWeightedQuadratic(samples, weights, halfWidth, fit))
            {
                return false;
            }

            var residuals = samples
                .Select((sample, index) => new { Index = index, Value = sample.Y - Evaluate(fit, sample.X, halfWidth) })
                .ToArray();
            var absolute = residuals.Select(item => Math.Abs(item.Value)).Order().ToArray();
            // 1.4826 times the median absolute residual estimates the standard deviation; the
            // threshold is 1.75 times that, never below 0.75 px × 1.75. With a median residual of
            // 1 px the threshold is about 2.59 px.
            var threshold = Math.Max(0.75, Median(absolute) * 1.4826) * 1.75;
            foreach (var residual in residuals)
            {
                var magnitude = Math.Abs(residual.Value);
                // A residual twice the threshold gets weight 0.5; residuals within it keep full
                // weight.
                weights[residual.Index] = magnitude <= threshold ? 1.0 : threshold / magnitude;
            }
        }

        var squared = samples.Sum(sample =>
        {
            var delta = sample.Y - Evaluate(fit, sample.X, halfWidth);
            return delta * delta;
        });
        rms = Math.Sqrt(squared / samples.Count);
        coefficients = fit;
        return coefficients.All(double.IsFinite) && double.IsFinite(rms);
    }

    /// <summary>
    /// Builds the weighted 3×3 normal equations with an augmented right-hand column and solves them
    /// by Gauss-Jordan elimination with partial pivoting. Results are written as [a, b, c] for the
    /// n², n and constant terms; a pivot below 1e-9 means too little spread in the columns, and
    /// false is returned.
    /// </summary>
    private static bool SolveWeightedQuadratic(
        IReadOnlyList<Point2d> samples,
        IReadOnlyList<double> weights,
        double halfWidth,
        double[] destination)
    {
        var normal = new double[3, 4];
        for (var index = 0; index < samples.Count; index++)
        {
            // Normalizing columns to [−1, 1] keeps the n² terms close in size to the others, which
            // keeps the system well conditioned for wide images.
            var x = (samples[index].X - halfWidth) / halfWidth;
            var basis = new[] { x * x, x, 1 };
            var weight = weights[index];
            for (var row = 0; row < 3; row++)
            {
                for (var column = 0; column < 3; column++)
                {
                    normal[row, column] += weight * basis[row] * basis[column];
                }

                normal[row, 3] += weight * basis[row] * samples[index].Y;
            }
        }

        for (var column = 0; column < 3; column++)
        {
            var pivot = column;
            for (var row = column + 1; row < 3; row++)
            {
                // Choosing the largest remaining entry as pivot limits rounding error during
                // elimination.
                if (Math.Abs(normal[row, column]) > Math.Abs(normal[pivot, column]))
                {
                    pivot = row;
                }
            }

            if (Math.Abs(normal[pivot, column]) < 0.000000001)
            {
                return false;
            }

            if (pivot != column)
            {
                for (var entry = column; entry < 4; entry++)
                {
                    (normal[column, entry], normal[pivot, entry]) = (normal[pivot, entry], normal[column, entry]);
                }
            }

            var divisor = normal[column, column];
            for (var entry = column; entry < 4; entry++)
            {
                normal[column, entry] /= divisor;
            }

            // Eliminating the column from every other row, above and below, leaves the identity on
            // the left, so the last column holds the solution directly.
            for (var row = 0; row < 3; row++)
            {
                if (row == column)
                {
                    continue;
                }

                var factor = normal[row, column];
                for (var entry = column; entry < 4; entry++)
                {
                    normal[row, entry] -= factor * normal[column, entry];
                }
            }
        }

        for (var index = 0; index < 3; index++)
        {
            destination[index] = normal[index, 3];
        }

        return true;
    }

    /// <summary>
    /// Evaluates the fitted quadratic at pixel column x; halfWidth is both the center and the scale
    /// of the normalization, so x = 0 maps to −1 and x = 2·halfWidth to 1.
    /// </summary>
    private static double Evaluate(IReadOnlyList<double> coefficients, double x, double halfWidth)
    {
        var normalized = (x - halfWidth) / halfWidth;
        return coefficients[0] * normalized * normalized + coefficients[1] * normalized + coefficients[2];
    }

    /// <summary>
    /// Derivative with respect to pixels: the chain rule divides the normalized-space slope by
    /// halfWidth.
    /// </summary>
    private static double Derivative(IReadOnlyList<double> coefficients, double x, double halfWidth)
    {
        var normalized = (x - halfWidth) / halfWidth;
        return (2 * coefficients[0] * normalized + coefficients[1]) / halfWidth;
    }

    /// <summary>
    /// Triangular moving average in place: neighbors at distance d weigh radius + 1 − d, so radius
    /// 2 uses weights 1, 2, 3, 2, 1. Near the ends the window is cut short and renormalized, so a
    /// constant curve stays constant.
    /// </summary>
    private static void SmoothLowFrequency(double[] curve, int radius)
    {
        // A copy is read from so smoothed values do not feed into later positions.
        var source = (double[])curve.Clone();
        for (var index = 0; index < curve.Length; index++)
        {
            var start = Math.Max(0, index - radius);
            var end = Math.Min(curve.Length - 1, index + radius);
            var weighted = 0.0;
            var total = 0.0;
            for (var neighbor = start; neighbor <= end; neighbor++)
            {
                var weight = radius + 1 - Math.Abs(neighbor - index);
                weighted += source[neighbor] * weight;
                total += weight;
            }

            curve[index] = weighted / Math.Max(1, total);
        }
    }

    /// <summary>
    /// Linearly resamples a per-column curve to a new width and scales the values by scaleY.
    /// Endpoints line up exactly: with source length 1400 and width 2800, column 2799 reads
    /// position 1399.
    /// </summary>
    private static double[] Resample(double[] source, int width, double scaleY)
    {
        var destination = new double[width];
        for (var x = 0; x < width; x++)
        {
            var position = x * (source.Length - 1.0) / Math.Max(1, width - 1);
            var first = Math.Clamp((int)Math.Floor(position), 0, source.Length - 1);
            var second = Math.Min(source.Length - 1, first + 1);
            var fraction = position - first;
            destination[x] = (source[first] * (1 - fraction) + source[second] * fraction) * scaleY;
        }

        return destination;
    }

    /// <summary>
    /// Fills one output row of offsets from the row-sorted controls for measuring the maximum
    /// offset. Between two controls a smoothstep blend is used; above the first and below the last,
    /// that control's offsets fade to zero at the top or bottom image row.
    /// </summary>
    private static void InterpolateOffsets(
        IReadOnlyList<BaselineControl> lines,
        int y,
        int height,
        float[] destination)
    {
        var first = lines[0];
        var last = lines[^1];
        if (y <= first.TargetY)
        {
            // At y = 0 the strength is 0 and at the first target row it is 1, so the image edge
            // itself is never displaced.
            var strength = SmoothStep(Math.Clamp(y / Math.Max(1.0, first.TargetY), 0, 1));
            for (var x = 0; x < destination.Length; x++)
            {
                destination[x] = (float)(first.Offset[x] * strength);
            }

            return;
        }

        if (y >= last.TargetY)
        {
            var strength = SmoothStep(Math.Clamp((height - 1 - y) / Math.Max(1.0, height - 1 - last.TargetY), 0, 1));
            for (var x = 0; x < destination.Length; x++)
            {
                destination[x] = (float)(last.Offset[x] * strength);
            }

            return;
        }

        // Finds the first control whose target row is at or below y; the checks above guarantee
        // one exists with index at least 1.
        var next = 1;
        while (next < lines.Count && lines[next].TargetY < y)
        {
            next++;
        }

        // Here before is the control at or below y and after is the one above it; blend is 0 on
        // after's row and 1 on before's.
        var before = lines[next];
        var after = lines[next - 1];
        var blend = SmoothStep(Math.Clamp((y - after.TargetY) / Math.Max(1.0, before.TargetY - after.TargetY), 0, 1));
        for (var x = 0; x < destination.Length; x++)
        {
            destination[x] = (float)(after.Offset[x] * (1 - blend) + before.Offset[x] * blend);
        }
    }

    /// <summary>
    /// Scales each control's offsets by strength and then projects them until neighbouring columns
    /// differ by at most 0.055 px per px and neighbouring lines differ by at most 0.055 times their
    /// row spacing. Each violation is split evenly between the pair, and forward and backward
    /// sweeps repeat up to 48 times until the largest excess is 1e-4 or less.
    /// </summary>
    private static double[][] ProjectControlLattice(
        IReadOnlyList<BaselineControl> lines,
        int width,
        double strength)
    {
        var lattice = lines
            .Select(line => line.Offset.Take(width).Select(value => value * strength).ToArray())
            .ToArray();

        for (var iteration = 0; iteration < 48; iteration++)
        {
            var changed = 0.0;
            foreach (var row in lattice)
            {
                // Sweeping left to right and then right to left keeps corrections from drifting in
                // one direction.
                for (var x = 1; x < width; x++)
                {
                    changed = Math.Max(changed, ProjectPair(row, x - 1, x, 0.055));
                }

                for (var x = width - 1; x > 0; x--)
                {
                    changed = Math.Max(changed, ProjectPair(row, x, x - 1, 0.055));
                }
            }

            for (var x = 0; x < width; x++)
            {
                for (var lineIndex = 1; lineIndex < lattice.Length; lineIndex++)
                {
                    var limit = 0.055 * Math.Max(1, lines[lineIndex].TargetY - lines[lineIndex - 1].TargetY);
                    changed = Math.Max(
                        changed,
                        ProjectPair(lattice, lineIndex - 1, lineIndex, x, limit));
                }

                for (var lineIndex = lattice.Length - 1; lineIndex > 0; lineIndex--)
                {
                    var limit = 0.055 * Math.Max(1, lines[lineIndex].TargetY - lines[lineIndex - 1].TargetY);
                    changed = Math.Max(
                        changed,
                        ProjectPair(lattice, lineIndex, lineIndex - 1, x, limit));
                }
            }

            if (changed <= 0.0001)
            {
                break;
            }
        }

        return lattice;
    }

    /// <summary>
    /// Returns a float map whose value at every pixel is its column, for warps that only move
    /// pixels vertically.
    /// </summary>
    private static Mat CreateIdentityMapX(Size size)
    {
        var result = new Mat(size.Height, size.Width, MatType.CV_32FC1);
        var row = Enumerable.Range(0, size.Width).Select(value => (float)value).ToArray();
        for (var y = 0; y < size.Height; y++)
        {
            Marshal.Copy(row, 0, result.Ptr(y), row.Length);
        }

        return result;
    }

    /// <summary>
    /// Blends a residual map toward identity: scaled = p + alpha·(residual − p) for each
    /// coordinate. For example, at x = 100 a residual of 110 with alpha 0.5 gives 105. The caller
    /// owns both outputs.
    /// </summary>
    internal static void ScaleResidualMap(
        Mat residualMapX,
        Mat residualMapY,
        double alpha,
        out Mat scaledMapX,
        out Mat scaledMapY)
    {
        scaledMapX = new Mat(residualMapX.Size(), MatType.CV_32FC1);
        scaledMapY = new Mat(residualMapY.Size(), MatType.CV_32FC1);
        var residualX = new float[residualMapX.Width];
        var residualY = new float[residualMapY.Width];
        var composedX = new float[residualMapX.Width];
        var composedY = new float[residualMapY.Width];
        for (var y = 0; y < residualMapX.Height; y++)
        {
            Marshal.Copy(residualMapX.Ptr(y), residualX, 0, residualX.Length);
            Marshal.Copy(residualMapY.Ptr(y), residualY, 0, residualY.Length);
            for (var x = 0; x < residualX.Length; x++)
            {
                composedX[x] = (float)(x + alpha * (residualX[x] - x));
                composedY[x] = (float)(y + alpha * (residualY[x] - y));
            }

            Marshal.Copy(composedX, 0, scaledMapX.Ptr(y), composedX.Length);
            Marshal.Copy(composedY, 0, scaledMapY.Ptr(y), composedY.Length);
        }
    }

    /// <summary>
    /// Limits the gradient of the vertical displacement mapY − y. It samples the field on a grid
    /// about every 8 px and runs Dykstra projection until neighbouring nodes differ by at most 5
    /// percent of the grid step. On success it bilinearly upsamples the result, shifts it to keep
    /// the mean displacement, and writes it back into mapY in place. If the sweeps do not converge,
    /// mapY is left untouched and false is returned.
    /// </summary>
    internal static bool TryProjectDenseComposedDisplacement(
        Mat mapY,
        out string diagnosticReason,
        CancellationToken cancellationToken)
    {
        var width = mapY.Width;
        var height = mapY.Height;
        var displacement = new float[width * height];
        var row = new float[width];
        var sourceTop = 0.0;
        for (var y = 0; y < height; y++)
        {
            Marshal.Copy(mapY.Ptr(y), row, 0, width);
            var baseIndex = y * width;
            for (var x = 0; x < width; x++)
            {
                var value = row[x] - y;
                displacement[baseIndex + x] = value;
                sourceTop += value;
            }
        }

        // The mean displacement is stored in sourceTop and restored later, so the projection
        // reshapes the field without moving the page as a whole.
        sourceTop /= Math.Max(1, displacement.Length);

        // One node per 8 px plus an end node, never fewer than 2; for width 801 that is 101
        // columns with a step of exactly 8 px and a limit of 0.4 px.
        var columns = Math.Max(2, (int)Math.Ceiling((width - 1.0) / 8.0) + 1);
        var rows = Math.Max(2, (int)Math.Ceiling((height - 1.0) / 8.0) + 1);
        var columnStep = (width - 1.0) / Math.Max(1, columns - 1);
        var rowStep = (height - 1.0) / Math.Max(1, rows - 1);
        var horizontalLimit = (float)(0.05f * columnStep);
        var verticalLimit = (float)(0.05f * rowStep);
        var projected = new float[columns * rows];
        for (var gridY = 0; gridY < rows; gridY++)
        {
            var sourceY = Math.Clamp((int)Math.Round(gridY * rowStep), 0, height - 1);
            for (var gridX = 0; gridX < columns; gridX++)
            {
                var sourceX = Math.Clamp((int)Math.Round(gridX * columnStep), 0, width - 1);
                // Nodes take the nearest pixel's displacement rather than an average, so the grid
                // starts from the exact field.
                projected[gridY * columns + gridX] = displacement[sourceY * width + sourceX];
            }
        }

        // Dykstra keeps one correction per constraint between sweeps; without them repeated
        // projection would converge to a feasible point but not to the nearest one.
        var horizontalCorrections = new float[Math.Max(0, rows * (columns - 1))];
        var verticalCorrections = new float[Math.Max(0, (rows - 1) * columns)];
        var previous = new float[projected.Length];
        var initialViolation = MeasureMaximumDenseGradientViolation(
            projected,
            columns,
            rows,
            horizontalLimit,
            verticalLimit);
        var finalViolation = initialViolation;
        var maximumSweepChange = double.PositiveInfinity;
        var sweeps = 0;
        for (var sweep = 1; sweep <= 512; sweep++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            Array.Copy(projected, previous, projected.Length);
            for (var gridY = 0; gridY < rows; gridY++)
            {
                var rowStart = gridY * columns;
                var correctionStart = gridY * (columns - 1);
                for (var gridX = 1; gridX < columns; gridX++)
                {
                    ProjectDykstraPair(projected, rowStart + gridX - 1, rowStart + gridX, horizontalCorrections, correctionStart + gridX - 1, horizontalLimit);
                }
            }

            for (var gridY = 1; gridY < rows; gridY++)
            {
                var rowStart = gridY * columns;
                var previousRowStart = rowStart - columns;
                var correctionStart = (gridY - 1) * columns;
                for (var gridX = 0; gridX < columns; gridX++)
                {
                    ProjectDykstraPair(projected, previousRowStart + gridX, rowStart + gridX, verticalCorrections, correctionStart + gridX, verticalLimit);
                }
            }

            finalViolation = MeasureMaximumDenseGradientViolation(
                projected,
                columns,
                rows,
                horizontalLimit,
                verticalLimit);
            maximumSweepChange = 0;
            for (var index = 0; index < projected.Length; index++)
            {
                maximumSweepChange = Math.Max(maximumSweepChange, Math.Abs(projected[index] - previous[index]));
            }

            sweeps = sweep;
            // Both the remaining violation and the change per sweep must be tiny, so a field that
            // is feasible but still moving keeps sweeping, up to 512 sweeps.
            if (finalViolation <= 0.0001f && maximumSweepChange <= 0.0001f)
            {
                break;
            }
        }

        if (finalViolation > 0.0001f || maximumSweepChange > 0.0001f)
        {
            diagnosticReason = FormattableString.Invariant($"NotConverged:sweeps={sweeps};violation={initialViolation:F5}->{finalViolation:F5};sweepChange={maximumSweepChange:F5}");
            return false;
        }

        var refined = new float[displacement.Length];
        for (var y = 0; y < height; y++)
        {
            // The grid is read back at fractional positions that match how nodes were placed, so
            // node pixels recover their projected values.
            var position = y * (rows - 1.0) / Math.Max(1, height - 1);
            var row0 = Math.Clamp((int)Math.Floor(position), 0, rows - 1);
            var row1 = Math.Min(rows - 1, row0 + 1);
            var yFraction = position - row0;
            for (var x = 0; x < width; x++)
            {
                var xPosition = x * (columns - 1.0) / Math.Max(1, width - 1);
                var column0 = Math.Clamp((int)Math.Floor(xPosition), 0, columns - 1);
                var column1 = Math.Min(columns - 1, column0 + 1);
                var xFraction = xPosition - column0;
                var top = projected[row0 * columns + column0] * (1 - xFraction) + projected[row0 * columns + column1] * xFraction;
                var bottom = projected[row1 * columns + column0] * (1 - xFraction) + projected[row1 * columns + column1] * xFraction;
                refined[y * width + x] = (float)(top * (1 - yFraction) + bottom * yFraction);
            }
        }

        var destinationSum = refined.Average(value => (double)value);
        // The uniform shift makes the mean of the new field equal the mean of the input field.
        var globalShift = sourceTop - destinationSum;
        var rmsChange = 0.0;
        var maximumChange = 0.0;
        for (var index = 0; index < refined.Length; index++)
        {
            refined[index] += (float)globalShift;
            var change = refined[index] - displacement[index];
            rmsChange += change * change;
            maximumChange = Math.Max(maximumChange, Math.Abs(change));
        }

        for (var y = 0; y < height; y++)
        {
            var rowStart = y * width;
            for (var x = 0; x < width; x++)
            {
                // Adding y turns the refined displacement back into an absolute source row before
                // writing into the map.
                row[x] = refined[rowStart + x] + y;
            }

            Marshal.Copy(row, 0, mapY.Ptr(y), width);
        }

        diagnosticReason = FormattableString.Invariant($"Converged:grid={columns}x{rows};sweeps={sweeps};violation={initialViolation:F5}->{finalViolation:F5};sweepChange={maximumSweepChange:F5};rmsChange={Math.Sqrt(rmsChange / Math.Max(1, refined.Length)):F4};maxChange={maximumChange:F4}");
        return true;
    }

    /// <summary>
    /// One Dykstra step for the constraint |values[second] − values[first]| ≤ limit. The stored
    /// correction is added back first, the pair is moved half the excess each toward each other,
    /// and the applied move is kept so the next sweep can undo it. If the pair already satisfies
    /// the limit, the correction is reset to zero.
    /// </summary>
    private static void ProjectDykstraPair(
        float[] values,
        int first,
        int second,
        float[] corrections,
        int correctionIndex,
        float limit)
    {
        var tentativeFirst = values[first] + corrections[correctionIndex];
        var tentativeSecond = values[second] - corrections[correctionIndex];
        var difference = tentativeSecond - tentativeFirst;
        var excess = Math.Abs(difference) - limit;
        if (excess <= 0)
        {
            values[first] = tentativeFirst;
            values[second] = tentativeSecond;
            corrections[correctionIndex] = 0;
            return;
        }

        var half = MathF.CopySign(excess * 0.5f, difference);
        values[first] = tentativeFirst + half;
        values[second] = tentativeSecond - half;
        corrections[correctionIndex] = -half;
    }

    /// <summary>
    /// Returns the largest amount by which any horizontal or vertical neighbour difference exceeds
    /// its limit, or 0 when all are within limits.
    /// </summary>
    private static float MeasureMaximumDenseGradientViolation(
        IReadOnlyList<float> values,
        int width,
        int height,
        float horizontalLimit,
        float verticalLimit)
    {
        var maximum = 0.0f;
        for (var y = 0; y < height; y++)
        {
            var rowStart = y * width;
            for (var x = 1; x < width; x++)
            {
                maximum = Math.Max(
                    maximum,
                    Math.Abs(values[rowStart + x] - values[rowStart + x - 1]) - horizontalLimit);
            }
        }

        for (var y = 1; y < height; y++)
        {
            var rowStart = y * width;
            var previousRowStart = rowStart - width;
            for (var x = 0; x < width; x++)
            {
                maximum = Math.Max(
                    maximum,
                    Math.Abs(values[rowStart + x] - values[previousRowStart + x]) - verticalLimit);
            }
        }

        return Math.Max(0, maximum);
    }

    /// <summary>
    /// Builds vertical bands around text lines in source coordinates. Measured line boxes are
    /// scaled by scaleY and padded by 3·scaleY, kept between 3 and 8 px. Controls not inside any
    /// measured box get a synthetic band of 18 percent of the nearer line spacing each side, kept
    /// between 4 and 18 px. Bands sorted by top that overlap or are at most 1 px apart are merged.
    /// </summary>
    private static ProtectedTextBand[] BuildProtectedTextBands(
        Mat analysis,
        IReadOnlyList<BaselineControl> lines,
        double scaleY,
        int sourceHeight,
        CancellationToken cancellationToken)
    {
        var padding = Math.Clamp(3 * scaleY, 3, 8);
        var result = DocumentGeometryQualityEvaluator
            .AnalyzeLineMeasurements(analysis, cancellationToken)
            .Select(measurement =>
            {
                var top = measurement.Bounds.Y * scaleY - padding;
                var bottom = measurement.Bounds.Bottom * scaleY + padding;
                return new ProtectedTextBand(
                    Math.Clamp(top, 0, sourceHeight - 1),
                    Math.Clamp((top + bottom) * 0.5, 0, sourceHeight - 1),
                    Math.Clamp(bottom, 0, sourceHeight - 1));
            })
            .OrderBy(band => band.CenterY)
            .ToList();

        for (var lineIndex = 0; lineIndex < lines.Count; lineIndex++)
        {
            var targetY = lines[lineIndex].TargetY;
            var coveredByMeasurement = result.Any(band => targetY >= band.Top && targetY <= band.Bottom);
            if (coveredByMeasurement)
            {
                continue;
            }

            var before = lineIndex == 0 ? double.PositiveInfinity : targetY - lines[lineIndex - 1].TargetY;
            var after = lineIndex == lines.Count - 1 ? double.PositiveInfinity : lines[lineIndex + 1].TargetY - targetY;
            var spacing = Math.Min(before, after);
            if (!double.IsFinite(spacing))
            {
                // A single control has no neighbours, so spacing falls back to 3.5 percent of the
                // page height, never under 12 px.
                spacing = Math.Max(12, sourceHeight * 0.035);
            }

            var halfHeight = Math.Clamp(spacing * 0.18, 4, 18);
            result.Add(new ProtectedTextBand(
                Math.Max(0, targetY - halfHeight),
                targetY,
                Math.Min(sourceHeight - 1, targetY + halfHeight)));
        }

        var ordered = result.OrderBy(band => band.Top).ThenBy(band => band.Bottom).ToArray();
        var merged = new List<ProtectedTextBand>(ordered.Length);
        foreach (var band in ordered)
        {
            if (merged.Count == 0)
            {
                merged.Add(band);
                continue;
            }

            var previous = merged[^1];
            // Bands at most one pixel apart are merged, so the returned bands are sorted by top
            // and separated by gaps of more than 1 px.
            if (band.Top - previous.Bottom <= 1)
            {
                var top = Math.Min(previous.Top, band.Top);
                var bottom = Math.Max(previous.Bottom, band.Bottom);
                merged[^1] = new ProtectedTextBand(top, (top + bottom) * 0.5, bottom);
            }
            else
            {
                merged.Add(band);
            }
        }

        return merged.ToArray();
    }

    /// <summary>
    /// Builds a map where each protected band is rotated locally to follow its displaced baseline
    /// and gaps between bands are filled with Hermite blends. Displacements are sampled at each
    /// band's center row from the projected lattice, smoothed, and limited between bands before
    /// slopes are derived. The diagnostic reports band count, the smallest gap and the largest
    /// curvature strain.
    /// </summary>
    private static void BuildLocallyRotatedMap(
        Size size,
        IReadOnlyList<BaselineControl> lines,
        IReadOnlyList<double[]> lattice,
        IReadOnlyList<ProtectedTextBand> protectedBands,
        out Mat mapX,
        out Mat mapY,
        out string diagnosticReason)
    {
        var sampledDisplacement = new double[protectedBands.Count][];
        var temporary = new float[size.Width];
        for (var bandIndex = 0; bandIndex < protectedBands.Count; bandIndex++)
        {
            InterpolateProjectedOffsets(lines, lattice, (int)Math.Round(protectedBands[bandIndex].CenterY), temporary);
            var values = temporary.Select(value => (double)value).ToArray();
            // A twenty-fifth of the width, kept between 18 and 48 columns; two passes of the
            // triangular filter give a smoother, bell-like kernel.
            var windowWidth = Math.Clamp(size.Width / 25, 18, 48);
            SmoothLowFrequency(values, windowWidth);
            SmoothLowFrequency(values, windowWidth);
            sampledDisplacement[bandIndex] = values;
        }

        ReconcileHermiteGapDisplacements(protectedBands, sampledDisplacement, size.Width);

        var bands = new LocalRotationBand[protectedBands.Count];
        var maximumStrain = 0.0;
        var maximumStrainY = -1;
        var maximumStrainCenter = -1.0;
        for (var bandIndex = 0; bandIndex < protectedBands.Count; bandIndex++)
        {
            var protectedBand = protectedBands[bandIndex];
            var displacement = sampledDisplacement[bandIndex];
            var slope = Differentiate(displacement);
            var bandHalfHeight = Math.Max(protectedBand.CenterY - protectedBand.Top, protectedBand.Bottom - protectedBand.CenterY);
            for (var index = 1; index < slope.Length - 1; index++)
            {
                // Strain is the change of slope across a column times the band's half height,
                // which is the horizontal shift the rotation adds at the band edge; it is recorded
                // with its column index and band center.
                var strain = Math.Abs((slope[index + 1] - slope[index - 1]) * 0.5) * bandHalfHeight;
                if (strain > maximumStrain)
                {
                    maximumStrain = strain;
                    maximumStrainY = index;
                    maximumStrainCenter = protectedBand.CenterY;
                }
            }

            bands[bandIndex] = new LocalRotationBand(protectedBand.Top, protectedBand.CenterY, protectedBand.Bottom, displacement, slope);
        }

        WriteLocallyRotatedMap(size, bands, out mapX, out mapY);
        // The smallest top-to-previous-bottom distance between consecutive bands, or 0 with fewer
        // than two bands; it is diagnostic only.
        var minimumGap = bands.Length < 2
            ? 0
            : Enumerable.Range(1, bands.Length - 1)
                .Min(index => bands[index].Top - bands[index - 1].Bottom);
        diagnosticReason = FormattableString.Invariant($"bands={bands.Length};minGap={minimumGap:F2};curvatureStrainMax={maximumStrain:F4}@{maximumStrainY},{maximumStrainCenter:F1}");
    }

    /// <summary>
    /// Limits how much the displacement of neighbouring bands may differ at each column to 12
    /// percent of the gap between them, using the same halved-excess projection for up to 24
    /// sweeps. For a 10 px gap the limit is 1.2 px. The arrays are then smoothed in place twice.
    /// </summary>
    private static void ReconcileHermiteGapDisplacements(IReadOnlyList<ProtectedTextBand> bands, double[][] displacements, int width)
    {
        if (bands.Count < 2)
        {
            return;
        }

        for (var sweep = 0; sweep < 24; sweep++)
        {
            var maxViolation = 0.0;
            for (var x = 0; x < width; x++)
            {
                for (var index = 1; index < bands.Count; index++)
                {
                    var gap = Math.Max(1, bands[index].Top - bands[index - 1].Bottom);
                    maxViolation = Math.Max(
                        maxViolation,
                        ProjectPair(displacements, index - 1, index, x, 0.12 * gap));
                }

                for (var index = bands.Count - 1; index > 0; index--)
                {
                    var gap = Math.Max(1, bands[index].Top - bands[index - 1].Bottom);
                    maxViolation = Math.Max(
                        maxViolation,
                        ProjectPair(displacements, index, index - 1, x, 0.12 * gap));
                }
            }

            if (maxViolation <= 0.0001)
            {
                break;
            }
        }

        var windowWidth = Math.Clamp(width / 25, 18, 48);
        foreach (var displacement in displacements)
        {
            SmoothLowFrequency(displacement, windowWidth);
            SmoothLowFrequency(displacement, windowWidth);
        }
    }

    /// <summary>
    /// Builds a local-rotation map from caller-supplied band centers, half heights and per-column
    /// displacements, which must all match in count and the image width. Displacements are cloned
    /// before smoothing, so the caller's arrays are not changed. Bands must be sorted by center and
    /// not overlap for WriteLocallyRotatedMap to pick the right band per row.
    /// </summary>
    internal static void CreateLocalRotationMapForDiagnostics(
        Size size,
        IReadOnlyList<double> centers,
        IReadOnlyList<double> halfHeights,
        IReadOnlyList<double[]> displacements,
        out Mat mapX,
        out Mat mapY)
    {
        if (centers.Count == 0 || centers.Count != halfHeights.Count || centers.Count != displacements.Count || displacements.Any(item => item.Length != size.Width))
        {
            throw new ArgumentException("Matching local-rotation bands are required.");
        }

        var bands = new LocalRotationBand[centers.Count];
        for (var bandIndex = 0; bandIndex < centers.Count; bandIndex++)
        {
            var displacement = (double[])displacements[bandIndex].Clone();
            var windowWidth = Math.Clamp(size.Width / 25, 18, 48);
            SmoothLowFrequency(displacement, windowWidth);
            SmoothLowFrequency(displacement, windowWidth);
            bands[bandIndex] = new LocalRotationBand(
                centers[bandIndex] - halfHeights[bandIndex], centers[bandIndex], centers[bandIndex] + halfHeights[bandIndex],
                displacement, Differentiate(displacement));
        }

        WriteLocallyRotatedMap(size, bands, out mapX, out mapY);
    }

    /// <summary>
    /// Fills both maps row by row, walking a band index forward as y passes each band's bottom,
    /// which assumes bands sorted by top without overlap. Rows inside a band are rotated about its
    /// center, rows above the first or below the last band hold the edge rotation, and rows between
    /// two bands use a Hermite blend.
    /// </summary>
    private static void WriteLocallyRotatedMap(
        Size size,
        IReadOnlyList<LocalRotationBand> bands,
        out Mat mapX,
        out Mat mapY)
    {
        mapX = new Mat(size.Height, size.Width, MatType.CV_32FC1);
        mapY = new Mat(size.Height, size.Width, MatType.CV_32FC1);
        var xRow = new float[size.Width];
        var yRow = new float[size.Width];
        var band = 0;
        for (var y = 0; y < size.Height; y++)
        {
            // After this loop band is the first band whose bottom is at or below y, or the last
            // band.
            while (band < bands.Count - 1 && y > bands[band].Bottom)
            {
                band++;
            }

            if (y < bands[0].Top)
            {
                FillOuterRotationRow(bands[0], bands[0].Top, y, xRow, yRow);
            }
            else if (y > bands[^1].Bottom)
            {
                var lowerBand = bands[^1];
                FillOuterRotationRow(lowerBand, lowerBand.Bottom, y, xRow, yRow);
            }
            else if (y >= bands[band].Top && y <= bands[band].Bottom)
            {
                FillRotationBandRow(bands[band], y, xRow, yRow);
            }
            else
            {
                // Here y lies above band's top and below the previous band's bottom, so the gap
                // belongs to that pair.
                var lower = bands[Math.Max(0, band - 1)];
                var upper = bands[band];
                FillHermiteGapRow(lower, upper, y, xRow, yRow);
            }

            Marshal.Copy(xRow, 0, mapX.Ptr(y), size.Width);
            Marshal.Copy(yRow, 0, mapY.Ptr(y), size.Width);
        }
    }

    /// <summary>
    /// Central differences with one-sided differences at both ends; fewer than two values yield all
    /// zeros.
    /// </summary>
    private static double[] Differentiate(IReadOnlyList<double> values)
    {
        var result = new double[values.Count];
        if (values.Count < 2)
        {
            return result;
        }

        result[0] = values[1] - values[0];
        result[^1] = values[^1] - values[^2];
        for (var index = 1; index < values.Count - 1; index++)
        {
            result[index] = (values[index + 1] - values[index - 1]) * 0.5;
        }

        return result;
    }

    /// <summary>
    /// Applies a small-angle rotation about the band's center: x shifts by −slope·(y − center)
    /// while y shifts by the displacement. With slope 0.02, a row 10 px below center reads 0.2 px
    /// to the left.
    /// </summary>
    private static void FillRotationBandRow(LocalRotationBand band, int y, float[] mapX, float[] mapY)
    {
        var delta = y - band.CenterY;
        for (var x = 0; x < mapX.Length; x++)
        {
            mapX[x] = (float)(x - band.Slope[x] * delta);
            mapY[x] = (float)(y + band.Displacement[x]);
        }
    }

    /// <summary>
    /// Holds the horizontal shift at its value on the band edge, so rows beyond the outer bands
    /// carry on without further rotation while keeping the band's vertical displacement.
    /// </summary>
    private static void FillOuterRotationRow(LocalRotationBand band, double bandEdge, int y, float[] mapX, float[] mapY)
    {
        var delta = bandEdge - band.CenterY;
        for (var x = 0; x < mapX.Length; x++)
        {
            mapX[x] = (float)(x - band.Slope[x] * delta);
            mapY[x] = (float)(y + band.Displacement[x]);
        }
    }

    /// <summary>
    /// Blends horizontal shift across a gap with cubic Hermite basis functions so both the shift
    /// and its rate of change per row match each band's edge. Since t runs from 0 to 1 across the
    /// gap, the per-row tangent −slope is multiplied by gap. Vertical displacement uses only h00
    /// and h01, which always sum to 1, giving a smooth blend with zero slope at both ends.
    /// </summary>
    private static void FillHermiteGapRow(
        LocalRotationBand lower,
        LocalRotationBand upper,
        int y,
        float[] mapX,
        float[] mapY)
    {
        var gap = Math.Max(1, upper.Top - lower.Bottom);
        // At t = 0 the row is the lower band's bottom and at t = 1 the upper band's top.
        var t = Math.Clamp((y - lower.Bottom) / gap, 0, 1);
        var t2 = t * t;
        var t3 = t2 * t;
        var h00 = 2 * t3 - 3 * t2 + 1;
        var h10 = t3 - 2 * t2 + t;
        var h01 = -2 * t3 + 3 * t2;
        var h11 = t3 - t2;
        var lowerDistance = lower.Bottom - lower.CenterY;
        var upperDistance = upper.Top - upper.CenterY;
        for (var x = 0; x < mapX.Length; x++)
        {
            // These are horizontal shifts at each band's edge, matching what FillRotationBandRow
            // writes on those rows.
            var lowerSlope = -lower.Slope[x] * lowerDistance;
            var upperSlope = -upper.Slope[x] * upperDistance;
            var horizontalDisplacement =
                h00 * lowerSlope + h10 * gap * -lower.Slope[x] +
                h01 * upperSlope + h11 * gap * -upper.Slope[x];
            var verticalDisplacement = h00 * lower.Displacement[x] + h01 * upper.Displacement[x];
            mapX[x] = (float)(x + horizontalDisplacement);
            mapY[x] = (float)(y + verticalDisplacement);
        }
    }

    /// <summary>
    /// Moves a pair of values toward each other by half the excess each, so their difference ends
    /// exactly at the limit. It returns the excess before correction; for values 0 and 1 with limit
    /// 0.5, both move 0.25 and 0.5 is returned.
    /// </summary>
    private static double ProjectPair(double[] values, int first, int second, double limit)
    {
        var difference = values[second] - values[first];
        var excess = Math.Abs(difference) - limit;
        if (excess <= 0)
        {
            return 0;
        }

        var half = Math.CopySign(excess * 0.5, difference);
        values[first] += half;
        values[second] -= half;
        return excess;
    }

    /// <summary>
    /// The same halved-excess projection applied to column x of two rows of a jagged array.
    /// </summary>
    private static double ProjectPair(double[][] values, int first, int second, int x, double limit)
    {
        var difference = values[second][x] - values[first][x];
        var excess = Math.Abs(difference) - limit;
        if (excess <= 0)
        {
            return 0;
        }

        var half = Math.CopySign(excess * 0.5, difference);
        values[first][x] += half;
        values[second][x] -= half;
        return excess;
    }

    /// <summary>
    /// Fills one row of offsets from the gradient-limited lattice, whose rows line up with lines by
    /// index. Between two control rows the blend is linear; outside the first and last control rows
    /// the nearest row is used unchanged, with no fade toward the image edge.
    /// </summary>
    private static void InterpolateProjectedOffsets(
        IReadOnlyList<BaselineControl> lines,
        IReadOnlyList<double[]> lattice,
        int y,
        float[] destination)
    {
        if (y <= lines[0].TargetY)
        {
            for (var x = 0; x < destination.Length; x++)
            {
                destination[x] = (float)lattice[0][x];
            }

            return;
        }

        if (y >= lines[^1].TargetY)
        {
            for (var x = 0; x < destination.Length; x++)
            {
                destination[x] = (float)lattice[^1][x];
            }

            return;
        }

        var next = 1;
        while (next < lines.Count && lines[next].TargetY < y)
        {
            next++;
        }

        var first = next - 1;
        var blend = Math.Clamp((y - lines[first].TargetY) / Math.Max(1.0, lines[next].TargetY - lines[first].TargetY), 0, 1);
        for (var x = 0; x < destination.Length; x++)
        {
            destination[x] = (float)(lattice[first][x] * (1 - blend) + lattice[next][x] * blend);
        }
    }

    /// <summary>
    /// Cubic ease 3v² − 2v³: it maps 0, 0.5 and 1 to themselves and has zero slope at both ends.
    /// </summary>
    private static double SmoothStep(double value)
        => value * value * (3 - 2 * value);

    internal static bool IsLocallyShapeSafe(Mat mapX, Mat mapY, Mat textBand)
    {
        return IsLocallyShapeSafe(mapX, mapY, textBand, out _);
    }

    /// <summary>
    /// Checks a map's local Jacobian, the derivative of source coordinates with respect to output
    /// pixels, using central differences on interior pixels. Any determinant outside (0.35, 1.65)
    /// anywhere fails the map. On text pixels the singular values must lie between 0.82 and 1.18
    /// and the condition number may not exceed 1.18, with at most one percent above 1.10.
    /// </summary>
    internal static bool IsLocallyShapeSafe(Mat mapX, Mat mapY, Mat textBand, out string diagnosticReason)
    {
        // Maps over 4 million pixels are sampled on every second row and column to halve the work.
        var stride = (long)mapX.Width * mapX.Height > 4_000_000 ? 2 : 1;
        var measured = 0;
        var conditionViolations = 0;
        var shapeSafe = true;
        var globallyImpossible = false;
        var minimumDeterminant = double.PositiveInfinity;
        var maximumDeterminant = double.NegativeInfinity;
        int minimumDeterminantX = -1, minimumDeterminantY = -1;
        int maximumDeterminantX = -1, maximumDeterminantY = -1;
        var minimumStretch = double.PositiveInfinity;
        var maximumSingularValue = double.NegativeInfinity;
        var maximumCondition = double.NegativeInfinity;
        int maximumConditionX = -1, maximumConditionY = -1;
        var conditions = new List<double>();
        for (var y = 1; y < mapX.Height - 1; y += stride)
        {
            for (var x = 1; x < mapX.Width - 1; x += stride)
            {
                var dxdx = (mapX.At<float>(y, x + 1) - mapX.At<float>(y, x - 1)) * 0.5;
                var dxdy = (mapX.At<float>(y + 1, x) - mapX.At<float>(y - 1, x)) * 0.5;
                var dydx = (mapY.At<float>(y, x + 1) - mapY.At<float>(y, x - 1)) * 0.5;
                var dydy = (mapY.At<float>(y + 1, x) - mapY.At<float>(y - 1, x)) * 0.5;
                var determinant = dxdx * dydy - dxdy * dydx;
                if (determinant < minimumDeterminant)
                {
                    minimumDeterminant = determinant;
                    minimumDeterminantX = x;
                    minimumDeterminantY = y;
                }
                if (determinant > maximumDeterminant)
                {
                    maximumDeterminant = determinant;
                    maximumDeterminantX = x;
                    maximumDeterminantY = y;
                }

                // This test runs on every sampled pixel, text or not, so folding, flipping or
                // extreme area change anywhere rejects the map.
                if (!double.IsFinite(determinant) || determinant <= 0.35 || determinant >= 1.65)
                {
                    globallyImpossible = true;
                }

                if (textBand.At<byte>(y, x) == 0)
                {
                    continue;
                }

                var sumSquares = dxdx * dxdx + dxdy * dxdy + dydx * dydx + dydy * dydy;
                // With s the sum of squared Jacobian entries, the larger singular value squared is
                // (s + √(s² − 4·det²)) / 2; an identity map gives s = 2, det = 1 and both singular
                // values 1.
                var singularRadicand = Math.Max(0, sumSquares * sumSquares - 4 * determinant * determinant);
                var largerSingularValue = Math.Sqrt(Math.Max(0, (sumSquares + Math.Sqrt(singularRadicand)) * 0.5));
                // The smaller singular value follows from their product equalling |det|.
                var smallerSingularValue = Math.Abs(determinant) / Math.Max(1e-9, largerSingularValue);
                var condition = largerSingularValue / Math.Max(1e-9, smallerSingularValue);
                minimumStretch = Math.Min(minimumStretch, smallerSingularValue);
                maximumSingularValue = Math.Max(maximumSingularValue, largerSingularValue);
                conditions.Add(condition);
                if (condition > maximumCondition)
                {
                    maximumCondition = condition;
                    maximumConditionX = x; maximumConditionY = y;
                }
                if (!double.IsFinite(condition) || largerSingularValue > MaximumAbsoluteLocalStretch ||
                    smallerSingularValue < MinimumAbsoluteLocalStretch || condition > MaximumAbsoluteLocalCondition)
                {
                    shapeSafe = false;
                }

                measured++;
                if (condition > MaximumP99LocalCondition)
                {
                    conditionViolations++;
                }
            }
        }

        conditions.Sort();
        var p99 = conditions.Count == 0
            ? double.PositiveInfinity
            : conditions[Math.Clamp((int)Math.Ceiling(conditions.Count * 0.99) - 1, 0, conditions.Count - 1)];
        // A mask with no text pixels yields zero measurements and fails; with 1000 text samples at
        // most 10 may exceed a condition of 1.10.
        var safe = measured > 0 &&
            conditionViolations <= Math.Floor(measured * 0.01);

        var fieldSafe = !globallyImpossible && shapeSafe && safe;
        diagnosticReason = FormattableString.Invariant($"safe={fieldSafe};samples={measured};det={minimumDeterminant:F4}@{minimumDeterminantX},{minimumDeterminantY}..{maximumDeterminant:F4}@{maximumDeterminantX},{maximumDeterminantY};stretch={minimumStretch:F4}..{maximumSingularValue:F4};conditionP99={p99:F4};conditionMax={maximumCondition:F4}@{maximumConditionX},{maximumConditionY};tail={conditionViolations}");
        return fieldSafe;
    }

    /// <summary>
    /// The line-detection binary is dilated by a 5×5 ellipse so the mask also covers glyph edges
    /// and the pixels just around them.
    /// </summary>
    internal static Mat CreateTextBandMask(Mat source)
    {
        using var binary = DocumentGeometryQualityEvaluator.CreateLineDetectionBinary(source);
        var result = new Mat();
        using var elliptical = Cv2.GetStructuringElement(MorphShapes.Ellipse, new Size(5, 5));
        Cv2.Dilate(binary, result, elliptical);
        return result;
    }

    /// <summary>
    /// Bounding box of all rectangles; the input must be non-empty, since Min and Max throw on an
    /// empty sequence.
    /// </summary>
    private static Rect UnionBounds(IEnumerable<Rect> bounds)
    {
        var rectangles = bounds.ToArray();
        var left = rectangles.Min(item => item.X);
        var top = rectangles.Min(item => item.Y);
        var right = rectangles.Max(item => item.Right);
        var bottom = rectangles.Max(item => item.Bottom);
        return new Rect(left, top, right - left, bottom - top);
    }

    /// <summary>
    /// Number of empty columns between two rectangles, or 0 when they touch or overlap
    /// horizontally.
    /// </summary>
    private static int HorizontalGap(Rect left, Rect right)
    {
        if (left.Right < right.X)
        {
            return right.X - left.Right;
        }

        if (right.Right < left.X)
        {
            return left.X - right.Right;
        }

        return 0;
    }

    /// <summary>
    /// Tries 100, 82, 64, 46 and 30 percent of the maximum strength, dropping any whose largest
    /// offset would fall under 0.35 px and any that repeat at five decimals. With maximumStrength 1
    /// and maximumOffset 1.0 the 0.30 step is dropped.
    /// </summary>
    private static IEnumerable<double> BuildStrengthSchedule(double maximumStrength, double maximumOffset)
    {
        return new[]
        {
            maximumStrength,
            maximumStrength * MinimumAbsoluteLocalStretch,
            maximumStrength * 0.64,
            maximumStrength * 0.46,
            maximumStrength * 0.30
        }
        .Where(strength => strength > 0 && maximumOffset * strength >= 0.35)
        .DistinctBy(strength => Math.Round(strength, 5));
    }

    /// <summary>
    /// Returns a clone when the long edge is at most MaximumAnalysisDimension, else an
    /// area-downsampled copy; for 2800×2100 the scale is 0.5, giving 1400×1050. The caller owns the
    /// result either way.
    /// </summary>
    private static Mat ResizeForAnalysis(Mat source)
    {
        var longEdge = Math.Max(source.Width, source.Height);
        if (longEdge <= MaximumAnalysisDimension)
        {
            return source.Clone();
        }

        var scale = MaximumAnalysisDimension / (double)longEdge;
        var destination = new Mat();
        Cv2.Resize(
            source,
            destination,
            new Size(Math.Max(1, (int)Math.Round(source.Width * scale)), Math.Max(1, (int)Math.Round(source.Height * scale))),
            interpolation: InterpolationFlags.Area);
        return destination;
    }

    /// <summary>
    /// Returns a single-channel copy, treating four-channel input as BGRA and anything else
    /// multichannel as BGR.
    /// </summary>
    private static Mat ToGray(Mat source)
    {
        if (source.Channels() == 1)
        {
            return source.Clone();
        }

        var result = new Mat();
        Cv2.CvtColor(source, result, source.Channels() == 4 ? ColorConversionCodes.BGRA2GRAY : ColorConversionCodes.BGR2GRAY);
        return result;
    }

    private static void ClearNarrowOuterBorder(Mat binary)
    {
        // Border thickness is an eightieth of the shorter side, kept between 2 and 14 px; the four
        // strips are filled black in place.
        var thickness = Math.Clamp(Math.Min(binary.Width, binary.Height) / 80, 2, 14);
        Cv2.Rectangle(binary, new Rect(0, 0, binary.Width, thickness), Scalar.Black, -1);
        Cv2.Rectangle(binary, new Rect(0, binary.Height - thickness, binary.Width, thickness), Scalar.Black, -1);
        Cv2.Rectangle(binary, new Rect(0, 0, thickness, binary.Height), Scalar.Black, -1);
        Cv2.Rectangle(binary, new Rect(binary.Width - thickness, 0, thickness, binary.Height), Scalar.Black, -1);
    }

    /// <summary>
    /// Median of an already sorted list, averaging the two middle values when the count is even; an
    /// empty list gives 0.
    /// </summary>
    private static double Median(IReadOnlyList<double> values)
    {
        if (values.Count == 0)
        {
            return 0;
        }

        var middle = values.Count / 2;
        return values.Count % 2 == 0 ? (values[middle - 1] + values[middle]) / 2 : values[middle];
    }

    /// <summary>
    /// One text line in image coordinates: TargetY is the row its baseline is straightened to, and
    /// Offset[x] is how far the measured baseline sits from that row at column x.
    /// </summary>
    private sealed record BaselineControl(
        double TargetY,
        double CenterX,
        double CommonSlope,
        double[] Offset);

    private sealed record ProtectedTextBand(double Top, double CenterY, double Bottom);

    /// <summary>
    /// A band of rows with its per-column vertical Displacement and its column-wise derivative in
    /// Slope, used to rotate pixels inside the band.
    /// </summary>
    private sealed record LocalRotationBand(
        double Top,
        double CenterY,
        double Bottom,
        double[] Displacement,
        double[] Slope);

    private sealed record BaselineFragment(double CenterY, Rect Bounds, IReadOnlyList<Point2d> Samples);

    /// <summary>
    /// A fitted line before conversion to a control: Coefficients are the normalized quadratic [a,
    /// b, c] and Rms the unweighted fit error in pixels.
    /// </summary>
    private sealed record MeasuredBaseline(
        double TargetY,
        double CenterX,
        double Slope,
        Rect Bounds,
        double[] Coefficients,
        double Rms);
}
