/*
 * Locates a footnote region, lifts a recognition into page coordinates, merges a footnote detail
 * pass into a primary recognition, and scores recognitions and lines so passes can be compared.
 * TryFindFootnoteBounds looks for lower-half lines that are either smaller than the page's body
 * lines or set apart by a gap. MergeFootnoteDetail replaces a primary line when a detail line
 * covers it and scores higher, inserts high-scoring unmatched lines, renumbers the reading
 * sequence and rebuilds the word list to match. The remaining scorers combine confidence, amount
 * of text and fragmentation into weighted sums, and the probe sizing shrinks a page toward a fixed
 * pixel budget.
 */
using System.Text.Json;
using OpenCvSharp;
using BraroFen.Models;
using BraroFen.ViewModels;

namespace BraroFen.Services;

public sealed partial class TesseractOcrService : IOcrService
{
    static bool TryFindFootnoteBounds(OcrRecognitionResult recognition, out Rect bounds)
    {
        bounds = default;

        // The count of five includes blank-text lines, while the lower-half count of three below
        // only counts lines with text.
        if (recognition.Lines.Count < 5 || recognition.ImageWidth <= 0 || recognition.ImageHeight <= 0)
        {
            return false;
        }

        var lines = recognition.Lines
            .Where(static line => !string.IsNullOrWhiteSpace(line.Text))
            .OrderBy(static line => line.Top)
            .ToArray();
        var lower = lines.Where(line => line.Top >= recognition.ImageHeight * 0.50).ToArray();
        if (lower.Length < 3)
        {
            return false;
        }

        var medianHeight = Percentile(lines.Select(static line => (double)line.Height).Order().ToArray(), 0.5);
        var medianLowerHeight = Percentile(lower.Select(static line => (double)line.Height).Order().ToArray(), 0.5);
        // Lines are sorted by Top, so this is the latest-starting line that ends at or above the
        // first lower line; with no such line the gap is 0.
        var nearestAbove = lines.LastOrDefault(line => line.Top + line.Height <= lower[0].Top);
        var verticalGap = nearestAbove is null ? 0 : lower[0].Top - (nearestAbove.Top + nearestAbove.Height);
        // A region is rejected only when it is both near body height and close to the text above.
        // For example, with a page median of 30 px, a lower median of 25 px is under the 28.2 px
        // limit and passes whatever the gap is.
        if (medianLowerHeight > medianHeight * 0.94 && verticalGap < medianHeight * 1.8)
        {
            return false;
        }

        // For a 2480 by 3508 px page the margins come to 24 px sideways and 25 px vertically, with
        // 6 px as the floor on small images.
        var horizontalMargin = Math.Max(6, recognition.ImageWidth / 100);
        var verticalMargin = Math.Max(6, recognition.ImageHeight / 140);
        var left = Math.Max(0, lower.Min(static line => line.Left) - horizontalMargin);
        var top = Math.Max(0, lower.Min(static line => line.Top) - verticalMargin);
        var right = Math.Min(recognition.ImageWidth, lower.Max(static line => line.Left + line.Width) + horizontalMargin);
        var bottom = Math.Min(recognition.ImageHeight, lower.Max(static line => line.Top + line.Height) + verticalMargin);
        bounds = new Rect(left, top, Math.Max(1, right - left), Math.Max(1, bottom - top));
        return true;
    }

    static OcrRecognitionResult OffsetRecognition(
        OcrRecognitionResult recognition,
        int offsetX,
        int offsetY,
        int imageWidth,
        int imageHeight)
    {
        // Only positions move; sizes, text and confidences are kept, and the image size is
        // replaced by the given one.
        return recognition with
        {
            ImageWidth = imageWidth,
            ImageHeight = imageHeight,
            Words = recognition.Words.Select(word => word with { Left = word.Left + offsetX, Top = word.Top + offsetY }).ToArray(),
            Lines = recognition.Lines.Select(line => line with { Left = line.Left + offsetX, Top = line.Top + offsetY }).ToArray(),
            Symbols = recognition.Symbols.Select(symbol => symbol with { Left = symbol.Left + offsetX, Top = symbol.Top + offsetY }).ToArray()
        };
    }

