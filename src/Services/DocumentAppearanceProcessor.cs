/*
 * Turns a BGR photo of a page into a cleaned color, grayscale or black-and-white rendering and
 * reports which one it used, a confidence value and warning keys. Process always builds all three
 * renderings, because Measure compares them to choose one automatically and to decide whether
 * black-and-white must fall back to grayscale. The grayscale path divides out a blurred
 * background, eases faint show-through toward the paper tone, and applies weighted CLAHE. It then
 * keeps only candidates whose ink stays as dark as in the flattened input, scored by
 * MeasureLuminanceCandidate and gated by IsSafeAppearanceCandidate. Every helper returns a new Mat
 * the caller must dispose, and SharpenConservatively also disposes the Mat it receives.
 */
using OpenCvSharp;
using BraroFen.Models;

namespace BraroFen.Services;

internal static class DocumentAppearanceProcessor
{
    /// <summary>
    /// Used by SuppressLowContrastShowThrough: pixels darker than paper minus 34 are left alone,
    /// and suppression ramps up from there to full strength at paper minus 12.
    /// </summary>
    private const double ShowThroughSuppressionRange = 34.0;
    /// <summary>
    /// Also reused as the adaptive-threshold offset in CreateBlackAndWhite and as the weight of
    /// background clipping in the candidate score.
    /// </summary>
    private const double ShowThroughFullSuppressionRange = 12.0;
    /// <summary>
    /// Reused in three places: the cap on show-through suppression, the base ink gain in the tone
    /// curve, and the fraction of the enhanced image's contrast a sharpened candidate must keep.
    /// </summary>
    private const double MaximumShowThroughLift = 0.98;
    /// <summary>
    /// A black-hat response of 18 or more maps to a detail weight of 1; for example, a response of
    /// 9 gives 0.5.
    /// </summary>
    private const double DetailResponseFullScale = 18.0;
    /// <summary>
    /// Bounds for the adaptive seed threshold in CreateForegroundDetailWeight, so very clean or
    /// very noisy pages still get a usable cut.
    /// </summary>
    private const double MinimumDetailSeedResponse = 7.0;
    private const double MaximumDetailSeedResponse = 20.0;
    /// <summary>
    /// Detail weights above this mark pixels as protected ink; at or below it they count as
    /// background in the metrics.
    /// </summary>
    private const double ProtectedDetailWeight = 0.08;
    private const double StrongDetailWeight = 0.32;
    /// <summary>
    /// A candidate must keep at least 97% of the reference's dark ink pixels to be accepted.
    /// </summary>
    private const double MinimumForegroundRetention = 0.97;
    /// <summary>
    /// Also used as the relative tolerance for background spread in IsSafeAppearanceCandidate.
    /// </summary>
    private const double MinimumContrastGain = 1.08;

    /// <summary>
    /// Builds all renderings, measures them, picks the requested one or an automatic choice, and
    /// then derives warnings and confidence from the same metrics. The returned Mat is a clone the
    /// caller owns.
    /// </summary>
    public static DocumentAppearanceResult Process(Mat source, DocumentCorrectionAppearance requestedAppearance)
    {
        using var cleanColor = CreateCleanColor(source);
        using var cleanGrayscale = CreateCleanGrayscale(source);
        using var blackAndWhite = CreateBlackAndWhite(cleanGrayscale);
        var metrics = Measure(source, cleanColor, cleanGrayscale, blackAndWhite);
        var selected = requestedAppearance == DocumentCorrectionAppearance.Automatic ? SelectAutomaticAppearance(metrics) : requestedAppearance;
        // Clones are needed because the three renderings are disposed when this method returns.
        Mat output = selected switch
        {
            DocumentCorrectionAppearance.Color => cleanColor.Clone(),
            DocumentCorrectionAppearance.BlackAndWhite => blackAndWhite.Clone(),
            _ => cleanGrayscale.Clone()
        };
        var warnings = new List<string>();
        if (metrics.BlurScore < 65.0) warnings.Add("DocumentCorrection.Warning.BlurryPhoto");
        if (metrics.GlareFraction > 0.035) warnings.Add("DocumentCorrection.Warning.Glare");
        // Auto-selection already requires black fraction 0.025–0.28 and edge retention 0.82–1.20,
        // inside these limits, so this fallback only fires for an explicitly requested
        // black-and-white. An edge retention of infinity, meaning no grayscale edges but some
        // black-and-white edges, fails the upper bound.
        if (selected == DocumentCorrectionAppearance.BlackAndWhite &&
            (metrics.BlackFraction < 0.008 || metrics.BlackFraction > 0.42 || metrics.EdgeRetention is < 0.72 or > 1.38))
        {
            // The black-and-white clone is released before it is replaced, so it does not leak.
            output.Dispose();
            selected = DocumentCorrectionAppearance.Grayscale;
            output = cleanGrayscale.Clone();
            warnings.Add("DocumentCorrection.Warning.BlackWhiteUnsafe");
        }

        // Runs after the fallback, so pure-white source pixels are restored in whichever rendering
        // is finally returned.
        RestoreVerifiedNeutralFill(source, output);
        // Each penalty is clamped, so confidence stays between 0.14 and 0.92. Example: blur 35
        // subtracts 0.25, glare 0.04 subtracts 0.10, and spread 60 subtracts 0.20 clamped to 0.18,
        // giving 0.39.
        var confidence = 0.92;
        confidence -= Math.Clamp((65.0 - metrics.BlurScore) / 120.0, 0.0, 0.35);
        confidence -= Math.Clamp(metrics.GlareFraction * 2.5, 0.0, 0.25);
        confidence -= Math.Clamp((metrics.BackgroundSpread - 36.0) / 120.0, 0.0, 0.18);
        return new DocumentAppearanceResult(output, selected, Math.Clamp(confidence, 0.0, 1.0), warnings);
    }

