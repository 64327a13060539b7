/*
 * Finds the paper page in a document photo and, only when strict checks pass, straightens its
 * curved top, bottom and side edges by remapping or cropping. Every return gives a new Mat the
 * caller owns: the result, a copy of an isolation fallback, or a plain clone. A shrunken copy
 * yields a paper mask and central component whose top and bottom envelope is robustly fitted,
 * tested against detected text lines and scaled to source size. Colour-contrast side searches
 * build the isolation fallback, and composed maps must pass Jacobian, local-shape and
 * text-retention gates before the sharpened result is returned.
 */
using System.Globalization;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using OpenCvSharp;

namespace BraroFen.Services;

/// <summary>
/// Keeps no state between calls: every member is static, and each method creates and disposes its
/// own intermediate Mats, so results depend only on the arguments.
/// </summary>
internal static class DocumentPageEnvelopeRectifier
{
    /// <summary>
    /// Longest side, in pixels, of the copy used for mask, envelope and text analysis. For example,
    /// a 4200x2800 photo is analysed at scale 1/3 as 1400x933, while images at or below this size
    /// are analysed at full resolution.
    /// </summary>
    private const int MaximumAnalysisDimension = 1_400;
    /// <summary>
    /// Upper bound on source pixels; larger inputs come back unchanged as a clone. A 6000x4000
    /// image has exactly 24,000,000 pixels and is still processed, while 6001x4000 is skipped.
    /// </summary>
    private const long MaximumPixelCount = 24_000_000L;

    /// <summary>
    /// Public entry that drops the reason string. applied is true only when a remapped page, a
    /// verified crop or an isolation fallback was returned; otherwise the result is an unchanged
    /// clone. Either way the returned Mat is new and the caller must dispose it.
    /// </summary>
    public static Mat TryApply(
        Mat source,
        out bool applied,
        CancellationToken cancellationToken = default)
    {
        return TryApply(source, out applied, out _, cancellationToken);
    }

    /// <summary>
    /// Passes returnRejectedCandidate as false, so a warp that fails the final content gate is
    /// replaced by the isolation fallback when one exists, or otherwise by a clone of the source.
    /// </summary>
    internal static Mat TryApply(
        Mat source,
        out bool applied,
        out string diagnosticReason,
        CancellationToken cancellationToken = default)
    {
        return TryApplyCore(
            source,
            returnRejectedCandidate: false,
            out applied,
            out diagnosticReason,
            out _,
            cancellationToken);
    }

    /// <summary>
    /// Diagnostic variant: when the final content gate rejects the warp, it returns that sharpened
    /// warp with applied left false instead of the isolation fallback. mapDiagnostics is filled
    /// once both the vertical and the side maps pass their Jacobian limits, so it can be non-null
    /// even when the returned image was rejected.
    /// </summary>
    internal static Mat TryApplyForDiagnostics(
        Mat source,
        out bool applied,
        out string diagnosticReason,
        out DocumentPageEnvelopeMapDiagnostics? mapDiagnostics,
        CancellationToken cancellationToken = default)
    {
        return TryApplyCore(
            source,
            returnRejectedCandidate: true,
            out applied,
            out diagnosticReason,
            out mapDiagnostics,
            cancellationToken);
    }

    /// <summary>
    /// Runs the stages in a fixed order: paper component, top and bottom envelope, text
    /// containment, isolation candidate, vertical map check, side envelope on the straightened
    /// mask, side map check, composed map with its shape checks and alternatives, then final
    /// resampling, sharpening and the content gate. The isolation candidate is built before any map
    /// check because each later failure prefers returning a copy of it over the untouched source.
    /// </summary>
    private static Mat TryApplyCore(
        Mat source,
        bool returnRejectedCandidate,
        out bool applied,
        out string diagnosticReason,
        out DocumentPageEnvelopeMapDiagnostics? mapDiagnostics,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(source);

        // All out values get defaults before the first return, so every early exit leaves a
        // defined reason and no map diagnostics.
        applied = false;
        diagnosticReason = "NotStarted";
        mapDiagnostics = null;
        // The product is widened to long so that a huge image such as 50,000x50,000, which is 2.5
        // billion pixels, cannot overflow int and slip under the limit.
        if (source.Empty() || (long)source.Width * source.Height > MaximumPixelCount)
        {
            diagnosticReason = "EmptyOrTooLarge";
            return source.Clone();
        }

        // Cancellation throws OperationCanceledException here and in the per-row loops below
        // rather than returning a partial result.
        cancellationToken.ThrowIfCancellationRequested();
        // From here until Resample, every envelope coordinate is in analysis pixels, not source
        // pixels.
        using var analysis = ResizeForAnalysis(source, out var analysisScale);
        using var mask = CreatePaperMask(analysis);
        // Fails when no contour of the paper mask covers the image centre with enough area, width
        // and height, or when the per-row central runs cover too little of the image.
        if (!TrySelectPaperComponent(mask, out var analysisComponent) || analysisComponent is null)
        {
            diagnosticReason = "PaperComponentNotFound";
            return source.Clone();
        }

        // Takes ownership of the component so that it is disposed on every path, including the
        // many early returns below.
        using var ownedComponent = analysisComponent;
        // Top and bottom are per-column arrays on the analysis image. Failure covers too few
        // full-height columns, a rejected quadratic fit, crossing edges, or a band whose median
        // does not reach near both image borders.
        if (!TryMeasureEnvelope(
                ownedComponent,
                out var analysisTop,
                out var analysisBottom))
        {
            diagnosticReason = "EnvelopeNotMeasured";
            return source.Clone();
        }
        // Requires at least four morphologically detected text lines, each within 2 pixels of the
        // band at its left end, centre and right end, so the envelope cannot cut through text that
        // the warp would lose.
        if (!ContainsReliableTextInsideHorizontalEdges(
                analysis,
                analysisTop,
                analysisBottom))
        {
            diagnosticReason = "ReliableTextOutsideEnvelope";
            return source.Clone();
        }

        // Ratio of source height to analysis height, used to scale envelope rows up to source
        // rows; a 3000-row source with a 1050-row analysis copy gives about 2.857.
        var sourceToAnalysis = (double)source.Height / analysis.Height;
        // Resample stretches the analysis-width envelope to one value per source column and
        // multiplies each row coordinate by the ratio, so sourceTop[x] is a fractional source row.
        var sourceTop = Resample(
            analysisTop,
            source.Width,
            sourceToAnalysis);
        var sourceBottom = Resample(
            analysisBottom,
            source.Width,
            sourceToAnalysis);
        // Computed before the vertical map checks so every later rejection can fall back to it.
        // Returns null when a side edge, the text containment or the isolation mask test fails;
        // otherwise its mask and side envelope are reused for the side measurement and the
        // text-protected map.
        using var isolationCandidate = TryCreateShapePreservingIsolationCandidate(
            source,
            analysis,
            ownedComponent,
            sourceTop,
            sourceBottom,
            out var isolationMask,
            out var sideEnvelope,
            out var isolationDiagnostic,
            cancellationToken);
        // The out mask is owned here; the using declaration disposes it at method exit whether or
        // not it is null.
        using var _scopedIsolationMask = isolationMask;

        // Scans every source column for the vertical Jacobian, the number of source rows sampled
        // per output row, and for the largest jump of either edge between neighbouring columns.
        var minimumJacobian = double.PositiveInfinity;
        var maximumJacobian = 0.0;
        var maximumAdjacentDelta = 0.0;
        for (var x = 0; x < source.Width; x++)
        {
            // For a 1000-row source with top 40 and bottom 940 at this column, the band spans 900
            // rows over 999 output steps, a Jacobian of about 0.901. Math.Max keeps a one-row
            // image from dividing by zero.
            var jacobian = (sourceBottom[x] - sourceTop[x]) / Math.Max(1, source.Height - 1);
            minimumJacobian = Math.Min(minimumJacobian, jacobian);
            maximumJacobian = Math.Max(maximumJacobian, jacobian);
            if (x > 0)
            {
                maximumAdjacentDelta = Math.Max(
                    maximumAdjacentDelta,
                    Math.Max(
                        Math.Abs(sourceTop[x] - sourceTop[x - 1]),
                        Math.Abs(sourceBottom[x] - sourceBottom[x - 1])));
            }
        }

        // Rejects a map that would magnify any column by more than about 1.47 times (Jacobian
        // under 0.68), compress it beyond 1.08, or let an edge jump more than 0.72 source rows
        // between adjacent columns, which would shear text sideways.
        if (minimumJacobian < 0.68 ||
            maximumJacobian > 1.08 ||
            maximumAdjacentDelta > 0.72)
        {
            // applied is true because the isolated page, with its surroundings replaced by
            // extended paper tone, is returned in place of the source.
            if (isolationCandidate is not null)
            {
                applied = true;
                diagnosticReason =
                    "AppliedIsolationFallback:" +
                    "UnsafeVerticalMap;" +
                    $"isolation={isolationDiagnostic}";
                return isolationCandidate.Clone();
            }

            diagnosticReason =
                $"UnsafeMap:jacobian=" +
                $"{minimumJacobian.ToString("F4", CultureInfo.InvariantCulture)}.." +
                $"{maximumJacobian.ToString("F4", CultureInfo.InvariantCulture)};" +
                $"dx={maximumAdjacentDelta.ToString("F4", CultureInfo.InvariantCulture)};" +
                $"isolation={isolationDiagnostic}";
            return source.Clone();
        }

        // Remap samples the source at (mapX, mapY) for each output pixel; mapX is the identity and
        // mapY spreads each column's band from sourceTop to sourceBottom over the full output
        // height.
        using var mapX = new Mat(source.Height, source.Width, MatType.CV_32FC1);
        using var mapY = new Mat(source.Height, source.Width, MatType.CV_32FC1);
        // The horizontal coordinate row is the same for every output row, so it is built once and
        // copied into each row of mapX.
        var rowX = Enumerable.Range(0, source.Width).Select(value => (float)value).ToArray();
        var rowY = new float[source.Width];
        for (var y = 0; y < source.Height; y++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // relative runs from 0 on the first row to 1 on the last. With 1000 rows, top 40 and
            // bottom 940, output row 500 samples source row 40 + 900 * 500/999, about 490.45.
            var relative = y / Math.Max(1.0, source.Height - 1.0);
            for (var x = 0; x < source.Width; x++)
            {
                rowY[x] = (float)(sourceTop[x] + (sourceBottom[x] - sourceTop[x]) * relative);
            }

            // Ptr(y) gives the start of row y, so each copy writes exactly one row of 32-bit
            // floats regardless of the Mat's row stride.
            Marshal.Copy(rowX, 0, mapX.Ptr(y), rowX.Length);
            Marshal.Copy(rowY, 0, mapY.Ptr(y), rowY.Length);
        }

        using var remapped = new Mat();
        // Cubic interpolation on the intermediate warp; samples falling outside the source are
        // filled with white rather than black so they read as paper.
        Cv2.Remap(
            source,
            remapped,
            mapX,
            mapY,
            InterpolationFlags.Cubic,
            BorderTypes.Constant,
            Scalar.White);

        using var isolatedVerificationMask = new Mat();
        // The verification mask prefers the source-resolution isolation mask; without it, the
        // analysis component is enlarged with nearest-neighbour sampling so it stays strictly 0 or
        // 255.
        if (isolationMask is not null)
        {
            isolationMask.CopyTo(isolatedVerificationMask);
        }
        else
        {
            Cv2.Resize(
                ownedComponent,
                isolatedVerificationMask,
                source.Size(),
                interpolation: InterpolationFlags.Nearest);
        }

        using var adjustedVerificationMask = new Mat();
        // Warping the mask with the same maps puts it in straightened coordinates, so its left and
        // right edges describe where the sides lie after the vertical correction. Nearest keeps it
        // binary, and the black border marks unmapped pixels as non-paper.
        Cv2.Remap(
            isolatedVerificationMask,
            adjustedVerificationMask,
            mapX,
            mapY,
            InterpolationFlags.Nearest,
            BorderTypes.Constant,
            Scalar.Black);

        // When an isolation mask was used, a rejected quadratic side fit may fall back to the
        // smoothed raw edges; with only the component mask, a rejected fit fails the measurement.
        var sideMeasured = TryMeasureSideEnvelope(
            adjustedVerificationMask,
            measuredMaskAlreadyVerified: isolationMask is not null,
            out var adjustedLeft,
            out var adjustedRight,
            out var sideDiagnostic);
        var containmentDiagnostic = "NotRun";
        // Short-circuits so containment runs only on a measured envelope; otherwise
        // containmentDiagnostic keeps NotRun and the reason below reports the measurement failure
        // instead.
        var sideContained = sideMeasured &&
            ContainsReliableTextInsideVerticalEdges(
                remapped,
                adjustedLeft,
                adjustedRight,
                out containmentDiagnostic);
        if (!sideMeasured || !sideContained)
        {
            var sideReason = sideMeasured
                ? "containment=" + containmentDiagnostic
                : "measurement=" + sideDiagnostic;
            if (isolationCandidate is not null)
            {
                applied = true;
                diagnosticReason =
                    "AppliedIsolationFallback:" +
                    $"SideEnvelopeNotVerified:{sideReason};" +
                    $"isolation={isolationDiagnostic}";
                return isolationCandidate.Clone();
            }

            diagnosticReason = $"SideEnvelopeNotVerified:{sideReason}";
            return source.Clone();
        }

        // Same test as the vertical map, now per output row: the horizontal Jacobian is the source
        // span between the side edges over the image width, and the delta is the largest edge jump
        // between adjacent rows.
        var minimumSideJacobian = double.PositiveInfinity;
        var maximumSideJacobian = 0.0;
        var maximumSideDelta = 0.0;
        for (var y = 0; y < source.Height; y++)
        {
            var jacobian =
                (adjustedRight[y] - adjustedLeft[y]) /
                Math.Max(1, source.Width - 1);
            minimumSideJacobian = Math.Min(minimumSideJacobian, jacobian);
            maximumSideJacobian = Math.Max(maximumSideJacobian, jacobian);
            if (y > 0)
            {
                maximumSideDelta = Math.Max(
                    maximumSideDelta,
                    Math.Max(
                        Math.Abs(adjustedLeft[y] - adjustedLeft[y - 1]),
                        Math.Abs(adjustedRight[y] - adjustedRight[y - 1])));
            }
        }

        // Uses the same 0.68, 1.08 and 0.72 limits as the vertical check, so the side correction
        // may neither magnify nor shear more than the vertical one.
        if (minimumSideJacobian < 0.68 ||
            maximumSideJacobian > 1.08 ||
            maximumSideDelta > 0.72)
        {
            if (isolationCandidate is not null)
            {
                applied = true;
                diagnosticReason =
                    "AppliedIsolationFallback:" +
                    "UnsafeSideMap;" +
                    $"isolation={isolationDiagnostic}";
                return isolationCandidate.Clone();
            }

            diagnosticReason =
                "UnsafeSideMap:jacobian=" +
                $"{minimumSideJacobian.ToString("F4", CultureInfo.InvariantCulture)}.." +
                $"{maximumSideJacobian.ToString("F4", CultureInfo.InvariantCulture)};" +
                $"dy={maximumSideDelta.ToString("F4", CultureInfo.InvariantCulture)}";
            return source.Clone();
        }

        // ToArray copies each envelope so the diagnostics record does not share arrays with the
        // maps built below. This record may be replaced later when a different map or crop is
        // chosen.
        mapDiagnostics = new DocumentPageEnvelopeMapDiagnostics(
            source.Width,
            source.Height,
            sourceTop.ToArray(),
            sourceBottom.ToArray(),
            adjustedLeft.ToArray(),
            adjustedRight.ToArray());

        // Composes both corrections into one inverse map from output pixels straight to source
        // pixels, so the final image is resampled once instead of twice.
        using var inversePartialMapX = new Mat(source.Height, source.Width, MatType.CV_32FC1);
        using var inversePartialMapY = new Mat(source.Height, source.Width, MatType.CV_32FC1);
        var partialRowX = new float[source.Width];
        var partialRowY = new float[source.Width];
        for (var y = 0; y < source.Height; y++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var relative = y / Math.Max(1.0, source.Height - 1.0);
            for (var x = 0; x < source.Width; x++)
            {
                // The source column is linear between this row's side edges; with width 1000, left
                // 20 and right 980, output column 500 maps to 20 + 960 * 500/999, about 500.48.
                var horizontalRelative =
                    x / Math.Max(1.0, source.Width - 1.0);
                var interpolatedLeft = adjustedLeft![y] +
                    (adjustedRight![y] - adjustedLeft[y]) * horizontalRelative;

                // The top and bottom envelopes are known only at whole columns, so they are
                // blended between the two neighbours of the fractional column; on the last column
                // both indices coincide. Continuing the example, columns 500 and 501 are mixed
                // with fraction 0.48.
                var lowIndex = Math.Clamp(
                    (int)Math.Floor(interpolatedLeft),
                    0,
                    source.Width - 1);
                var highIndex = Math.Min(
                    source.Width - 1,
                    lowIndex + 1);
                var localFraction = interpolatedLeft - lowIndex;

                var interpolatedTop = sourceTop[lowIndex] * (1.0 - localFraction) +
                    sourceTop[highIndex] * localFraction;
                var interpolatedBottom = sourceBottom[lowIndex] * (1.0 - localFraction) +
                    sourceBottom[highIndex] * localFraction;

                partialRowX[x] = (float)interpolatedLeft;
                // The source row then spreads linearly between the blended top and bottom, as in
                // the vertical map, but evaluated at the shifted column so the two corrections
                // stay consistent.
                partialRowY[x] = (float)(interpolatedTop +
                    (interpolatedBottom - interpolatedTop) * relative);
            }

            Marshal.Copy(
                partialRowX,
                0,
                inversePartialMapX.Ptr(y),
                partialRowX.Length);
            Marshal.Copy(
                partialRowY,
                0,
                inversePartialMapY.Ptr(y),
                partialRowY.Length);
        }

        // Filled rectangles, padded by a few pixels, around every reliable text line of the
        // source; they mark the pixels whose geometry the shape checks must protect.
        using var textSafeEndpointBand =
            CreateReliableLineBandMask(source, cancellationToken);
        using var textSafeEndpointMask = new Mat();
        // An empty band means fewer than four reliable lines were found, so nothing can be
        // checked; the isolation fallback or the source is returned.
        if (Cv2.CountNonZero(textSafeEndpointBand) == 0)
            {
                if (isolationCandidate is not null)
                {
                    applied = true;
                    diagnosticReason =
                        "AppliedIsolationFallback:" +
                        $"ReliableTextBandUnavailable;isolation={isolationDiagnostic}";
                    return isolationCandidate.Clone();
                }

                diagnosticReason = "ReliableTextBandUnavailable";
                return source.Clone();
            }

            // Warping the band with the composed map gives the text region in output coordinates,
            // which is what the local shape check receives alongside the maps.
            Cv2.Remap(
                textSafeEndpointBand,
                textSafeEndpointMask,
                inversePartialMapX,
                inversePartialMapY,
                InterpolationFlags.Nearest,
                BorderTypes.Constant,
                Scalar.Black);

            // The verdict of the external shape check decides whether the composed map is used
            // directly; its diagnostic text is kept for whichever reason string is written later.
            var candidateShapeSafe =
                DocumentBaselineMeshRectifier.IsLocallyShapeSafe(
                    inversePartialMapX,
                    inversePartialMapY,
                    textSafeEndpointMask,
                    out var candidateShapeDiagnostic);
            var textSafeShapeDiagnostic = "NotAttempted";

            // Second attempt, possible only with an isolation side envelope: a map that leaves the
            // text rectangle untouched and stretches only the margins between it and the paper
            // edges.
            if (!candidateShapeSafe &&
                sideEnvelope is not null)
            {
                // These maps are filled only when TryBuildTextProtectedEnvelopeMap succeeds and
                // are copied into the composed maps only if they also pass the shape check.
                using var textSafePartialMapX =
                    new Mat(source.Height, source.Width, MatType.CV_32FC1);
                using var textSafePartialMapY =
                    new Mat(source.Height, source.Width, MatType.CV_32FC1);
                if (TryBuildTextProtectedEnvelopeMap(
                        source.Size(),
                        sourceTop,
                        sourceBottom,
                        sideEnvelope.Left,
                        sideEnvelope.Right,
                        textSafeEndpointBand,
                        textSafePartialMapX,
                        textSafePartialMapY,
                        out textSafeShapeDiagnostic,
                        cancellationToken))
                {
                    using var adjacentEndpointMask = new Mat();
                    Cv2.Remap(
                        textSafeEndpointBand,
                        adjacentEndpointMask,
                        textSafePartialMapX,
                        textSafePartialMapY,
                        InterpolationFlags.Nearest,
                        BorderTypes.Constant,
                        Scalar.Black);
                    // The protected map is judged by the same shape check, using the text band
                    // warped by the protected map itself.
                    candidateShapeSafe =
                        DocumentBaselineMeshRectifier.IsLocallyShapeSafe(
                            textSafePartialMapX,
                            textSafePartialMapY,
                            adjacentEndpointMask,
                            out var adjacentCandidateDiagnostic);
                    textSafeShapeDiagnostic +=
                        $";shape={adjacentCandidateDiagnostic}";
                    if (candidateShapeSafe)
                    {
                        // Adopting the protected map overwrites the composed maps and mask, and
                        // the diagnostics switch to the isolation side edges that produced it.
                        textSafePartialMapX.CopyTo(inversePartialMapX);
                        textSafePartialMapY.CopyTo(inversePartialMapY);
                        adjacentEndpointMask.CopyTo(textSafeEndpointMask);
                        mapDiagnostics = new DocumentPageEnvelopeMapDiagnostics(
                            source.Width,
                            source.Height,
                            sourceTop.ToArray(),
                            sourceBottom.ToArray(),
                            sideEnvelope.Left.ToArray(),
                            sideEnvelope.Right.ToArray());
                    }
                }
            }

            if (!candidateShapeSafe &&
                sideEnvelope is not null)
            {
                // Third attempt when the maps are still unsafe: an axis-aligned crop of the
                // largest rectangle that stays inside the guarded envelopes, covers all text and
                // has a paper-like border. A crop cannot distort text, so no shape check follows.
                using var rectangleCrop = TryCreateVerifiedPaperRectangleCandidate(
                    source,
                    sourceTop,
                    sourceBottom,
                    sideEnvelope.Left,
                    sideEnvelope.Right,
                    textSafeEndpointBand,
                    out var rectangleBounds,
                    out var rectangleDiagnostic,
                    cancellationToken);
                if (rectangleCrop is not null)
                {
                    // The rectangle is reported as flat envelopes; Bottom and Right are exclusive
                    // in Rect, so one is subtracted to give the last row and column inside the
                    // crop.
                    mapDiagnostics = new DocumentPageEnvelopeMapDiagnostics(
                        source.Width,
                        source.Height,
                        Enumerable.Repeat((double)rectangleBounds.Top, source.Width).ToArray(),
                        Enumerable.Repeat((double)(rectangleBounds.Bottom - 1), source.Width).ToArray(),
                        Enumerable.Repeat((double)rectangleBounds.Left, source.Height).ToArray(),
                        Enumerable.Repeat((double)(rectangleBounds.Right - 1), source.Height).ToArray());
                    applied = true;
                    diagnosticReason =
                        "Applied:VerifiedRectangleCrop:" +
                        rectangleDiagnostic +
                        ";primaryShape=" + candidateShapeDiagnostic +
                        ";protected=" + textSafeShapeDiagnostic;
                    // The crop is cloned because the using declaration disposes rectangleCrop when
                    // the method returns.
                    return rectangleCrop.Clone();
                }

                // A failed rectangle appends its reason so the later fallback message lists every
                // attempt.
                textSafeShapeDiagnostic =
                    textSafeShapeDiagnostic + ";rectangle=" + rectangleDiagnostic;
            }

            // Reached only when the primary, protected and rectangle attempts all failed or were
            // unavailable.
            if (!candidateShapeSafe)
            {
                if (isolationCandidate is not null)
                {
                    applied = true;
                    diagnosticReason =
                        "AppliedIsolationFallback:UnsafeComposedShape:" +
                        $"primary={candidateShapeDiagnostic};" +
                        $"protected={textSafeShapeDiagnostic};" +
                        $"isolation={isolationDiagnostic}";
                    return isolationCandidate.Clone();
                }

                diagnosticReason =
                    "UnsafeComposedShape:" +
                    $"primary={candidateShapeDiagnostic};" +
                    $"protected={textSafeShapeDiagnostic};" +
                    $"isolation={isolationDiagnostic}";
                return source.Clone();
            }

            using var composedRemapped =
                new Mat();
            // The single final resampling uses Lanczos4, which keeps more detail than the cubic
            // pass that served only verification.
            Cv2.Remap(
                source,
                composedRemapped,
                inversePartialMapX,
                inversePartialMapY,
                InterpolationFlags.Lanczos4,
                BorderTypes.Constant,
                Scalar.White);

        // Sharpen the remapped page with a gentle unsharp mask.
        using var blurred = new Mat();
        // Sigma 1.0 with a kernel size derived by OpenCV; Reflect101 avoids dark or white halos at
        // the image border.
        Cv2.GaussianBlur(composedRemapped, blurred, new Size(0, 0), 1.0, 0.0, BorderTypes.Reflect101);

        // Not in a using declaration: on success it is returned to the caller, and every other
        // path disposes it explicitly.
        var sharpened = new Mat();
        // Computes 1.02 * page - 0.02 * blur, which adds 2% of the local high-frequency detail; a
        // pixel of 200 whose blurred value is 190 becomes 200.2.
        Cv2.AddWeighted(composedRemapped, 1.02, blurred, -0.02, 0.0, sharpened);

        DocumentGeometryQuality beforeGeometry;
        DocumentGeometryQuality afterGeometry;
        ReliableTextEvidence beforeText;
        ReliableTextEvidence afterText;
        // Both images are analysed the same way; if any analysis throws, including on
        // cancellation, sharpened is disposed before the exception propagates.
        try
        {
            beforeGeometry = DocumentGeometryQualityEvaluator.Analyze(
                source,
                cancellationToken);
            afterGeometry = DocumentGeometryQualityEvaluator.Analyze(
                sharpened,
                cancellationToken);
            beforeText = MeasureReliableTextEvidence(source, cancellationToken);
            afterText = MeasureReliableTextEvidence(sharpened, cancellationToken);
        }
        catch
        {
            sharpened.Dispose();
            throw;
        }

        // Requires at least four lines before, and the warp to keep at least 86% of the lines, 97%
        // of the ink, 95% of the weighted coverage and 90% of the total line width.
        var textEvidenceRetained = RetainsReliableTextEvidence(
            beforeText,
            afterText);
        // The warped page must show paper in all four corner squares, so the warp has not pulled
        // background into view.
        var paperCornersRetained = HasCompletePaperCorners(sharpened);
        // When the source already had reliable lines, the warp must keep them, keep the text
        // evidence, clip no more lines at the sides, and raise median curvature by at most 0.015
        // and 95th-percentile curvature by at most 0.025. Without reliable lines before, the warp
        // must produce them, with at least four lines, 70% weighted coverage and no side-clipped
        // lines.
        var contentImproved =
            beforeGeometry.HasReliableTextLines
                ? afterGeometry.HasReliableTextLines &&
                    textEvidenceRetained &&
                    afterGeometry.SideClippedLineCount <= beforeGeometry.SideClippedLineCount &&
                    afterGeometry.MedianNormalizedCurvature <=
                        beforeGeometry.MedianNormalizedCurvature + 0.015 &&
                    afterGeometry.P95NormalizedCurvature <=
                        beforeGeometry.P95NormalizedCurvature + 0.025
                : afterGeometry.HasReliableTextLines &&
                    afterText.LineCount >= 4 &&
                    afterText.WeightedHorizontalCoverage >= 0.70 &&
                    afterGeometry.SideClippedLineCount == 0;
        // Sharpness constrains only pages that had reliable lines and measurable sharpness; then
        // the warp must keep at least 65% of it, so a ratio of 0.60 rejects while 0.70 passes.
        var sharpnessRetained =
            beforeGeometry.HasReliableTextLines == false ||
            beforeGeometry.Sharpness <= 0.0001 ||
            afterGeometry.Sharpness / beforeGeometry.Sharpness >= 0.65;
        if (!contentImproved || !sharpnessRetained || !paperCornersRetained)
        {
            // These retention ratios feed only the reason string; the Max guards keep an empty
            // before-measurement from dividing by zero.
            var textInkRetention = afterText.InkPixels /
                Math.Max(1.0, beforeText.InkPixels);
            var textCoverageRetention =
                afterText.WeightedHorizontalCoverage /
                Math.Max(0.0001, beforeText.WeightedHorizontalCoverage);
            diagnosticReason =
                $"ContentGate:" +
                $"lines={beforeGeometry.ReliableLineCount}->{afterGeometry.ReliableLineCount};" +
                $"side={beforeGeometry.SideClippedLineCount}->{afterGeometry.SideClippedLineCount};" +
                $"curve={beforeGeometry.MedianNormalizedCurvature.ToString("F4", CultureInfo.InvariantCulture)}/" +
                $"{beforeGeometry.P95NormalizedCurvature.ToString("F4", CultureInfo.InvariantCulture)}->" +
                $"{afterGeometry.MedianNormalizedCurvature.ToString("F4", CultureInfo.InvariantCulture)}/" +
                $"{afterGeometry.P95NormalizedCurvature.ToString("F4", CultureInfo.InvariantCulture)};" +
                $"textInk={textInkRetention.ToString("F4", CultureInfo.InvariantCulture)};" +
                $"textCoverage={textCoverageRetention.ToString("F4", CultureInfo.InvariantCulture)};" +
                $"paperCorners={paperCornersRetained};" +
                $"sharp={beforeGeometry.Sharpness.ToString("F2", CultureInfo.InvariantCulture)}->" +
                $"{afterGeometry.Sharpness.ToString("F2", CultureInfo.InvariantCulture)};" +
                $"bounds={beforeGeometry.ForegroundBounds}->{afterGeometry.ForegroundBounds}";
            // Outside diagnostics, a rejected warp still gives way to the isolation fallback when
            // one exists.
            if (isolationCandidate is not null &&
                !returnRejectedCandidate)
            {
                sharpened.Dispose();
                applied = true;
                diagnosticReason =
                    "AppliedIsolationFallback:RejectedRemapContentGate;" +
                    $"isolation={isolationDiagnostic}";
                return isolationCandidate.Clone();
            }

            // Diagnostics receive the rejected warp itself, with applied false, so it can be
            // inspected alongside the content-gate reason.
            if (returnRejectedCandidate)
            {
                return sharpened;
            }

            sharpened.Dispose();
            return source.Clone();
        }

        // Success: the sharpened composed warp is returned, and the reason records both Jacobian
        // ranges, both adjacent deltas and the line counts.
        applied = true;
        diagnosticReason =
            $"Applied:jacobian={minimumJacobian.ToString("F4", CultureInfo.InvariantCulture)}.." +
            $"{maximumJacobian.ToString("F4", CultureInfo.InvariantCulture)};" +
            $"dx={maximumAdjacentDelta.ToString("F4", CultureInfo.InvariantCulture)};" +
            $"sideJacobian={minimumSideJacobian.ToString("F4", CultureInfo.InvariantCulture)}.." +
            $"{maximumSideJacobian.ToString("F4", CultureInfo.InvariantCulture)};" +
            $"dy={maximumSideDelta.ToString("F4", CultureInfo.InvariantCulture)};" +
            $"lines={beforeGeometry.ReliableLineCount}->{afterGeometry.ReliableLineCount}";
        return sharpened;
    }