    internal static OcrRecognitionResult MergeFootnoteDetail(OcrRecognitionResult primary, OcrRecognitionResult detail)
    {
        var lines = primary.Lines.ToList();
        var acceptedDetailLines = new List<(OcrRecognizedLine DetailLine, OcrRecognizedLine AcceptedLine, OcrRecognizedLine? ReplacedLine)>();
        // The block number is one past the largest block number in either result, and at least 1
        // because an empty set yields 0. It is incremented per inserted line so each inserted line
        // gets a block of its own.
        var syntheticBlock = Math.Max(
            (primary.Lines.Select(static line => line.BlockNumber).Concat(primary.Words.Select(static word => word.BlockNumber))
                .Concat(detail.Lines.Select(static line => line.BlockNumber))
                .Concat(detail.Words.Select(static word => word.BlockNumber))
                .DefaultIfEmpty()
                .Max()),
            0) + 1;
        var changed = false;

        foreach (var detailLine in detail.Lines)
        {
            // Matching runs against the working list, so earlier replacements and insertions can
            // be matched again. With no entry at 0.35 coverage or more, the default tuple has a
            // null Line.
            var overlap = lines
                .Select((line, index) => (Line: line, Index: index, Coverage: IntersectionCoverage(detailLine, line)))
                .Where(static entry => entry.Coverage >= 0.35)
                .OrderByDescending(static entry => entry.Coverage)
                .FirstOrDefault();
            var detailScore = LineRecognitionScore(detailLine, detail.MeanConfidence);
            if (overlap.Line is not null)
            {
                var sameProfileRevision = detail.ProfileId.Equals("footnote-list-detail", StringComparison.Ordinal);
                var sameText = LineTextsRepresentSameContent(detailLine.Text, overlap.Line.Text);
                var similarOcrText = IsOcrTextSimilarDuplicate(detailLine.Text, [overlap.Line.Text]);
                var detailContentDelta = detailScore - LineRecognitionScore(overlap.Line, primary.MeanConfidence);
                // A covered line is replaced only when the texts agree (or the pass is the
                // list-detail profile) and the detail scores more than 0.035 higher. Otherwise the
                // detail line is dropped, never inserted beside it.
                if ((sameProfileRevision || sameText || similarOcrText) &&
                    detailContentDelta > 0.035)
                {
                    // The replaced line's page, block, paragraph and line numbers are kept so its
                    // identity still matches the primary words.
                    var replacement = detailLine with
                    {
                        PageNumber = overlap.Line.PageNumber,
                        BlockNumber = overlap.Line.BlockNumber,
                        ParagraphNumber = overlap.Line.ParagraphNumber,
                        LineNumber = overlap.Line.LineNumber
                    };
                    lines[overlap.Index] = replacement;
                    acceptedDetailLines.Add((detailLine, replacement, overlap.Line));
                    changed = true;
                }

                continue;
            }

            // Uncovered lines are added only from the list-detail profile, at a score of 0.72 or
            // more, and only when no line already reads the same.
            if (detail.ProfileId.Equals("footnote-list-detail", StringComparison.Ordinal) &&
                detailScore >= 0.72 &&
                !lines.Any(line => LineTextsRepresentSameContent(detailLine.Text, line.Text)))
            {
                var accepted = NamespaceAcceptedDetailLine(
                    detailLine,
                    detailLine.PageNumber > 0 ? detailLine.PageNumber : 1,
                    syntheticBlock++);
                // Inserted before the first line that starts lower, or appended when none does.
                var insertionIndex = lines.FindIndex(line => line.Top > detailLine.Top);
                if (insertionIndex < 0)
                {
                    lines.Add(accepted);
                }
                else
                {
                    lines.Insert(insertionIndex, accepted);
                }

                acceptedDetailLines.Add((detailLine, accepted, null));
                changed = true;
            }
        }

        if (!changed)
        {
            // Nothing accepted: the primary instance itself comes back unchanged.
            return primary;
        }

        // Every SequenceIndex is now non-negative, so the final reading-order pass keeps this list
        // order instead of sorting by position.
        lines = lines
            .Select(static (line, index) => line with { SequenceIndex = index })
            .ToList();
        // When a replaced line's identity is unique in the primary, all its words are dropped;
        // when several lines share it, only words that geometrically belong to the replaced line
        // are.
        var primaryIdentityCounts = primary.Lines
            .GroupBy(GetLineIdentity)
            .ToDictionary(static group => group.Key, static group => group.Count());
        var words = primary.Words.Where(word => !acceptedDetailLines.Any(accepted =>
            accepted.ReplacedLine is { } replacedLine &&
            GetLineIdentity(word) == GetLineIdentity(replacedLine) &&
            (primaryIdentityCounts.GetValueOrDefault(GetLineIdentity(replacedLine)) == 1 ||
             WordBelongsToLine(word, replacedLine)))).ToList();
        foreach (var accepted in acceptedDetailLines)
        {
            // Detail words are looked up by the detail line's own identity first, then by
            // geometry. If selection yields nothing, words are built from the line itself.
            var lineWords = detail.Words.Where(word => GetLineIdentity(word) == GetLineIdentity(accepted.DetailLine)).ToArray();
            if (lineWords.Length == 0)
            {
                lineWords = detail.Words.Where(word => WordBelongsToLine(word, accepted.DetailLine)).ToArray();
            }

            var selectedWords = SelectWordsForAcceptedLine(accepted.DetailLine, lineWords);
            if (selectedWords.Count == 0)
            {
                selectedWords = CreateExactLineWords(accepted.DetailLine);
            }

            var wordNumber = 0;
            foreach (var selectedWord in selectedWords)
            {
                wordNumber++;
                // Words are renumbered from 1 and given the accepted line's identity so they
                // attach to the replacement or inserted line.
                words.Add(selectedWord with
                {
                    PageNumber = accepted.AcceptedLine.PageNumber,
                    BlockNumber = accepted.AcceptedLine.BlockNumber,
                    ParagraphNumber = accepted.AcceptedLine.ParagraphNumber,
                    LineNumber = accepted.AcceptedLine.LineNumber,
                    WordNumber = wordNumber
                });
            }
        }

        // Symbols stay those of the primary. The warning key is added once even if the merge runs
        // again.
        return primary with
        {
            Text = OcrLogicalTextComposer.Compose(lines),
            Lines = lines,
            Words = words,
            ProfileId = primary.ProfileId + "+footnote-detail",
            QualityWarningKeys = primary.QualityWarningKeys.Concat(new[] { "ocr-quality-footnote-detail" })
                .Distinct(StringComparer.Ordinal).ToArray()
        };
    }

