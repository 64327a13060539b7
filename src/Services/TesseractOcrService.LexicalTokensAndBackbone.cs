/*
 * Provides text-normalization and geometry helpers for comparing words across OCR recognitions,
 * and chooses which recognition serves as the automatic layout backbone. Lexical text keeps only
 * letters, digits and combining marks after NFC normalization and is counted in grapheme clusters,
 * so punctuation and spacing never affect a comparison. The word-geometry checks test whether an
 * alternative reading grows a word at one logical edge, how many other words agree in both text
 * and position, and whether a numeric word's box agrees with a group of source words. The digit
 * helpers map lookalike letters to digits and report whether any mapping or separator was
 * involved. SelectAutomaticLayoutBackbone scores the recognitions, keeps those in the strongest
 * one's language family, and otherwise returns the strongest with its unsupported short lines
 * removed by RemoveUnsupportedAutomaticShortLines.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using BraroFen.Models;

namespace BraroFen.Services;

public sealed partial class TesseractOcrService : IOcrService
{
    /// <summary>
    /// Splits the lexical text into grapheme clusters, so a base letter with its combining marks
    /// counts as one element; index values used with IsLexicalEdgeInsertion refer to these
    /// elements.
    /// </summary>
    private static string[] GetLexicalOcrElements(string text)
    {
        var normalizedText = GetLexicalOcrText(text);
        var elements = new List<string>();
        var enumerator = StringInfo.GetTextElementEnumerator(normalizedText);
        while (enumerator.MoveNext())
            elements.Add(enumerator.GetTextElement());

        return elements.ToArray();
    }

    /// <summary>
    /// NFC composes characters first, then spaces, punctuation and symbols are dropped; "A-1 b"
    /// becomes "A1b".
    /// </summary>
    private static Rune[] GetLexicalOcrRunes(string text)
    {
        return text.Normalize(NormalizationForm.FormC)
            .EnumerateRunes()
            .Where(IsLexicalOcrRune)
            .ToArray();
    }

    private static string GetLexicalOcrText(string text)
    {
        return string.Concat(GetLexicalOcrRunes(text).Select(rune => rune.ToString()));
    }

    /// <summary>
    /// Combining marks are kept so that accented letters written in decomposed form still compare
    /// equal to their composed form.
    /// </summary>
    private static bool IsLexicalOcrRune(Rune rune)
    {
        var category = Rune.GetUnicodeCategory(rune);
        return Rune.IsLetterOrDigit(rune)
               || category is UnicodeCategory.NonSpacingMark or UnicodeCategory.SpacingCombiningMark
                   or UnicodeCategory.EnclosingMark;
    }

    /// <summary>
    /// Same as the lexical test except that digits are excluded.
    /// </summary>
    private static bool IsMeasuredLetterOrMark(Rune rune)
    {
        var category = Rune.GetUnicodeCategory(rune);
        return Rune.IsLetter(rune)
               || category is UnicodeCategory.NonSpacingMark or UnicodeCategory.SpacingCombiningMark
                   or UnicodeCategory.EnclosingMark;
    }

    /// <summary>
    /// An insertion counts as an edge insertion when it lands before the first element or after the
    /// last; for "abc" that is index 0 or 3.
    /// </summary>
    private static bool IsLexicalEdgeInsertion(string sourceText, int insertionIndex)
    {
        var sourceElementCount = GetLexicalOcrElements(sourceText).Length;
        return insertionIndex == 0 || insertionIndex == sourceElementCount;
    }

    /// <summary>
    /// An alternative word shows edge growth only when both boxes have a positive size, they cover
    /// each other by at least 0.82, and the alternative is no wider than 1.55 times and no taller
    /// than 2.05 times the source.
    /// </summary>
    private static bool HasStrongMeasuredWordEdgeGeometry(
        OcrRecognizedWord source,
        OcrRecognizedWord alternative,
        int insertionIndex,
        OcrReadingDirection direction)
    {
        if (source.Width <= 0 || source.Height <= 0 || alternative.Width <= 0 || alternative.Height <= 0
            || MutualWordCoverage(source, alternative) < 0.82
            || alternative.Width > source.Width * 1.55
            || alternative.Height > source.Height * 2.05)
        {
            return false;
        }

        var atLogicalStart = insertionIndex == 0;
        // Growth must reach at least 12% of the source's smaller side, never under 2 px; the edge
        // that stays must move no more than 45% of the source height, never under 4 px.
        var edgeTolerance = Math.Max(2d, Math.Min(source.Width, source.Height) * 0.12);
        var verticalTolerance = Math.Max(4d, source.Height * 0.45);
        var leftDelta = source.Left - alternative.Left;
        var rightDelta = alternative.Left + alternative.Width - (source.Left + source.Width);
        var leftIsWithinTolerance = Math.Abs(source.Left - alternative.Left) <= verticalTolerance;
        var rightIsWithinTolerance = Math.Abs(source.Left + source.Width - (alternative.Left + alternative.Width))
                                     <= verticalTolerance;
        // For source left 100, width 50, height 20 the tolerances are 2.4 and 9; an alternative at
        // left 90, width 60 moves the left edge by 10 and keeps the right edge, so it adds toward
        // the left.
        var addsTowardLeft = leftDelta >= edgeTolerance && rightIsWithinTolerance;
        var addsTowardRight = rightDelta >= edgeTolerance && leftIsWithinTolerance;

        // Without a known reading direction, growth on exactly one side counts. For
        // right-to-left text the logical start lies on the visual right edge, so the
        // measured side is reversed.
        return direction switch
        {
            OcrReadingDirection.Unknown => addsTowardLeft ^ addsTowardRight,
            OcrReadingDirection.RightToLeft => atLogicalStart ? addsTowardRight : addsTowardLeft,
            _ => atLogicalStart ? addsTowardLeft : addsTowardRight
        };
    }

    /// <summary>
    /// Counts the source words, other than the target, that are confirmed by a distinct alternative
    /// word with identical lexical text and mutual coverage of at least 0.72.
    /// </summary>
    private static int CountMeasuredWordAnchors(
        IEnumerable<OcrRecognizedWord> sourceWords,
        IReadOnlyList<OcrRecognizedWord> alternativeWords,
        OcrRecognizedWord sourceTarget,
        OcrRecognizedWord alternativeTarget)
    {
        var consumedAlternativeIndexes = new HashSet<int>();
        var corroboratedCount = 0;
        foreach (var sourceWord in sourceWords)
        {
            // The target is skipped both by reference and by equality, so an equal copy of it is
            // never counted as its own anchor.
            if (ReferenceEquals(sourceWord, sourceTarget) || sourceWord == sourceTarget)
                continue;

            var normalizedSourceText = GetLexicalOcrText(sourceWord.Text);
            // Single-element words are too easy to match by chance, so they never count as
            // anchors.
            if (GetLexicalOcrElements(normalizedSourceText).Length < 2)
                continue;

            var matchedAlternativeIndex = -1;
            var matchedCoverage = 0d;
            for (var index = 0; index < alternativeWords.Count; index++)
            {
                var alternativeWord = alternativeWords[index];
                if (consumedAlternativeIndexes.Contains(index)
                    || ReferenceEquals(alternativeWord, alternativeTarget)
                    || alternativeWord == alternativeTarget
                    || !normalizedSourceText.Equals(GetLexicalOcrText(alternativeWord.Text), StringComparison.Ordinal))
                {
                    continue;
                }

                var coverage = MutualWordCoverage(sourceWord, alternativeWord);
                // Among matching alternatives the highest coverage wins, and on equal coverage the
                // earlier index is kept because the comparison is strict.
                if (coverage < 0.72 || coverage <= matchedCoverage)
                    continue;

                matchedCoverage = coverage;
                matchedAlternativeIndex = index;
            }

            if (matchedAlternativeIndex < 0)
                continue;

            // Marking the match as consumed stops one alternative word from confirming two source
            // words.
            consumedAlternativeIndexes.Add(matchedAlternativeIndex);
            corroboratedCount++;
        }

        return corroboratedCount;
    }

    /// <summary>
    /// Checks the word next to the target, the second word when the target is at the logical start
    /// and the second-to-last otherwise, for identical lexical text of at least two elements and
    /// coverage of at least 0.72.
    /// </summary>
    private static bool HasMeasuredAdjacentBoundaryAnchor(
        IReadOnlyList<OcrRecognizedWord> sourceWords,
        IReadOnlyList<OcrRecognizedWord> alternativeWords,
        bool targetAtLogicalStart)
    {
        if (sourceWords.Count < 2 || alternativeWords.Count < 2)
            return false;

        var sourceNeighbor = targetAtLogicalStart ? sourceWords[1] : sourceWords[^2];
        var alternativeNeighbor = targetAtLogicalStart ? alternativeWords[1] : alternativeWords[^2];
        var sourceText = GetLexicalOcrText(sourceNeighbor.Text);
        if (GetLexicalOcrElements(sourceText).Length < 2
            || !sourceText.Equals(GetLexicalOcrText(alternativeNeighbor.Text), StringComparison.Ordinal)) {
            return false;
        }

        return MutualWordCoverage(sourceNeighbor, alternativeNeighbor) >= 0.72;
    }

    /// <summary>
    /// Two results count as the same owner when they are one instance, or when they share profile
    /// id, rotation, deskew within 0.001 degrees and the same ordered language list, compared
    /// ignoring case.
    /// </summary>
    private static bool HasSameNumericRecognitionOwner(
        OcrRecognitionResult candidate,
        OcrRecognitionResult selected)
    {
        return ReferenceEquals(candidate, selected)
               || (candidate.ProfileId.Equals(selected.ProfileId, StringComparison.Ordinal)
                   && candidate.AppliedRotationDegrees == selected.AppliedRotationDegrees
                   && Math.Abs(candidate.AppliedDeskewDegrees - selected.AppliedDeskewDegrees) < 0.001
                   && candidate.DetectedLanguageCodes.SequenceEqual(
                       selected.DetectedLanguageCodes,
                       StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Splits the line on whitespace and looks for exactly one contiguous run of tokens equal to
    /// the trimmed, NFC-normalized source words.
    /// </summary>
    private static bool TryFindUniqueMeasuredTokenSpan(
        string lineText,
        IReadOnlyList<string> sourceWordTexts,
        out string[] lineTokens,
        out int tokenStart)
    {
        lineTokens = lineText.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        tokenStart = -1;
        var normalizedSourceTokens = sourceWordTexts
            .Select(static text => text.Trim().Normalize(NormalizationForm.FormC))
            .ToArray();
        // The search fails for an empty source list, a blank source word, or a line with fewer
        // tokens than the source.
        if (normalizedSourceTokens.Length == 0
            || normalizedSourceTokens.Any(string.IsNullOrWhiteSpace)
            || lineTokens.Length < normalizedSourceTokens.Length) {
            return false;
        }

        for (var start = 0; start <= lineTokens.Length - normalizedSourceTokens.Length; start++) {
            var matches = true;
            for (var offset = 0; offset < normalizedSourceTokens.Length; offset++) {
                if (lineTokens[start + offset]
                    .Normalize(NormalizationForm.FormC)
                    .Equals(normalizedSourceTokens[offset], StringComparison.Ordinal)) {
                    continue;
                }

                matches = false;
                break;
            }

            if (!matches)
                continue;

            // A second match makes the span ambiguous, so the method fails; with line "a b a b"
            // and source "a b" it returns false while tokenStart still holds 0, so tokenStart is
            // meaningful only on success.
            if (tokenStart >= 0)
                return false;

            tokenStart = start;
        }

        return tokenStart >= 0;
    }

    /// <summary>
    /// Real digits are copied, lookalike glyphs are mapped to digits, whitespace and listed
    /// separators are skipped, and any other character fails the whole string; "1O,5" gives "105"
    /// with ambiguity set.
    /// </summary>
    private static bool TryNormalizeAmbiguousDigitSequence(
        string source,
        out string digits,
        out bool containedAmbiguity)
    {
        var builder = new StringBuilder(source.Length);
        containedAmbiguity = false;
        foreach (var character in source)
        {
            if (character is >= '0' and <= '9')
            {
                builder.Append(character);
                continue;
            }

            var converted = character switch
            {
                '!' or 'I' or 'l' or '|' or 'ı' or 'L' => '1',
                'O' or 'o' => '0',
                'S' or 's' => '5',
                'B' => '8',
                'Z' or 'z' => '2',
                _ => '\0'
            };
            // A mapped glyph marks the sequence as ambiguous, because the digit was inferred
            // rather than read.
            if (converted != '\0')
            {
                builder.Append(converted);
                containedAmbiguity = true;
                continue;
            }

            // Separators are dropped from the digits, yet they too mark the sequence as ambiguous.
            if (char.IsWhiteSpace(character) || character is ',' or '.' or '-' or '/' or ':' or ';'
                or '\'' or '’') {
                containedAmbiguity = true;
                continue;
            }

            digits = string.Empty;
            return false;
        }

        digits = builder.ToString();
        // A string of only separators or whitespace yields no digits and therefore fails.
        return digits.Length > 0;
    }

    /// <summary>
    /// The glyph set is the same as the letters and symbols mapped to digits in
    /// TryNormalizeAmbiguousDigitSequence.
    /// </summary>
    private static bool IsAmbiguousDigitGlyph(char character)
    {
        return character is '!' or 'B' or 'I' or 'L' or 'O' or 'S' or 'Z' or 'l' or 'o' or 's' or 'z' or '|'
            or 'ı';
    }

    /// <summary>
    /// Compares the union box of the source words with one alternative word: width ratio at least
    /// 0.68, horizontal overlap at least 0.82 of the narrower, vertical overlap at least 0.50 of
    /// the shorter, and centre offset within 16% of the wider width, never under 3 px.
    /// </summary>
    private static bool HasStrongNumericGeometryAgreement(
        IReadOnlyList<OcrRecognizedWord> source,
        OcrRecognizedWord alternative)
    {
        if (source.Count == 0 || alternative.Width <= 0 || alternative.Height <= 0
            || source.Any(static word => word.Width <= 0 || word.Height <= 0)) {
            return false;
        }

        // For a union spanning 10 to 110 and an alternative at left 15, width 95, the width ratio
        // is 0.95, the overlap ratio 1.0 and the centre offset 2.5, within the limit of 16.
        var sourceLeft = source.Min(static word => word.Left);
        var sourceTop = source.Min(static word => word.Top);
        var sourceRight = source.Max(static word => word.Left + word.Width);
        var sourceBottom = source.Max(static word => word.Top + word.Height);
        var sourceWidth = sourceRight - sourceLeft;
        var sourceHeight = sourceBottom - sourceTop;
        var horizontalOverlap = Math.Max(
            0,
            Math.Min(sourceRight, alternative.Left + alternative.Width) - Math.Max(sourceLeft, alternative.Left));
        var verticalOverlap = Math.Max(
            0,
            Math.Min(sourceBottom, alternative.Top + alternative.Height) - Math.Max(sourceTop, alternative.Top));
        var widthAgreement = Math.Min(sourceWidth, alternative.Width)
                             / Math.Max(1d, Math.Max(sourceWidth, alternative.Width));
        var horizontalOverlapRatio = horizontalOverlap
                                     / Math.Max(1d, Math.Min(sourceWidth, alternative.Width));
        var verticalOverlapRatio = verticalOverlap
                                   / Math.Max(1d, Math.Min(sourceHeight, alternative.Height));
        var centerDistance = Math.Abs((sourceLeft + sourceWidth / 2d)
                                      - (alternative.Left + alternative.Width / 2d));
        return widthAgreement >= 0.68 && horizontalOverlapRatio >= 0.82
                                      && verticalOverlapRatio >= 0.50
                                      && centerDistance <= Math.Max(3d, Math.Max(sourceWidth, alternative.Width) * 0.16);
    }

    private static OcrRecognitionResult SelectAutomaticLayoutBackbone(
        IReadOnlyList<OcrRecognitionResult> recognitions)
    {
        // First throws on an empty list, so callers must pass at least one recognition.
        var strongest = recognitions.OrderByDescending(AutomaticRecognitionScore).First();
        var strongestFamily = GetRecognitionLanguageFamily(strongest);
        var sameFamilyRecognitions = recognitions
            .Where(recognition => string.Equals(
                GetRecognitionLanguageFamily(recognition),
                strongestFamily,
                StringComparison.OrdinalIgnoreCase))
            .ToArray();
        // With no other recognition in the same family there is nothing to compare against, and
        // the strongest is returned without short-line pruning.
        if (sameFamilyRecognitions.Length < 2)
            return strongest;

        // The strongest is pruned only against recognitions of its own family, and its long
        // confident lines become the reference for the leading-line test.
        var strongestCompatibleLines = RemoveUnsupportedAutomaticShortLines(strongest, sameFamilyRecognitions);
        var strongestLines = GetBackboneComparisonLines(strongestCompatibleLines);
        var strongestScore = AutomaticRecognitionScore(strongest);
        // A peer qualifies only when its score is at least two above the strongest's and it has at
        // least five comparison lines, or a comparison line at the top of the strongest's layout;
        // the peer with the most lines, then the highest score, is chosen.
        var independentBackbone = sameFamilyRecognitions
            .Where(recognition => !ReferenceEquals(recognition, strongest))
            .Select(recognition => new
            {
                Source = recognition,
                Recognition = recognition,
                Score = AutomaticRecognitionScore(recognition),
                Lines = GetBackboneComparisonLines(recognition)
            })
            .Where(candidate => candidate.Score >= strongestScore + 2d)
            .Where(candidate => candidate.Lines.Count >= 5
                                || candidate.Lines.Any(line => IsReliableLeadingBackboneLine(line, strongestLines, 0)))
            .OrderByDescending(candidate => candidate.Lines.Count)
            .ThenByDescending(candidate => candidate.Score)
            .Select(candidate => candidate.Recognition)
            .FirstOrDefault();

        return independentBackbone ?? strongestCompatibleLines;
    }

    // Drops short unsupported lines from a recognition that is not turned sideways;
    // a line stays when another recognition shares its layout.
    internal static OcrRecognitionResult RemoveUnsupportedAutomaticShortLines(
        OcrRecognitionResult selected,
        IReadOnlyList<OcrRecognitionResult> measuredRecognitions)
    {
        // The rotation is folded into 0–359 even when negative, so -90 becomes 270 and is treated
        // as sideways.
        var normalizedRotation = ((selected.AppliedRotationDegrees % 360) + 360) % 360;
        if (normalizedRotation == 90 || normalizedRotation == 270)
            return selected;

        var sourceLines = selected.Lines
            .Where(IsConsensusEligibleLine)
            .OrderBy(static line => line.Top)
            .ThenBy(static line => line.Left)
            .ToArray();
        if (sourceLines.Length == 0)
            return selected;

        var peers = measuredRecognitions
            .Where(recognition => !ReferenceEquals(recognition, selected))
            .ToArray();
        var supportedLines = sourceLines
            .Where(line => HasIndependentBackboneSupport(line, selected, peers))
            .ToArray();
        // The median height of the supported lines is the body scale; with no supported line it
        // stays zero, which disables the tiny-relative test below.
        var referenceHeight = supportedLines.Length == 0
            ? 0
            : Percentile(supportedLines.Select(static line => (double)line.Height).Order().ToArray(), 0.50);
        // A line without peer support is kept unless its text matches the short-twin policy within
        // the limit or is a token of at most two characters with confidence of at least 0.90.
        var filteredLines = sourceLines.Where(line =>
        {
            if (HasIndependentBackboneSupport(line, selected, peers))
                return true;

            var shortLineLimit = shortLineTextLimit(line, selected.MedianTextHeight);
            var isShortSupportTextTwin = RecognitionTextContainsTarget(
                line.Text,
                RecognitionTextMatchPolicy.SupportTextTwin,
                out var exactShortTextToken) && exactShortTextToken.Length <= shortLineLimit;

            var isTinyHighConfidenceToken = RecognitionTextContainsTarget(
                line.Text,
                RecognitionTextMatchPolicy.ExactForTinyHighConfidenceToken,
                out var exactTinyToken)
                                           && exactTinyToken.Length <= 2
                                           && line.Confidence >= 0.90;
            if (!isShortSupportTextTwin && !isTinyHighConfidenceToken)
                return true;

            // The tiny-relative test applies only when the short-line limit is at most 3 and the
            // line is no taller than 70% of the body median.
            var isTinyRelativeToSelectedBody = shortLineLimit <= 3
                                              && referenceHeight > 0
                                              && line.Height > 0
                                              && line.Height <= referenceHeight * 0.70;
            // A flagged line is removed only when it is a local handwriting candidate, unless its
            // text has fewer than four characters and it is not tiny relative to the body.
            return !IsLocalRelativeAxisAlignedHandwritingCandidate(line, selected.Lines)
                   || (line.Text.Length < 4 && !isTinyRelativeToSelectedBody);
        }).ToArray();
        if (filteredLines.Length != sourceLines.Length)
        {
            return FinalizeAcceptedRecognitionLayout(selected with
            {
                Text = OcrLogicalTextComposer.Compose(filteredLines),
                Lines = filteredLines
            });
        }

        return selected;
    }

    /// <summary>
    /// Backbone comparisons use only eligible lines with at least eight letters or digits and a
    /// line confidence of at least 0.55, with the recognition's mean confidence as the fallback.
    /// </summary>
    private static IReadOnlyList<OcrRecognizedLine> GetBackboneComparisonLines(OcrRecognitionResult recognition) =>
        recognition.Lines
            .Where(static line => IsConsensusEligibleLine(line)
                                  && line.Text.Count(char.IsLetterOrDigit) >= 8)
            .Where(line => GetLineConfidence(line, recognition.MeanConfidence) >= 0.55)
            .ToArray();

    /// <summary>
    /// Unlike HasLineLayoutConsensus, a layout match alone is enough here, with no text check for
    /// short lines.
    /// </summary>
    private static bool HasIndependentBackboneSupport(
        OcrRecognizedLine line,
        OcrRecognitionResult source,
        IReadOnlyList<OcrRecognitionResult> peers)
    {
        return peers.Where(peer => !ReferenceEquals(peer, source))
            .SelectMany(GetConsensusEligibleLines)
            .Any(peerLine => LinesShareLayoutIdentity(line, peerLine));
    }

    /// <summary>
    /// A line is a reliable leading line when its bottom is no more than 0.35 of the median height
    /// below the highest bottom in the reference lines, and its confidence is at least 0.68; bottom
    /// 40 and median 20 allow bottoms up to 47.
    /// </summary>
    private static bool IsReliableLeadingBackboneLine(
        OcrRecognizedLine line,
        IReadOnlyList<OcrRecognizedLine> strongestLines,
        double fallbackConfidence)
    {
        if (strongestLines.Count == 0)
            return false;

        var leadingLineBottom = strongestLines.Min(static candidate => candidate.Top + candidate.Height);
        var lineStepHeight = Percentile(strongestLines.Select(static candidate => (double)candidate.Height)
            .Order().ToArray(), 0.50);
        return line.Top + line.Height <= leadingLineBottom + lineStepHeight * 0.35
               && GetLineConfidence(line, fallbackConfidence) >= 0.68;
    }
}
