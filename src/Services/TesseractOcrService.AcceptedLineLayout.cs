/*
 * Turns a recognition accepted for a page into its final line and word layout, and also
 * re-recognizes a footnote region in more detail. FinalizeAcceptedRecognitionLayout orders the
 * non-blank lines and collects each line's words, first by identity and then by geometry. It keeps
 * words whose text rebuilds the line text, or else slices the line box into synthetic words, then
 * renumbers everything into unique page, block, paragraph and line identities. Word selection
 * removes duplicate candidates, matches line tokens one by one under a geometric penalty, and
 * accepts a word set only through CanCommitAcceptedLine. The footnote pass crops the upright
 * automatic-segmentation image, recognizes the crop as a single block, and maps the result back.
 */
using BraroFen.Models;
using OpenCvSharp;
using System.Buffers;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using PdfPigLetter = UglyToad.PdfPig.Content.Letter;
using PdfPigPage = UglyToad.PdfPig.Content.Page;
using PdfPigPdfDocument = UglyToad.PdfPig.PdfDocument;
using PdfPigPoint = UglyToad.PdfPig.Core.PdfPoint;
using PdfPigRectangle = UglyToad.PdfPig.Core.PdfRectangle;

namespace BraroFen.Services;

public sealed partial class TesseractOcrService : IOcrService
{
    /// <summary>
    /// Returns true for a weak line whose horizontal span is mostly covered by a much stronger line
    /// in the same row. For example, a candidate with confidence 0.40, 10 characters, left 100 and
    /// width 200, and a peer with confidence 0.70, 15 characters, left 150 and width 300, overlap
    /// by 150. Since 150/200 = 0.75 ≥ 0.65, the candidate is dominated.
    /// </summary>
    private static bool IsDominatedSingleColumnFragment(OcrRecognizedLine candidate, IReadOnlyList<OcrRecognizedLine> row)
    {
        int candidateCharacters = candidate.Text.Count(char.IsLetterOrDigit);
        // A line cannot be dominated if it has no letters or digits, if its letters and digits are
        // all digits, if its confidence is negative, or if its confidence is 0.55 or higher.
        if (candidateCharacters == 0
            || candidate.Text.Where(char.IsLetterOrDigit).All(char.IsDigit)
            || candidate.MeanConfidence < 0.0
            || candidate.MeanConfidence >= 0.55)
        {
            return false;
        }

        return row.Any(peer =>
        {
            // A peer must reach 0.68, be at least 0.22 above the candidate, and hold at least 1.5
            // times as many letters and digits.
            if (ReferenceEquals(peer, candidate)
                || peer.MeanConfidence < 0.68
                || peer.MeanConfidence < candidate.MeanConfidence + 0.22
                || peer.Text.Count(char.IsLetterOrDigit) < candidateCharacters * 1.5)
            {
                return false;
            }

            double overlap = Math.Max(0.0, Math.Min(candidate.Left + candidate.Width, peer.Left + peer.Width)
                - Math.Max(candidate.Left, peer.Left));
            // Only horizontal overlap is measured, as a share of the candidate's width. The Max
            // with 1 avoids dividing by zero for zero-width lines.
            return overlap / Math.Max(1.0, candidate.Width) >= 0.65;
        });
    }

