/*
 * Judges whether a recognition can be trusted, and merges line regions from a second-language
 * recognition into a primary one. IsRobustRecognition combines the letter count, the mean and
 * 10th-percentile word confidence, script consistency and geometry consistency into one pass/fail
 * test. MergeAutomaticLanguageRegions turns both results into AutomaticLineRegion lists. Each
 * usable supplement line then either replaces the best-overlapping primary line, when
 * ShouldReplaceAutomaticLine agrees, or is inserted as a new row when it is reliable, inside the
 * content envelope and not a near duplicate. After any accepted change, lines and words are
 * renumbered and confidence, languages, script and warnings are recomputed before
 * FinalizeAcceptedRecognitionLayout.
 */
using System.Runtime.InteropServices;
using System.Text;
using BraroFen.Models;

namespace BraroFen.Services;

public sealed partial class TesseractOcrService : IOcrService
{
    /// <summary>
    /// Example: 20 letters or digits, mean 0.85, low tail 0.60, script consistency 0.90 and all
    /// words geometrically usable passes, while a low tail of 0.55 fails. A result without words
    /// needs only 0.60 geometry, which the 0.65 lines-only score meets and the 0.35 empty score
    /// does not.
    /// </summary>
    private static bool IsRobustRecognition(OcrRecognitionResult recognition)
    {
        double lowTailConfidence = GetWordConfidencePercentile(recognition, 0.10);
        // A value of -1 means no word had a non-negative confidence, so the mean confidence stands
        // in for the low tail.
        if (lowTailConfidence < 0)
        {
            lowTailConfidence = recognition.MeanConfidence;
        }

        return recognition.Text.Count(char.IsLetterOrDigit) >= 16 &&
               recognition.MeanConfidence >= 0.78 &&
               lowTailConfidence >= 0.58 &&
               (string.IsNullOrWhiteSpace(recognition.DetectedScript) ||
                MeasureScriptConsistency(recognition) >= 0.82) &&
               MeasureGeometryConsistency(recognition) >= (recognition.Words.Count == 0 ? 0.60 : 0.72);
    }

    /// <summary>
    /// Negative word confidences count as unmeasured and are dropped. The rest are clamped to 0 to
    /// 1 and sorted ascending, as Percentile requires.
    /// </summary>
    private static double GetWordConfidencePercentile(
        OcrRecognitionResult recognition,
        double percentile)
    {
        double[] confidences = recognition.Words
            .Where(word => word.Confidence >= 0)
            .Select(word => Math.Clamp(word.Confidence, 0, 1))
            .Order()
            .ToArray();
        return confidences.Length == 0 ? -1 : Percentile(confidences, percentile);
    }

    /// <summary>
    /// Interpolates linearly between the nearest ranks of an ascending list. With five values and
    /// percentile 0.10 the rank is 0.4, giving 0.6 × v[0] + 0.4 × v[1]. An empty list yields 0.
    /// </summary>
    private static double Percentile(IReadOnlyList<double> sortedValues, double percentile)
    {
        if (sortedValues.Count == 0)
        {
            return 0;
        }

        double rank = Math.Clamp(percentile, 0, 1) * (sortedValues.Count - 1);
        int lower = (int)Math.Floor(rank);
        int upper = (int)Math.Ceiling(rank);
        if (lower == upper)
        {
            return sortedValues[lower];
        }

        double fraction = rank - lower;
        return sortedValues[lower] * (1 - fraction) + sortedValues[upper] * fraction;
    }

    /// <summary>
    /// Fraction of letters inside the detected script's code point ranges. Text without letters, or
    /// a blank detected script, scores a neutral 0.5.
    /// </summary>
    private static double MeasureScriptConsistency(OcrRecognitionResult recognition)
    {
        string expected = recognition.DetectedScript;
        Rune[] letters = recognition.Text.EnumerateRunes()
            .Where(rune => Rune.IsLetter(rune))
            .ToArray();
        if (letters.Length == 0 || string.IsNullOrWhiteSpace(expected))
        {
            return 0.5;
        }

        return letters.Count(rune => IsRuneInScript(rune.Value, expected)) / (double)letters.Length;
    }