    /// <summary>
    /// Pixels that are 255 in every source channel are forced back to 255 in the result. Scalar.All
    /// lets the same call serve one-channel and three-channel results, and an image with no such
    /// pixels is left untouched.
    /// </summary>
    private static void RestoreVerifiedNeutralFill(Mat source, Mat result)
    {
        using var whitePaper = new Mat();
        Cv2.InRange(source, Scalar.All(255.0), Scalar.All(255.0), whitePaper);
        if (Cv2.CountNonZero(whitePaper) == 0) return;
        result.SetTo(Scalar.All(255.0), whitePaper);
    }

    /// <summary>
    /// Applies a gentle gray-world balance, then flattens and enhances only the Lab lightness
    /// channel, which keeps hue while evening out lighting.
    /// </summary>
    private static Mat CreateCleanColor(Mat source)
    {
        using var balanced = ApplyConservativeGrayWorld(source);
        using var lab = new Mat();
        Cv2.CvtColor(balanced, lab, ColorConversionCodes.BGR2Lab);
        var channels = Cv2.Split(lab);
        try
        {
            using var background = new Mat();
            using var normalized = new Mat();
            // The kernel is about one eighteenth of the longest side, clamped to 31–151 and made
            // odd. A 1000 px image gives 55; 3000 px gives 166, clamped to 151.
            var kernel = OddKernel(Math.Clamp(Math.Max(source.Width, source.Height) / 18, 31, 151));
            Cv2.GaussianBlur(channels[0], background, new Size(kernel, kernel), 0, 0, BorderTypes.Reflect101);
            // Dividing by the blurred background and scaling by 242 maps each pixel that matches
            // its local background to 242; brighter pixels saturate at 255.
            Cv2.Divide(channels[0], background, normalized, 242.0);
            using var enhanced = EnhanceNormalizedLuminance(normalized, 1.35);
            enhanced.CopyTo(channels[0]);
            using var mergedLab = new Mat();
            Cv2.Merge(channels, mergedLab);
            // Not disposed here, because SharpenConservatively takes ownership and disposes it.
            var restoredBalance = new Mat();
            Cv2.CvtColor(mergedLab, restoredBalance, ColorConversionCodes.Lab2BGR);
            return SharpenConservatively(restoredBalance);
        }
        finally
        {
            // The split channels are released even if a step above throws.
            foreach (var channel in channels) channel.Dispose();
        }
    }

    /// <summary>
    /// Flat-fields the grayscale image the same way as the color path, enhances it, and then picks
    /// and clamps the safest variant against the flattened reference.
    /// </summary>
    private static Mat CreateCleanGrayscale(Mat source)
    {
        using var grayscale = new Mat();
        using var background = new Mat();
        using var normalized = new Mat();
        Cv2.CvtColor(source, grayscale, ColorConversionCodes.BGR2GRAY);
        var kernel = OddKernel(Math.Clamp(Math.Max(source.Width, source.Height) / 18, 31, 151));
        Cv2.GaussianBlur(grayscale, background, new Size(kernel, kernel), 0, 0, BorderTypes.Reflect101);
        Cv2.Divide(grayscale, background, normalized, 242.0);
        using var enhanced = EnhanceNormalizedLuminance(normalized, 1.45);
        // A clone is passed because SharpenConservatively disposes its input, while enhanced is
        // still needed below.
        using var sharpened = SharpenConservatively(enhanced.Clone());
        using var balanced = new Mat();
        // Taking the per-pixel minimum lets sharpening darken strokes but never brighten anything,
        // which removes light halos.
        Cv2.Min(sharpened, enhanced, balanced);
        using var detailWeight = CreateForegroundDetailWeight(normalized);
        using var selected = SelectSafeFinalGrayscale(normalized, enhanced, balanced, detailWeight);
        return EnforceReliableForegroundEnvelope(normalized, selected, detailWeight);
    }