    internal static OcrRecognitionResult FinalizeAcceptedRecognitionLayout(OcrRecognitionResult recognition)
    {
        IReadOnlyList<OcrRecognizedLine> initialOrder = OcrLogicalTextComposer.StableOrder(
            recognition.Lines.Where(static line => !string.IsNullOrWhiteSpace(line.Text)));
        // When no ordered line remains, the recognition is returned untouched, Symbols included.
        OcrRecognizedLine[] orderedLines = NormalizeFinalReadingOrder(recognition, initialOrder).ToArray();
        if (orderedLines.Length == 0)
        {
            return recognition;
        }

        var resolvedLines = new List<OcrRecognizedLine>(orderedLines.Length);
        var resolvedWords = new List<OcrRecognizedWord>();
        var resolvedIdentities = new HashSet<(int Page, int Block, int Paragraph, int Line)>();
        // Starts synthetic block numbers one above the largest block number on any line or word,
        // with a minimum of 1. If the largest block is 4, lines lacking an identity get blocks 5,
        // 6 and so on. With no lines or words, DefaultIfEmpty yields 0 and the count starts at 1.
        int nextSyntheticBlock = Math.Max(1, (recognition.Lines.Select(static line => line.BlockNumber)
            .Concat(recognition.Words.Select(static word => word.BlockNumber))
            .DefaultIfEmpty(0)
            .Max()) + 1);

        for (int lineIndex = 0; lineIndex < orderedLines.Length; lineIndex++)
        {
            OcrRecognizedLine sourceLine = orderedLines[lineIndex];
            // Words are first matched by the full four-part identity. The geometric
            // WordBelongsToLine test is used only when no word shares that identity.
            OcrRecognizedWord[] sourceWords = [.. recognition.Words.Where(word =>
            {
                (int wordPage, int wordBlock, int wordParagraph, int wordLine) = GetLineIdentity(word);
                (int linePage, int lineBlock, int lineParagraph, int lineNumber) = GetLineIdentity(sourceLine);
                return wordPage == linePage
                    && wordBlock == lineBlock
                    && wordParagraph == lineParagraph
                    && wordLine == lineNumber;
            })];
            if (sourceWords.Length == 0)
            {
                sourceWords = [.. recognition.Words.Where(word => WordBelongsToLine(word, sourceLine))];
            }

            IReadOnlyList<OcrRecognizedWord> acceptedWords = SelectWordsForAcceptedLine(sourceLine, sourceWords);
            if (acceptedWords.Count == 0)
            {
                // When no word set is accepted, words are synthesized from the line text. This can
                // still be empty for a line with no size.
                acceptedWords = CreateExactLineWords(sourceLine);
            }

            int sourcePage = acceptedWords.FirstOrDefault()?.PageNumber ?? 0;
            // The page comes from the line if it is positive, otherwise from the first accepted
            // word, and otherwise defaults to 1.
            int newPage = sourceLine.PageNumber > 0 ? sourceLine.PageNumber : sourcePage > 0 ? sourcePage : 1;
            // The block and paragraph are kept only when both are positive. Otherwise the line
            // gets its own new synthetic block and paragraph 1.
            bool hasTrustworthyRowIdentity = sourceLine.BlockNumber > 0 && sourceLine.ParagraphNumber > 0;
            int newBlock = hasTrustworthyRowIdentity ? sourceLine.BlockNumber : nextSyntheticBlock++;
            int newParagraph = hasTrustworthyRowIdentity ? sourceLine.ParagraphNumber : 1;
            int newLine = sourceLine.LineNumber > 0 ? sourceLine.LineNumber : 1;
            while (!resolvedIdentities.Add((newPage, newBlock, newParagraph, newLine)))
            {
                newLine++;
            }

            // SequenceIndex becomes the line's position in the final order.
            OcrRecognizedLine resolvedLine = sourceLine with
            {
                Text = sourceLine.Text.Trim(),
                SequenceIndex = lineIndex,
                PageNumber = newPage,
                BlockNumber = newBlock,
                ParagraphNumber = newParagraph,
                LineNumber = newLine
            };
            resolvedLines.Add(resolvedLine);

            // Maps each source word sequence index to that word's new index in resolvedWords. It
            // covers only the current line, and TryAdd keeps the first word seen for a given
            // index.
            var previousWordBySequence = new Dictionary<int, int>();
            int wordNumber = 0;
            foreach (OcrRecognizedWord sourceWord in acceptedWords)
            {
                wordNumber++;
                int written = resolvedWords.Count;
                if (sourceWord.SequenceIndex >= 0)
                {
                    previousWordBySequence.TryAdd(sourceWord.SequenceIndex, written);
                }

                // A word attached to a sequence index seen earlier in this line points to that
                // word's new index. Otherwise a superscript attaches to the word written just
                // before it, which for the first word of a line belongs to the previous line.
                // Everything else gets -1.
                int synthesizedAttachment = sourceWord.AttachedToSequenceIndex >= 0
                    && previousWordBySequence.TryGetValue(sourceWord.AttachedToSequenceIndex, out int attachedWord)
                        ? attachedWord
                        : sourceWord.IsSuperscript && resolvedWords.Count > 0
                            ? resolvedWords.Count - 1
                            : -1;
                // New sequence indexes are positions in the flat word list, and WordNumber
                // restarts at 1 for each line.
                resolvedWords.Add(sourceWord with
                {
                    SequenceIndex = written,
                    PageNumber = newPage,
                    BlockNumber = newBlock,
                    ParagraphNumber = newParagraph,
                    LineNumber = newLine,
                    WordNumber = wordNumber,
                    AttachedToSequenceIndex = synthesizedAttachment
                });
            }
        }

        // The text is recomposed from the resolved lines. Symbols are emptied in the returned
        // result.
        string composedText = OcrLogicalTextComposer.Compose(resolvedLines);
        return recognition with
        {
            Text = composedText,
            Lines = resolvedLines,
            Words = resolvedWords,
            Symbols = []
        };
    }