    /// <summary>
    /// Builds the same paper mask and central component as the first stages of TryApplyCore and
    /// scales it to source size with nearest-neighbour sampling. When no component qualifies it
    /// returns an all-black source-size mask; either way the caller owns the result.
    /// </summary>
    internal static Mat CreateVerifiedPaperMaskForDiagnostics(Mat source)
    {
        ArgumentNullException.ThrowIfNull(source);

        using var analysis = ResizeForAnalysis(source, out _);
        using var mask = CreatePaperMask(analysis);
        if (!TrySelectPaperComponent(mask, out var component) || component is null)
        {
            return new Mat(source.Height, source.Width, MatType.CV_8UC1, Scalar.Black);
        }

        using var ownedComponent = component;
        var scaledMask = new Mat();
        Cv2.Resize(
            ownedComponent,
            scaledMask,
            source.Size(),
            interpolation: InterpolationFlags.Nearest);
        return scaledMask;
    }

    private static ReliableTextEvidence MeasureReliableTextEvidence(
        Mat source,
        CancellationToken cancellationToken)
    {
        var rows = DocumentGeometryQualityEvaluator.AnalyzeRawLineMeasurements(
            source,
            cancellationToken);
        var inkPixels = rows.Sum(line => (double)line.Bounds.Width * line.Bounds.Height * line.InkFraction);
        var totalWidth = rows.Sum(line => (double)line.Bounds.Width);
        // A page without measured lines has zero total width, and coverage is set to 0 instead of
        // dividing by zero.
        var weightedCoverage = totalWidth <= 0
            ? 0
            : rows.Sum(line => line.HorizontalInkCoverage * line.Bounds.Width) / totalWidth;
        return new ReliableTextEvidence(
            rows.Count,
            inkPixels,
            totalWidth,
            weightedCoverage);
    }

    /// <summary>
    /// Returns false outright when the reference has fewer than four lines or almost no ink or
    /// width, so evidence can never count as retained from an empty start.
    /// </summary>
    private static bool RetainsReliableTextEvidence(
        ReliableTextEvidence before,
        ReliableTextEvidence after)
    {
        if (before.LineCount < 4 ||
            before.InkPixels <= 1.0 ||
            before.TotalWidth <= 1.0)
        {
            return false;
        }

        // With 10 lines before, 9 after gives 0.9 and passes, while 8 after gives 0.8 and fails
        // the 0.86 limit.
        var lineRetention = after.LineCount / (double)before.LineCount;
        var inkRetention = after.InkPixels / before.InkPixels;
        var coverageRetention = after.WeightedHorizontalCoverage /
            Math.Max(0.0001, before.WeightedHorizontalCoverage);
        var widthRetention = after.TotalWidth / before.TotalWidth;
        return lineRetention >= 0.86 &&
            inkRetention >= 0.97 &&
            coverageRetention >= 0.95 &&
            widthRetention >= 0.90;
    }