    /// <summary>
    /// Inside a 3×3-dilated mask of protected ink, each pixel becomes the minimum of the selected
    /// value, the reference shifted to the same paper level, and selected paper minus 5. Example:
    /// selected paper 245 and reference paper 240 give a shift of +5; reference ink 120 becomes
    /// 125, selected 130 becomes 125, and the floor of 240 leaves 125.
    /// </summary>
    private static Mat EnforceReliableForegroundEnvelope(Mat reference, Mat selected, Mat detailWeight)
    {
        using var protectedForeground = new Mat();
        // Thresholding the float weight yields 0/255 floats, which are converted to 8-bit so they
        // can act as a mask.
        Cv2.Threshold(detailWeight, protectedForeground, ProtectedDetailWeight, 255.0, ThresholdTypes.Binary);
        protectedForeground.ConvertTo(protectedForeground, MatType.CV_8UC1);
        using var kernel = Cv2.GetStructuringElement(MorphShapes.Ellipse, new Size(3, 3));
        using var guardedForeground = new Mat();
        Cv2.Dilate(protectedForeground, guardedForeground, kernel);

        var selectedPaper = EstimatePaperLevel(selected);
        var alignment = selectedPaper - EstimatePaperLevel(reference);
        using var alignedReference = new Mat();
        reference.ConvertTo(alignedReference, MatType.CV_8UC1, 1.0, alignment);
        using var referenceEnvelope = new Mat();
        Cv2.Min(alignedReference, selected, referenceEnvelope);

        using var universalFloor = new Mat(selected.Size(), MatType.CV_8UC1);
        universalFloor.SetTo(Scalar.All(Math.Max(0.0, selectedPaper - 5.0)));
        using var safeEnvelope = new Mat();
        Cv2.Min(referenceEnvelope, universalFloor, safeEnvelope);

        var balanced = selected.Clone();
        safeEnvelope.CopyTo(balanced, guardedForeground);
        return balanced;
    }

    /// <summary>
    /// The balanced, sharpened variant wins only if it is safe, keeps 98% of the enhanced local
    /// contrast, and scores no more than 0.25 below it. Otherwise the enhanced variant is used if
    /// it is safe, and otherwise the reference.
    /// </summary>
    private static Mat SelectSafeFinalGrayscale(Mat reference, Mat enhanced, Mat sharpened, Mat detailWeight)
    {
        var referenceMetrics = MeasureLuminanceCandidate(reference, reference, detailWeight);
        var enhancedMetrics = MeasureLuminanceCandidate(reference, enhanced, detailWeight);
        var sharpenedMetrics = MeasureLuminanceCandidate(reference, sharpened, detailWeight);
        if (IsSafeAppearanceCandidate(referenceMetrics, sharpenedMetrics) &&
            sharpenedMetrics.LocalTextContrast >= enhancedMetrics.LocalTextContrast * MaximumShowThroughLift &&
            sharpenedMetrics.Score >= enhancedMetrics.Score - 0.25)
        {
            return sharpened.Clone();
        }

        return IsSafeAppearanceCandidate(referenceMetrics, enhancedMetrics) ? enhanced.Clone() : reference.Clone();
    }

    /// <summary>
    /// Suppresses show-through, applies CLAHE on 10×10 tiles, and lets detail weight w decide how
    /// much of the CLAHE change survives, using the factor 0.72·w + 0.025. Flat background keeps
    /// 2.5% of the change and full-weight ink keeps 74.5%.
    /// </summary>
    private static Mat EnhanceNormalizedLuminance(Mat normalized, double clipLimit)
    {
        using var detailWeight = CreateForegroundDetailWeight(normalized);
        using var preparedBackground = SuppressLowContrastShowThrough(normalized, detailWeight);
        using var enhanced = new Mat();
        using var clahe = Cv2.CreateCLAHE(clipLimit, new Size(10, 10));
        clahe.Apply(preparedBackground, enhanced);
        using var preparedBackgroundFloat = new Mat();
        using var enhancedFloat = new Mat();
        using var localAmount = new Mat();
        using var weightedAmount = new Mat();
        using var blended = new Mat();
        // Working in float lets the CLAHE difference go negative without saturating; the final
        // byte conversion clamps to 0–255.
        preparedBackground.ConvertTo(preparedBackgroundFloat, MatType.CV_32FC1, 1.0 / 255.0);
        enhanced.ConvertTo(enhancedFloat, MatType.CV_32FC1, 1.0 / 255.0);
        Cv2.Subtract(enhancedFloat, preparedBackgroundFloat, localAmount);
        detailWeight.ConvertTo(weightedAmount, MatType.CV_32FC1, 0.72, 0.025);
        Cv2.Multiply(localAmount, weightedAmount, localAmount);
        Cv2.Add(preparedBackgroundFloat, localAmount, blended);
        using var blendedBytes = new Mat();
        blended.ConvertTo(blendedBytes, MatType.CV_8UC1, 255.0);
        // Ink is protected both before and after the tone curve, and the final choice is between
        // the un-curved and the curved result.
        using var detailPreservingSource = PreserveDetectedForeground(normalized, blendedBytes, detailWeight);
        using var foregroundAnchoredToneCurve = ApplyForegroundAnchoredToneCurve(detailPreservingSource, detailWeight);
        using var foregroundPreservingToneCurve = PreserveDetectedForeground(normalized, foregroundAnchoredToneCurve, detailWeight);
        return SelectSafeLuminanceCandidate(normalized, detailPreservingSource, foregroundPreservingToneCurve, detailWeight);
    }

