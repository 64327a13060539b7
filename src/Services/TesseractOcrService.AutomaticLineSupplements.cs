/*
 * Merges OCR lines from extra recognition passes into a primary result and judges competing
 * automatic lines. Helpers test whether a line falls inside the area covered by existing lines,
 * whether a candidate should replace an existing line, where a line belongs in reading order, and
 * whether two lines are the same text at the same place. TrySupplementSparseRecognition passes a
 * sparse pass's lines through confidence, geometry, corroboration and duplicate filters. It
 * inserts the survivors by vertical position, then renumbers all lines and words and rebuilds the
 * text, confidence, languages and warnings.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using BraroFen.Models;

namespace BraroFen.Services;

public sealed partial class TesseractOcrService : IOcrService
{
    /// <summary>
    /// Builds the bounding box of existing lines with positive size. The candidate must have at
    /// least 60% of its width inside the box's horizontal span, and must vertically touch the box
    /// widened by four median line heights, with a floor of 4. Example: median height 20 gives
    /// tolerance 80; with a box bottom of 500, a candidate topped at 580 passes and one topped at
    /// 581 fails.
    /// </summary>
    static bool IsLineInsideAutomaticContentEnvelope(
        OcrRecognizedLine candidate,
        IReadOnlyList<AutomaticLineRegion> existingRegions)
    {
        var existingLines = existingRegions.Select(static region => region.Line).Where(static line => line.Width > 0 && line.Height > 0).ToArray();
        // With no sized lines there is no envelope to test against, so any candidate is accepted.
        if (existingLines.Length == 0)
        {
            return true;
        }

        var leftEdge = existingLines.Min(static line => line.Left);
        var rightEdge = existingLines.Max(static line => line.Left + line.Width);
        var topEdge = existingLines.Min(static line => line.Top);
        var bottomEdge = existingLines.Max(static line => line.Top + line.Height);
        var medianLineHeight = Percentile(existingLines.Select(static line => (double)line.Height).Order().ToArray(), 0.5);
        var horizontalCoverage = Math.Max(0.0, Math.Min(candidate.Left + candidate.Width, rightEdge)
            - Math.Max(candidate.Left, leftEdge));
        // The divisor is clamped to 1, so a zero-width candidate gets coverage 0 rather than a
        // division by zero.
        horizontalCoverage /= Math.Max(1.0, candidate.Width);

        var verticalTolerance = Math.Max(4.0, medianLineHeight * 4.0);
        return horizontalCoverage >= 0.6
            && candidate.Top + candidate.Height >= topEdge - verticalTolerance
            && candidate.Top <= bottomEdge + verticalTolerance;
    }

    /// <summary>
    /// Checks run in a fixed order, and the early rejections win over later acceptances. A
    /// candidate keeping under 72% of the existing letters and digits is refused if it is also
    /// under 82% as wide, or if the existing line is confident and the candidate is not 0.12
    /// better. Example: 20 existing characters against 14 counts as shortened, since 14 &lt; 14.4.
    /// Otherwise it needs a quality gain of 0.055, or only 0.035 across languages.
    /// </summary>
    static bool ShouldReplaceAutomaticLine(
        AutomaticLineRegion existing,
        double existingQuality,
        AutomaticLineRegion candidate,
        double candidateQuality)
    {
        var existingConfidence = GetLineConfidence(existing.Line, existing.SourceMeanConfidence);
        var candidateConfidence = GetLineConfidence(candidate.Line, candidate.SourceMeanConfidence);
        var differentLanguage = !string.Equals(
            existing.LanguageCode,
            candidate.LanguageCode,
            StringComparison.OrdinalIgnoreCase);
        var requiredImprovement = differentLanguage ? 0.035 : 0.055;
        var existingVisibleCharacters = existing.Line.Text.Count(char.IsLetterOrDigit);
        var candidateVisibleCharacters = candidate.Line.Text.Count(char.IsLetterOrDigit);
        if (candidateVisibleCharacters < existingVisibleCharacters * 0.72
            && candidate.Line.Width < existing.Line.Width * 0.82)
        {
            return false;
        }

        if (candidateVisibleCharacters < existingVisibleCharacters * 0.72
            && existingConfidence >= 0.68
            && candidateQuality < existingQuality + 0.12)
        {
            return false;
        }

        // For the same content, a shorter reading is refused outright, and one over 25% longer
        // wins while its quality stays within 0.015 of the existing line.
        if (LineTextsRepresentSameContent(existing.Line.Text, candidate.Line.Text))
        {
            if (candidateVisibleCharacters < existingVisibleCharacters * 0.72)
            {
                return false;
            }

            if (candidateVisibleCharacters > existingVisibleCharacters * 1.25
                && candidateQuality >= existingQuality - 0.015)
            {
                return true;
            }
        }

        if (candidateQuality >= existingQuality + requiredImprovement)
        {
            return true;
        }

        // Last chance for a different-language reading: a weak existing line (below 0.55) loses to
        // a confident candidate (at least 0.64) whose text fits its language's script.
        return differentLanguage
            && existingConfidence < 0.55
            && candidateConfidence >= 0.64
            && MeasureLineScriptAffinity(candidate.Line.Text, candidate.LanguageCode) >= 0.82;
    }

    /// <summary>
    /// A line counts as uncertain on low effective confidence or when it has fewer than five
    /// letters and digits, so short confident fragments are still treated as uncertain.
    /// </summary>
    static bool IsUncertainAutomaticLine(AutomaticLineRegion region)
    {
        var effectiveConfidence = GetLineConfidence(region.Line, region.SourceMeanConfidence);
        return effectiveConfidence < 0.68
            || region.Line.Text.Count(char.IsLetterOrDigit) < 5;
    }

    /// <summary>
    /// Scans regions in list order and returns the first index the candidate should precede. A
    /// region starting below the candidate's top plus 35% of its height ends the scan. Example: top
    /// 100 and height 20 give a threshold of 107, so a region at 110 is chosen.
    /// </summary>
    static int FindAutomaticRegionInsertionIndex(
        IReadOnlyList<AutomaticLineRegion> regions,
        OcrRecognizedLine candidate)
    {
        for (var index = 0; index < regions.Count; index++)
        {
            var region = regions[index].Line;
            if (region.Top > candidate.Top + candidate.Height * 0.35)
            {
                return index;
            }

            var verticalOverlap = Math.Min(candidate.Top + candidate.Height, region.Top + region.Height)
                - Math.Max(candidate.Top, region.Top);
            // No vertical overlap means the region lies on an earlier row, so the scan moves on.
            if (verticalOverlap <= 0)
            {
                continue;
            }

            // The candidate's own direction wins unless it is Unknown. Top-to-bottom lines never
            // match here, so they fall through to a later row or the end.
            var direction = candidate.ReadingDirection != OcrReadingDirection.Unknown
                ? candidate.ReadingDirection
                : region.ReadingDirection;
            if (direction == OcrReadingDirection.RightToLeft
                && candidate.Left + candidate.Width > region.Left + region.Width)
            {
                return index;
            }

            if (direction != OcrReadingDirection.RightToLeft
                && direction != OcrReadingDirection.TopToBottom
                && candidate.Left < region.Left)
            {
                return index;
            }
        }

        return regions.Count;
    }

    /// <summary>
    /// Two lines match when their texts plausibly agree, they share an orientation, and their
    /// centres across the text direction are within three quarters of the thinner line, with a
    /// floor of 3. They must also overlap by at least 55% of the shorter extent along the line.
    /// Example: heights 20 and 24 allow a centre gap of 15.
    /// </summary>
    internal static bool IsNearMeasuredAutomaticTextDuplicate(
        OcrRecognizedLine candidate,
        IEnumerable<OcrRecognizedLine> existingLines)
    {
        foreach (var existing in existingLines)
        {
            if (!AreOcrTextsPlausiblySameRendition(candidate.Text, existing.Text)
                || !TryGetCommonAutomaticLineOrientation(candidate, existing, out var isVertical))
            {
                continue;
            }

            var normalDistance = GetAutomaticLineNormalDistance(candidate, existing, isVertical);
            var allowedDistance = Math.Max(
                3.0,
                Math.Max(1.0, Math.Min(GetAutomaticLineThickness(candidate, isVertical), GetAutomaticLineThickness(existing, isVertical)))
                    * 0.75);
            if (normalDistance > allowedDistance)
            {
                continue;
            }

            var candidateStart = isVertical ? candidate.Top : candidate.Left;
            var candidateEnd = candidateStart + (isVertical ? candidate.Height : candidate.Width);
            var existingStart = isVertical ? existing.Top : existing.Left;
            var existingEnd = existingStart + (isVertical ? existing.Height : existing.Width);
            var overlap = Math.Max(0.0, Math.Min(candidateEnd, existingEnd) - Math.Max(candidateStart, existingStart));
            var shortExtent = Math.Max(1.0, Math.Min(candidateEnd - candidateStart, existingEnd - existingStart));
            if (overlap / shortExtent >= 0.55)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Tries three tests from strictest to loosest. First the similar-duplicate check, then at
    /// least two shared distinct normalized tokens when both sides have two or more, then a Dice
    /// score of at least 0.40 on trigrams of the joined tokens. Example: 10 and 12 trigrams sharing
    /// 5 give 10/22 ≈ 0.45, a match.
    /// </summary>
    static bool AreOcrTextsPlausiblySameRendition(string first, string second)
    {
        if (IsOcrTextSimilarDuplicate(first, [second]))
        {
            return true;
        }

        var firstTokens = NormalizeOcrComparisonTokens(first);
        var secondTokens = NormalizeOcrComparisonTokens(second);
        if (firstTokens.Count >= 2 && secondTokens.Count >= 2)
        {
            var secondLookup = secondTokens.ToHashSet(StringComparer.Ordinal);
            var sharedTokenCount = firstTokens.Distinct(StringComparer.Ordinal).Count(secondLookup.Contains);
            if (sharedTokenCount >= 2)
            {
                return true;
            }
        }

        var firstText = string.Concat(firstTokens);
        var secondText = string.Concat(secondTokens);
        var firstGrams = CreateOcrComparisonNgrams(firstText, 3);
        var secondGrams = CreateOcrComparisonNgrams(secondText, 3);
        // When either side yields no trigrams, only the first two tests could have matched.
        if (firstGrams.Count == 0 || secondGrams.Count == 0)
        {
            return false;
        }

        var sharedGrams = firstGrams.Count(secondGrams.Contains);
        var dice = 2.0 * sharedGrams / (firstGrams.Count + secondGrams.Count);
        return dice >= 0.40;
    }

    static bool TryGetCommonAutomaticLineOrientation(
        OcrRecognizedLine first,
        OcrRecognizedLine second,
        out bool isVertical)
    {
        var firstVertical = IsAutomaticLineVertical(first);
        var secondVertical = IsAutomaticLineVertical(second);
        // The first line's orientation is reported even on a mismatch, so callers should use it
        // only when the method returns true.
        isVertical = firstVertical;
        return firstVertical == secondVertical;
    }

    /// <summary>
    /// Prefers the baseline endpoints when they lie at least one unit apart, then a baseline angle
    /// over half a degree, and finally the box shape. Example: a 30×60 box is vertical because 60
    /// &gt; 45.
    /// </summary>
    static bool IsAutomaticLineVertical(OcrRecognizedLine line)
    {
        if (line.BaselineStart is { } baselineStart
            && line.BaselineEnd is { } baselineEnd)
        {
            var dX = Math.Abs(baselineEnd.X - baselineStart.X);
            var dY = Math.Abs(baselineEnd.Y - baselineStart.Y);
            if (Math.Max(dX, dY) >= 1.0)
            {
                return dY > dX;
            }
        }

        // Folding by absolute value and modulo 180 makes -90 and 270 both read as 90, which is
        // vertical.
        var angle = Math.Abs(line.BaselineAngleDegrees) % 180.0;
        if (angle > 0.5)
        {
            return angle > 45.0 && angle < 135.0;
        }

        return line.Height > line.Width * 1.5;
    }

    static double GetAutomaticLineThickness(OcrRecognizedLine line, bool isVertical)
    {
        return isVertical ? line.Width : line.Height;
    }

    /// <summary>
    /// Measures the gap between centres across the text direction: vertical centres for horizontal
    /// lines, horizontal centres for vertical ones.
    /// </summary>
    static double GetAutomaticLineNormalDistance(
        OcrRecognizedLine first,
        OcrRecognizedLine second,
        bool isVertical)
    {
        var firstPosition = isVertical
            ? first.Left + first.Width / 2.0
            : first.Top + first.Height / 2.0;
        var secondPosition = isVertical
            ? second.Left + second.Width / 2.0
            : second.Top + second.Height / 2.0;
        return Math.Abs(firstPosition - secondPosition);
    }

    /// <summary>
    /// Divides the intersection by the smaller box's area, so a small box lying wholly inside a
    /// large one scores 1.0. Both areas are clamped to at least 1.
    /// </summary>
    static double MutualLineCoverage(OcrRecognizedLine first, OcrRecognizedLine second)
    {
        var left = Math.Max(first.Left, second.Left);
        var top = Math.Max(first.Top, second.Top);
        var right = Math.Min(first.Left + first.Width, second.Left + second.Width);
        var bottom = Math.Min(first.Top + first.Height, second.Top + second.Height);
        if (right <= left || bottom <= top)
        {
            return 0.0;
        }

        var intersection = (double)(right - left) * (bottom - top);
        var firstArea = Math.Max(1.0, (double)first.Width * first.Height);
        var secondArea = Math.Max(1.0, (double)second.Width * second.Height);
        return intersection / Math.Min(firstArea, secondArea);
    }

    /// <summary>
    /// Returns the primary result unchanged unless the sparse pass is confident enough,
    /// script-consistent when a script was detected, non-empty, and yields at least one accepted
    /// line.
    /// </summary>
    static OcrRecognitionResult TrySupplementSparseRecognition(
        OcrRecognitionResult primary,
        OcrRecognitionResult sparse,
        IReadOnlyList<OcrRecognitionResult> primaryCandidates,
        string supplementWarningKey = "ocr-quality-sparse-supplement")
    {
        if (sparse.MeanConfidence < 0.55
            || (!string.IsNullOrWhiteSpace(sparse.DetectedScript) && MeasureScriptConsistency(sparse) < 0.72)
            || sparse.Lines.Count == 0)
        {
            return primary;
        }

        // Primary lines are ordered by SequenceIndex, with negative indexes last, and each is
        // paired with its words so that lines and words move together on insertion.
        var primaryRegions = primary.Lines
            .OrderBy(static line => line.SequenceIndex < 0 ? int.MaxValue : line.SequenceIndex)
            .Select(line => new SparseLineRegion(line, GetWordsForAutomaticLine(primary, line)))
            .ToList();
        var primaryText = primaryRegions.Select(static region => region.Line.Text).ToArray();

        // Accepted lines need unknown (negative) or at least 0.72 confidence and eight or more
        // letters and digits. They must also fit the primary layout, be confirmed by another
        // candidate's line, and match no primary line by text or layout identity.
        var acceptedSparseLines = sparse.Lines
            .Where(static line => !string.IsNullOrWhiteSpace(line.Text))
            .Where(static line => line.MeanConfidence < 0.0 || line.MeanConfidence >= 0.72)
            .Where(static line => line.Text.Count(char.IsLetterOrDigit) >= 8)
            .Where(line => IsReliableSparseGapLine(line, sparse, primaryRegions))
            .Where(line => IsSparseGapCorroboratedByPrimaryCandidate(line, primary, primaryCandidates))
            .Where(line => !IsOcrTextSimilarDuplicate(line.Text, primaryText))
            .Where(line => primaryRegions.All(primaryRegion => !LinesShareLayoutIdentity(line, primaryRegion.Line)))
            .OrderBy(static line => line.SequenceIndex < 0 ? int.MaxValue : line.SequenceIndex)
            .ToArray();
        if (acceptedSparseLines.Length == 0)
        {
            return primary;
        }

        // Each line goes before the first region starting below its top plus 35% of its height, or
        // at the end. Earlier insertions are already in the list, so later lines are placed
        // relative to them too.
        foreach (var supplementalLine in acceptedSparseLines)
        {
            var usableWords = GetWordsForAutomaticLine(sparse, supplementalLine)
                .Where(static word => word.Confidence < 0.0 || word.Confidence >= 0.78)
                .Where(static word => word.Text.Any(char.IsLetterOrDigit))
                .ToArray();
            var supplementRegion = new SparseLineRegion(supplementalLine, usableWords);
            var insertionIndex = primaryRegions.FindIndex(region =>
                region.Line.Top > supplementalLine.Top + supplementalLine.Height * 0.35);
            if (insertionIndex < 0)
            {
                primaryRegions.Add(supplementRegion);
            }
            else
            {
                primaryRegions.Insert(insertionIndex, supplementRegion);
            }
        }

        var mergedWords = new List<OcrRecognizedWord>();
        var mergedLines = new List<OcrRecognizedLine>(primaryRegions.Count);
        // Lines are renumbered in list order. Words are sorted by WordNumber, then SequenceIndex,
        // with missing values last. Each word gets a running index and its line's page, block,
        // paragraph and line numbers.
        for (var sequenceIndex = 0; sequenceIndex < primaryRegions.Count; sequenceIndex++)
        {
            var region = primaryRegions[sequenceIndex];
            var line = region.Line with { SequenceIndex = sequenceIndex };
            mergedLines.Add(line);
            foreach (var word in region.Words.OrderBy(static word => word.WordNumber <= 0 ? int.MaxValue : word.WordNumber)
                         .ThenBy(static word => word.SequenceIndex < 0 ? int.MaxValue : word.SequenceIndex))
            {
                mergedWords.Add(word with
                {
                    SequenceIndex = mergedWords.Count,
                    PageNumber = line.PageNumber,
                    BlockNumber = line.BlockNumber,
                    ParagraphNumber = line.ParagraphNumber,
                    LineNumber = line.LineNumber
                });
            }
        }

        // Distinct keeps the supplement warning from appearing twice when the primary result
        // already carries it.
        var warnings = primary.QualityWarningKeys
            .Concat([supplementWarningKey])
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        var languageCodes = primary.DetectedLanguageCodes
            .Concat(sparse.DetectedLanguageCodes)
            .Where(static code => !string.IsNullOrWhiteSpace(code))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // Counts the kept words on the inserted lines, giving WeightedConfidence the sparse share
        // of the merged words.
        var sparseWeight = primaryRegions.Where(region => acceptedSparseLines.Contains(region.Line)).Sum(static region => region.Words.Count);
        return primary with
        {
            Text = OcrLogicalTextComposer.Compose(mergedLines),
            Words = mergedWords,
            Lines = mergedLines,
            MeanConfidence = WeightedConfidence(primary, sparse, sparseWeight),
            DetectedLanguageCodes = languageCodes,
            QualityWarningKeys = warnings,
            ProfileId = primary.ProfileId + "+sparse-gap"
        };
    }

    /// <summary>
    /// Tightens the envelope test to 65% horizontal coverage and a height between 0.38 and 2.5
    /// median heights. It then requires two or more words with letters or digits, of which at least
    /// two and at least 75% are confident or unscored. Example: five words need four usable ones,
    /// since ceil(3.75) is 4.
    /// </summary>
    static bool IsReliableSparseGapLine(
        OcrRecognizedLine line,
        OcrRecognitionResult sparse,
        IReadOnlyList<SparseLineRegion> primaryRegions)
    {
        var primaryLines = primaryRegions.Select(static region => region.Line).Where(static line => line.Width > 0 && line.Height > 0).ToArray();
        if (primaryLines.Length == 0)
        {
            return true;
        }

        var primaryLeft = primaryLines.Min(static item => item.Left);
        var primaryRight = primaryLines.Max(static item => item.Left + item.Width);
        var primaryTop = primaryLines.Min(static item => item.Top);
        var primaryBottom = primaryLines.Max(static item => item.Top + item.Height);
        var primaryMedianHeight = Percentile(primaryLines.Select(static item => (double)item.Height).Order().ToArray(), 0.5);
        var horizontalOverlap = Math.Max(0.0, Math.Min(line.Left + line.Width, primaryRight) - Math.Max(line.Left, primaryLeft))
            / Math.Max(1.0, line.Width);
        var verticalTolerance = Math.Max(4.0, primaryMedianHeight * 4.0);
        if (horizontalOverlap < 0.65
            || line.Top + line.Height < primaryTop - verticalTolerance
            || line.Top > primaryBottom + verticalTolerance
            || line.Height < primaryMedianHeight * 0.38
            || line.Height > primaryMedianHeight * 2.5)
        {
            return false;
        }

        var words = GetWordsForAutomaticLine(sparse, line)
            .Where(static word => word.Text.Any(char.IsLetterOrDigit))
            .ToArray();
        if (words.Length < 2)
        {
            return false;
        }

        var usableWords = words.Count(static word => word.Confidence < 0.0 || word.Confidence >= 0.78);
        return usableWords >= 2 && usableWords >= (int)Math.Ceiling(words.Length * 0.75);
    }

    /// <summary>
    /// Only candidates with a different ProfileId count, so when the selected primary is the sole
    /// candidate no sparse line is corroborated and nothing is added.
    /// </summary>
    static bool IsSparseGapCorroboratedByPrimaryCandidate(
        OcrRecognizedLine sparseLine,
        OcrRecognitionResult selectedPrimary,
        IReadOnlyList<OcrRecognitionResult> primaryCandidates)
    {
        return primaryCandidates
            .Where(candidate => !string.Equals(candidate.ProfileId, selectedPrimary.ProfileId, StringComparison.Ordinal))
            .SelectMany(GetConsensusEligibleLines)
            .Any(candidateLine => LinesShareLayoutIdentity(sparseLine, candidateLine));
    }
}