    /// <summary>
    /// Only the listed script names have ranges, and any other name accepts every code point, so an
    /// unrecognized script never lowers consistency or affinity. The Japanese ranges include the
    /// CJK ideograph block that Han also covers.
    /// </summary>
    private static bool IsRuneInScript(int value, string script)
    {
        return script switch
        {
            "Arabic" => value is >= 0x0600 and <= 0x08FF,
            "Hebrew" => value is >= 0x0590 and <= 0x05FF,
            "Devanagari" => value is >= 0x0900 and <= 0x097F,
            "Cyrillic" => value is >= 0x0400 and <= 0x052F,
            "Korean" => value is (>= 0x1100 and <= 0x11FF)
                or (>= 0x3130 and <= 0x318F)
                or (>= 0xAC00 and <= 0xD7AF),
            "Japanese" => value is (>= 0x3040 and <= 0x30FF)
                or (>= 0x31F0 and <= 0x31FF)
                or (>= 0x3400 and <= 0x9FFF),
            "Han" => value is (>= 0x3400 and <= 0x4DBF)
                or (>= 0x4E00 and <= 0x9FFF)
                or (>= 0xF900 and <= 0xFAFF),
            "Latin" => value is >= 0x0041 and <= 0x024F or >= 0x1E00 and <= 0x1EFF,
            _ => true
        };
    }

    /// <summary>
    /// Share of words that have a positive size, lie fully inside the image (dimensions taken as at
    /// least 1) and have a baseline tilt within ±30 degrees.
    /// </summary>
    private static double MeasureGeometryConsistency(OcrRecognitionResult recognition)
    {
        if (recognition.Words.Count == 0)
        {
            return recognition.Lines.Count > 0 ? 0.65 : 0.35;
        }

        int usableWords = recognition.Words.Count(word =>
            word.Width > 0 &&
            word.Height > 0 &&
            word.Left >= 0 &&
            word.Top >= 0 &&
            word.Left + word.Width <= Math.Max(1, recognition.ImageWidth) &&
            word.Top + word.Height <= Math.Max(1, recognition.ImageHeight) &&
            Math.Abs(word.BaselineAngleDegrees) <= 30);
        return usableWords / (double)recognition.Words.Count;
    }