    /// <summary>
    /// The guard is protected ink (w &gt; 0.08) combined with a 3×3 dilation of strong ink (w &gt;
    /// 0.32). Inside the guard, a pixel may only get darker relative to the paper-aligned
    /// reference. Strong-ink pixels are additionally capped at candidate paper minus 6.
    /// </summary>
    private static Mat PreserveDetectedForeground(Mat reference, Mat candidate, Mat detailWeight)
    {
        using var protectedForeground = new Mat();
        using var strongForeground = new Mat();
        using var fragileInkGuard = new Mat();
        using var guardedForeground = new Mat();
        Cv2.Threshold(detailWeight, protectedForeground, ProtectedDetailWeight, 255.0, ThresholdTypes.Binary);
        protectedForeground.ConvertTo(protectedForeground, MatType.CV_8UC1);
        Cv2.Threshold(detailWeight, strongForeground, StrongDetailWeight, 255.0, ThresholdTypes.Binary);
        strongForeground.ConvertTo(strongForeground, MatType.CV_8UC1);
        using var kernel = Cv2.GetStructuringElement(MorphShapes.Ellipse, new Size(3, 3));
        Cv2.Dilate(strongForeground, fragileInkGuard, kernel);
        Cv2.BitwiseOr(protectedForeground, fragileInkGuard, guardedForeground);

        var candidatePaper = EstimatePaperLevel(candidate);
        var alignment = candidatePaper - EstimatePaperLevel(reference);
        using var alignedReference = new Mat();
        reference.ConvertTo(alignedReference, MatType.CV_8UC1, 1.0, alignment);
        using var referenceEnvelope = new Mat();
        Cv2.Min(alignedReference, candidate, referenceEnvelope);
        using var universalFloor = new Mat(candidate.Size(), MatType.CV_8UC1);
        universalFloor.SetTo(Scalar.All(Math.Max(0.0, candidatePaper - 6.0)));

        var preserved = candidate.Clone();
        referenceEnvelope.CopyTo(preserved, guardedForeground);
        using var safeAll = new Mat();
        Cv2.Min(referenceEnvelope, universalFloor, safeAll);
        safeAll.CopyTo(preserved, strongForeground);
        return preserved;
    }

    /// <summary>
    /// Maps paper p to an anchor of p + 2/255, capped at 247/255. Darker pixels drop by their depth
    /// below paper times 0.98 + 0.32·w, and brighter pixels rise by only 0.24 of their excess.
    /// Example with paper 240 and anchor 242: ink 140 with w = 1 drops 100 × 1.3 to 112, with w = 0
    /// drops to 144, and 250 becomes about 244.
    /// </summary>
    private static Mat ApplyForegroundAnchoredToneCurve(Mat source, Mat detailWeight)
    {
        var paper = EstimatePaperLevel(source) / 255.0;
        var highlightAnchor = Math.Min(247.0 / 255.0, paper + 2.0 / 255.0);
        using var sourceFloat = new Mat();
        using var aboveBackground = new Mat();
        using var belowBackground = new Mat();
        using var detailAmount = new Mat();
        using var growth = new Mat();
        using var fade = new Mat();
        using var result = new Mat();
        source.ConvertTo(sourceFloat, MatType.CV_32FC1, 1.0 / 255.0);
        // Depth below paper, clamped at zero by the Tozero threshold.
        sourceFloat.ConvertTo(aboveBackground, MatType.CV_32FC1, -1.0, paper);
        Cv2.Threshold(aboveBackground, aboveBackground, 0, 0, ThresholdTypes.Tozero);
        sourceFloat.ConvertTo(belowBackground, MatType.CV_32FC1, 1.0, -paper);
        Cv2.Threshold(belowBackground, belowBackground, 0, 0, ThresholdTypes.Tozero);
        detailWeight.ConvertTo(detailAmount, MatType.CV_32FC1, StrongDetailWeight, MaximumShowThroughLift);
        Cv2.Multiply(aboveBackground, detailAmount, growth);
        belowBackground.ConvertTo(fade, MatType.CV_32FC1, 0.24, 0.0);
        growth.ConvertTo(result, MatType.CV_32FC1, -1.0, highlightAnchor);
        Cv2.Add(result, fade, result);
        var bytes = new Mat();
        result.ConvertTo(bytes, MatType.CV_8UC1, 255.0);
        return bytes;
    }