    /// <summary>
    /// Measures paper coverage in four square corner windows of a fresh paper mask of the image.
    /// </summary>
    private static bool HasCompletePaperCorners(Mat source)
    {
        using var mask = CreatePaperMask(source);
        // Corner size is one thirtieth of the shorter side, clamped to 6..42 pixels; a 1200x1600
        // page uses 40-pixel squares.
        var inset = Math.Clamp(Math.Min(mask.Width, mask.Height) / 30, 6, 42);
        Rect[] cornerRectangles =
        [
            new(0, 0, inset, inset),
            new(mask.Width - inset, 0, inset, inset),
            new(0, mask.Height - inset, inset, inset),
            new(mask.Width - inset, mask.Height - inset, inset, inset),
        ];
        foreach (var rectangle in cornerRectangles)
        {
            // Each square is a view into the mask, so counting nonzero pixels needs no copy.
            using var corner = new Mat(mask, rectangle);
            var coverage = Cv2.CountNonZero(corner) / Math.Max(
                1.0,
                (double)rectangle.Width * rectangle.Height);
            // Any corner under 72% paper fails the whole test.
            if (coverage < 0.72)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Builds an image that keeps the page pixels inside the measured top, bottom, left and right
    /// edges and replaces everything outside with smoothed paper tone extended from inside the
    /// page. On success it also returns the source-size page mask and the side edges; on failure
    /// both outs stay null and the reason names the failed step.
    /// </summary>
    private static Mat? TryCreateShapePreservingIsolationCandidate(
        Mat source,
        Mat analysis,
        Mat analysisComponent,
        IReadOnlyList<double> sourceTop,
        IReadOnlyList<double> sourceBottom,
        out Mat? verifiedIsolationMask,
        out DocumentPageSideEnvelope? verifiedSideEnvelope,
        out string diagnosticReason,
        CancellationToken cancellationToken)
    {
        verifiedIsolationMask = null;
        verifiedSideEnvelope = null;
        diagnosticReason = "NotStarted";
        // Isolation keeps the source pair of vertical paper edges. It does not
        // repair a bowed edge by itself; the isolated page may then receive a
        // normal bounded remap.
        if (!TryMeasureRightPaperSurfaceBreak(
                analysis,
                out var analysisRight,
                cancellationToken))
        {
            diagnosticReason = "RightSurfaceBreakNotMeasured";
            return null;
        }

        // The left edge has three sources in order: the colour-contrast search, the left boundary
        // of the central paper component, and finally the image border when the leftmost strip is
        // neutral paper.
        var leftMeasured = TryMeasureLeftPaperSurfaceBreak(
            analysis,
            out var analysisLeft,
            out var leftDiagnostic,
            cancellationToken);
        var leftSource = leftMeasured ? "gradient" : "component";
        // The component fallback writes its own analysisLeft even when it fails, so the
        // neutral-border case below overwrites every entry with 0.
        if (!leftMeasured &&
            !TryMeasureComponentLeftEdge(analysisComponent, out analysisLeft))
        {
            // A neutral, bright leftmost strip means the paper runs to the image edge, so the left
            // edge is taken as column 0.
            if (!HasNeutralPaperLeftBorder(analysis))
            {
                diagnosticReason = "LeftSurfaceBreakNotMeasured:" + leftDiagnostic;
                return null;
            }

            leftSource = "neutral-border";
            Array.Fill(analysisLeft, 0.0);
        }

        // Every reliable line must lie at least 2 pixels inside both side edges at its top, middle
        // and bottom rows, stricter than the 2-pixel slack allowed for the top and bottom
        // envelope.
        if (!ContainsReliableTextInsideSideEdges(
                analysis,
                analysisLeft,
                analysisRight))
        {
            diagnosticReason = "ReliableTextOutsideSideEdges";
            return null;
        }

        // Source-over-analysis width ratio; side edges are column coordinates, so they scale by
        // width while top and bottom were scaled by height.
        var sourceToAnalysis = (double)source.Width / analysis.Width;
        var sourceLeft = ResampleVertical(analysisLeft, source.Height, sourceToAnalysis);
        var sourceRight = ResampleVertical(analysisRight, source.Height, sourceToAnalysis);
        using var isolationToneMask = new Mat(
            source.Height,
            source.Width,
            MatType.CV_8UC1,
            Scalar.Black);

        // A pixel joins the page mask only when it lies between the side edges of its row and
        // between the top and bottom of its column; Ceiling and Floor keep fractional edges on the
        // inner side.
        for (var y = 0; y < source.Height; y++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var minimumX = Math.Clamp((int)Math.Ceiling(sourceLeft[y]), 0, source.Width - 1);
            var maximumX = Math.Clamp((int)Math.Floor(sourceRight[y]), 0, source.Width - 1);
            for (var x = minimumX; x <= maximumX; x++)
            {
                if (y < Math.Ceiling(sourceTop[x]) ||
                    y > Math.Floor(sourceBottom[x]))
                {
                    continue;
                }

                isolationToneMask.Set<byte>(y, x, 255);
            }
        }

        // Combines evaluator lines with morphologically found lines; Distinct removes rectangles
        // found by both.
        var reliableBounds =
            DocumentGeometryQualityEvaluator.AnalyzeRawLineMeasurements(
                    analysis,
                    cancellationToken)
                .Select(line => line.Bounds)
                .Concat(FindReliableTextBoundsForContainment(analysis))
                .Distinct()
                .ToArray();

        var scaleX = (double)source.Width / analysis.Width;
        var scaleY = (double)source.Height / analysis.Height;
        // Each line box, scaled to source pixels and rounded outward, must lie entirely inside the
        // page mask; fewer than four lines also fails.
        if (reliableBounds.Length < 4 ||
            reliableBounds.Any(line =>
        {
            var boundsOnSourceScale = new Rect(
                Math.Clamp((int)Math.Floor(line.X * scaleX), 0, source.Width - 1),
                Math.Clamp((int)Math.Floor(line.Y * scaleY), 0, source.Height - 1),
                Math.Max(1, (int)Math.Ceiling(line.Width * scaleX)),
                Math.Max(1, (int)Math.Ceiling(line.Height * scaleY)));
            return !IsSolid(isolationToneMask, boundsOnSourceScale);
        }))
        {
            diagnosticReason = reliableBounds.Length < 4
                ? $"ReliableBounds={reliableBounds.Length}"
                : "ReliableBoundsOutsideIsolationMask";
            return null;
        }

        // The canvas first holds extended paper tone everywhere, then the source is copied through
        // the page mask, so only the outside keeps the synthetic fill.
        var isolationCanvas = CreateExtendedPaperCanvas(
            source,
            sourceTop,
            sourceBottom,
            sourceLeft,
            sourceRight,
            cancellationToken);
        source.CopyTo(isolationCanvas, isolationToneMask);
        // Text detection reruns on the composed image, and four or more lines must still be found
        // there.
        var isolatedTextBounds = FindReliableTextBoundsForContainment(isolationCanvas);
        if (isolatedTextBounds.Count < 4)
        {
            diagnosticReason = $"CandidateReliableBounds={isolatedTextBounds.Count}";
            isolationCanvas.Dispose();
            return null;
        }
        // The mask is cloned because isolationToneMask is disposed when this method returns.
        verifiedIsolationMask = isolationToneMask.Clone();
        verifiedSideEnvelope = new DocumentPageSideEnvelope(sourceLeft, sourceRight);
        diagnosticReason =
            $"Accepted:bounds={reliableBounds.Length}->{isolatedTextBounds.Count};" +
            $"left={leftSource}({leftDiagnostic})";
        return isolationCanvas;
    }

    /// <summary>
    /// Non-BGR 8-bit inputs get a plain white canvas. Otherwise each pixel copies the blurred
    /// colour of a point inside the page shrunk by sideMargin, found by clamping its column to the
    /// row's limits, its row to that column's limits, then its column again to the new row's
    /// limits.
    /// </summary>
    private static Mat CreateExtendedPaperCanvas(
        Mat source,
        IReadOnlyList<double> top,
        IReadOnlyList<double> bottom,
        IReadOnlyList<double> left,
        IReadOnlyList<double> right,
        CancellationToken cancellationToken)
    {
        if (source.Type() != MatType.CV_8UC3)
        {
            return new Mat(source.Height, source.Width, source.Type(), Scalar.White);
        }

        // A sigma of 8 spreads paper tone smoothly, so individual ink strokes near the edge are
        // not copied into the fill.
        using var smoothed = new Mat();
        Cv2.GaussianBlur(
            source,
            smoothed,
            new Size(0, 0),
            8.0,
            0,
            BorderTypes.Reflect101);
        var canvas = new Mat(source.Height, source.Width, source.Type());
        // Inset from the page edges so the fill samples paper rather than the edge itself; a
        // 1400x1000 image uses 1000/45 = 22 pixels, within the 10..28 clamp.
        var sideMargin = Math.Clamp(
            Math.Min(source.Width, source.Height) / 45,
            10,
            28);
        for (var y = 0; y < source.Height; y++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            for (var x = 0; x < source.Width; x++)
            {
                var sampledY = y;
                var sampledX = Math.Clamp(
                    x,
                    Math.Clamp(
                        (int)Math.Ceiling(left[sampledY]) + sideMargin,
                        0,
                        source.Width - 1),
                    Math.Clamp(
                        (int)Math.Floor(right[sampledY]) - sideMargin,
                        0,
                        source.Width - 1));
                sampledY = Math.Clamp(
                    sampledY,
                    Math.Clamp(
                        (int)Math.Ceiling(top[sampledX]) + sideMargin,
                        0,
                        source.Height - 1),
                    Math.Clamp(
                        (int)Math.Floor(bottom[sampledX]) - sideMargin,
                        0,
                        source.Height - 1));
                sampledX = Math.Clamp(
                    sampledX,
                    Math.Clamp(
                        (int)Math.Ceiling(left[sampledY]) + sideMargin,
                        0,
                        source.Width - 1),
                    Math.Clamp(
                        (int)Math.Floor(right[sampledY]) - sideMargin,
                        0,
                        source.Width - 1));
                canvas.Set(y, x, smoothed.At<Vec3b>(sampledY, sampledX));
            }
        }

        return canvas;
    }

    /// <summary>
    /// Finds the right paper edge per row by scanning rightward from beyond the text for the first
    /// local peak of colour contrast. Rows without a peak are interpolated, and the curve is
    /// median-smoothed, fitted with a robust quadratic and moved inward. It fails when too few rows
    /// respond, the fit is rejected, or the median edge lies left of 70% of the width.
    /// </summary>
    internal static bool TryMeasureRightPaperSurfaceBreak(
        Mat source,
        out double[] right,
        CancellationToken cancellationToken,
        bool useRobustTextEnvelope = false)
    {
        right = new double[source.Height];
        var reliableBounds = useRobustTextEnvelope
            ? FindReliableTextBoundsForSurfaceSearch(
                source,
                cancellationToken)
            : DocumentGeometryQualityEvaluator.AnalyzeRawLineMeasurements(
                    source,
                    cancellationToken)
                .Select(line => line.Bounds)
                .Concat(FindReliableTextBoundsForContainment(source))
                .Distinct()
                .ToArray();
        if (reliableBounds.Length < 4)
        {
            return false;
        }

        // The default takes the rightmost text box; robust mode takes the 82nd percentile so a few
        // stray boxes far right do not push the search off the page.
        var textRight = useRobustTextEnvelope
            ? CoordinatePercentile(reliableBounds.Select(line => line.Right), 0.82)
            : reliableBounds.Max(line => line.Right);
        // The scan starts at 68% of the width or 5% past the text, whichever is further right;
        // with width 1400 and text ending at 1100 it starts at max(952, 1170) = 1170.
        var searchStart = Math.Max(
            (int)Math.Ceiling(source.Width * 0.68),
            textRight + (int)Math.Ceiling(source.Width * 0.05));
        // Sampling radius is the shorter side over 180, clamped to 4..8; a 1400x1000 image uses 5.
        var radius = Math.Clamp(Math.Min(source.Width, source.Height) / 180, 4, 8);
        // The scan needs room for the radius and the peak neighbours before the right border, so a
        // start within radius + 3 columns of it fails.
        if (searchStart >= source.Width - radius - 3)
        {
            return false;
        }

        using var lab = new Mat();
        using var hsv = new Mat();
        Cv2.CvtColor(source, lab, ColorConversionCodes.BGR2Lab);
        Cv2.CvtColor(source, hsv, ColorConversionCodes.BGR2HSV);
        using var smoothLab = new Mat();
        using var smoothHsv = new Mat();
        // Blurring both colour spaces with sigma 4 suppresses paper texture and single ink pixels
        // before differences are taken.
        Cv2.GaussianBlur(lab, smoothLab, new Size(0, 0), 4.0, 0, BorderTypes.Reflect101);
        Cv2.GaussianBlur(hsv, smoothHsv, new Size(0, 0), 4.0, 0, BorderTypes.Reflect101);

        var valid = new bool[source.Height];
        for (var y = 0; y < source.Height; y++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Scores are kept for three consecutive columns: bestScore two back, previousScore one
            // back and currentScore here. A peak is the middle one when it is at least 10 and no
            // lower than either neighbour.
            var bestScore = SurfaceBreakScore(smoothLab, smoothHsv, y, searchStart, radius);
            var previousScore = SurfaceBreakScore(
                smoothLab,
                smoothHsv,
                y,
                searchStart + 1,
                radius);
            for (var x = searchStart + 2; x < source.Width - radius - 1; x++)
            {
                var currentScore = SurfaceBreakScore(smoothLab, smoothHsv, y, x, radius);
                if (previousScore >= 10.0 &&
                    previousScore >= bestScore &&
                    previousScore >= currentScore)
                {
                    // The peak column is inside the white paper immediately to the left
                    // of the adjacent black region. Keep the local crop on the paper.
                    right[y] = x - 1;
                    // x - 1 is the peak column itself.
                    valid[y] = true;
                    break;
                }

                bestScore = previousScore;
                previousScore = currentScore;
            }
        }

        // At least 58% of rows need a peak; with 1000 rows, 579 found rows fail and 580 pass.
        if (valid.Count(value => value) < source.Height * 0.58)
        {
            return false;
        }

        FillMissing(right, valid);
        // Median smoothing with radius height/100, clamped to 7..25, removes isolated false peaks.
        Smooth(right, Math.Clamp(source.Height / 100, 7, 25));
        var rawRight = (double[])right.Clone();
        if (!TryFitRobustEnvelope(
                right,
                source.Width,
                out var envelopeFit,
                useRobustTextEnvelope))
        {
            return false;
        }
        var robustCurveThreshold = Math.Clamp(Math.Min(source.Width, source.Height) / 300, 3, 6);
        var robustResidualLimit =
            Math.Max(8.0, source.Width * 0.012) * 2.0;
        for (var y = 0; y < right.Length; y++)
        {
            // Normally the edge is the smaller of measured and fitted column, the one further
            // inside the page. In robust mode, a measurement more than twice the fit limit away
            // from the fit counts as an outlier and the fit is used instead.
            var protectedRight = useRobustTextEnvelope &&
                Math.Abs(rawRight[y] - envelopeFit[y]) > robustResidualLimit
                    ? envelopeFit[y]
                    : Math.Min(rawRight[y], envelopeFit[y]);
            // The inward shift is the shorter side over 300, clamped to 3..6 pixels; the clamp
            // keeps the edge between the search start and two columns before the border.
            right[y] = Math.Clamp(
                protectedRight - robustCurveThreshold,
                searchStart,
                source.Width - 2);
        }
        var sorted = right.OrderBy(value => value).ToArray();
        return sorted[sorted.Length / 2] >= source.Width * 0.70;
    }

    /// <summary>
    /// Mirror of the right-edge search: it scans leftward from inside the page for the first
    /// contrast peak, interpolates, smooths and fits the same way, then moves the edge rightward.
    /// It fails when the median edge lies right of 30% of the width, and the reason string records
    /// counts and positions.
    /// </summary>
    internal static bool TryMeasureLeftPaperSurfaceBreak(
        Mat source,
        out double[] left,
        out string diagnosticReason,
        CancellationToken cancellationToken,
        bool useRobustTextEnvelope = false)
    {
        left = new double[source.Height];
        diagnosticReason = "NotStarted";
        var reliableBounds = useRobustTextEnvelope
            ? FindReliableTextBoundsForSurfaceSearch(
                source,
                cancellationToken)
            : DocumentGeometryQualityEvaluator.AnalyzeRawLineMeasurements(
                    source,
                    cancellationToken)
                .Select(line => line.Bounds)
                .Concat(FindReliableTextBoundsForContainment(source))
                .Distinct()
                .ToArray();
        if (reliableBounds.Length < 4)
        {
            diagnosticReason = $"ReliableBounds={reliableBounds.Length}";
            return false;
        }

        // The default takes the leftmost text box; robust mode takes the 18th percentile.
        var textLeft = useRobustTextEnvelope
            ? CoordinatePercentile(reliableBounds.Select(line => line.X), 0.18)
            : reliableBounds.Min(line => line.X);
        // The scan starts at 32% of the width or 5% left of the text, whichever is further left;
        // text starting at 150 on a 1400 width gives min(448, 80) = 80.
        var searchStart = Math.Min(
            (int)Math.Floor(source.Width * 0.32),
            textLeft - (int)Math.Ceiling(source.Width * 0.05));
        var radius = Math.Clamp(Math.Min(source.Width, source.Height) / 180, 4, 8);
        // The search must run from the inside of the page toward its outer
        // side surface. Starting at x == 0 would compare two pixels outside
        // the page and can derive a non-existent left boundary from white
        // padding.
        if (searchStart <= radius + 3)
        {
            diagnosticReason = $"SearchStart={searchStart};radius={radius}";
            return false;
        }

        using var lab = new Mat();
        using var hsv = new Mat();
        Cv2.CvtColor(source, lab, ColorConversionCodes.BGR2Lab);
        Cv2.CvtColor(source, hsv, ColorConversionCodes.BGR2HSV);
        using var smoothLab = new Mat();
        using var smoothHsv = new Mat();
        Cv2.GaussianBlur(lab, smoothLab, new Size(0, 0), 4.0, 0, BorderTypes.Reflect101);
        Cv2.GaussianBlur(hsv, smoothHsv, new Size(0, 0), 4.0, 0, BorderTypes.Reflect101);

        var valid = new bool[source.Height];
        for (var y = 0; y < source.Height; y++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var bestScore = SurfaceBreakScore(
                smoothLab,
                smoothHsv,
                y,
                searchStart,
                radius,
                pageInteriorOnLeft: false);
            var previousScore = SurfaceBreakScore(
                smoothLab,
                smoothHsv,
                y,
                searchStart - 1,
                radius,
                pageInteriorOnLeft: false);
            // Scans toward column 0, stopping before the radius would reach past the border; the
            // three-score peak rule is the right-edge one mirrored.
            for (var x = searchStart - 2; x > radius; x--)
            {
                var currentScore = SurfaceBreakScore(
                    smoothLab,
                    smoothHsv,
                    y,
                    x,
                    radius,
                    pageInteriorOnLeft: false);
                if (previousScore >= 10.0 &&
                    previousScore >= bestScore &&
                    previousScore >= currentScore)
                {
                    // The peak column is inside the white paper immediately to the right
                    // of the adjacent black region. Keep the local crop on the paper.
                    left[y] = x + 1;
                    // x + 1 is the peak column.
                    valid[y] = true;
                    break;
                }

                bestScore = previousScore;
                previousScore = currentScore;
            }
        }

        var validRows = valid.Count(value => value);
        if (validRows < source.Height * 0.58)
        {
            diagnosticReason =
                $"Valid={validRows}/{source.Height};searchStart={searchStart}";
            return false;
        }

        FillMissing(left, valid);
        Smooth(left, Math.Clamp(source.Height / 100, 7, 25));
        var rawLeft = (double[])left.Clone();
        if (!TryFitRobustEnvelope(
                left,
                source.Width,
                out var envelopeFit,
                useRobustTextEnvelope))
        {
            diagnosticReason =
                $"FitRejected;valid={validRows}/{source.Height};searchStart={searchStart}";
            return false;
        }
        var robustCurveThreshold = Math.Clamp(Math.Min(source.Width, source.Height) / 300, 3, 6);
        var robustResidualLimit =
            Math.Max(8.0, source.Width * 0.012) * 2.0;
        for (var y = 0; y < left.Length; y++)
        {
            // The larger of measured and fitted column is the inner one on the left side; robust
            // mode substitutes the fit for outliers, as on the right.
            var protectedLeft = useRobustTextEnvelope &&
                Math.Abs(rawLeft[y] - envelopeFit[y]) > robustResidualLimit
                    ? envelopeFit[y]
                    : Math.Max(rawLeft[y], envelopeFit[y]);
            // After the inward shift the edge is kept between column 1 and the search start.
            left[y] = Math.Clamp(
                protectedLeft + robustCurveThreshold,
                1,
                searchStart);
        }
        var sorted = left.OrderBy(value => value).ToArray();
        var median = sorted[sorted.Length / 2];
        diagnosticReason =
            $"Valid={validRows}/{source.Height};" +
            $"median={median:F2};" +
            $"searchStart={searchStart}";
        // The median must lie within the left 30% of the width.
        return median <= source.Width * 0.30;
    }

    /// <summary>
    /// Measures top and bottom paper edges together per column with the row-wise contrast search,
    /// using only paper-backed, line-height text boxes to place the search starts. Both curves are
    /// fitted robustly, moved inward and slope-limited, and they must neither cross nor leave the
    /// outer 30% bands.
    /// </summary>
    internal static bool TryMeasureHorizontalPaperSurfaceBreaks(
        Mat source,
        out double[] top,
        out double[] bottom,
        CancellationToken cancellationToken)
    {
        top = new double[source.Width];
        bottom = new double[source.Width];
        // Wide boxes touching the top or bottom of the image are page edges, not text, and would
        // pin the search start to the border.
        var reliableBounds = FindReliableTextBoundsForSurfaceSearch(source, cancellationToken)
            .Where(bounds => !IsRectifiedHorizontalPageEdge(bounds, source.Size()))
            .ToArray();
        if (reliableBounds.Length < 4)
        {
            return false;
        }

        // Side-edge detritus may protrude vertically, so only line-scale
        // heights contribute to the protected cap/baseline band.
        var representativeHeights = reliableBounds
            .Select(bounds => bounds.Height)
            .OrderBy(value => value)
            .ToArray();
        // The median box height stands for a text line; the cap is 2.8 times it but at most 4% of
        // the height and never below 12. With height 1000 and median 18 the cap is min(40, 50.4) =
        // 40.
        var representativeHeight = representativeHeights[representativeHeights.Length / 2];
        var maximumLineHeight = Math.Max(
            12.0,
            Math.Min(source.Height * 0.04, representativeHeight * 2.8));
        reliableBounds = reliableBounds
            .Where(bounds => bounds.Height <= maximumLineHeight)
            .ToArray();
        if (reliableBounds.Length < 4)
        {
            return false;
        }

        // Percentiles rather than extremes keep a stray box near a margin from moving the search
        // start; 12% is taken from the tops and 88% from the bottoms.
        var textTop = CoordinatePercentile(reliableBounds.Select(bounds => bounds.Y), 0.12);
        var textBottom = CoordinatePercentile(reliableBounds.Select(bounds => bounds.Bottom), 0.88);
        var radius = Math.Clamp(Math.Min(source.Width, source.Height) / 180, 4, 8);
        // The searches start at least 4% of the height beyond the text, and no nearer the middle
        // than 34% and 66% of the height.
        var captureMargin = (int)Math.Ceiling(source.Height * 0.04);
        var topSearchStart = Math.Min(
            (int)Math.Floor(source.Height * 0.34),
            textTop - captureMargin);
        var bottomSearchStart = Math.Max(
            (int)Math.Ceiling(source.Height * 0.66),
            textBottom + captureMargin);
        // Rejects when either start is too close to its border for the radius or the two starts
        // meet.
        if (topSearchStart <= radius + 3 ||
            bottomSearchStart >= source.Height - radius - 3 ||
            topSearchStart >= bottomSearchStart)
        {
            return false;
        }

        using var lab = new Mat();
        using var hsv = new Mat();
        Cv2.CvtColor(source, lab, ColorConversionCodes.BGR2Lab);
        Cv2.CvtColor(source, hsv, ColorConversionCodes.BGR2HSV);
        using var smoothLab = new Mat();
        using var smoothHsv = new Mat();
        Cv2.GaussianBlur(lab, smoothLab, new Size(0, 0), 4.0, 0, BorderTypes.Reflect101);
        Cv2.GaussianBlur(hsv, smoothHsv, new Size(0, 0), 4.0, 0, BorderTypes.Reflect101);

        var topValid = new bool[source.Width];
        var bottomValid = new bool[source.Width];
        // Per column, the top search climbs from topSearchStart toward row 0 and the bottom search
        // descends from bottomSearchStart toward the last row, each taking the first contrast
        // peak.
        for (var x = 0; x < source.Width; x++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Scores at the start row and one row further out seed the three-score peak test, as
            // in the side searches.
            var bestScore = HorizontalSurfaceBreakScore(
                smoothLab,
                smoothHsv,
                topSearchStart,
                x,
                radius,
                pageInteriorBelow: true);
            var previousScore = HorizontalSurfaceBreakScore(
                smoothLab,
                smoothHsv,
                topSearchStart - 1,
                x,
                radius,
                pageInteriorBelow: true);

            for (var y = topSearchStart - 2; y > radius; y--)
            {
                var currentScore = HorizontalSurfaceBreakScore(
                    smoothLab,
                    smoothHsv,
                    y,
                    x,
                    radius,
                    pageInteriorBelow: true);
                if (previousScore >= 10.0 &&
                    previousScore >= bestScore &&
                    previousScore >= currentScore)
                {
                    // y + 1 is the peak row.
                    top[x] = y + 1;
                    topValid[x] = true;
                    break;
                }

                bestScore = previousScore;
                previousScore = currentScore;
            }

            bestScore = HorizontalSurfaceBreakScore(
                smoothLab,
                smoothHsv,
                bottomSearchStart,
                x,
                radius,
                pageInteriorBelow: false);
            previousScore = HorizontalSurfaceBreakScore(
                smoothLab,
                smoothHsv,
                bottomSearchStart + 1,
                x,
                radius,
                pageInteriorBelow: false);
            for (var y = bottomSearchStart + 2; y < source.Height - radius - 1; y++)
            {
                var currentScore = HorizontalSurfaceBreakScore(
                    smoothLab,
                    smoothHsv,
                    y,
                    x,
                    radius,
                    pageInteriorBelow: false);
                if (previousScore >= 10.0 &&
                    previousScore >= bestScore &&
                    previousScore >= currentScore)
                {
                    // y - 1 is the peak row.
                    bottom[x] = y - 1;
                    bottomValid[x] = true;
                    break;
                }

                bestScore = previousScore;
                previousScore = currentScore;
            }
        }

        // Each edge needs a peak in at least 58% of columns.
        if (topValid.Count(value => value) < source.Width * 0.58 ||
            bottomValid.Count(value => value) < source.Width * 0.58)
        {
            return false;
        }

        FillMissing(top, topValid);
        FillMissing(bottom, bottomValid);
        Smooth(top, Math.Clamp(source.Width / 100, 7, 25));
        Smooth(bottom, Math.Clamp(source.Width / 100, 7, 25));
        var rawTop = (double[])top.Clone();
        var rawBottom = (double[])bottom.Clone();
        // Both fits run with sparse exterior rows tolerated, so their RMSE limit is judged on the
        // best 82% of columns.
        if (!TryFitRobustEnvelope(top, source.Height, out var topFit, true) ||
            !TryFitRobustEnvelope(bottom, source.Height, out var bottomFit, true))
        {
            return false;
        }

        // For height 1000 the edges move 8 rows inward (0.8%, clamped to 6..14), and a residual
        // beyond 24 rows (twice max(8, 12)) counts as an outlier.
        var threshold = Math.Clamp(source.Height * 0.008, 6.0, 14.0);
        var residualLimit = Math.Max(8.0, source.Height * 0.012) * 2.0;
        for (var x = 0; x < source.Width; x++)
        {
            // Outliers take the fitted row; otherwise the inner of measured and fitted row is
            // kept, the larger for the top and the smaller for the bottom.
            var protectedTop = Math.Abs(rawTop[x] - topFit[x]) > residualLimit
                ? topFit[x]
                : Math.Max(rawTop[x], topFit[x]);
            var protectedBottom = Math.Abs(rawBottom[x] - bottomFit[x]) > residualLimit
                ? bottomFit[x]
                : Math.Min(rawBottom[x], bottomFit[x]);
            // Clamping keeps the top above the bottom search start and the bottom below the top
            // search start.
            top[x] = Math.Clamp(protectedTop + threshold, 1, bottomSearchStart - 1);
            bottom[x] = Math.Clamp(
                protectedBottom - threshold,
                topSearchStart + 1,
                source.Height - 2);
        }

        // Cap tails are legitimate outer-surface breaks. Treat extra crop width
        // as a local envelope change and bound only its adjacent-column slope.
        ProjectPaperSideLipschitz(top, mustStayAtOrAbove: true, maximumDerivative: 0.70);
        ProjectPaperSideLipschitz(bottom, mustStayAtOrAbove: false, maximumDerivative: 0.70);
        // Any column where the bottom is not at least two rows below the top fails.
        for (var x = 0; x < source.Width; x++)
        {
            if (bottom[x] <= top[x] + 1)
            {
                return false;
            }
        }

        var topMedian = top.OrderBy(value => value).ToArray();
        var bottomMedian = bottom.OrderBy(value => value).ToArray();
        // The median top must lie in the upper 30% and the median bottom in the lower 30% of the
        // height.
        return topMedian[topMedian.Length / 2] <= source.Height * 0.30 &&
            bottomMedian[bottomMedian.Length / 2] >= source.Height * 0.70;
    }

    /// <summary>
    /// Overload that discards the reason string.
    /// </summary>
    internal static bool TryMeasureTopPaperSurfaceBreak(
        Mat source,
        out double[] top,
        CancellationToken cancellationToken)
    {
        return TryMeasureTopPaperSurfaceBreak(
            source,
            out top,
            out _,
            cancellationToken);
    }

    /// <summary>
    /// Top-edge-only variant with diagnostics. It places the search above the highest line-height
    /// text box and uses a larger inward shift, and when the quadratic fit is rejected it may keep
    /// a smoothed measured edge instead, provided almost every column found a peak.
    /// </summary>
    internal static bool TryMeasureTopPaperSurfaceBreak(
        Mat source,
        out double[] top,
        out string diagnosticReason,
        CancellationToken cancellationToken)
    {
        top = new double[source.Width];
        diagnosticReason = "NotStarted";
        // Only line-scale heights contribute to the robust vertical band.
        var reliableBounds = FindReliableTextBoundsForSurfaceSearch(source, cancellationToken)
            .Where(bounds => !IsRectifiedHorizontalPageEdge(bounds, source.Size()))
            .ToArray();
        if (reliableBounds.Length < 4)
        {
            diagnosticReason = $"ReliableBounds={reliableBounds.Length}";
            return false;
        }

        var representativeHeights = reliableBounds
            .Select(bounds => bounds.Height)
            .OrderBy(value => value)
            .ToArray();
        var representativeHeight = representativeHeights[representativeHeights.Length / 2];
        var maximumLineHeight = Math.Max(
            12.0,
            Math.Min(source.Height * 0.04, representativeHeight * 2.8));
        reliableBounds = reliableBounds
            .Where(bounds => bounds.Height <= maximumLineHeight)
            .ToArray();
        if (reliableBounds.Length < 4)
        {
            diagnosticReason =
                $"HeightFilteredBounds={reliableBounds.Length};" +
                $"medianHeight={representativeHeight}";
            return false;
        }

        // Unlike the two-sided search, this uses the highest text box rather than a percentile, so
        // the search always starts above every kept line.
        var textTop = reliableBounds.Min(bounds => bounds.Y);
        var radius = Math.Clamp(Math.Min(source.Width, source.Height) / 180, 4, 8);
        var topMargin = (int)Math.Ceiling(source.Height * 0.04);
        var searchStart = Math.Min(
            (int)Math.Floor(source.Height * 0.34),
            textTop - topMargin);
        // A start within radius + 3 rows of the top leaves no room to scan.
        if (searchStart <= radius + 3)
        {
            diagnosticReason = $"SearchStart={searchStart};textTop={textTop};radius={radius}";
            return false;
        }

        using var lab = new Mat();
        using var hsv = new Mat();
        Cv2.CvtColor(source, lab, ColorConversionCodes.BGR2Lab);
        Cv2.CvtColor(source, hsv, ColorConversionCodes.BGR2HSV);
        using var smoothLab = new Mat();
        using var smoothHsv = new Mat();
        Cv2.GaussianBlur(lab, smoothLab, new Size(0, 0), 4.0, 0, BorderTypes.Reflect101);
        Cv2.GaussianBlur(hsv, smoothHsv, new Size(0, 0), 4.0, 0, BorderTypes.Reflect101);

        var valid = new bool[source.Width];
        for (var x = 0; x < source.Width; x++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var bestScore = HorizontalSurfaceBreakScore(
                smoothLab,
                smoothHsv,
                searchStart,
                x,
                radius,
                pageInteriorBelow: true);
            var previousScore = HorizontalSurfaceBreakScore(
                smoothLab,
                smoothHsv,
                searchStart - 1,
                x,
                radius,
                pageInteriorBelow: true);

            for (var y = searchStart - 2; y > radius; y--)
            {
                var currentScore = HorizontalSurfaceBreakScore(
                    smoothLab,
                    smoothHsv,
                    y,
                    x,
                    radius,
                    pageInteriorBelow: true);
                if (previousScore >= 10.0 &&
                    previousScore >= bestScore &&
                    previousScore >= currentScore)
                {
                    top[x] = y + 1;
                    valid[x] = true;
                    break;
                }

                bestScore = previousScore;
                previousScore = currentScore;
            }
        }

        var validColumns = valid.Count(value => value);
        if (validColumns < source.Width * 0.58)
        {
            diagnosticReason = $"ValidColumns={validColumns}/{source.Width};searchStart={searchStart}";
            return false;
        }

        FillMissing(top, valid);
        Smooth(top, Math.Clamp(source.Width / 100, 7, 25));
        var rawTop = (double[])top.Clone();
        // Tolerating sparse exterior rows judges the fit on its best 82% of columns.
        var validFit = TryFitRobustEnvelope(
            top,
            source.Height,
            out var topFit,
            tolerateSparseExteriorRows: true);
        var fitDiagnostic = "quadratic";
        // Without an accepted fit, at least 94% of columns must have found a peak; with width
        // 1000, 940 columns pass and 939 fail.
        if (!validFit)
        {
            // Extreme wrinkling can legitimately keep the protected quadratic
            // residual high in both margins. Retain the measured cap boundary,
            // but suppress the unsupported endpoint spikes before applying the
            // same bounded slope constraint.
            if (validColumns < source.Width * 0.94)
            {
                diagnosticReason =
                    $"FitRejected;valid={validColumns}/{source.Width};searchStart={searchStart}";
                return false;
            }

            // rawTop is smoothed with a wider radius, width/60 clamped to 11..35, and used as both
            // measurement and fit, so the protected value below equals this smoothed curve.
            Smooth(rawTop, Math.Clamp(source.Width / 60, 11, 35));
            topFit = (double[])rawTop.Clone();
            fitDiagnostic = "verified-measured";
        }

        // The inward shift is 1.6% of the height clamped to 12..26, twice that of the two-sided
        // variant; height 1000 gives 16 rows.
        var threshold = Math.Clamp(source.Height * 0.016, 12.0, 26.0);
        var residualLimit = Math.Max(8.0, source.Height * 0.012) * 2.0;
        for (var x = 0; x < source.Width; x++)
        {
            var protectedTop = Math.Abs(rawTop[x] - topFit[x]) > residualLimit
                ? topFit[x]
                : Math.Max(rawTop[x], topFit[x]);
            top[x] = Math.Clamp(protectedTop + threshold, 1, source.Height - 2);
        }

        // Limits the change between adjacent columns to 0.70 rows by only lowering the edge into
        // the page.
        ProjectPaperSideLipschitz(top, mustStayAtOrAbove: true, maximumDerivative: 0.70);

        var sorted = top.OrderBy(value => value).ToArray();
        var median = sorted[sorted.Length / 2];
        diagnosticReason =
            $"Accepted:valid={validColumns}/{source.Width};" +
            $"median={median:F2};" +
            $"searchStart={searchStart};fit={fitDiagnostic}";

        // Accepted when the median top lies in the upper 30% of the height.
        return median <= source.Height * 0.30;
    }

    /// <summary>
    /// Fallback left edge from the central paper component: the first paper column of each row
    /// whose run spans at least 68% of the width. The edge is interpolated, median-smoothed, moved
    /// inward by 3..6 pixels, slope-limited, clamped, and accepted when its median lies within the
    /// left 30%.
    /// </summary>
    private static bool TryMeasureComponentLeftEdge(Mat component, out double[] left)
    {
        left = new double[component.Height];
        var valid = new bool[component.Height];
        for (var y = 0; y < component.Height; y++)
        {
            var first = -1;
            var last = -1;
            for (var x = 0; x < component.Width; x++)
            {
                if (component.At<byte>(y, x) == 0)
                {
                    continue;
                }

                first = first < 0 ? x : first;
                last = x;
            }

            // Rows whose paper run is short are skipped so partial rows near the top or bottom do
            // not pull the edge inward.
            if (first < 0 || last - first < component.Width * 0.68)
            {
                continue;
            }

            left[y] = first;
            valid[y] = true;
        }

        // At least 70% of rows must have a wide run.
        if (valid.Count(value => value) < component.Height * 0.70)
        {
            return false;
        }

        FillMissing(left, valid);
        Smooth(left, Math.Clamp(component.Height / 100, 7, 25));
        var threshold = Math.Clamp(Math.Min(component.Width, component.Height) / 300, 3, 6);
        for (var y = 0; y < left.Length; y++)
        {
            left[y] += threshold;
        }

        ProjectPaperSideLipschitz(left, mustStayAtOrAbove: true, maximumDerivative: 0.70);
        for (var y = 0; y < left.Length; y++)
        {
            left[y] = Math.Clamp(left[y], 0, component.Width - 2);
        }

        var sorted = left.OrderBy(value => value).ToArray();
        return sorted[sorted.Length / 2] <= component.Width * 0.30;
    }

    /// <summary>
    /// Tests whether a narrow strip along the left border, excluding a top and bottom inset, looks
    /// like neutral bright paper: 75th-percentile saturation at most 55 and 25th-percentile value
    /// at least 105, on the 0..255 scale OpenCV uses for 8-bit saturation and value.
    /// </summary>
    private static bool HasNeutralPaperLeftBorder(Mat source)
    {
        // Strip width is width/80 clamped to 3..12 pixels; the vertical inset is height/12 clamped
        // between 8 and a quarter of the height, so the corners are left out.
        var width = Math.Clamp(source.Width / 80, 3, 12);
        var verticalInset = Math.Clamp(source.Height / 12, 8, source.Height / 4);
        using var border = new Mat(
            source,
            new Rect(0, verticalInset, width, Math.Max(1, source.Height - 2 * verticalInset)));
        using var hsv = new Mat();
        Cv2.CvtColor(border, hsv, ColorConversionCodes.BGR2HSV);
        // Split allocates one Mat per channel; the finally block disposes all of them even when a
        // percentile estimate throws.
        var channels = Cv2.Split(hsv);
        try
        {
            var saturation = EstimatePercentile(channels[1], 0.75);
            var value = EstimatePercentile(channels[2], 0.25);
            return saturation <= 55.0 && value >= 105.0;
        }
        finally
        {
            foreach (var channel in channels)
            {
                channel.Dispose();
            }
        }
    }


    /// <summary>
    /// Contrast between two samples radius columns either side of x in one row. With the default
    /// flag the sample called outside is at x - radius and inside at x + radius; the flag swaps
    /// them. The score is the Lab distance plus bonuses when inside is more saturated or darker
    /// than outside. A Lab difference of (30, 4, 3) gives 30.41; adding 20 saturation levels (5)
    /// and 40 value levels (8) yields 43.41.
    /// </summary>
    private static double SurfaceBreakScore(
        Mat lab,
        Mat hsv,
        int y,
        int x,
        int radius,
        bool pageInteriorOnLeft = true)
    {
        var outside = pageInteriorOnLeft ? x - radius : x + radius;
        var inside = pageInteriorOnLeft ? x + radius : x - radius;
        var outsideLab = lab.At<Vec3b>(y, outside);
        var insideLab = lab.At<Vec3b>(y, inside);
        var dl = insideLab.Item0 - outsideLab.Item0;
        var da = insideLab.Item1 - outsideLab.Item1;
        var db = insideLab.Item2 - outsideLab.Item2;
        var labContrast = Math.Sqrt(dl * dl + da * da + db * db);

        var outsideHsv = hsv.At<Vec3b>(y, outside);
        var insideHsv = hsv.At<Vec3b>(y, inside);
        var saturationContrast = Math.Max(0.0, insideHsv.Item1 - outsideHsv.Item1);
        var darknessContrast = Math.Max(0.0, outsideHsv.Item2 - insideHsv.Item2);
        return labContrast + saturationContrast * 0.25 + darknessContrast * 0.20;
    }

    /// <summary>
    /// Row-wise twin of SurfaceBreakScore: with pageInteriorBelow true the sample called outside is
    /// radius rows below y and inside radius rows above, and false swaps them. Weights and bonuses
    /// are the same.
    /// </summary>
    private static double HorizontalSurfaceBreakScore(
        Mat lab,
        Mat hsv,
        int y,
        int x,
        int radius,
        bool pageInteriorBelow)
    {
        var outside = pageInteriorBelow ? y + radius : y - radius;
        var inside = pageInteriorBelow ? y - radius : y + radius;
        var outsideLab = lab.At<Vec3b>(outside, x);
        var insideLab = lab.At<Vec3b>(inside, x);
        var dl = insideLab.Item0 - outsideLab.Item0;
        var da = insideLab.Item1 - outsideLab.Item1;
        var db = insideLab.Item2 - outsideLab.Item2;
        var labContrast = Math.Sqrt(dl * dl + da * da + db * db);

        var outsideHsv = hsv.At<Vec3b>(outside, x);
        var insideHsv = hsv.At<Vec3b>(inside, x);
        var saturationContrast = Math.Max(0.0, insideHsv.Item1 - outsideHsv.Item1);
        var darknessContrast = Math.Max(0.0, outsideHsv.Item2 - insideHsv.Item2);
        return labContrast + saturationContrast * 0.25 + darknessContrast * 0.20;
    }

    /// <summary>
    /// Requires at least four reliable lines, and every line must sit at least 2 pixels inside both
    /// edges at its first, middle and last row; the edge arrays are indexed by row of the same
    /// image.
    /// </summary>
    private static bool ContainsReliableTextInsideSideEdges(
        Mat source,
        IReadOnlyList<double> left,
        IReadOnlyList<double> right)
    {
        var reliableBounds = DocumentGeometryQualityEvaluator
            .AnalyzeRawLineMeasurements(source)
            .Select(line => line.Bounds)
            .Concat(FindReliableTextBoundsForContainment(source))
            .Distinct()
            .ToArray();
        if (reliableBounds.Length < 4)
        {
            return false;
        }

        foreach (var line in reliableBounds)
        {
            var samples = new[] { line.Y, line.Y + line.Height / 2, line.Bottom - 1 };
            if (samples.Any(y => line.X < left[y] + 2.0 || line.Right > right[y] - 2.0))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// True only when the rectangle fits inside the mask and every pixel in it is nonzero; any part
    /// outside the mask makes the result false rather than being clipped away.
    /// </summary>
    private static bool IsSolid(Mat mask, Rect bounds)
    {
        var clipped = new Rect(
            Math.Max(0, bounds.X),
            Math.Max(0, bounds.Y),
            Math.Max(0, Math.Min(mask.Width, bounds.Right) - Math.Max(0, bounds.X)),
            Math.Max(0, Math.Min(mask.Height, bounds.Bottom) - Math.Max(0, bounds.Y)));
        if (clipped.Width != bounds.Width || clipped.Height != bounds.Height)
        {
            return false;
        }

        using var region = new Mat(mask, clipped);
        return Cv2.CountNonZero(region) == clipped.Width * clipped.Height;
    }

    /// <summary>
    /// Returns a source-size mask of filled, padded rectangles around reliable lines found on an
    /// analysis copy, or an all-black mask when fewer than four lines are found. The caller owns
    /// the mask.
    /// </summary>
    private static Mat CreateReliableLineBandMask(
        Mat source,
        CancellationToken cancellationToken)
    {
        var mask = new Mat(source.Height, source.Width, MatType.CV_8UC1, Scalar.Black);
        using var analysis = ResizeForAnalysis(source, out var analysisScale);
        var reliableBounds = DocumentGeometryQualityEvaluator
            .AnalyzeRawLineMeasurements(analysis, cancellationToken)
            .Select(line => line.Bounds)
            .Concat(FindReliableTextBoundsForContainment(analysis))
            .Distinct()
            .ToArray();
        if (reliableBounds.Length < 4)
        {
            return mask;
        }

        var scaleX = (double)source.Width / analysis.Width;
        var scaleY = (double)source.Height / analysis.Height;
        // Padding is twice the smaller scale factor, clamped to 2..5 pixels; at scale 3 this is 6,
        // clamped to 5.
        var margin = Math.Clamp((int)Math.Ceiling(Math.Min(scaleX, scaleY) * 2.0), 2, 5);
        foreach (var bounds in reliableBounds)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Boxes are scaled outward with Floor and Ceiling, padded, and clipped to the image so
            // Rectangle never draws outside it.
            var left = Math.Max(0, (int)Math.Floor(bounds.X * scaleX) - margin);
            var top = Math.Max(0, (int)Math.Floor(bounds.Y * scaleY) - margin);
            var right = Math.Min(source.Width, (int)Math.Ceiling(bounds.Right * scaleX) + margin);
            var bottom = Math.Min(source.Height, (int)Math.Ceiling(bounds.Bottom * scaleY) + margin);
            if (right > left && bottom > top)
            {
                Cv2.Rectangle(
                    mask,
                    new Rect(left, top, right - left, bottom - top),
                    Scalar.White,
                    -1);
            }
        }

        return mask;
    }

    /// <summary>
    /// Builds a map that is the identity inside a guard around the text bounding box and stretches
    /// only the margins, so the image border maps onto the measured paper edges. It fails unless
    /// every edge lies more than the guard outside the text box on every row and column, so the
    /// text itself is never warped.
    /// </summary>
    private static bool TryBuildTextProtectedEnvelopeMap(
        Size size,
        IReadOnlyList<double> top,
        IReadOnlyList<double> bottom,
        IReadOnlyList<double> left,
        IReadOnlyList<double> right,
        Mat textBand,
        Mat mapX,
        Mat mapY,
        out string diagnosticReason,
        CancellationToken cancellationToken)
    {
        diagnosticReason = "NotStarted";
        // Envelope arrays need one entry per column or row, the band must match the size, and
        // anything below 3x3 is rejected.
        if (size.Width < 3 ||
            size.Height < 3 ||
            top.Count != size.Width ||
            bottom.Count != size.Width ||
            left.Count != size.Height ||
            right.Count != size.Height ||
            textBand.Size() != size)
        {
            diagnosticReason = "InvalidDimensions";
            return false;
        }

        // Scans the band mask pixel by pixel for its bounding box; the starting values lie outside
        // the image so an empty mask is caught below.
        var textLeft = size.Width;
        var textTop = size.Height;
        var textRight = -1;
        var textBottom = -1;
        for (var y = 0; y < size.Height; y++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            for (var x = 0; x < size.Width; x++)
            {
                if (textBand.At<byte>(y, x) == 0)
                {
                    continue;
                }

                textLeft = Math.Min(textLeft, x);
                textTop = Math.Min(textTop, y);
                textRight = Math.Max(textRight, x);
                textBottom = Math.Max(textBottom, y);
            }
        }
        if (textRight < textLeft || textBottom < textTop)
        {
            diagnosticReason = "TextBoundsUnavailable";
            return false;
        }

        // The guard is the shorter side over 150, clamped to 4..10; a 1400x1050 page uses 7
        // pixels.
        var guard = Math.Clamp(
            Math.Min(size.Width, size.Height) / 150,
            4,
            10);
        // Anchors are the text box widened by the guard and kept at least one pixel inside the
        // image.
        var leftAnchor = Math.Max(1, textLeft - guard);
        var rightAnchor = Math.Min(size.Width - 2, textRight + guard);
        var topAnchor = Math.Max(1, textTop - guard);
        var bottomAnchor = Math.Min(size.Height - 2, textBottom + guard);
        if (rightAnchor <= leftAnchor || bottomAnchor <= topAnchor)
        {
            diagnosticReason =
                $"DegenerateTextBounds:{textLeft},{textTop}-{textRight},{textBottom}";
            return false;
        }

        for (var y = 0; y < size.Height; y++)
        {
            var protectedLeft = Math.Max(
                leftAnchor,
                (int)Math.Ceiling(left[y]) + guard);
            var protectedRight = Math.Min(
                rightAnchor,
                (int)Math.Floor(right[y]) - guard);
            // A row fails if either edge comes within the guard of its anchor, the protected span
            // is empty, or, within the text rows, the span does not cover the text columns.
            if (left[y] + guard >= leftAnchor ||
                right[y] - guard <= rightAnchor ||
                protectedLeft >= protectedRight ||
                (y >= textTop && y <= textBottom &&
                    (protectedLeft > textLeft || protectedRight < textRight)))
            {
                diagnosticReason =
                    $"HorizontalMarginUnavailable:y={y};edge={left[y]:F2}.." +
                    $"{right[y]:F2};" +
                    $"anchor={protectedLeft}..{protectedRight};text={textLeft}..{textRight}";
                return false;
            }
        }

        for (var x = 0; x < size.Width; x++)
        {
            var protectedTop = Math.Max(
                topAnchor,
                (int)Math.Ceiling(top[x]) + guard);
            var protectedBottom = Math.Min(
                bottomAnchor,
                (int)Math.Floor(bottom[x]) - guard);
            // Each column must likewise keep a non-empty protected span and, within the text
            // columns, cover the text rows.
            if (protectedTop >= protectedBottom ||
                (x >= textLeft && x <= textRight &&
                    (protectedTop > textTop || protectedBottom < textBottom)))
            {
                diagnosticReason =
                    $"VerticalMarginUnavailable:x={x};edge={top[x]:F2}.." +
                    $"{bottom[x]:F2};" +
                    $"anchor={protectedTop}..{protectedBottom};text={textTop}..{textBottom}";
                return false;
            }
        }

        var rowX = new float[size.Width];
        var rowY = new float[size.Width];
        for (var y = 0; y < size.Height; y++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var protectedLeft = Math.Max(
                leftAnchor,
                (int)Math.Ceiling(left[y]) + guard);
            var protectedRight = Math.Min(
                rightAnchor,
                (int)Math.Floor(right[y]) - guard);
            for (var x = 0; x < size.Width; x++)
            {
                // The column map leaves columns between the protected limits unchanged and
                // stretches each margin so column 0 lands on the left edge and the last column on
                // the right edge.
                var relativeX = MapMarginCoordinate(
                    x,
                    size.Width,
                    left[y],
                    right[y],
                    protectedLeft,
                    protectedRight);
                var lowX = Math.Clamp((int)Math.Floor(relativeX), 0, size.Width - 1);
                var highX = Math.Min(size.Width - 1, lowX + 1);
                var xFraction = relativeX - lowX;
                // Top and bottom are blended at the mapped column, as in the composed map, then
                // the row is mapped the same way between that column's protected top and bottom.
                var interpolatedTop = top[lowX] * (1.0 - xFraction) + top[highX] * xFraction;
                var interpolatedBottom = bottom[lowX] * (1.0 - xFraction) + bottom[highX] * xFraction;
                var rowProtectedTop = Math.Max(
                    topAnchor,
                    (int)Math.Ceiling(interpolatedTop) + guard);
                var rowProtectedBottom = Math.Min(
                    bottomAnchor,
                    (int)Math.Floor(interpolatedBottom) - guard);

                rowX[x] = (float)relativeX;
                rowY[x] = (float)MapMarginCoordinate(
                    y,
                    size.Height,
                    interpolatedTop,
                    interpolatedBottom,
                    rowProtectedTop,
                    rowProtectedBottom);
            }

            Marshal.Copy(rowX, 0, mapX.Ptr(y), rowX.Length);
            Marshal.Copy(rowY, 0, mapY.Ptr(y), rowY.Length);
        }

        diagnosticReason =
            $"Accepted:text={textLeft},{textTop}-{textRight},{textBottom};" +
            $"protected={leftAnchor},{topAnchor}-{rightAnchor},{bottomAnchor};guard={guard}";
        return true;
    }

    /// <summary>
    /// Piecewise linear: coordinates up to lowAnchor run from lowEdge to lowAnchor, those from
    /// highAnchor run to highEdge at the last index, and those between stay unchanged. With lowEdge
    /// 20 and lowAnchor 50, coordinate 0 maps to 20, 10 maps to 26 and 50 maps to 50.
    /// </summary>
    private static double MapMarginCoordinate(
        int coordinate,
        int length,
        double lowEdge,
        double highEdge,
        int lowAnchor,
        int highAnchor)
    {
        if (coordinate <= lowAnchor)
        {
            var fraction = coordinate / Math.Max(1.0, lowAnchor);
            return lowEdge + (lowAnchor - lowEdge) * fraction;
        }

        if (coordinate >= highAnchor)
        {
            var fraction = (coordinate - highAnchor) /
                Math.Max(1.0, length - 1.0 - highAnchor);
            return highAnchor + (highEdge - highAnchor) * fraction;
        }

        return coordinate;
    }

    /// <summary>
    /// Searches for the largest axis-aligned rectangle that contains the padded text box and lies
    /// inside the guarded envelopes on every row and column it covers, then shrinks it until its
    /// border is paper-like. It is accepted only if it still covers at least 55% of each side and
    /// 45% of the area, and is returned as a cropped copy with its bounds, or null with a reason.
    /// </summary>
    private static Mat? TryCreateVerifiedPaperRectangleCandidate(
        Mat source,
        IReadOnlyList<double> top,
        IReadOnlyList<double> bottom,
        IReadOnlyList<double> left,
        IReadOnlyList<double> right,
        Mat textBand,
        out Rect bounds,
        out string diagnosticReason,
        CancellationToken cancellationToken)
    {
        diagnosticReason = "NotStarted";
        bounds = default;
        // The same size and length checks as the protected map, plus an empty source.
        if (source.Empty() ||
            source.Width < 3 ||
            source.Height < 3 ||
            top.Count != source.Width ||
            bottom.Count != source.Width ||
            left.Count != source.Height ||
            right.Count != source.Height ||
            textBand.Size() != source.Size())
        {
            diagnosticReason = "InvalidDimensions";
            return null;
        }

        var textLeft = source.Width;
        var textTop = source.Height;
        var textRight = -1;
        var textBottom = -1;
        for (var y = 0; y < source.Height; y++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            for (var x = 0; x < source.Width; x++)
            {
                if (textBand.At<byte>(y, x) == 0)
                {
                    continue;
                }

                textLeft = Math.Min(textLeft, x);
                textTop = Math.Min(textTop, y);
                textRight = Math.Max(textRight, x);
                textBottom = Math.Max(textBottom, y);
            }
        }

        if (textRight < textLeft || textBottom < textTop)
        {
            diagnosticReason = "TextBoundsUnavailable";
            return null;
        }

        // The guard is the shorter side over 180, clamped to 4..8 pixels.
        var guard = Math.Clamp(Math.Min(source.Width, source.Height) / 180, 4, 8);
        var protectedLeft = Math.Max(0, textLeft - guard);
        var protectedTop = Math.Max(0, textTop - guard);
        var protectedRight = Math.Min(source.Width - 1, textRight + guard);
        var protectedBottom = Math.Min(source.Height - 1, textBottom + guard);
        if (protectedRight <= protectedLeft || protectedBottom <= protectedTop)
        {
            diagnosticReason =
                $"DegenerateTextBounds:{textLeft},{textTop}-{textRight},{textBottom}";
            return null;
        }

        // Per column, safeTop and safeBottom are the envelope moved inward by the guard and
        // rounded inward; a non-finite or collapsed column fails at once.
        var safeTop = new int[source.Width];
        var safeBottom = new int[source.Width];
        for (var x = 0; x < source.Width; x++)
        {
            if (!double.IsFinite(top[x]) || !double.IsFinite(bottom[x]))
            {
                diagnosticReason = $"NonFiniteHorizontalEnvelope:x={x}";
                return null;
            }

            safeTop[x] = Math.Clamp(
                (int)Math.Ceiling(top[x] + guard),
                0,
                source.Height - 1);
            safeBottom[x] = Math.Clamp(
                (int)Math.Floor(bottom[x] - guard),
                0,
                source.Height - 1);
            if (safeBottom[x] <= safeTop[x])
            {
                diagnosticReason =
                    $"CollapsedHorizontalEnvelope:x={x};" +
                    $"safe={safeTop[x]}..{safeBottom[x]}";
                return null;
            }
        }

        var safeLeft = new int[source.Height];
        var safeRight = new int[source.Height];
        for (var y = 0; y < source.Height; y++)
        {
            if (!double.IsFinite(left[y]) || !double.IsFinite(right[y]))
            {
                diagnosticReason = $"NonFiniteVerticalEnvelope:y={y}";
                return null;
            }

            safeLeft[y] = Math.Clamp((int)Math.Ceiling(left[y] + guard), 0, source.Width - 1);
            safeRight[y] = Math.Clamp((int)Math.Floor(right[y] - guard), 0, source.Width - 1);
            if (safeRight[y] <= safeLeft[y])
            {
                diagnosticReason =
                    $"CollapsedVerticalEnvelope:y={y};" +
                    $"safe={safeLeft[y]}..{safeRight[y]}";
                return null;
            }
        }

        // Across the text columns, the rectangle's top may be no higher than the lowest safe top
        // and its bottom no lower than the highest safe bottom; the same holds for left and right
        // across the text rows.
        var topRequired = 0;
        var bottomRequired = source.Height - 1;
        for (var x = protectedLeft; x <= protectedRight; x++)
        {
            topRequired = Math.Max(topRequired, safeTop[x]);
            bottomRequired = Math.Min(bottomRequired, safeBottom[x]);
        }

        var leftRequired = 0;
        var rightRequired = source.Width - 1;
        for (var y = protectedTop; y <= protectedBottom; y++)
        {
            leftRequired = Math.Max(leftRequired, safeLeft[y]);
            rightRequired = Math.Min(rightRequired, safeRight[y]);
        }

        // If these limits already cut into the protected text box, no rectangle can contain it.
        if (topRequired > protectedTop ||
            bottomRequired < protectedBottom ||
            leftRequired > protectedLeft ||
            rightRequired < protectedRight)
        {
            diagnosticReason =
                "ProtectedTextOutsideEnvelope:" +
                $"text={textLeft},{textTop}-{textRight},{textBottom};" +
                $"protected={protectedLeft},{protectedTop}-{protectedRight},{protectedBottom};" +
                $"safe={leftRequired},{topRequired}-{rightRequired},{bottomRequired}";
            return null;
        }

        // For each column x at or left of protectedLeft, leftBorderIndex holds the largest safe
        // top and rightBorderIndex the smallest safe bottom over columns x..protectedLeft. Moving
        // x left can only tighten these, so the columns that fit a given top and bottom form a
        // contiguous range ending at protectedLeft, which allows binary search.
        var leftBorderIndex = new int[protectedLeft + 1];
        var rightBorderIndex = new int[protectedLeft + 1];
        var maximumTop = 0;
        var minimumBottom = source.Height - 1;
        for (var x = protectedLeft; x >= 0; x--)
        {
            maximumTop = Math.Max(maximumTop, safeTop[x]);
            minimumBottom = Math.Min(minimumBottom, safeBottom[x]);
            leftBorderIndex[x] = maximumTop;
            rightBorderIndex[x] = minimumBottom;
        }

        // The same running limits taken rightward from protectedRight, over columns
        // protectedRight..x.
        var topBorderIndex = new int[source.Width];
        var bottomBorderIndex = new int[source.Width];
        maximumTop = 0;
        minimumBottom = source.Height - 1;
        for (var x = protectedRight; x < source.Width; x++)
        {
            maximumTop = Math.Max(maximumTop, safeTop[x]);
            minimumBottom = Math.Min(minimumBottom, safeBottom[x]);
            topBorderIndex[x] = maximumTop;
            bottomBorderIndex[x] = minimumBottom;
        }

        var spanLeftRequired = leftRequired;
        var spanRightRequired = rightRequired;
        var best = default(Rect);
        var bestArea = 0L;
        // Tries every top from the protected text top upward to the highest row the text columns
        // permit, and for each every bottom downward from the protected bottom.
        for (var candidateTop = protectedTop; candidateTop >= topRequired; candidateTop--)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Each row added above the protected top narrows the side limits shared by every
            // rectangle that reaches that high.
            if (candidateTop < protectedTop)
            {
                spanLeftRequired = Math.Max(spanLeftRequired, safeLeft[candidateTop]);
                spanRightRequired = Math.Min(spanRightRequired, safeRight[candidateTop]);
            }

            // Once those limits cut into the text, any higher top would too, so the outer loop
            // ends.
            if (spanLeftRequired > protectedLeft ||
                spanRightRequired < protectedRight)
            {
                break;
            }

            var currentLeftRequired = spanLeftRequired;
            var currentRightRequired = spanRightRequired;
            for (var candidateBottom = protectedBottom; candidateBottom <= bottomRequired; candidateBottom++)
            {
                // Checks for cancellation once every 128 bottoms to keep the inner loop cheap.
                if ((candidateBottom & 127) == 0)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                }
                if (candidateBottom > protectedBottom)
                {
                    currentLeftRequired = Math.Max(currentLeftRequired, safeLeft[candidateBottom]);
                    currentRightRequired = Math.Min(currentRightRequired, safeRight[candidateBottom]);
                }
                // Rows added below narrow the limits in the same way, and any lower bottom would
                // also fail.
                if (currentLeftRequired > protectedLeft ||
                    currentRightRequired < protectedRight)
                {
                    break;
                }

                // Binary searches find the leftmost and rightmost columns whose running top and
                // bottom limits admit this span.
                var allowedLeft = FindLeftmostAllowedColumn(
                    protectedLeft,
                    candidateTop,
                    candidateBottom,
                    leftBorderIndex,
                    rightBorderIndex);
                var allowedRight = FindRightmostAllowedColumn(
                    protectedRight,
                    source.Width,
                    candidateTop,
                    candidateBottom,
                    topBorderIndex,
                    bottomBorderIndex);
                // The columns allowed by top and bottom are then narrowed by the side limits of
                // every row in the span.
                allowedLeft = Math.Max(allowedLeft, currentLeftRequired);
                allowedRight = Math.Min(allowedRight, currentRightRequired);
                if (allowedLeft > protectedLeft || allowedRight < protectedRight)
                {
                    continue;
                }

                var width = allowedRight - allowedLeft + 1;
                var height = candidateBottom - candidateTop + 1;
                var area = (long)width * height;
                // Largest area wins; ties prefer the taller and then the wider rectangle.
                if (area > bestArea ||
                    (area == bestArea && height > best.Height) ||
                    (area == bestArea && height == best.Height && width > best.Width))
                {
                    bestArea = area;
                    best = new Rect(allowedLeft, candidateTop, width, height);
                }
            }
        }

        // Copy of the unshrunk rectangle for the reason string, since verification shrinks best
        // through ref.
        var envelope = best;
        // Verification shrinks best side by side until each border strip looks like paper, failing
        // if a side would have to pass the protected text box.
        if (!TryVerifyPaperLikeBorder(
                source,
                ref best,
                protectedLeft,
                protectedTop,
                protectedRight,
                protectedBottom,
                out var borderDiagnostic,
                cancellationToken))
        {
            diagnosticReason =
                $"PaperLikeBorderUnavailable:{borderDiagnostic};" +
                $"envelope={envelope.Left},{envelope.Top}-{envelope.Right - 1},{envelope.Bottom - 1};" +
                $"text={textLeft},{textTop}-{textRight},{textBottom};guard={guard}";
            return null;
        }

        var bestPixels = (long)best.Width * best.Height;
        // For a 1000x1400 source the crop must be at least 550 wide and 770 tall, never smaller
        // than the protected text box, and must cover at least 45% of the pixels.
        var minimumWidth = Math.Max(protectedRight - protectedLeft + 1, (int)Math.Ceiling(source.Width * 0.55));
        var minimumHeight = Math.Max(protectedBottom - protectedTop + 1, (int)Math.Ceiling(source.Height * 0.55));
        var retainedArea = bestPixels / Math.Max(1.0, (double)source.Width * source.Height);
        if (bestPixels <= 0 ||
            best.Width < minimumWidth ||
            best.Height < minimumHeight ||
            retainedArea < 0.45)
        {
            diagnosticReason =
                "VerifiedRectangleTooSmall:" +
                $"best={best.Left},{best.Top}-{best.Right - 1},{best.Bottom - 1};" +
                $"size={best.Width}x{best.Height};" +
                $"minimum={minimumWidth}x{minimumHeight};" +
                $"area={retainedArea.ToString("F4", CultureInfo.InvariantCulture)};" +
                $"text={textLeft},{textTop}-{textRight},{textBottom};guard={guard}";
            return null;
        }

        bounds = best;
        diagnosticReason =
            $"Accepted:crop={bounds.Left},{bounds.Top}-{bounds.Right - 1},{bounds.Bottom - 1};" +
            $"size={bounds.Width}x{bounds.Height};" +
            $"source={source.Width}x{source.Height};" +
            $"text={textLeft},{textTop}-{textRight},{textBottom};guard={guard};" +
            $"area={retainedArea.ToString("F4", CultureInfo.InvariantCulture)};" +
            $"border={borderDiagnostic}";

        // A Mat over the rectangle shares the source's pixels; Clone gives the caller independent
        // memory.
        using var crop = new Mat(source, bounds);
        return crop.Clone();

        // Binary search for the leftmost column whose running limits admit this top and bottom.
        // protectedColumn always qualifies because the loops stay within the text columns' limits,
        // so the returned column is valid.
        static int FindLeftmostAllowedColumn(
            int protectedColumn,
            int candidateTop,
            int candidateBottom,
            IReadOnlyList<int> columnMaximumTop,
            IReadOnlyList<int> columnMinimumBottom)
        {
            var low = 0;
            var high = protectedColumn;
            while (low < high)
            {
                var middle = low + (high - low) / 2;
                if (columnMaximumTop[middle] <= candidateTop &&
                    columnMinimumBottom[middle] >= candidateBottom)
                {
                    high = middle;
                }
                else
                {
                    low = middle + 1;
                }
            }

            return low;
        }

        // Mirror search for the rightmost admitting column; middle rounds up so low advances when
        // high is low + 1 and the loop ends.
        static int FindRightmostAllowedColumn(
            int protectedColumn,
            int columnCount,
            int candidateTop,
            int candidateBottom,
            IReadOnlyList<int> columnMaximumTop,
            IReadOnlyList<int> columnMinimumBottom)
        {
            var low = protectedColumn;
            var high = columnCount - 1;
            while (low < high)
            {
                var middle = low + (high - low + 1) / 2;
                if (columnMaximumTop[middle] <= candidateTop &&
                    columnMinimumBottom[middle] >= candidateBottom)
                {
                    low = middle;
                }
                else
                {
                    high = middle - 1;
                }
            }

            return low;
        }
    }

    /// <summary>
    /// Marks bright, low-saturation pixels with thresholds adapted to the image, closes gaps left
    /// by text with a wide, short kernel, then box-blurs and thresholds so only pixels with mostly
    /// paper neighbours remain. The caller owns the returned mask.
    /// </summary>
    private static Mat CreatePaperMask(Mat source)
    {
        using var hsv = new Mat();
        Cv2.CvtColor(source, hsv, ColorConversionCodes.BGR2HSV);
        var channels = Cv2.Split(hsv);
        try
        {
            // The saturation limit is the 75th percentile plus 18, clamped to 45..100, so a page
            // whose 75th percentile is 20 gets 45. The value floor is the 10th percentile minus 5,
            // clamped to 55..150.
            var saturationLimit = Math.Clamp(EstimatePercentile(channels[1], 0.75) + 18.0, 45, 100);
            var lowerValue = Math.Clamp(EstimatePercentile(channels[2], 0.10) - 5.0, 55, 150);
            using var raw = new Mat();
            Cv2.InRange(hsv, new Scalar(0, 0, lowerValue), new Scalar(180, saturationLimit, 255), raw);

            using var connected = new Mat();
            // A 1400x1050 image closes with a 17x5 kernel: 1400/80 = 17, and 1050/240 = 4 made odd
            // to 5.
            var closeWidth = MakeOdd(Math.Clamp(source.Width / 80, 5, 31));
            var closeHeight = MakeOdd(Math.Clamp(source.Height / 240, 3, 11));
            using (var closeKernel = Cv2.GetStructuringElement(
                       MorphShapes.Rect,
                       new Size(closeWidth, closeHeight)))
            {
                Cv2.MorphologyEx(raw, connected, MorphTypes.Close, closeKernel);
            }

            using var smoothed = new Mat();
            // The same image blurs with a 19x19 box, from 1050/55 = 19 within the 9..25 clamp.
            var blurSize = MakeOdd(Math.Clamp(Math.Min(source.Width, source.Height) / 55, 9, 25));
            Cv2.Blur(connected, smoothed, new Size(blurSize, blurSize));
            var mask = new Mat();
            // A threshold of 140 out of 255 keeps pixels whose box average shows a little more
            // than half paper.
            Cv2.Threshold(smoothed, mask, 140, 255, ThresholdTypes.Binary);
            return mask;
        }
        finally
        {
            foreach (var channel in channels)
            {
                channel.Dispose();
            }
        }
    }

    /// <summary>
    /// Picks the largest outer contour that contains the image centre and covers at least 42% of
    /// the area, 94% of the width and 78% of the height, keeps only the mask pixels inside it, then
    /// reduces each row to its run nearest the centre.
    /// </summary>
    private static bool TrySelectPaperComponent(Mat mask, out Mat? component)
    {
        component = null;
        Cv2.FindContours(
            mask,
            out var contours,
            out _,
            RetrievalModes.External,
            ContourApproximationModes.ApproxSimple);

        // PointPolygonTest without distance returns 0 on the contour and a positive value inside,
        // so both count as containing the centre.
        var center = new Point2f(mask.Width / 2f, mask.Height / 2f);
        var best = contours
            .Select(contour => new
            {
                Contour = contour,
                Area = Math.Abs(Cv2.ContourArea(contour)),
                Bounds = Cv2.BoundingRect(contour),
                ContainsCenter = Cv2.PointPolygonTest(contour, center, false) >= 0,
            })
            .Where(item =>
                item.ContainsCenter &&
                item.Area >= (double)mask.Width * mask.Height * 0.42 &&
                item.Bounds.Width >= mask.Width * 0.94 &&
                item.Bounds.Height >= mask.Height * 0.78)
            .OrderByDescending(item => item.Area)
            .FirstOrDefault();
        if (best is null)
        {
            return false;
        }

        using var contourMask = new Mat(
            mask.Height,
            mask.Width,
            MatType.CV_8UC1,
            Scalar.Black);
        // Thickness -1 fills the contour interior.
        Cv2.DrawContours(contourMask, new[] { best.Contour }, -1, Scalar.White, -1);

        using var containedPaper = new Mat();
        Cv2.BitwiseAnd(mask, contourMask, containedPaper);

        // Keep, in each row, the paper run closest to the page's vertical midline.
        component = SelectCenterConnectedRowRuns(containedPaper);
        // The row-run component must still cover 40% of the image; otherwise it is disposed and
        // the out is set to null.
        if (Cv2.CountNonZero(component) < mask.Width * mask.Height * 0.40)
        {
            component.Dispose();
            component = null;
            return false;
        }

        return true;
    }

    /// <summary>
    /// Builds a mask with at most one horizontal run per row: the white run at least 24% of the
    /// width long whose nearest end lies within 12% of the width from the centre column, the
    /// closest winning and then the widest. For width 1000 the centre is column 499, runs need 240
    /// pixels and may lie at most 120 columns away.
    /// </summary>
    private static Mat SelectCenterConnectedRowRuns(Mat source)
    {
        var selected = new Mat(
            source.Height,
            source.Width,
            MatType.CV_8UC1,
            Scalar.Black);
        var centerX = (source.Width - 1) / 2;
        var maximumCenterDistance = Math.Max(
            4,
            (int)Math.Ceiling(source.Width * 0.12));
        var minimumRunWidth = Math.Max(
            8,
            (int)Math.Ceiling(source.Width * 0.24));

        for (var y = 0; y < source.Height; y++)
        {
            var runs = new List<(int Left, int Right)>();
            var runStart = -1;
            // Running one past the last column treats x == Width as black, which closes a run that
            // reaches the right border.
            for (var x = 0; x <= source.Width; x++)
            {
                var white = x < source.Width && source.At<byte>(y, x) != 0;
                if (white && runStart < 0)
                {
                    runStart = x;
                    continue;
                }
                if (white || runStart < 0)
                {
                    continue;
                }

                runs.Add((runStart, x - 1));
                runStart = -1;
            }

            var bestRun = runs
                .Where(run => run.Right - run.Left + 1 >= minimumRunWidth)
                .Select(run => new
                {
                    Run = run,
                    CenterDistance = centerX < run.Left
                        ? run.Left - centerX
                        : centerX > run.Right ? centerX - run.Right : 0,
                    Width = run.Right - run.Left + 1,
                })
                .Where(item => item.CenterDistance <= maximumCenterDistance)
                .OrderBy(item => item.CenterDistance)
                .ThenByDescending(item => item.Width)
                .FirstOrDefault();
            if (bestRun is not null)
            {
                // Line with its default thickness of 1 fills the chosen run in this row only.
                Cv2.Line(
                    selected,
                    new Point(bestRun.Run.Left, y),
                    new Point(bestRun.Run.Right, y),
                    Scalar.White);
            }
        }

        return selected;
    }

    /// <summary>
    /// Per column, takes the first and last component pixel as the paper's top and bottom. The
    /// curves are interpolated, median-smoothed, robustly fitted, moved inward and slope-limited;
    /// the band must then reach the outer 14% on both sides with no column narrower than 68% of the
    /// height.
    /// </summary>
    private static bool TryMeasureEnvelope(
        Mat component,
        out double[] top,
        out double[] bottom)
    {
        top = new double[component.Width];
        bottom = new double[component.Width];
        var valid = new bool[component.Width];
        var measuredTop = new double[component.Width];
        var measuredBottom = new double[component.Width];
        // The inward shift is the shorter side over 300, clamped to 3..6 pixels.
        var threshold = Math.Clamp(Math.Min(component.Width, component.Height) / 300, 3, 6);

        for (var x = 0; x < component.Width; x++)
        {
            var first = -1;
            var last = -1;
            for (var y = 0; y < component.Height; y++)
            {
                if (component.At<byte>(y, x) == 0)
                {
                    continue;
                }

                first = first < 0 ? y : first;
                last = y;
            }

            // Columns where the component spans less than 68% of the height are marked invalid and
            // filled in later.
            if (first < 0 || last - first < component.Height * 0.68)
            {
                continue;
            }

            measuredTop[x] = first;
            measuredBottom[x] = last;
            valid[x] = true;
        }

        // With width 1400, at least 1316 columns must be valid.
        if (valid.Count(value => value) < component.Width * 0.94)
        {
            return false;
        }

        FillMissing(measuredTop, valid);
        FillMissing(measuredBottom, valid);
        // Median smoothing radius is width/70, clamped to 7..23.
        Smooth(measuredTop, Math.Clamp(component.Width / 70, 7, 23));
        Smooth(measuredBottom, Math.Clamp(component.Width / 70, 7, 23));
        var rawTop = (double[])measuredTop.Clone();
        var rawBottom = (double[])measuredBottom.Clone();
        // Both fits use the image height for their RMSE limit because the values are row
        // coordinates.
        if (!TryFitRobustEnvelope(
                measuredTop,
                component.Height,
                out var topFit,
                false) ||
            !TryFitRobustEnvelope(
                measuredBottom,
                component.Height,
                out var bottomFit,
                false))
        {
            return false;
        }

        var protectedTop = new double[component.Width];
        var protectedBottom = new double[component.Width];
        for (var x = 0; x < component.Width; x++)
        {
            // Taking the inner of fit and measurement means a bulge in either one moves the edge
            // into the page, never out of it.
            protectedTop[x] = Math.Max(topFit[x], rawTop[x]);
            protectedBottom[x] = Math.Min(bottomFit[x], rawBottom[x]);
            // Fit first, then shrink.
            top[x] = protectedTop[x] + threshold;
            bottom[x] = protectedBottom[x] - threshold;
        }

        // Allow only a bounded change in crop height per adjacent column.
        ProjectPaperSideLipschitz(top, mustStayAtOrAbove: true, maximumDerivative: 0.70);
        ProjectPaperSideLipschitz(bottom, mustStayAtOrAbove: false, maximumDerivative: 0.70);
        for (var x = 0; x < component.Width; x++)
        {
            // The top stays at least two rows above the last row, so a valid band always has room.
            top[x] = Math.Clamp(top[x], 0, component.Height - 2);
            bottom[x] = Math.Clamp(bottom[x], 0, component.Height - 1);
            if (bottom[x] <= top[x] + 1)
            {
                return false;
            }
        }

        var sortedTop = top.OrderBy(value => value).ToArray();
        var sortedBottom = bottom.OrderBy(value => value).ToArray();
        // The median top must lie within the upper 14% and the median bottom within the lower 14%,
        // so the page fills most of the height.
        if (sortedTop[sortedTop.Length / 2] > component.Height * 0.14 ||
            sortedBottom[sortedBottom.Length / 2] < component.Height * 0.86)
        {
            return false;
        }

        for (var x = 0; x < component.Width; x++)
        {
            // Every column must keep a band of at least 68% of the height.
            if (bottom[x] - top[x] < component.Height * 0.68)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Fits a quadratic over the index, normalised to -1..1, by iteratively reweighted least
    /// squares: five rounds, each solving with the current weights and then down-weighting samples
    /// whose residual exceeds a robust scale. Fails with fewer than 16 samples, a singular system,
    /// non-finite results or an RMSE above max(8, 1.2% of height); height 1000 gives a limit of 12.
    /// </summary>
    private static bool TryFitRobustEnvelope(
        IReadOnlyList<double> values,
        int height,
        out double[] fitted,
        bool tolerateSparseExteriorRows = false)
    {
        fitted = Array.Empty<double>();
        if (values.Count < 16)
        {
            return false;
        }

        var weights = Enumerable.Repeat(1.0, values.Count).ToArray();
        var coefficients = new double[3];
        for (var iteration = 0; iteration < 5; iteration++)
        {
            if (!SolveWeightedQuadratic(values, weights, coefficients))
            {
                return false;
            }

            var residuals = Enumerable.Range(0, values.Count)
                .Select(index => values[index] -
                    EvaluateQuadratic(coefficients, index, values.Count))
                .ToArray();
            var mad = residuals
                .Select(Math.Abs)
                .OrderBy(value => value)
                .ToArray();
            // The scale is 1.65 times the median absolute residual converted to a standard
            // deviation by 1.4826, never below 0.85 before that factor. A median residual of 2
            // gives 1.65 * 2.9652, about 4.89.
            var scale = Math.Max(0.85, mad[mad.Length / 2] * 1.4826) * 1.65;
            for (var index = 0; index < residuals.Length; index++)
            {
                var magnitude = Math.Abs(residuals[index]);
                // Huber weighting: residuals within the scale keep weight 1 and larger ones get
                // scale divided by residual, so a residual of 9.78 at scale 4.89 gets 0.5.
                weights[index] = magnitude <= scale ? 1.0 : scale / magnitude;
            }
        }

        var result = Enumerable.Range(0, values.Count)
            .Select(index => EvaluateQuadratic(coefficients, index, values.Count))
            .ToArray();
        var errors = Enumerable.Range(0, values.Count)
            .Select(index =>
            {
                var delta = values[index] - result[index];
                return delta * delta;
            })
            .OrderBy(value => value)
            .ToArray();
        // When sparse exterior rows are tolerated, judge the quadratic on its
        // best-fitting share of samples only.
        var fittedErrors = tolerateSparseExteriorRows
            ? errors.Take(Math.Max(1, (int)Math.Ceiling(errors.Length * 0.82))).ToArray()
            : errors;
        // Root mean square of the retained squared errors.
        var rmse = Math.Sqrt(fittedErrors.Average());
        if (coefficients.Any(value => !double.IsFinite(value)) ||
            !double.IsFinite(rmse) ||
            rmse > Math.Max(8.0, height * 0.012))
        {
            return false;
        }

        fitted = result;
        return true;
    }

    /// <summary>
    /// Side edges per row from a binary mask: the first and last nonzero column of each row
    /// spanning 68% of the width, with at least 94% of rows valid. After interpolation, smoothing
    /// and robust fitting, the edges move inward and are slope-limited and clamped; their medians
    /// must reach the outer 14%, and no row may be narrower than 68% of the width.
    /// </summary>
    private static bool TryMeasureSideEnvelope(
        Mat component,
        bool measuredMaskAlreadyVerified,
        out double[] left,
        out double[] right,
        out string diagnosticReason)
    {
        left = new double[component.Height];
        right = new double[component.Height];
        diagnosticReason = "NotStarted";
        var valid = new bool[component.Height];
        for (var y = 0; y < component.Height; y++)
        {
            var first = -1;
            var last = -1;
            for (var x = 0; x < component.Width; x++)
            {
                if (component.At<byte>(y, x) == 0)
                {
                    continue;
                }

                first = first < 0 ? x : first;
                last = x;
            }

            if (first < 0 || last - first < component.Width * 0.68)
            {
                continue;
            }

            left[y] = first;
            right[y] = last;
            valid[y] = true;
        }

        var validRows = valid.Count(value => value);
        // With height 1000, at least 940 rows must be valid.
        if (validRows < component.Height * 0.94)
        {
            diagnosticReason = $"ValidRows={validRows}/{component.Height}";
            return false;
        }

        FillMissing(left, valid);
        FillMissing(right, valid);
        // Median smoothing radius is height/90, clamped to 7..23.
        Smooth(left, Math.Clamp(component.Height / 90, 7, 23));
        Smooth(right, Math.Clamp(component.Height / 90, 7, 23));
        var rawLeft = (double[])left.Clone();
        var rawRight = (double[])right.Clone();
        // Side fits use the width for their RMSE limit because the values are column coordinates.
        var validLeftFit = TryFitRobustEnvelope(
            left,
            component.Width,
            out var leftFit,
            false);
        var validRightFit = TryFitRobustEnvelope(
            right,
            component.Width,
            out var rightFit,
            false);
        var fitDiagnostic = "quadratic";
        // When either fit is rejected, a verified mask lets the smoothed measurements act as the
        // fit; with an unverified mask the measurement fails.
        if (!validLeftFit || !validRightFit)
        {
            if (!measuredMaskAlreadyVerified)
            {
                diagnosticReason = $"FitRejected;valid={validRows}/{component.Height}";
                return false;
            }

            leftFit = (double[])rawLeft.Clone();
            rightFit = (double[])rawRight.Clone();
            fitDiagnostic = "verified-measured";
        }

        var protectedLeft = new double[component.Height];
        var protectedRight = new double[component.Height];
        var sideThreshold = Math.Clamp(Math.Min(component.Width, component.Height) / 300, 3, 6);
        for (var y = 0; y < component.Height; y++)
        {
            // Fit first, then shrink.
            protectedLeft[y] = Math.Max(leftFit[y], rawLeft[y]);
            // The inner of fit and measurement: the larger on the left, the smaller on the right.
            protectedRight[y] = Math.Min(rightFit[y], rawRight[y]);
            left[y] = protectedLeft[y] + sideThreshold;
            right[y] = protectedRight[y] - sideThreshold;
        }
        // Neighbouring rows may differ by at most 0.7 columns, and the projection only moves edges
        // inward to achieve it.
        ProjectPaperSideLipschitz(left, mustStayAtOrAbove: true, maximumDerivative: 0.7);
        ProjectPaperSideLipschitz(right, mustStayAtOrAbove: false, maximumDerivative: 0.7);
        for (var y = 0; y < component.Height; y++)
        {
            left[y] = Math.Clamp(left[y], 0, component.Width - 2);
            right[y] = Math.Clamp(right[y], 0, component.Width - 1);
            // Edges closer than two columns count as crossed and fail.
            if (right[y] <= left[y] + 1)
            {
                diagnosticReason =
                    $"Crossed:y={y};" +
                    $"left={left[y]:F2};" +
                    $"right={right[y]:F2}";
                return false;
            }
        }

        var sortedLeft = left.OrderBy(value => value).ToArray();
        var sortedRight = right.OrderBy(value => value).ToArray();
        if (sortedLeft[sortedLeft.Length / 2] > component.Width * 0.14 ||
            sortedRight[sortedRight.Length / 2] < component.Width * 0.86)
        {
            diagnosticReason =
                $"Median=" +
                $"left:{sortedLeft[sortedLeft.Length / 2]:F2};" +
                $"right:{sortedRight[sortedRight.Length / 2]:F2}";
            return false;
        }

        for (var y = 0; y < component.Height; y++)
        {
            if (right[y] - left[y] < component.Width * 0.68)
            {
                diagnosticReason =
                    $"Narrow:y={y};" +
                    $"left={left[y]:F2};" +
                    $"right={right[y]:F2}";
                return false;
            }
        }

        diagnosticReason =
            $"Accepted:valid={validRows}/{component.Height};fit={fitDiagnostic};" +
            $"median={sortedLeft[sortedLeft.Length / 2]:F2}.." +
            $"{sortedRight[sortedRight.Length / 2]:F2}";
        return true;
    }

    /// <summary>
    /// Text measurements compared before and after warping: line count, estimated ink pixels,
    /// summed line width and width-weighted horizontal coverage.
    /// </summary>
    private sealed record ReliableTextEvidence(
        int LineCount,
        double InkPixels,
        double TotalWidth,
        double WeightedHorizontalCoverage);

    /// <summary>
    /// Solves the weighted normal equations for the coefficients of x squared, x and 1 by
    /// Gauss-Jordan elimination with partial pivoting on a 3x4 augmented matrix. Returns false when
    /// a pivot falls below 1e-9, in which case destination is left unwritten.
    /// </summary>
    private static bool SolveWeightedQuadratic(
        IReadOnlyList<double> values,
        IReadOnlyList<double> weights,
        double[] destination)
    {
        var normal = new double[3, 4];
        for (var index = 0; index < values.Count; index++)
        {
            // Indices are mapped to -1..1 so the squared term stays well scaled; for five samples,
            // indices 0..4 become -1, -0.5, 0, 0.5 and 1.
            var x = (index - (values.Count - 1.0) / 2.0) /
                Math.Max(1.0, (values.Count - 1.0) / 2.0);
            var basis = new[] { x * x, x, 1.0 };
            for (var row = 0; row < 3; row++)
            {
                for (var column = 0; column < 3; column++)
                {
                    normal[row, column] += weights[index] * basis[row] * basis[column];
                }

                normal[row, 3] += weights[index] * basis[row] * values[index];
            }
        }

        // For each column, the largest remaining entry becomes the pivot to limit rounding error.
        for (var pivotColumn = 0; pivotColumn < 3; pivotColumn++)
        {
            var pivotRow = pivotColumn;
            for (var row = pivotColumn + 1; row < 3; row++)
            {
                if (Math.Abs(normal[row, pivotColumn]) >
                    Math.Abs(normal[pivotRow, pivotColumn]))
                {
                    pivotRow = row;
                }
            }

            if (Math.Abs(normal[pivotRow, pivotColumn]) < 1e-9)
            {
                return false;
            }

            if (pivotRow != pivotColumn)
            {
                for (var column = pivotColumn; column < 4; column++)
                {
                    (normal[pivotColumn, column], normal[pivotRow, column]) =
                        (normal[pivotRow, column], normal[pivotColumn, column]);
                }
            }

            // The pivot row is scaled to 1 and the column is cleared in both other rows, so after
            // three passes the last column holds the solution.
            var divisor = normal[pivotColumn, pivotColumn];
            for (var column = pivotColumn; column < 4; column++)
            {
                normal[pivotColumn, column] /= divisor;
            }

            for (var row = 0; row < 3; row++)
            {
                if (row == pivotColumn)
                {
                    continue;
                }

                var factor = normal[row, pivotColumn];
                for (var column = pivotColumn; column < 4; column++)
                {
                    normal[row, column] -= factor * normal[pivotColumn, column];
                }
            }
        }

        for (var row = 0; row < 3; row++)
        {
            destination[row] = normal[row, 3];
        }
        return true;
    }

    /// <summary>
    /// Evaluates the fitted quadratic with the same index normalisation as SolveWeightedQuadratic;
    /// both must change together.
    /// </summary>
    private static double EvaluateQuadratic(
        IReadOnlyList<double> coefficients,
        int index,
        int count)
    {
        var x = (index - (count - 1.0) / 2.0) /
            Math.Max(1.0, (count - 1.0) / 2.0);
        return coefficients[0] * x * x + coefficients[1] * x + coefficients[2];
    }

    /// <summary>
    /// True only when at least four reliable lines are found and each lies within the band, with 2
    /// rows of slack, at its left, centre and right columns.
    /// </summary>
    private static bool ContainsReliableTextInsideHorizontalEdges(
        Mat source,
        IReadOnlyList<double> top,
        IReadOnlyList<double> bottom)
    {
        var reliableBounds = FindReliableTextBoundsForContainment(source);
        var evaluatedLines = 0;
        foreach (var lineBounds in reliableBounds)
        {
            evaluatedLines++;
            var sampledColumns = new[]
            {
                lineBounds.X,
                lineBounds.X + lineBounds.Width / 2,
                lineBounds.Right - 1,
            };
            if (sampledColumns.Any(x =>
                    lineBounds.Y < top[x] - 2.0 ||
                    lineBounds.Bottom > bottom[x] + 2.0))
            {
                return false;
            }
        }

        return evaluatedLines >= 4;
    }

    /// <summary>
    /// Like the horizontal check but on columns at each sampled row, and it first drops wide boxes
    /// touching the top or bottom so a straightened page edge is not taken for a text line outside
    /// the sides.
    /// </summary>
    private static bool ContainsReliableTextInsideVerticalEdges(
        Mat source,
        IReadOnlyList<double> left,
        IReadOnlyList<double> right,
        out string diagnosticReason)
    {
        diagnosticReason = "NotStarted";
        var reliableBounds = FindReliableTextBoundsForContainment(source)
            .Where(lineBounds => !IsRectifiedHorizontalPageEdge(
                lineBounds,
                source.Size()))
            .ToArray();
        var evaluatedLines = 0;
        foreach (var lineBounds in reliableBounds)
        {
            evaluatedLines++;
            var sampledRows = new[]
            {
                lineBounds.Y,
                lineBounds.Y + lineBounds.Height / 2,
                lineBounds.Bottom - 1,
            };
            if (sampledRows.Any(y =>
                    lineBounds.X < left[y] - 2.0 ||
                    lineBounds.Right > right[y] + 2.0))
            {
                diagnosticReason =
                    $"Outside:bounds={lineBounds};" +
                    $"left={sampledRows.Min(y => left[y]):F2};" +
                    $"right={sampledRows.Max(y => right[y]):F2};" +
                    $"reliable={reliableBounds.Length}";
                return false;
            }
        }

        diagnosticReason = $"Accepted:reliable={evaluatedLines}";
        return evaluatedLines >= 4;
    }

    private static bool IsRectifiedHorizontalPageEdge(
        Rect bounds,
        Size pageSize)
    {
        // Wide bounds touching the top or bottom page edge are page edges,
        // not text lines.
        var edgeTolerance = Math.Max(3, (int)Math.Ceiling(pageSize.Height * 0.012));
        // For height 1000 the tolerance is 12 rows; a box at least 86% of the width that starts
        // within 12 rows of the top or ends within 12 of the bottom counts as a page edge.
        return bounds.Width >= pageSize.Width * 0.86 &&
            (bounds.Y <= edgeTolerance || bounds.Bottom >= pageSize.Height - edgeTolerance);
    }

    /// <summary>
    /// Collects evaluator and morphological line boxes and keeps those whose area, clipped to the
    /// image, is at least 42% paper according to the paper mask. The kept boxes are returned
    /// unclipped.
    /// </summary>
    private static Rect[] FindReliableTextBoundsForSurfaceSearch(
        Mat source,
        CancellationToken cancellationToken)
    {
        var measured = DocumentGeometryQualityEvaluator
            .AnalyzeRawLineMeasurements(source, cancellationToken)
            .Select(line => line.Bounds);
        var fallback = FindReliableTextBoundsForContainment(source);
        var candidates = measured.Concat(fallback).Distinct().ToArray();
        // With no candidates the paper mask is never built.
        if (candidates.Length == 0)
        {
            return Array.Empty<Rect>();
        }

        using var paperMask = CreatePaperMask(source);
        var reliable = new List<Rect>(candidates.Length);
        foreach (var candidate in candidates)
        {
            var x = Math.Clamp(candidate.X, 0, source.Width - 1);
            var y = Math.Clamp(candidate.Y, 0, source.Height - 1);
            // Clamping guarantees at least a one-pixel box inside the image before the view is
            // taken.
            var right = Math.Clamp(candidate.Right, x + 1, source.Width);
            var bottom = Math.Clamp(candidate.Bottom, y + 1, source.Height);
            var bounds = new Rect(x, y, right - x, bottom - y);
            if (bounds.Width <= 0 || bounds.Height <= 0)
            {
                continue;
            }

            using var region = new Mat(paperMask, bounds);
            if (Cv2.CountNonZero(region) / Math.Max(1.0, (double)bounds.Width * bounds.Height) >= 0.42)
            {
                reliable.Add(candidate);
            }
        }

        return reliable.ToArray();
    }

    /// <summary>
    /// Returns the value at index floor((n - 1) * p) of the sorted coordinates; ten values at 0.82
    /// give index 7, the eighth smallest. Throws on an empty sequence, so callers check their
    /// counts first.
    /// </summary>
    private static int CoordinatePercentile(
        IEnumerable<int> values,
        double percentile)
    {
        var sorted = values.OrderBy(value => value).ToArray();
        if (sorted.Length == 0)
        {
            throw new ArgumentException(
                "At least one coordinate is required.",
                nameof(values));
        }

        var index = (int)Math.Floor(
            (sorted.Length - 1) * Math.Clamp(percentile, 0.0, 1.0));
        return sorted[Math.Clamp(index, 0, sorted.Length - 1)];
    }

    /// <summary>
    /// Finds line-shaped ink blobs without the evaluator: an Otsu inverse threshold makes dark ink
    /// white, a horizontal closing joins letters into bars, and each contour's bounding box is kept
    /// if it is wide, short and elongated.
    /// </summary>
    private static IReadOnlyList<Rect> FindReliableTextBoundsForContainment(Mat source)
    {
        using var gray = new Mat();
        Cv2.CvtColor(source, gray, ColorConversionCodes.BGR2GRAY);
        using var binary = new Mat();
        Cv2.Threshold(gray, binary, 0, 255, ThresholdTypes.Otsu | ThresholdTypes.BinaryInv);
        using var connected = new Mat();
        // Kernel width is the image width over 45, clamped to 9..45; a 1400-wide image uses 31.
        var width = Math.Clamp(binary.Width / 45, 9, 45);
        using (var kernel = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(width, 1)))
        {
            Cv2.MorphologyEx(binary, connected, MorphTypes.Close, kernel);
        }

        // List mode also returns nested contours, so boxes inside other boxes are kept as separate
        // candidates.
        Cv2.FindContours(
            connected,
            out var contours,
            out _,
            RetrievalModes.List,
            ContourApproximationModes.ApproxSimple);
        var bounds = new List<Rect>();
        foreach (var contour in contours)
        {
            var rect = Cv2.BoundingRect(contour);
            // A box must span 18% of the width, be between 3 pixels and 6.5% of the height tall,
            // and be at least five times wider than tall; on a 1400x1050 image that means at least
            // 252 wide and 3..68 tall.
            if (rect.Width < binary.Width * 0.18 ||
                rect.Height < 3 ||
                rect.Height > binary.Height * 0.065 ||
                rect.Width / (double)rect.Height < 5)
            {
                continue;
            }

            bounds.Add(rect);
        }

        return bounds;
    }

    /// <summary>
    /// Copies the first valid value over leading gaps and the last over trailing gaps, and
    /// interpolates linearly inside. With 10 at index 2 and 16 at index 5, indices 3 and 4 become
    /// 12 and 14. Callers run it only after checking a minimum share of valid entries, since First
    /// throws when none is valid.
    /// </summary>
    private static void FillMissing(double[] values, IReadOnlyList<bool> valid)
    {
        var first = Enumerable.Range(0, valid.Count).First(index => valid[index]);
        var last = Enumerable.Range(0, valid.Count).Last(index => valid[index]);
        for (var index = 0; index < first; index++)
        {
            values[index] = values[first];
        }

        for (var index = last + 1; index < values.Length; index++)
        {
            values[index] = values[last];
        }

        var previous = first;
        for (var index = first + 1; index <= last; index++)
        {
            if (!valid[index])
            {
                continue;
            }

            for (var missing = previous + 1; missing < index; missing++)
            {
                var fraction = (missing - previous) / (double)(index - previous);
                values[missing] = values[previous] * (1.0 - fraction) +
                    values[index] * fraction;
            }

            previous = index;
        }
    }

    /// <summary>
    /// Running median with a window of 2 * radius + 1 read from an unmodified copy, so earlier
    /// outputs never feed later ones. An isolated spike of 50 between 5 and 6 becomes 6; near the
    /// ends the window is shorter, and an even-length window takes its upper middle element.
    /// </summary>
    private static void Smooth(double[] values, int radius)
    {
        var source = (double[])values.Clone();
        for (var center = 0; center < values.Length; center++)
        {
            var start = Math.Max(0, center - radius);
            var stop = Math.Min(values.Length - 1, center + radius);
            var window = new double[stop - start + 1];
            Array.Copy(source, start, window, 0, window.Length);
            Array.Sort(window);
            values[center] = window[window.Length / 2];
        }
    }

    /// <summary>
    /// Enforces a maximum difference between neighbours with a forward and then a backward pass
    /// that only raises values when mustStayAtOrAbove is true, or only lowers them otherwise. For a
    /// top edge [10, 0, 0] with 0.7, the forward pass gives [10, 9.3, 8.6] and the backward pass
    /// leaves it, so a dip is filled toward the page interior.
    /// </summary>
    private static void ProjectPaperSideLipschitz(
        double[] values,
        bool mustStayAtOrAbove,
        double maximumDerivative)
    {
        if (values.Length < 2)
        {
            return;
        }

        for (var index = 1; index < values.Length; index++)
        {
            values[index] = mustStayAtOrAbove
                ? Math.Max(values[index], values[index - 1] - maximumDerivative)
                : Math.Min(values[index], values[index - 1] + maximumDerivative);
        }

        for (var index = values.Length - 2; index >= 0; index--)
        {
            values[index] = mustStayAtOrAbove
                ? Math.Max(values[index], values[index + 1] - maximumDerivative)
                : Math.Min(values[index], values[index + 1] + maximumDerivative);
        }
    }

    /// <summary>
    /// Linearly resamples a per-column array to width entries and scales each value; entry x reads
    /// index x * (n - 1) / (width - 1), so both ends map to both ends. Values [0, 10, 20, 30]
    /// resampled to 7 columns at scale 2 give [0, 10, 20, 30, 40, 50, 60].
    /// </summary>
    private static double[] Resample(
        IReadOnlyList<double> source,
        int width,
        double scaleY)
    {
        var result = new double[width];
        for (var x = 0; x < width; x++)
        {
            var sourceIndex = x * (source.Count - 1.0) / Math.Max(1.0, width - 1.0);
            var low = Math.Clamp((int)Math.Floor(sourceIndex), 0, source.Count - 1);
            var high = Math.Min(source.Count - 1, low + 1);
            var fraction = sourceIndex - low;
            result[x] = (source[low] * (1.0 - fraction) + source[high] * fraction) * scaleY;
        }

        return result;
    }

    /// <summary>
    /// Same resampling along rows for per-row arrays such as side edges, with values scaled by the
    /// width ratio.
    /// </summary>
    private static double[] ResampleVertical(
        IReadOnlyList<double> source,
        int height,
        double scaleX)
    {
        var result = new double[height];
        for (var y = 0; y < height; y++)
        {
            var sourceIndex = y * (source.Count - 1.0) / Math.Max(1.0, height - 1.0);
            var low = Math.Clamp((int)Math.Floor(sourceIndex), 0, source.Count - 1);
            var high = Math.Min(source.Count - 1, low + 1);
            var fraction = sourceIndex - low;
            result[y] = (source[low] * (1.0 - fraction) + source[high] * fraction) * scaleX;
        }

        return result;
    }

    /// <summary>
    /// Returns a clone when the longest side is at most 1400, otherwise an area-interpolated copy
    /// whose longest side becomes 1400; scale is analysis size over source size. The caller owns
    /// the result.
    /// </summary>
    private static Mat ResizeForAnalysis(Mat source, out double scale)
    {
        var longest = Math.Max(source.Width, source.Height);
        if (longest <= MaximumAnalysisDimension)
        {
            scale = 1.0;
            return source.Clone();
        }

        scale = MaximumAnalysisDimension / (double)longest;
        var resized = new Mat();
        Cv2.Resize(
            source,
            resized,
            new Size(
                Math.Max(1, (int)Math.Round(source.Width * scale)),
                Math.Max(1, (int)Math.Round(source.Height * scale))),
            interpolation: InterpolationFlags.Area);
        return resized;
    }

    /// <summary>
    /// Shrinks the channel to 128x128 with area averaging, sorts the 16,384 bytes and reads index
    /// round((n - 1) * p), so the 0.75 percentile reads index 12,287. Expects a single-channel
    /// 8-bit Mat, since the bytes are copied straight from the resized data.
    /// </summary>
    private static double EstimatePercentile(Mat channel, double percentile)
    {
        using var small = new Mat();
        Cv2.Resize(channel, small, new Size(128, 128), interpolation: InterpolationFlags.Area);
        var sample = new byte[small.Rows * small.Cols];
        Marshal.Copy(small.Data, sample, 0, sample.Length);
        Array.Sort(sample);
        var index = (int)Math.Round((sample.Length - 1) * percentile);
        return sample[Math.Clamp(index, 0, sample.Length - 1)];
    }

    /// <summary>
    /// Adds one to even values so kernel and blur sizes have a centre pixel; 16 becomes 17.
    /// </summary>
    private static int MakeOdd(int value)
    {
        return value % 2 == 0 ? value + 1 : value;
    }

    // Shrinks the rectangle side by side until every border strip is
    // paper-like, without crossing the protected text bounds.
    internal static bool TryVerifyPaperLikeBorder(
        Mat image,
        ref Rect rectangle,
        int protectedLeft,
        int protectedTop,
        int protectedRight,
        int protectedBottom,
        out string diagnostic,
        CancellationToken cancellationToken)
    {
        diagnostic = "NotStarted";
        // Strip width is the rectangle's shorter side over 180, clamped to 3..6 pixels.
        var stripWidth = Math.Clamp(Math.Min(rectangle.Width, rectangle.Height) / 180, 3, 6);
        // The paper reference comes from the rectangle's own interior, so the border is judged
        // against the paper tone of this crop.
        if (!TryEstimatePaperLuminance(
                image,
                rectangle,
                out var paperLuminance,
                cancellationToken))
        {
            diagnostic = "PaperToneUnavailable";
            return false;
        }

        var leftInset = 0;
        var topInset = 0;
        var rightInset = 0;
        var bottomInset = 0;
        // Each pass shrinks at least one side by a pixel, so width plus height passes bound the
        // loop.
        var iterationLimit = image.Width + image.Height;

        for (var iteration = 0; iteration < iterationLimit; iteration++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var borderFractions = MeasurePaperBorderFractions(
                image,
                rectangle,
                stripWidth,
                paperLuminance);
            // A side counts as paper-like when both its strip and its outermost line are at least
            // 98% paper.
            var leftSafe = borderFractions.Left >= 0.98;
            var topSafe = borderFractions.Top >= 0.98;
            var rightSafe = borderFractions.Right >= 0.98;
            var bottomSafe = borderFractions.Bottom >= 0.98;

            if (leftSafe && topSafe && rightSafe && bottomSafe)
            {
                diagnostic =
                    $"Accepted:reference={paperLuminance.ToString("F2", CultureInfo.InvariantCulture)};" +
                    $"strip={stripWidth};" +
                    $"inset={leftInset},{topInset},{rightInset},{bottomInset};" +
                    $"fraction={borderFractions.Left.ToString("F4", CultureInfo.InvariantCulture)}," +
                    $"{borderFractions.Top.ToString("F4", CultureInfo.InvariantCulture)}," +
                    $"{borderFractions.Right.ToString("F4", CultureInfo.InvariantCulture)}," +
                    $"{borderFractions.Bottom.ToString("F4", CultureInfo.InvariantCulture)}";
                return true;
            }

            if (!leftSafe)
            {
                // A side that must shrink but already sits on the protected text fails the whole
                // verification instead of cutting into text.
                if (rectangle.Left >= protectedLeft)
                {
                    diagnostic =
                        "LeftReachesProtectedText:" +
                        $"fraction={borderFractions.Left:F4}";
                    return false;
                }

                // Shrinking the left side moves X right and reduces Width, so Right stays fixed.
                rectangle.X++;
                rectangle.Width--;
                leftInset++;
            }

            if (!rightSafe)
            {
                // Right is exclusive, so Right - 1 is the last column still inside.
                if (rectangle.Right - 1 <= protectedRight)
                {
                    diagnostic =
                        "RightReachesProtectedText:" +
                        $"fraction={borderFractions.Right:F4}";
                    return false;
                }

                rectangle.Width--;
                rightInset++;
            }

            if (!topSafe)
            {
                if (rectangle.Top >= protectedTop)
                {
                    diagnostic =
                        "TopReachesProtectedText:" +
                        $"fraction={borderFractions.Top:F4}";
                    return false;
                }

                rectangle.Y++;
                rectangle.Height--;
                topInset++;
            }

            if (!bottomSafe)
            {
                if (rectangle.Bottom - 1 <= protectedBottom)
                {
                    diagnostic =
                        "BottomReachesProtectedText:" +
                        $"fraction={borderFractions.Bottom:F4}";
                    return false;
                }

                rectangle.Height--;
                bottomInset++;
            }

            // Stops once the rectangle becomes narrower or shorter than two strips, since opposite
            // strips would then overlap.
            if (rectangle.Width < stripWidth * 2 || rectangle.Height < stripWidth * 2)
            {
                diagnostic = "BorderInsetCollapsedRectangle";
                return false;
            }
        }

        diagnostic = "BorderInsetIterationLimit";
        return false;
    }

    // Sample the crop interior, not the global paper component.
    internal static bool TryEstimatePaperLuminance(
        Mat image,
        Rect rectangle,
        out double luminance,
        CancellationToken cancellationToken)
    {
        luminance = 0;
        // Samples on a grid sized for about 30,000 points; a 1200x1500 rectangle has 1.8 million
        // pixels, giving a stride of floor(sqrt(60)) = 7.
        var stride = Math.Max(1, (int)Math.Floor(
            Math.Sqrt(rectangle.Width * (double)rectangle.Height / 30_000.0)));
        var samples = new List<double>(30_000);
        for (var y = rectangle.Top; y < rectangle.Bottom; y += stride)
        {
            cancellationToken.ThrowIfCancellationRequested();
            for (var x = rectangle.Left; x < rectangle.Right; x += stride)
            {
                var pixel = image.At<Vec3b>(y, x);
                var minimum = Math.Min(pixel.Item0, Math.Min(pixel.Item1, pixel.Item2));
                var maximum = Math.Max(pixel.Item0, Math.Max(pixel.Item1, pixel.Item2));
                var pixelLuminance = LuminanceOf(pixel);
                // Only near-neutral pixels, with channel spread at most 55 and luminance at least
                // 64, count, which excludes coloured marks and dark ink.
                if (maximum - minimum <= 55 && pixelLuminance >= 64)
                {
                    samples.Add(pixelLuminance);
                }
            }
        }

        // Fewer than 64 qualifying samples gives no estimate.
        if (samples.Count < 64)
        {
            return false;
        }

        samples.Sort();
        // The crop interior is predominantly paper; an upper percentile
        // ignores occasional ink and noise pixels.
        luminance = samples[(int)Math.Floor((samples.Count - 1) * 0.75)];
        return double.IsFinite(luminance);
    }

    /// <summary>
    /// For each side returns the smaller of two shares: paper-like pixels in a strip stripWidth
    /// deep, and paper-like pixels on the outermost line alone, so a thin dark line exactly on the
    /// border fails even when the rest of the strip is paper.
    /// </summary>
    internal static (double Left, double Top, double Right, double Bottom)
        MeasurePaperBorderFractions(
            Mat image,
            Rect rectangle,
            int stripWidth,
            double paperLuminance)
    {
        var leftStripPaper = 0;
        var leftStripTotal = 0;
        var leftEdgePaper = 0;
        var rightStripPaper = 0;
        var rightStripTotal = 0;
        var rightEdgePaper = 0;

        for (var y = rectangle.Top; y < rectangle.Bottom; y++)
        {
            for (var offset = 0; offset < stripWidth; offset++)
            {
                // Both side strips are sampled in the same loop; the outermost column is checked
                // again separately for the edge share.
                var leftPixel = image.At<Vec3b>(y, rectangle.Left + offset);
                var rightPixel = image.At<Vec3b>(y, rectangle.Right - 1 - offset);
                if (IsLocallyPaperLike(leftPixel, paperLuminance))
                {
                    leftStripPaper++;
                }

                if (IsLocallyPaperLike(rightPixel, paperLuminance))
                {
                    rightStripPaper++;
                }

                leftStripTotal++;
                rightStripTotal++;
            }

            if (IsLocallyPaperLike(image.At<Vec3b>(y, rectangle.Left), paperLuminance))
            {
                leftEdgePaper++;
            }

            if (IsLocallyPaperLike(image.At<Vec3b>(y, rectangle.Right - 1), paperLuminance))
            {
                rightEdgePaper++;
            }
        }

        var topStripPaper = 0;
        var topStripTotal = 0;
        var topEdgePaper = 0;
        var bottomStripPaper = 0;
        var bottomStripTotal = 0;
        var bottomEdgePaper = 0;
        for (var x = rectangle.Left; x < rectangle.Right; x++)
        {
            for (var offset = 0; offset < stripWidth; offset++)
            {
                var topPixel = image.At<Vec3b>(rectangle.Top + offset, x);
                var bottomPixel = image.At<Vec3b>(rectangle.Bottom - 1 - offset, x);
                if (IsLocallyPaperLike(topPixel, paperLuminance))
                {
                    topStripPaper++;
                }

                if (IsLocallyPaperLike(bottomPixel, paperLuminance))
                {
                    bottomStripPaper++;
                }

                topStripTotal++;
                bottomStripTotal++;
            }

            if (IsLocallyPaperLike(image.At<Vec3b>(rectangle.Top, x), paperLuminance))
            {
                topEdgePaper++;
            }

            if (IsLocallyPaperLike(image.At<Vec3b>(rectangle.Bottom - 1, x), paperLuminance))
            {
                bottomEdgePaper++;
            }
        }

        // The Math.Max guards keep an empty strip or line from dividing by zero.
        return (
            Math.Min(leftStripPaper / Math.Max(1.0, leftStripTotal), leftEdgePaper / Math.Max(1.0, rectangle.Height)),
            Math.Min(topStripPaper / Math.Max(1.0, topStripTotal), topEdgePaper / Math.Max(1.0, rectangle.Width)),
            Math.Min(rightStripPaper / Math.Max(1.0, rightStripTotal), rightEdgePaper / Math.Max(1.0, rectangle.Height)),
            Math.Min(bottomStripPaper / Math.Max(1.0, bottomStripTotal), bottomEdgePaper / Math.Max(1.0, rectangle.Width)));
    }

    /// <summary>
    /// A pixel is paper-like when its channel spread is at most 55 and its luminance is no more
    /// than 24 below the reference. With reference 220, BGR (200, 205, 210) has spread 10 and
    /// luminance about 205.9, above 196, so it passes.
    /// </summary>
    internal static bool IsLocallyPaperLike(Vec3b pixel, double paperLuminance)
    {
        var minimum = Math.Min(pixel.Item0, Math.Min(pixel.Item1, pixel.Item2));
        var maximum = Math.Max(pixel.Item0, Math.Max(pixel.Item1, pixel.Item2));

        // Use a local paper estimate rather than a document-specific absolute
        // threshold.
        return maximum - minimum <= 55 &&
            LuminanceOf(pixel) >= paperLuminance - 24;
    }

    /// <summary>
    /// The weights 0.114, 0.587 and 0.299 sum to 1, so white (255, 255, 255) gives 255 and black
    /// gives 0.
    /// </summary>
    internal static double LuminanceOf(Vec3b pixel)
    {
        // OpenCV Vec3b is BGR for these color Mats.
        return pixel.Item0 * 0.114 + pixel.Item1 * 0.587 + pixel.Item2 * 0.299;
    }

}