    /// <summary>
    /// Returns primary unchanged when the candidate has no lines, when it yields no regions, or
    /// when no supplement is accepted. When primary has no regions at all, the candidate is
    /// returned whole, with the supplement warning added and the profile suffix appended.
    /// </summary>
    private static OcrRecognitionResult MergeAutomaticLanguageRegions(
        OcrRecognitionResult primary,
        OcrRecognitionResult candidate,
        string supplementWarningKey)
    {
        if (candidate.Lines.Count == 0)
        {
            return primary;
        }

        // Primary regions keep their source index as PrimaryOrder, supplements get -1, and a
        // replaced row inherits its primary order.
        var merged = CreateAutomaticLineRegions(primary, true).ToList();
        var supplements = CreateAutomaticLineRegions(candidate, false);
        if (supplements.Count == 0)
        {
            return primary;
        }

        if (merged.Count == 0)
        {
            return candidate with
            {
                QualityWarningKeys = candidate.QualityWarningKeys
                    .Concat(new[] { supplementWarningKey })
                    .Distinct(StringComparer.Ordinal)
                    .ToArray(),
                ProfileId = candidate.ProfileId + "+auto-language-regions"
            };
        }

        bool changed = false;
        bool uncertainAccepted = false;
        foreach (var candidateRegion in supplements)
        {
            double candidateQuality = MeasureAutomaticLineQuality(candidateRegion);
            // An unusable supplement line is skipped outright, so it can neither replace a row nor
            // be inserted.
            if (!IsUsableAutomaticLine(candidateRegion, candidateQuality))
            {
                continue;
            }

            // Coverage is non-zero only when the two lines are judged renditions of the same row.
            // It is then the larger of mutual geometric coverage and, if the texts represent the
            // same content, layout affinity. merged is never empty here, so First always finds the
            // best region.
            var measuredOverlap = merged
                .Select((region, index) => new
                {
                    Region = region,
                    Index = index,
                    Coverage = AreMeasuredRenditionsOfSameAutomaticRow(
                        candidateRegion.Line,
                        region.Line)
                        ? Math.Max(
                            MutualLineCoverage(candidateRegion.Line, region.Line),
                            LineTextsRepresentSameContent(
                                candidateRegion.Line.Text,
                                region.Line.Text)
                                ? LineLayoutAffinity(candidateRegion.Line, region.Line)
                                : 0)
                        : 0
                })
                .OrderByDescending(entry => entry.Coverage)
                .First();
            // At or above 0.42 coverage the supplement competes for that row; below it, the
            // supplement is treated as an uncovered row.
            if (measuredOverlap.Coverage >= 0.42)
            {
                double overlapQuality = MeasureAutomaticLineQuality(measuredOverlap.Region);
                if (ShouldReplaceAutomaticLine(
                    measuredOverlap.Region,
                    overlapQuality,
                    candidateRegion,
                    candidateQuality))

                {
                    // A replacement keeps the measured row's page, block, paragraph and line
                    // numbers and its primary order. The text, words, confidence and language code
                    // come from the candidate.
                    var inheritedLine = candidateRegion.Line with
                    {
                        PageNumber = measuredOverlap.Region.Line.PageNumber,
                        BlockNumber = measuredOverlap.Region.Line.BlockNumber,
                        ParagraphNumber = measuredOverlap.Region.Line.ParagraphNumber,
                        LineNumber = measuredOverlap.Region.Line.LineNumber
                    };
                    var inheritedWords = candidateRegion.Words
                        .Select(word => word with
                        {
                            PageNumber = inheritedLine.PageNumber,
                            BlockNumber = inheritedLine.BlockNumber,
                            ParagraphNumber = inheritedLine.ParagraphNumber,
                            LineNumber = inheritedLine.LineNumber
                        })
                        .ToArray();
                    merged[measuredOverlap.Index] = candidateRegion with
                    {
                        Line = inheritedLine,
                        Words = inheritedWords,
                        PrimaryOrder = measuredOverlap.Region.PrimaryOrder
                    };
                    changed = true;
                    // Any accepted line judged uncertain later adds the
                    // ocr-auto-language-low-confidence warning.
                    uncertainAccepted |= IsUncertainAutomaticLine(candidateRegion);
                }
            }
            else if (IsReliableUncoveredAutomaticLine(
                candidateRegion,
                candidateQuality,
                merged))
            {
                // A genuinely missing marginal row is valuable, but it is not
                // allowed to replace or rewrite already measured layout. Near
                // duplicates below the coverage threshold are rejected instead
                // of being inserted as a second line.
                if (!IsNearMeasuredAutomaticTextDuplicate(
                    candidateRegion.Line,
                    merged.Select(region => region.Line)))
                {
                    // The inserted row goes to the position FindAutomaticRegionInsertionIndex
                    // computes; existing regions are never rewritten by an insertion.
                    int insertionIndex = FindAutomaticRegionInsertionIndex(
                        merged,
                        candidateRegion.Line);
                    merged.Insert(insertionIndex, candidateRegion);
                    changed = true;
                    uncertainAccepted |= IsUncertainAutomaticLine(candidateRegion);
                }
            }
        }

        if (!changed)
        {
            return primary;
        }

        var lines = new List<OcrRecognizedLine>(merged.Count);
        var words = new List<OcrRecognizedWord>();
        var detectedCodes = new List<string>();
        // In the rebuild pass each line's SequenceIndex becomes its position in merged. Words are
        // renumbered globally in line order and retagged with their line's identity numbers.
        for (int lineIndex = 0; lineIndex < merged.Count; lineIndex++)
        {
            var region = merged[lineIndex];
            var line = region.Line with { SequenceIndex = lineIndex };
            lines.Add(line);
            // Detected codes keep the order of first appearance, are de-duplicated
            // case-insensitively, and invalid codes are dropped.
            if (IsRealLanguageCode(region.LanguageCode) &&
                !detectedCodes.Contains(region.LanguageCode, StringComparer.OrdinalIgnoreCase))
            {
                detectedCodes.Add(region.LanguageCode);
            }

            // Within a line, words without a positive WordNumber or with a negative SequenceIndex
            // sort after the numbered ones.
            foreach (var word in region.Words
                .OrderBy(word => word.WordNumber <= 0 ? int.MaxValue : word.WordNumber)
                .ThenBy(word => word.SequenceIndex < 0 ? int.MaxValue : word.SequenceIndex))

            {
                words.Add(word with
                {
                    SequenceIndex = words.Count,
                    PageNumber = line.PageNumber,
                    BlockNumber = line.BlockNumber,
                    ParagraphNumber = line.ParagraphNumber,
                    LineNumber = line.LineNumber
                });
            }
        }

        // The mean confidence averages per-line confidences, falling back to each region's source
        // mean, rather than per-word ones; if none is usable, the primary mean is kept.
        double[] confidences = merged
            .Select(region => GetLineConfidence(region.Line, region.SourceMeanConfidence))
            .Where(confidence => confidence >= 0)
            .ToArray();
        // More than one language family among the accepted lines reports the script as Mixed;
        // otherwise the primary's detected script is kept.
        string[] families = detectedCodes
            .Select(GetLanguageFamily)
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        string[] warnings = primary.QualityWarningKeys
            .Concat(candidate.QualityWarningKeys)
            .Concat(new[] { supplementWarningKey })
            .Concat(uncertainAccepted
                ? new[] { "ocr-auto-language-low-confidence" }
                : Array.Empty<string>())
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        return FinalizeAcceptedRecognitionLayout(primary with
        {
            Text = OcrLogicalTextComposer.Compose(lines),
            Words = words,
            Lines = lines,
            MeanConfidence = confidences.Length == 0
                ? primary.MeanConfidence
                : confidences.Average(),
            DetectedScript = families.Length > 1 ? "Mixed" : primary.DetectedScript,
            DetectedLanguageCodes = detectedCodes,
            QualityWarningKeys = warnings,
            ProfileId = primary.ProfileId + "+auto-language-regions"
        });
    }