    /// <summary>
    /// The baseline is the balanced image if it is safe, otherwise the reference. The contrast
    /// candidate replaces it only if safe, at least 1.08 times the larger local contrast of
    /// reference and baseline, and strictly higher in score.
    /// </summary>
    private static Mat SelectSafeLuminanceCandidate(Mat reference, Mat balanced, Mat contrastCandidate, Mat detailWeight)
    {
        var referenceMetrics = MeasureLuminanceCandidate(reference, reference, detailWeight);
        var balancedMetrics = MeasureLuminanceCandidate(reference, balanced, detailWeight);
        var contrastMetrics = MeasureLuminanceCandidate(reference, contrastCandidate, detailWeight);
        var selected = IsSafeAppearanceCandidate(referenceMetrics, balancedMetrics) ? balanced : reference;
        // ReferenceEquals is used to pair the chosen Mat with its own metrics.
        var selectedMetrics = ReferenceEquals(selected, balanced) ? balancedMetrics : referenceMetrics;
        if (IsSafeAppearanceCandidate(referenceMetrics, contrastMetrics) &&
            contrastMetrics.LocalTextContrast >= Math.Max(referenceMetrics.LocalTextContrast * MinimumContrastGain, selectedMetrics.LocalTextContrast * MinimumContrastGain) &&
            contrastMetrics.Score > selectedMetrics.Score) selected = contrastCandidate;
        return selected.Clone();
    }

    /// <summary>
    /// All six checks must pass. Each tolerance is the larger of a relative and an absolute margin,
    /// so a zero reference value still allows some slack. Example: a reference spread of 10 allows
    /// up to max(10.8, 11.5) = 11.5.
    /// </summary>
    private static bool IsSafeAppearanceCandidate(LuminanceCandidateMetrics reference, LuminanceCandidateMetrics candidate)
        => candidate.ForegroundRetention >= MinimumForegroundRetention &&
           candidate.ForegroundHighlightClipping <= reference.ForegroundHighlightClipping + 0.002 &&
           candidate.BackgroundHighlightClipping <= reference.BackgroundHighlightClipping + 0.02 &&
           candidate.BackgroundSpread <= Math.Max(reference.BackgroundSpread * MinimumContrastGain, reference.BackgroundSpread + 1.5) &&
           candidate.BackgroundMicrotexture <= Math.Max(reference.BackgroundMicrotexture * 1.16, reference.BackgroundMicrotexture + 0.45) &&
           candidate.BackgroundSpeckleFraction <= Math.Max(reference.BackgroundSpeckleFraction * 1.35, reference.BackgroundSpeckleFraction + 0.003);