    private static IReadOnlyList<OcrRecognizedWord> SelectWordsForAcceptedLine(
        OcrRecognizedLine line,
        IReadOnlyList<OcrRecognizedWord> sourceWords)
    {
        // The target is the line text in Unicode normalization form C (NFC) with all whitespace
        // removed, and an empty target yields no words.
        string targetText = CompactOcrText(line.Text);
        if (targetText.Length == 0)
        {
            return [];
        }

        var fallback = new List<OcrRecognizedWord>();
        // Candidates are visited by sequence index, with negative indexes last, then by
        // attachment, then by position along the line's reading direction.
        foreach (OcrRecognizedWord word in
            from candidate in sourceWords
            where !string.IsNullOrWhiteSpace(candidate.Text)
            orderby candidate.SequenceIndex < 0 ? int.MaxValue : candidate.SequenceIndex,
                candidate.AttachedToSequenceIndex,
                line.ReadingDirection == OcrReadingDirection.RightToLeft ? -candidate.Left : candidate.Left
            select candidate)
        {
            // Two candidates count as duplicates if they are the same object, share a non-negative
            // sequence index, or their boxes overlap by at least 0.92. The more confident word
            // replaces the kept one in its existing slot.
            int existing = fallback.FindIndex(candidate =>
                ReferenceEquals(candidate, word)
                || (word.SequenceIndex >= 0 && candidate.SequenceIndex == word.SequenceIndex)
                || OverlapRatio(
                    new Rect(candidate.Left, candidate.Top, candidate.Width, candidate.Height),
                    new Rect(word.Left, word.Top, word.Width, word.Height)) >= 0.92);
            if (existing < 0)
            {
                fallback.Add(word);
            }
            else if (word.Confidence > fallback[existing].Confidence)
            {
                fallback[existing] = word;
            }
        }

        (string Original, string Compact)[] targetTokens = line.Text
            .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
            .Select(token => (Original: token.Normalize(NormalizationForm.FormC), Compact: CompactOcrText(token)))
            .Where(static token => token.Compact.Length > 0)
            .ToArray();
        string fallbackText = CompactOcrText(string.Concat(fallback.Select(static word => word.Text)));
        // If the de-duplicated words already spell the target, they are used when committable, and
        // otherwise the line is sliced.
        if (fallbackText.Equals(targetText, StringComparison.Ordinal))
        {
            return CanCommitAcceptedLine(line, fallback, targetTokens.Length)
                ? fallback
                : CreateExactLineWords(line);
        }

        var assembled = new List<OcrRecognizedWord>(targetTokens.Length);
        var used = new HashSet<OcrRecognizedWord>();
        // Matches each line token greedily to one unused word whose reading text equals the
        // compact token. Candidates are ranked by geometric penalty against the previous match,
        // then by higher confidence, then by position. A single unmatched token abandons the
        // assembly.
        foreach ((string targetOriginal, string targetCompact) in targetTokens)
        {
            OcrRecognizedWord? previousMatch = assembled.LastOrDefault();
            OcrRecognizedWord? match = fallback
                .Where(candidate => !used.Contains(candidate))
                .Where(candidate => ReadingText(line.Text, candidate.Text.Normalize(NormalizationForm.FormC)).Equals(targetCompact, StringComparison.Ordinal))
                .OrderBy(candidate => previousMatch is null
                    ? 0.0
                    : AcceptedLineGeometryPenalty(line, candidate, previousMatch))
                .ThenByDescending(candidate => candidate.Confidence)
                .ThenBy(candidate => line.ReadingDirection == OcrReadingDirection.RightToLeft
                    ? -candidate.Left
                    : candidate.Left)
                .FirstOrDefault();
            if (match is null)
            {
                return CanCommitAcceptedLine(line, fallback, targetTokens.Length)
                    ? fallback
                    : CreateExactLineWords(line);
            }

            used.Add(match);
            assembled.Add(match);
        }

        string assembledText = CompactOcrText(string.Concat(assembled.Select(static word => word.Text)));
        // The assembled words win only when they spell the target and are committable. Otherwise
        // the de-duplicated words are tried, and slicing the line is the last resort.
        return assembledText.Equals(targetText, StringComparison.Ordinal)
            && CanCommitAcceptedLine(line, assembled, targetTokens.Length)
                ? assembled
                : CanCommitAcceptedLine(line, fallback, targetTokens.Length)
                    ? fallback
                    : CreateExactLineWords(line);
    }