    private static OcrRecognizedLine NamespaceAcceptedDetailLine(
        OcrRecognizedLine line,
        int preferredPageNumber,
        int blockNumber)
    {
        return line with
        {
            PageNumber = preferredPageNumber > 0 ? preferredPageNumber : line.PageNumber > 0 ? line.PageNumber : 1,
            BlockNumber = blockNumber,
            ParagraphNumber = 1,
            LineNumber = 1
        };
    }

    /// <summary>
    /// A negative line confidence counts as unknown and the result's mean is used. Example:
    /// confidence 0.9, 20 letters or digits and two one-character tokens give 0.702 + 0.157 − 0.05
    /// = 0.809.
    /// </summary>
    private static double LineRecognitionScore(OcrRecognizedLine line, double fallbackConfidence)
    {
        var confidence = line.MeanConfidence >= 0 ? line.MeanConfidence : fallbackConfidence;
        var alphanumeric = line.Text.Count(char.IsLetterOrDigit);
        var fragmentedTokens = line.Text.Split(' ', StringSplitOptions.RemoveEmptyEntries).Count(static token => token.Count(char.IsLetterOrDigit) <= 1);
        return Math.Clamp(confidence, 0d, 1d) * 0.78d +
            Math.Min(1d, alphanumeric / 28d) * 0.22d -
            Math.Min(0.12, fragmentedTokens * 0.025);
    }

    /// <summary>
    /// Coverage is measured over the candidate's area only, so a small box inside a large one
    /// scores 1 while the reverse scores low.
    /// </summary>
    private static double IntersectionCoverage(OcrRecognizedWord candidate, Rect existing)
    {
        var intersectionLeft = Math.Max(candidate.Left, existing.Left);
        var intersectionTop = Math.Max(candidate.Top, existing.Top);
        var intersectionRight = Math.Min(candidate.Left + candidate.Width, existing.Right);
        var intersectionBottom = Math.Min(candidate.Top + candidate.Height, existing.Bottom);
        if (intersectionRight <= intersectionLeft || intersectionBottom <= intersectionTop)
        {
            return 0;
        }

        return ((double)(intersectionRight - intersectionLeft) * (intersectionBottom - intersectionTop)) /
            Math.Max(1d, (double)candidate.Width * candidate.Height);
    }