    /// <summary>
    /// Ink is reference pixels darker than reference paper minus 2 with w &gt; 0.08; background is
    /// pixels with w ≤ 0.08. The score is foreground lift, meaning candidate paper minus mean ink
    /// brightness, minus a weighted artifact penalty. Example penalty: spread 4, background
    /// clipping 0.1, microtexture 1 and speckle 0.01 give 1.68 + 1.2 + 0.8 + 0.9 = 4.58.
    /// </summary>
    private static LuminanceCandidateMetrics MeasureLuminanceCandidate(Mat reference, Mat candidate, Mat detailWeight)
    {
        var referencePaper = EstimatePaperLevel(reference);
        var candidatePaper = EstimatePaperLevel(candidate);
        using var strongReference = new Mat();
        using var darkReference = new Mat();
        using var darkClipped = new Mat();
        using var clipped = new Mat();
        using var nearWhite = new Mat();
        using var lowDetail = new Mat();
        using var whiteInLowDetail = new Mat();
        using var smoothed = new Mat();
        using var residual = new Mat();
        using var speckle = new Mat();
        Cv2.Threshold(detailWeight, strongReference, ProtectedDetailWeight, 255, ThresholdTypes.Binary);
        strongReference.ConvertTo(strongReference, MatType.CV_8UC1);
        Cv2.Threshold(reference, darkReference, Math.Max(0, referencePaper - 2), 255, ThresholdTypes.BinaryInv);
        Cv2.BitwiseAnd(darkReference, strongReference, darkReference);
        Cv2.Threshold(candidate, darkClipped, Math.Max(0, candidatePaper - 2), 255, ThresholdTypes.BinaryInv);
        Cv2.BitwiseAnd(darkClipped, darkReference, clipped);
        var darkCount = Cv2.CountNonZero(darkReference);
        // Retention is the share of reference ink that stays darker than the candidate's paper
        // minus 2; with no ink it counts as 1.
        var foregroundRetention = darkCount == 0 ? 1.0 : (double)Cv2.CountNonZero(clipped) / darkCount;

        Cv2.Threshold(candidate, nearWhite, 251, 255, ThresholdTypes.Binary);
        Cv2.BitwiseAnd(nearWhite, darkReference, nearWhite);
        var foregroundHighlightClipping = darkCount == 0 ? 0.0 : (double)Cv2.CountNonZero(nearWhite) / darkCount;
        Cv2.Threshold(detailWeight, lowDetail, ProtectedDetailWeight, 255, ThresholdTypes.BinaryInv);
        lowDetail.ConvertTo(lowDetail, MatType.CV_8UC1);
        Cv2.Threshold(candidate, whiteInLowDetail, 252, 255, ThresholdTypes.Binary);
        Cv2.BitwiseAnd(whiteInLowDetail, lowDetail, whiteInLowDetail);
        // Clamped to 1 so a page with no background pixels does not divide by zero.
        var lowDetailCount = Math.Max(1, Cv2.CountNonZero(lowDetail));
        var backgroundHighlightClipping = (double)Cv2.CountNonZero(whiteInLowDetail) / lowDetailCount;
        Cv2.MeanStdDev(candidate, out _, out var backgroundDeviation, lowDetail);

        // Microtexture is the mean absolute difference from a sigma 1.1 blur over background, and
        // speckle is the share of background where that difference exceeds 5.
        Cv2.GaussianBlur(candidate, smoothed, new Size(0, 0), 1.1);
        Cv2.Absdiff(candidate, smoothed, residual);
        var backgroundMicrotexture = Cv2.Mean(residual, lowDetail).Val0;
        Cv2.Threshold(residual, speckle, 5, 255, ThresholdTypes.Binary);
        Cv2.BitwiseAnd(speckle, lowDetail, speckle);
        var backgroundSpeckleFraction = (double)Cv2.CountNonZero(speckle) / lowDetailCount;

        var foregroundBrightness = darkCount == 0 ? candidatePaper : Cv2.Mean(candidate, darkReference).Val0;
        var foregroundLift = Math.Max(0.0, candidatePaper - foregroundBrightness);
        var backgroundSpread = backgroundDeviation.Val0;
        var artifactPenalty = backgroundSpread * 0.42 +
                              foregroundHighlightClipping * 120.0 +
                              backgroundHighlightClipping * ShowThroughFullSuppressionRange +
                              backgroundMicrotexture * 0.8 +
                              backgroundSpeckleFraction * 90.0;
        var score = foregroundLift - artifactPenalty;
        return new LuminanceCandidateMetrics(foregroundRetention, foregroundLift, foregroundHighlightClipping, backgroundHighlightClipping, backgroundSpread, backgroundMicrotexture, backgroundSpeckleFraction, score);
    }

    /// <summary>
    /// A black-hat filter responds to dark marks narrower than the kernel, which is the shorter
    /// side over 180, clamped to 5–15 and made odd (1200 px gives 7). Responses below mean +
    /// 2.8·std, clamped to 7–20, are zeroed. The rest are scaled by 1/18, capped at 1, and lightly
    /// blurred into a float weight in 0–1.
    /// </summary>
    private static Mat CreateForegroundDetailWeight(Mat normalized)
    {
        var kernelSize = OddKernel(Math.Clamp(Math.Min(normalized.Width, normalized.Height) / 180, 5, 15));
        using var element = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(kernelSize, kernelSize));
        using var opened = new Mat();
        Cv2.MorphologyEx(normalized, opened, MorphTypes.BlackHat, element);

        Cv2.MeanStdDev(opened, out var responseMean, out var responseStdDev);
        var seedThreshold = Math.Clamp(responseMean.Val0 + responseStdDev.Val0 * 2.8, MinimumDetailSeedResponse, MaximumDetailSeedResponse);
        using var detailSeed = new Mat();
        Cv2.Threshold(opened, detailSeed, seedThreshold, 255.0, ThresholdTypes.Binary);
        using var seedResponse = new Mat();
        // AND with the 0/255 seed mask keeps the original response values only where the seed is
        // set.
        Cv2.BitwiseAnd(opened, detailSeed, seedResponse);