    /// <summary>
    /// A word set can be committed when the searchable-PDF builder can rebuild the line text from
    /// the word texts, or when the words form exactly one group per line token.
    /// </summary>
    private static bool CanCommitAcceptedLine(
        OcrRecognizedLine line,
        IReadOnlyList<OcrRecognizedWord> words,
        int expectedTokenCount)
    {
        return SearchablePdfTextLayerBuilder.CanReconstructCanonicalText(
                line.Text,
                [.. words.Select(static word => word.Text)])
            || HasOneWordGroupPerAcceptedToken(words, expectedTokenCount);
    }

    private static bool HasOneWordGroupPerAcceptedToken(
        IReadOnlyList<OcrRecognizedWord> words,
        int expectedTokenCount)
    {
        // Zero expected tokens never match, so a line with no tokens falls back to the other test
        // alone.
        if (expectedTokenCount <= 0)
        {
            return false;
        }

        int standaloneWordGroupCount = 0;
        var tokenSequences = new HashSet<int>();
        foreach (OcrRecognizedWord word in words)
        {
            // After the first group, a word extends the current group if it is superscript,
            // attaches to a sequence index already seen, or has no letters or digits. For the
            // words x, superscript ², a comma, and y, there are two groups, which matches a
            // two-token line.
            bool attachedToPreviousToken = word.AttachedToSequenceIndex >= 0
                && tokenSequences.Contains(word.AttachedToSequenceIndex);
            bool isStandaloneNotation = word.Text.EnumerateRunes().All(static rune => !Rune.IsLetterOrDigit(rune));
            bool continuesPreviousToken = standaloneWordGroupCount > 0
                && (word.IsSuperscript || attachedToPreviousToken || isStandaloneNotation);
            if (!continuesPreviousToken)
            {
                standaloneWordGroupCount++;
            }

            if (word.SequenceIndex >= 0)
            {
                tokenSequences.Add(word.SequenceIndex);
            }
        }

        return standaloneWordGroupCount == expectedTokenCount;
    }

    /// <summary>
    /// The penalty is the vertical distance between the word and line centres divided by the line
    /// height, plus 4 when the word steps backward against the reading direction. For a line with
    /// top 100 and height 40 (centre 120) and a word with top 110 and height 30 (centre 125), the
    /// vertical part is 0.125. In left-to-right text, a previous centre of 300 and a word centre of
    /// 250 with width 50 falls below 300 - 10, which adds 4 for a total of 4.125.
    /// </summary>
    private static double AcceptedLineGeometryPenalty(
        OcrRecognizedLine line,
        OcrRecognizedWord word,
        OcrRecognizedWord previous)
    {
        double lineCenterY = line.Top + line.Height / 2.0;
        double wordCenterY = word.Top + word.Height / 2.0;
        double lineHeight = Math.Max(1, line.Height);
        double verticalPenalty = Math.Abs(wordCenterY - lineCenterY) / lineHeight;
        if (previous is null)
        {
            return verticalPenalty;
        }

        double previousCenter = previous.Left + previous.Width / 2.0;
        double wordCenter = word.Left + word.Width / 2.0;
        bool readsBackward = line.ReadingDirection == OcrReadingDirection.RightToLeft
            ? wordCenter > previousCenter + Math.Max(1.0, word.Width * 0.2)
            : wordCenter < previousCenter - Math.Max(1.0, word.Width * 0.2);
        return verticalPenalty + (readsBackward ? 4.0 : 0.0);
    }