    private static bool ShouldTryHigherDpi(OcrRecognitionResult recognition)
    {
        // A negative mean confidence means no measurement, so no retry is asked for.
        if (recognition.MeanConfidence < 0)
        {
            return false;
        }

        var wordHeights = recognition.Words
            .Where(static word => !string.IsNullOrWhiteSpace(word.Text))
            .Select(static word => (double)word.Height)
            .Order()
            .ToArray();
        var medianHeight = Percentile(wordHeights, 0.5);
        // The share of words shorter than 18 px; a zero median, as with no words, gives 0.
        var shortRatio = medianHeight <= 0
            ? 0
            : wordHeights.Count(height => height < 18) / (double)Math.Max(1, wordHeights.Length);
        var wordConfidenceP10 = GetWordConfidencePercentile(recognition, 0.1);

        // Any single sign suffices: the detail flag, mean below 0.82, tenth-percentile word
        // confidence below 0.62, under 12 trimmed characters, or at least 14% short words.
        return recognition.RequiresHigherDetail ||
            recognition.MeanConfidence < 0.82 ||
            (wordConfidenceP10 >= 0 && wordConfidenceP10 < 0.62) ||
            recognition.Text.Trim().Length < 12 ||
            shortRatio >= 0.14;
    }

    internal static (int Width, int Height, int Dpi) CalculateAutomaticLanguageProbeDimensions(
        int sourceWidth,
        int sourceHeight,
        int sourceDpi)
    {
        // Any non-positive input throws, though the exception always names the width parameter.
        if (sourceWidth <= 0 || sourceHeight <= 0 || sourceDpi <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(sourceWidth));
        }

        const double targetLongSidePixels = 1800;
        const double targetAreaPixels = 2_400_000;
        const int minimumProbeDpi = 70;
        var longSideScale = targetLongSidePixels / Math.Max(sourceWidth, sourceHeight);
        var areaScale = Math.Sqrt(targetAreaPixels / Math.Max(1d, (double)sourceWidth * sourceHeight));
        // The scale never exceeds 1, so small images are never enlarged. Example: 2480 by 3508 at
        // 300 dpi gives a long-side scale of 0.513 against an area scale of 0.525, so 0.513 is
        // used, yielding 154 dpi and a width of 1272.
        var scale = Math.Min(1d, Math.Min(longSideScale, areaScale));
        // The dpi floor is 70, or the source dpi when that is lower, so the clamp range is never
        // inverted.
        var minimumScaledDpi = Math.Min(minimumProbeDpi, sourceDpi);
        var dpi = Math.Clamp((int)Math.Round(sourceDpi * scale), minimumScaledDpi, sourceDpi);
        var width = Math.Max(1, (int)Math.Floor(sourceWidth * scale));
        var height = Math.Max(1, (int)Math.Floor(sourceHeight * scale));
        return (width, height, dpi);
    }

    private static double RecognitionScore(OcrRecognitionResult recognition)
    {
        if (recognition.MeanConfidence < 0)
        {
            // Unknown confidence gets a neutral middle score rather than zero.
            return 0.5;
        }

        var text = recognition.Text ?? string.Empty;
        var alphanumeric = text.Count(character => char.IsLetterOrDigit(character));
        // Counts replacement characters and control characters other than carriage return, line
        // feed and tab.
        var replacementCharacters = text.Count(static character => character == '\uFFFD' ||
            (char.IsControl(character) && character is not ('\r' or '\n' or '\t')));
        var meanConfidence = Math.Clamp(recognition.MeanConfidence, 0, 1);
        var wordConfidenceP10 = GetWordConfidencePercentile(recognition, 0.1);
        if (wordConfidenceP10 < 0)
        {
            wordConfidenceP10 = meanConfidence;
        }
        var alphanumericScore = Math.Min(1, alphanumeric / 320d);
        var lineScore = Math.Min(1, recognition.Lines.Count / 18d);
        var scriptConsistency = MeasureScriptConsistency(recognition);
        var geometryConsistency = MeasureGeometryConsistency(recognition);
        var singleCharacterRatio = recognition.Words.Count == 0
            ? 0
            : recognition.Words.Count(static word => word.Text.Count(char.IsLetterOrDigit) <= 1 && !word.IsSuperscript) / (double)recognition.Words.Count;
        var replacementPenalty = Math.Min(0.25, replacementCharacters / Math.Max(1d, text.Length));
        // The positive weights sum to 1; replacement characters cost up to 0.25, and
        // single-character words up to 0.12, superscripts excluded. Letter and line counts stop
        // adding past 320 and 18.
        return meanConfidence * 0.48d +
            wordConfidenceP10 * 0.17d +
            alphanumericScore * 0.10d +
            lineScore * 0.05d +
            scriptConsistency * 0.10d +
            geometryConsistency * 0.10d -
            replacementPenalty -
            Math.Min(0.12, singleCharacterRatio * 0.16);
    }
}