        var weight = new Mat();
        seedResponse.ConvertTo(weight, MatType.CV_32FC1, 1.0 / DetailResponseFullScale);
        Cv2.Threshold(weight, weight, 1.0, 1.0, ThresholdTypes.Trunc);
        Cv2.GaussianBlur(weight, weight, new Size(3, 3), 0.55, 0, BorderTypes.Reflect101);
        return weight;
    }

    /// <summary>
    /// Pulls low-detail pixels near paper tone toward paper + 2, capped at 247, by a factor that
    /// ramps from 0 at paper − 34 to 0.98 at paper − 12 and is scaled by 1 − w. Example with paper
    /// 240: 217 at w = 0 gets factor 0.49 and becomes about 229; 200 is unchanged; 250 is pulled
    /// down to about 242.
    /// </summary>
    private static Mat SuppressLowContrastShowThrough(Mat normalized, Mat detailWeight)
    {
        var paper = EstimatePaperLevel(normalized);
        var suppressionStart = Math.Max(0.0, paper - ShowThroughSuppressionRange);
        var suppressionEnd = Math.Max(suppressionStart + 1.0, paper - ShowThroughFullSuppressionRange);
        var paperAnchor = Math.Min(247.0, paper + 2.0) / 255.0;
        using var normalizedFloat = new Mat();
        using var suppression = new Mat();
        using var inverseWeight = new Mat();
        using var anchor = new Mat();
        using var adjusted = new Mat();
        normalized.ConvertTo(normalizedFloat, MatType.CV_32FC1, 1.0 / 255.0);
        var start = suppressionStart / 255.0;
        var range = (suppressionEnd - suppressionStart) / 255.0;
        normalizedFloat.ConvertTo(suppression, MatType.CV_32FC1, 1.0 / range, -start / range);
        Cv2.Threshold(suppression, suppression, 0, 0, ThresholdTypes.Tozero);
        Cv2.Threshold(suppression, suppression, 1.0, 1.0, ThresholdTypes.Trunc);
        detailWeight.ConvertTo(inverseWeight, MatType.CV_32FC1, -1.0, 1.0);
        Cv2.Multiply(suppression, inverseWeight, suppression, MaximumShowThroughLift);
        normalizedFloat.ConvertTo(anchor, MatType.CV_32FC1, -1.0, paperAnchor);
        Cv2.Multiply(anchor, suppression, anchor);
        Cv2.Add(normalizedFloat, anchor, adjusted);
        var suppressed = new Mat();
        adjusted.ConvertTo(suppressed, MatType.CV_8UC1, 255.0);
        return suppressed;
    }

    /// <summary>
    /// Downsamples so the longest side is at most 192 using area averaging, then takes the
    /// 85th-percentile byte, clamped to 232–250. It copies Rows × Cols bytes, so it expects a
    /// single 8-bit channel.
    /// </summary>
    private static double EstimatePaperLevel(Mat normalized)
    {
        using var samples = new Mat();
        var scale = Math.Min(1.0, 192.0 / Math.Max(normalized.Width, normalized.Height));
        var width = Math.Max(1, (int)Math.Round(normalized.Width * scale));
        var height = Math.Max(1, (int)Math.Round(normalized.Height * scale));
        Cv2.Resize(normalized, samples, new Size(width, height), 0, 0, InterpolationFlags.Area);
        var values = new byte[samples.Rows * samples.Cols];
        System.Runtime.InteropServices.Marshal.Copy(samples.Data, values, 0, values.Length);
        Array.Sort(values);
        return Math.Clamp((int)values[(int)Math.Round((values.Length - 1) * 0.85)], 232, 250);
    }

    /// <summary>
    /// A pixel becomes white when it exceeds its Gaussian-weighted local mean minus 12. The block
    /// size is the shorter side over 24, clamped to 31–101 and made odd; 1500 px gives 63.
    /// </summary>
    private static Mat CreateBlackAndWhite(Mat grayscale)
    {
        var blockSize = OddKernel(Math.Clamp(Math.Min(grayscale.Width, grayscale.Height) / 24, 31, 101));
        var output = new Mat();
        Cv2.AdaptiveThreshold(grayscale, output, 255, AdaptiveThresholdTypes.GaussianC, ThresholdTypes.Binary, blockSize, ShowThroughFullSuppressionRange);
        return output;
    }

    /// <summary>
    /// Scales each channel toward the overall mean by a gain clamped to 0.88–1.12. Example: means
    /// 120, 130 and 140 give gains of about 1.083, 1.0 and 0.929. Near-neutral images (means within
    /// 4) or near-black images come back as an unchanged clone.
    /// </summary>
    private static Mat ApplyConservativeGrayWorld(Mat source)
    {
        var channels = Cv2.Split(source);
        try
        {
            var averages = channels.Select(channel => Cv2.Mean(channel).Val0).ToArray();
            var global = averages.Average();
            if (averages.Max() - averages.Min() < 4.0 || global <= 1.0) return source.Clone();
            for (var index = 0; index < channels.Length; index++)
            {
                var gain = Math.Clamp(global / Math.Max(1.0, averages[index]), 0.88, 1.12);
                channels[index].ConvertTo(channels[index], MatType.CV_8UC1, gain);
            }
            var balanced = new Mat();
            Cv2.Merge(channels, balanced);
            return balanced;
        }
        finally
        {
            foreach (var channel in channels) channel.Dispose();
        }
    }

    /// <summary>
    /// An unsharp mask of 1.08·source − 0.08·blur at sigma 1. It disposes source, so callers must
    /// not use the Mat they pass in afterwards.
    /// </summary>
    private static Mat SharpenConservatively(Mat source)
    {
        using var blurred = new Mat();
        Cv2.GaussianBlur(source, blurred, new Size(0, 0), 1.0);
        var sharpened = new Mat();
        Cv2.AddWeighted(source, 1.08, blurred, -0.08, 0.0, sharpened);
        source.Dispose();
        return sharpened;
    }

    /// <summary>
    /// Color fraction is the share of pixels with HSV saturation above 42. Blur score is the
    /// Laplacian variance of the original gray image. Glare is the share of pixels above 249,
    /// zeroed when it exceeds 18%. Black fraction is the share of zero pixels in black-and-white.
    /// Edge retention is the ratio of Canny edge counts, black-and-white over gray.
    /// </summary>
    private static DocumentAppearanceMetrics Measure(Mat original, Mat color, Mat grayscale, Mat blackAndWhite)
    {
        using var hsv = new Mat();
        using var colorMask = new Mat();
        Cv2.CvtColor(color, hsv, ColorConversionCodes.BGR2HSV);
        var hsvChannels = Cv2.Split(hsv);
        double colorFraction;
        try { Cv2.Threshold(hsvChannels[1], colorMask, 42, 255, ThresholdTypes.Binary); colorFraction = Cv2.CountNonZero(colorMask) / (double)(color.Width * color.Height); }
        finally { foreach (var channel in hsvChannels) channel.Dispose(); }

        using var originalGray = new Mat();
        using var lap = new Mat();
        using var clipped = new Mat();
        Cv2.CvtColor(original, originalGray, ColorConversionCodes.BGR2GRAY);
        Cv2.Laplacian(originalGray, lap, MatType.CV_64FC1);
        Cv2.MeanStdDev(lap, out _, out var lapStd);
        Cv2.Threshold(originalGray, clipped, 249, 255, ThresholdTypes.Binary);
        var glare = Cv2.CountNonZero(clipped) / (double)(original.Width * original.Height);
        if (glare > 0.18) glare = 0.0;
        Cv2.MeanStdDev(grayscale, out _, out var spread);
        var black = (blackAndWhite.Rows * (double)blackAndWhite.Cols - Cv2.CountNonZero(blackAndWhite)) / (blackAndWhite.Rows * (double)blackAndWhite.Cols);
        using var grayEdges = new Mat();
        using var bwEdges = new Mat();
        Cv2.Canny(grayscale, grayEdges, 48, 144);
        Cv2.Canny(blackAndWhite, bwEdges, 48, 144);
        var grayCount = Cv2.CountNonZero(grayEdges);
        var bwCount = Cv2.CountNonZero(bwEdges);
        // No gray edges gives 1 when black-and-white also has none, and infinity otherwise.
        var edgeRetention = grayCount == 0 ? (bwCount == 0 ? 1.0 : double.PositiveInfinity) : bwCount / (double)grayCount;
        return new DocumentAppearanceMetrics(colorFraction, lapStd.Val0 * lapStd.Val0, glare, spread.Val0, black, edgeRetention);
    }

    /// <summary>
    /// Color is chosen when at least 1.8% of pixels are saturated; black-and-white requires every
    /// sharpness, glare, spread, ink and edge condition; anything else gets grayscale.
    /// </summary>
    private static DocumentCorrectionAppearance SelectAutomaticAppearance(DocumentAppearanceMetrics metrics)
    {
        if (metrics.ColorFraction >= 0.018) return DocumentCorrectionAppearance.Color;
        if (metrics.BlurScore >= 180.0 &&
            metrics.GlareFraction < 0.01 &&
            metrics.BackgroundSpread >= 42.0 &&
            metrics.BlackFraction is >= 0.025 and <= 0.28 &&
            metrics.EdgeRetention is >= 0.82 and <= 1.20) return DocumentCorrectionAppearance.BlackAndWhite;
        return DocumentCorrectionAppearance.Grayscale;
    }

    /// <summary>
    /// Rounds even sizes up by one, as Gaussian kernels and adaptive thresholds need odd sizes.
    /// Every clamp ceiling used with it is odd, so the result never exceeds that ceiling.
    /// </summary>
    private static int OddKernel(int value) => value % 2 == 0 ? value + 1 : value;

    private sealed record DocumentAppearanceMetrics(double ColorFraction, double BlurScore, double GlareFraction, double BackgroundSpread, double BlackFraction, double EdgeRetention);
    /// <summary>
    /// LocalTextContrast receives the foreground lift computed in MeasureLuminanceCandidate.
    /// </summary>
    private sealed record LuminanceCandidateMetrics(double ForegroundRetention, double LocalTextContrast, double ForegroundHighlightClipping, double BackgroundHighlightClipping, double BackgroundSpread, double BackgroundMicrotexture, double BackgroundSpeckleFraction, double Score);
}