    /// <summary>
    /// Splits the line box among its whitespace tokens in proportion to their rune counts, with a
    /// 0.75 weight for each gap. For "ab cde" at left 0 and width 575, the total weight is 5.75, so
    /// "ab" gets left 0 and width 200, and "cde" starts at 2.75/5.75 with left 275 and width 300.
    /// </summary>
    private static IReadOnlyList<OcrRecognizedWord> CreateExactLineWords(OcrRecognizedLine line)
    {
        string[] tokens = line.Text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        if (tokens.Length == 0 || line.Width <= 0 || line.Height <= 0)
        {
            return [];
        }

        int[] weights = tokens
            .Select(token => Math.Max(1, token.EnumerateRunes().Count()))
            .ToArray();
        double separatorWeight = tokens.Length > 1 ? 0.75 : 0.0;
        double totalWeight = weights.Sum()
            + separatorWeight * Math.Max(0, tokens.Length - 1);

        OcrTextQuadrilateral lineGeometry = line.Quadrilateral
            ?? OcrTextQuadrilateral.FromBounds(line.Left, line.Top, line.Width, line.Height);
        var result = new OcrRecognizedWord[tokens.Length];
        double cumulativeWeight = 0.0;
        for (int index = 0; index < tokens.Length; index++)
        {
            double readingStart = cumulativeWeight / totalWeight;
            double readingEnd = (cumulativeWeight + weights[index]) / totalWeight;
            // Right-to-left lines mirror the fractions, so the first token is placed at the right
            // end. In the example above, "ab" would then span 0.652 to 1, giving left 375.
            double visualStart = line.ReadingDirection == OcrReadingDirection.RightToLeft
                ? 1.0 - readingEnd
                : readingStart;
            double visualEnd = line.ReadingDirection == OcrReadingDirection.RightToLeft
                ? 1.0 - readingStart
                : readingEnd;
            int left = (int)Math.Round(line.Left + line.Width * visualStart);
            int width = Math.Max(1, (int)Math.Round(line.Width * (visualEnd - visualStart)));
            // Baseline ends are interpolated at the word's visual fractions only when the line has
            // both ends. Every synthetic word copies the line's confidence.
            OcrImagePoint? startPoint = line.BaselineStart is { } baselineStart && line.BaselineEnd is { } baselineEnd
                ? InterpolatePoint(baselineStart, baselineEnd, visualStart)
                : null;
            OcrImagePoint? endPoint = line.BaselineStart is { } visualBaselineStart && line.BaselineEnd is { } visualBaselineEnd
                ? InterpolatePoint(visualBaselineStart, visualBaselineEnd, visualEnd)
                : null;
            result[index] = new OcrRecognizedWord(tokens[index], left, line.Top, width, line.Height)
            {
                Confidence = line.MeanConfidence,
                XHeight = line.XHeight,
                DetectedLanguageCode = line.DetectedLanguageCode,
                Quadrilateral = SliceLineQuadrilateral(lineGeometry, visualStart, visualEnd),
                BaselineAngleDegrees = line.BaselineAngleDegrees,
                BaselineStart = startPoint,
                BaselineEnd = endPoint
            };
            cumulativeWeight += weights[index] + separatorWeight;
        }

        return result;
    }

    /// <summary>
    /// Cuts the top and bottom edges at the same fractions, so slices of a skewed line keep its
    /// slant.
    /// </summary>
    private static OcrTextQuadrilateral SliceLineQuadrilateral(
        OcrTextQuadrilateral quadrilateral,
        double start,
        double end)
    {
        return new OcrTextQuadrilateral(
            InterpolatePoint(quadrilateral.TopLeft, quadrilateral.TopRight, start),
            InterpolatePoint(quadrilateral.TopLeft, quadrilateral.TopRight, end),
            InterpolatePoint(quadrilateral.BottomLeft, quadrilateral.BottomRight, end),
            InterpolatePoint(quadrilateral.BottomLeft, quadrilateral.BottomRight, start));
    }

    private static OcrImagePoint InterpolatePoint(OcrImagePoint start, OcrImagePoint end, double progress)
    {
        return new OcrImagePoint(
            start.X + (end.X - start.X) * progress,
            start.Y + (end.Y - start.Y) * progress);
    }

    /// <summary>
    /// The text is normalized again after whitespace removal, because dropping whitespace can bring
    /// together characters that then compose.
    /// </summary>
    private static string CompactOcrText(string text)
    {
        return new string(text
            .Normalize(NormalizationForm.FormC)
            .EnumerateRunes()
            .Where(static rune => !Rune.IsWhiteSpace(rune))
            .SelectMany(static rune => rune.ToString().ToCharArray())
            .ToArray())
            .Normalize(NormalizationForm.FormC);
    }

    /// <summary>
    /// Divides the intersection by the smaller box's area. A 10×10 box inside a 100×100 box scores
    /// 100/100 = 1.0, and boxes that do not overlap score 0.
    /// </summary>
    private static double MutualWordCoverage(OcrRecognizedWord first, OcrRecognizedWord second)
    {
        int left = Math.Max(first.Left, second.Left);
        int top = Math.Max(first.Top, second.Top);
        int right = Math.Min(first.Left + first.Width, second.Left + second.Width);
        int bottom = Math.Min(first.Top + first.Height, second.Top + second.Height);
        if (right <= left || bottom <= top)
        {
            return 0.0;
        }

        double intersection = (double)(right - left) * (double)(bottom - top);
        double firstArea = Math.Max(1.0, (double)first.Width * first.Height);
        double secondArea = Math.Max(1.0, (double)second.Width * second.Height);
        return intersection / Math.Min(firstArea, secondArea);
    }