    /// <summary>
    /// Each line becomes a region. Its language is the line's own code when valid, otherwise the
    /// first valid code the recognition detected, or empty when there is none. The recognition's
    /// mean confidence serves as fallback, and regions are ordered by SequenceIndex, with
    /// unnumbered lines last, then by Top.
    /// </summary>
    private static IReadOnlyList<AutomaticLineRegion> CreateAutomaticLineRegions(
        OcrRecognitionResult recognition,
        bool fromPrimary)
    {
        string fallbackLanguageCode = recognition.DetectedLanguageCodes
            .FirstOrDefault(IsRealLanguageCode) ?? string.Empty;
        return recognition.Lines
            .Select((line, sourceIndex) => new AutomaticLineRegion(
                Line: line,
                Words: GetWordsForAutomaticLine(recognition, line),
                LanguageCode: string.IsNullOrEmpty(line.DetectedLanguageCode) ||
                    !IsRealLanguageCode(line.DetectedLanguageCode)
                    ? fallbackLanguageCode
                    : line.DetectedLanguageCode,
                SourceMeanConfidence: recognition.MeanConfidence,
                PrimaryOrder: fromPrimary ? sourceIndex : -1))
            .OrderBy(region => region.Line.SequenceIndex < 0
                ? int.MaxValue
                : region.Line.SequenceIndex)
            .ThenBy(region => region.Line.Top)
            .ToArray();
    }

    private static IReadOnlyList<OcrRecognizedWord> GetWordsForAutomaticLine(
        OcrRecognitionResult recognition,
        OcrRecognizedLine line)
    {
        // Words that share the line's identity are preferred; geometric containment decides only
        // when none match.
        var identityMatches = recognition.Words
            .Where(word => GetLineIdentity(word) == GetLineIdentity(line))
            .ToArray();
        if (identityMatches.Length > 0)
        {
            return identityMatches;
        }

        var geometricMatches = recognition.Words.Where(word =>
            WordBelongsToLine(word, line)).ToArray();
        return geometricMatches;
    }