    private static async Task<OcrRecognitionResult?> TryRecognizeFootnoteDetailAsync(
        IOcrEngineSession engineSession,
        OcrPreparedPage preparedPage,
        OcrRecognitionResult recognition,
        CancellationToken cancellationToken)
    {
        // Needs a candidate that is unrotated and uses automatic segmentation, plus bounds from
        // TryFindFootnoteBounds, and returns null otherwise.
        OcrPreparedCandidate? sourceCandidate = preparedPage.Candidates.FirstOrDefault(candidate =>
            candidate.RotationDegrees == 0
            && candidate.Options.SegmentationMode == OcrPageSegmentationMode.Automatic);
        if (sourceCandidate is null || !TryFindFootnoteBounds(recognition, out Rect bounds))
        {
            return null;
        }

        using Mat source = Cv2.ImDecode(File.ReadAllBytes(sourceCandidate.ImagePath), ImreadModes.Grayscale);
        if (source.Empty())
        {
            return null;
        }

        // Clamps the region into the image. X is kept within 0 to width-1, and the width is held
        // between 1 and the columns remaining. For a 1000-wide image, X 950 with width 200 becomes
        // width 50.
        bounds = new Rect(
            Math.Clamp(bounds.X, 0, Math.Max(0, source.Width - 1)),
            Math.Clamp(bounds.Y, 0, Math.Max(0, source.Height - 1)),
            Math.Clamp(bounds.Width, 1, source.Width - Math.Clamp(bounds.X, 0, Math.Max(0, source.Width - 1))),
            Math.Clamp(bounds.Height, 1, source.Height - Math.Clamp(bounds.Y, 0, Math.Max(0, source.Height - 1))));
        // Regions narrower than 20% of the image width or shorter than 8% of its height are
        // skipped. The 50-wide example above falls under 200 and returns null.
        if (bounds.Width < source.Width * 0.20 || bounds.Height < source.Height * 0.08)
        {
            return null;
        }

        string temporaryPath = TemporaryOutputFile.CreateImagePath("ocr-footnote-detail", ".png");
        try
        {
            OcrRecognitionResult detail;
            // The region Mat covers part of the source image and is encoded to the temporary PNG
            // before recognition.
            using (var region = new Mat(source, bounds))
            {
                File.WriteAllBytes(temporaryPath, DocumentImageDecoder.EncodePng(region));
                // Runs as a single block at HighDetailOcrDpi or at the candidate's DPI, whichever
                // is higher.
                OcrRecognitionOptions detailOptions = new(
                    OcrPageSegmentationMode.SingleBlock,
                    Math.Max(HighDetailOcrDpi, sourceCandidate.Options.EffectiveDpi),
                    "footnote-block-detail");
                detail = await engineSession.RecognizeAsync(
                    temporaryPath,
                    detailOptions,
                    cancellationToken)
                    .ConfigureAwait(false);
                // A structured list recognition of the same region replaces the plain result
                // whenever it returns one.
                OcrRecognitionResult? structuredDetail = await TryRecognizeStructuredFootnoteListAsync(
                    engineSession,
                    region,
                    detail,
                    detailOptions.EffectiveDpi,
                    cancellationToken)
                    .ConfigureAwait(false);
                if (structuredDetail is not null)
                {
                    detail = structuredDetail;
                }
            }

            // Detail with fewer than 8 letters or digits, or with mean confidence below 0.48, is
            // discarded.
            if (detail.Text.Count(char.IsLetterOrDigit) < 8 || detail.MeanConfidence < 0.48)
            {
                return null;
            }

            // Coordinates are first shifted by the crop origin, then mapped through the prepared
            // candidate back to source-page coordinates.
            OcrRecognitionResult mapped = OcrImagePreprocessor.MapRecognitionToSource(
                OffsetRecognition(detail, bounds.X, bounds.Y, source.Width, source.Height),
                sourceCandidate,
                preparedPage);
            return mapped;
        }
        finally
        {
            // The temporary PNG is removed on every path, including failures.
            TemporaryOutputFile.DeleteQuietly(temporaryPath);
        }
    }
}