    /// <summary>
    /// A word belongs when its centre lies inside the line box widened by 35% of the line height
    /// horizontally and 25% vertically, at least one pixel each: for a 20-pixel line that is 7 and
    /// 5 pixels. Words or lines with zero size never match.
    /// </summary>
    private static bool WordBelongsToLine(OcrRecognizedWord word, OcrRecognizedLine line)
    {
        if (word.Width <= 0 ||
            word.Height <= 0 ||
            line.Width <= 0 ||
            line.Height <= 0)
        {
            return false;
        }

        double wordCenterX = word.Left + word.Width / 2.0;
        double wordCenterY = word.Top + word.Height / 2.0;
        double horizontalTolerance = Math.Max(1.0, line.Height * 0.35);
        double verticalTolerance = Math.Max(1.0, line.Height * 0.25);
        return wordCenterX >= line.Left - horizontalTolerance &&
            wordCenterX <= line.Left + line.Width + horizontalTolerance &&
            wordCenterY >= line.Top - verticalTolerance &&
            wordCenterY <= line.Top + line.Height + verticalTolerance;
    }

    /// <summary>
    /// Quality in 0 to 1 weighted 0.58 confidence, 0.22 script affinity, 0.10 language fit, 0.07
    /// length (full at 18 characters) and 0.03 geometry. Latin language fit is the profile score ×
    /// 2.5, capped at 1. Example: confidence 0.8, script 1, fit 1, 9 characters and a valid box
    /// give 0.464 + 0.22 + 0.10 + 0.035 + 0.03 = 0.849.
    /// </summary>
    private static double MeasureAutomaticLineQuality(AutomaticLineRegion region)
    {
        double confidence = GetLineConfidence(region.Line, region.SourceMeanConfidence);
        double script = MeasureLineScriptAffinity(region.Line.Text, region.LanguageCode);
        int textLength = region.Line.Text.Count(char.IsLetterOrDigit);
        double textWeight = Math.Min(1.0, textLength / 18.0);
        double geometryWeight = region.Line.Width > 0 && region.Line.Height > 0 ? 1.0 : 0.0;
        double languageWeight = GetLanguageFamily(region.LanguageCode) == "Latin"
            ? Math.Clamp(LatinLanguageProfileScore(
                region.Line.Text,
                region.LanguageCode) * 2.5, 0.0, 1.0)
            : script;
        return Math.Clamp(confidence, 0.0, 1.0) * 0.58 +
            script * 0.22 + languageWeight * 0.10 + textWeight * 0.07 +
            geometryWeight * 0.03;
    }

    /// <summary>
    /// A negative line confidence means unmeasured, so the source recognition's mean is used
    /// instead.
    /// </summary>
    private static double GetLineConfidence(OcrRecognizedLine line, double fallbackConfidence)
    {
        return line.MeanConfidence >= 0 ? line.MeanConfidence : fallbackConfidence;
    }

    /// <summary>
    /// Fraction of letters inside the script expected for the code's language family. An invalid
    /// code or text without letters scores 0.
    /// </summary>
    private static double MeasureLineScriptAffinity(string text, string languageCode)
    {
        if (!IsRealLanguageCode(languageCode))
        {
            return 0;
        }

        Rune[] letters = text.EnumerateRunes().Where(Rune.IsLetter).ToArray();
        if (letters.Length == 0)
        {
            return 0;
        }

        string family = GetLanguageFamily(languageCode);
        return letters.Count(rune => IsRuneInScript(rune.Value, ExpectedScript(family))) /
            (double)letters.Length;
    }

    /// <summary>
    /// A line is usable only with a valid language code, at least one letter or digit, a positive
    /// box and a quality of at least 0.48, before the length-dependent gates. Example: "12/" at
    /// confidence 0.45 passes because it has no letters, while a 10-character line also needs
    /// script affinity of 0.70.
    /// </summary>
    private static bool IsUsableAutomaticLine(AutomaticLineRegion region, double quality)
    {
        int textLength = region.Line.Text.Count(char.IsLetterOrDigit);
        double confidence = GetLineConfidence(region.Line, region.SourceMeanConfidence);
        double script = MeasureLineScriptAffinity(region.Line.Text, region.LanguageCode);
        if (!IsRealLanguageCode(region.LanguageCode) ||
            textLength == 0 ||
            region.Line.Width <= 0 ||
            region.Line.Height <= 0 ||
            quality < 0.48)
        {
            return false;
        }

        // Very short numeric/date lines are useful once Tesseract has placed
        // them in the language model for their own row. They are still gated
        // by line confidence and, when they contain letters, language affinity
        // before they can replace or supplement a primary measurement.
        return textLength <= 4
            ? confidence >= 0.42 &&
              (script >= 0.78 || !region.Line.Text.EnumerateRunes().Any(Rune.IsLetter))
            : confidence >= 0.52 && script >= 0.70;
    }


    /// <summary>
    /// Inserting a row that nothing covers requires it to lie inside the content envelope. A Latin
    /// line whose family also has regions in another Latin language must additionally score at
    /// least 0.04 on its own profile and sit between existing rows.
    /// </summary>
    private static bool IsReliableUncoveredAutomaticLine(
        AutomaticLineRegion region,
        double quality,
        IReadOnlyList<AutomaticLineRegion> existingRegions)
    {
        double confidence = GetLineConfidence(region.Line, region.SourceMeanConfidence);
        int textLength = region.Line.Text.Count(char.IsLetterOrDigit);
        if (!IsLineInsideAutomaticContentEnvelope(region.Line, existingRegions))
        {
            return false;
        }

        string lineFamily = GetLanguageFamily(region.LanguageCode);
        // True when some existing region shares the line's family but uses a different language
        // code.
        bool hasAmbiguousLatinNeighbour = existingRegions.Any(existing =>
            GetLanguageFamily(existing.LanguageCode) == lineFamily &&
            !string.Equals(
                existing.LanguageCode,
                region.LanguageCode,
                StringComparison.OrdinalIgnoreCase));
        if (lineFamily == "Latin" &&
            hasAmbiguousLatinNeighbour &&
            LatinLanguageProfileScore(
                region.Line.Text,
                region.LanguageCode) < 0.04)
        {
            return false;
        }

        if (lineFamily == "Latin" &&
            hasAmbiguousLatinNeighbour &&
            !IsVerticallyBracketedByExistingLayout(region.Line, existingRegions))
        {
            return false;
        }

        // Uncovered rows must look intentionally placed by the language model.
        // Several line-level sources are generic enough for a '0' or '/' on a
        // blank Arabic page; shorter snippets are useful for small numeric rows
        // only when Tesseract is confident in the actual output for that row.
        return textLength <= 4
            ? confidence >= 0.42 && quality >= 0.50
            : confidence >= 0.62 && quality >= 0.61;
    }


    /// <summary>
    /// Compares centre heights only. Example: with rows centred at 100 and 400, a candidate centred
    /// at 250 passes and one at 450 fails, and fewer than two rows with positive size always
    /// reject.
    /// </summary>
    private static bool IsVerticallyBracketedByExistingLayout(
        OcrRecognizedLine candidate,
        IReadOnlyList<AutomaticLineRegion> existingRegions)
    {
        // A missing middle row can be added only when measured rows exist both
        // above and below it. This permits a genuinely absent rendition without
        // creating a second interpretation where a token is merely duplicated
        // in a date, money amount, or another structured region.
        OcrRecognizedLine[] geometricLines = existingRegions
            .Select(region => region.Line)
            .Where(line => line.Width > 0 && line.Height > 0)
            .ToArray();
        if (geometricLines.Length < 2)
        {
            return false;
        }
        double candidateCenterY = candidate.Top + candidate.Height / 2.0;
        double minimumCenterY = geometricLines.Min(line => line.Top + line.Height / 2.0);
        double maximumCenterY = geometricLines.Max(line => line.Top + line.Height / 2.0);
        return candidateCenterY >= minimumCenterY && candidateCenterY <= maximumCenterY;
    }

}
