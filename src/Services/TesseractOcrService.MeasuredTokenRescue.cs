/*
 * Two passes repair a selected OCR result using other measured recognitions of the same image. A
 * candidate only contributes if its profile id starts with "clean-block-" and its size, DPI,
 * rotation and deskew match the selected result. The numeric pass replaces a run of one to four
 * row words with a confidently read six-digit word. The word-edge pass lets a weak first or last
 * row word gain one or two letters at its edge. Both passes edit copies of the lines and words,
 * and they rebuild the page text only when something was replaced; otherwise they return the input
 * instance.
 */
using System.Text.RegularExpressions;
using OpenCvSharp;
using BraroFen.Models;

namespace BraroFen.Services;

public sealed partial class TesseractOcrService : IOcrService
{
    /// <summary>
    /// Donor words are collected once, highest confidence first, and each one is handled in turn
    /// against the current lists. A donor word can therefore match spans that earlier replacements
    /// created. At most one span per donor word is replaced.
    /// </summary>
    internal static OcrRecognitionResult RescueMeasuredNumericTokens(
        OcrRecognitionResult selected,
        IReadOnlyList<OcrRecognitionResult> measuredCandidates)
    {
        ArgumentNullException.ThrowIfNull(selected);
        ArgumentNullException.ThrowIfNull(measuredCandidates);
        // With fewer than two candidates there is nothing to compare against, because the
        // candidate filter below also excludes the selected result itself.
        if (selected.Lines.Count == 0 || selected.Words.Count == 0 || measuredCandidates.Count < 2)
        {
            return selected;
        }

        // Working copies keep the input untouched; they are committed through `with` only if
        // `changed` becomes true.
        var lines = selected.Lines.ToList();
        var words = selected.Words.ToList();
        var changed = false;
        // Six digits are required: adjacent whole-word insertions such as a
        // time's leading zero must never promote a shorter Profile-A number.
        foreach (var sourceWord in measuredCandidates
            .Where(candidate => candidate != selected
                && candidate.ProfileId.StartsWith("clean-block-", StringComparison.Ordinal)
                && candidate.ImageWidth == selected.ImageWidth
                && candidate.ImageHeight == selected.ImageHeight
                && candidate.EffectiveDpi == selected.EffectiveDpi
                && candidate.AppliedRotationDegrees == selected.AppliedRotationDegrees
                && Math.Abs(candidate.AppliedDeskewDegrees - selected.AppliedDeskewDegrees) < 0.001)
            .SelectMany(candidate => candidate.Words.Where(word =>
                Regex.IsMatch(word.Text, @"^\d{6}$", RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1))
                && word.Confidence >= 0.90))
            .OrderByDescending(word => word.Confidence)
            .ToArray())
        {
            // One proposal is kept per donor word across all rows, so a donor word replaces at
            // most one span on the page.
            NumericTokenRescue? bestProposal = null;
            for (var lineIndex = 0; lineIndex < lines.Count; lineIndex++)
            {
                var line = lines[lineIndex];
                // Vertical rows are never rescued by this pass.
                if (line.ReadingDirection == OcrReadingDirection.TopToBottom)
                {
                    continue;
                }
                // `GlobalIndex` is the word's position in the current `words` list. That list
                // shrinks after each applied rescue, so the indices are recomputed for every row
                // of every donor word instead of being cached.
                var orderedWords = words.Select((word, globalIndex) => (Word: word, GlobalIndex: globalIndex))
                    .Where(entry => GetLineIdentity(entry.Word) == GetLineIdentity(line))
                    // Use reading order, not left-to-right geometry.  Right-to-left
                    // and vertical rows must be searched in their logical token
                    // order or their measured sub-spans are never reachable.
                    .OrderBy(entry => entry.Word.WordNumber <= 0 ? int.MaxValue : entry.Word.WordNumber)
                    .ThenBy(entry => entry.Word.SequenceIndex < 0 ? int.MaxValue : entry.Word.SequenceIndex)
                    .ToArray();
                if (orderedWords.Length == 0)
                {
                    continue;
                }

                for (var start = 0; start < orderedWords.Length; start++)
                {
                    // Span length is capped at four words and at the words remaining in the row;
                    // with six words and `start` = 4, only counts 1 and 2 are tried.
                    for (var count = 1; count <= Math.Min(4, orderedWords.Length - start); count++)
                    {
                        var span = orderedWords.Skip(start).Take(count).ToArray();
                        // Superscripts and words attached to another word are excluded so that a
                        // footnote mark is never merged into a number.
                        if (span.Any(entry => entry.Word.IsSuperscript || entry.Word.AttachedToSequenceIndex >= 0))
                        {
                            continue;
                        }

                        // Word texts are joined with no separator before normalizing, so "12" and
                        // "3456" become "123456". The normalized digits must match the donor
                        // word's text exactly, and the normalizer must also report that the boxes
                        // match.
                        if (!TryNormalizeAmbiguousDigitSequence(
                                string.Concat(span.Select(entry => entry.Word.Text)),
                                out var normalized,
                                out var boxMatches) ||
                            !boxMatches ||
                            !normalized.Equals(sourceWord.Text, StringComparison.Ordinal))
                        {
                            continue;
                        }

                        // Ordered recognition is not a generic intersection
                        // requirement.  For example, West-Roman 00,000 and
                        // Persian 00٠٠٠ may be read through different paths;
                        // the rescue requires only strong confidence and exact
                        // bounding-box containment.
                        if (!HasStrongNumericGeometryAgreement(
                                span.Select(entry => entry.Word).ToArray(),
                                sourceWord))
                        {
                            continue;
                        }

                        // Do not search by text containment.  Determine the exact
                        // ordered token span in this automatic recognition row,
                        // including negative and complex numeric fields.
                        if (!TryFindUniqueMeasuredTokenSpan(
                                line.Text,
                                span.Select(entry => entry.Word.Text).ToArray(),
                                out var lineTokens,
                                out var tokenStart))
                        {
                            continue;
                        }

                        // Words with negative confidence count as unmeasured and are left out of
                        // the mean. If every word in the span is unmeasured, the plain average of
                        // all of them is used.
                        var strictMembers = span
                            .Where(entry => !(entry.Word.Confidence < 0))
                            .ToArray();
                        var spanMeanConfidence = strictMembers.Length > 0
                            ? strictMembers.Average(entry => entry.Word.Confidence)
                            : span.Average(entry => entry.Word.Confidence);

                        // Require the source token to be a local confidence outlier.
                        // Consensus numbers and serial numbers that both engines read
                        // confidently must never be replaced merely because another
                        // profile is visually cleaner.
                        if (sourceWord.Confidence < spanMeanConfidence + 0.035)
                        {
                            continue;
                        }

                        // A proposal records the row, its token position and length, the global
                        // word indices to remove, the row's token list and the margin inputs.
                        var proposal = new NumericTokenRescue(
                            lineIndex,
                            tokenStart,
                            span.Length,
                            span.Select(entry => entry.GlobalIndex).ToArray(),
                            lineTokens,
                            sourceWord,
                            spanMeanConfidence);
                        // The widest confidence margin wins. Because the comparison is strict,
                        // ties keep the earlier row, the earlier start and the shorter span.
                        if (bestProposal is null ||
                            proposal.Alternative.Confidence - proposal.SourceAmbiguityConfidence >
                            bestProposal.Alternative.Confidence - bestProposal.SourceAmbiguityConfidence)
                        {
                            bestProposal = proposal;
                        }
                    }
                }
            }

            if (bestProposal is not null)
            {
                // The replacement takes its page, block, paragraph and line numbers from the row,
                // and its sequence and word number from the first replaced word. Its language
                // comes from the row unless the row's language is blank.
                var line = lines[bestProposal.LineIndex];
                var sourceWords = bestProposal.GlobalWordIndices.Select(index => words[index]).ToArray();
                var firstWord = sourceWords[0];
                var replacement = bestProposal.Alternative with
                {
                    SequenceIndex = firstWord.SequenceIndex,
                    PageNumber = line.PageNumber,
                    BlockNumber = line.BlockNumber,
                    ParagraphNumber = line.ParagraphNumber,
                    LineNumber = line.LineNumber,
                    WordNumber = firstWord.WordNumber,
                    DetectedLanguageCode = string.IsNullOrWhiteSpace(line.DetectedLanguageCode)
                        ? bestProposal.Alternative.DetectedLanguageCode
                        : line.DetectedLanguageCode,
                    IsSuperscript = false,
                    AttachedToSequenceIndex = -1
                };
                // Indices are removed from highest to lowest so that earlier indices stay valid.
                // Example: indices 5, 6 and 7 are removed as 7, 6, 5, and the replacement is
                // inserted at 5, so the list shrinks by the span length minus one.
                var firstGlobalIndex = bestProposal.GlobalWordIndices.Min();
                foreach (var index in bestProposal.GlobalWordIndices.OrderByDescending(index => index))
                {
                    words.RemoveAt(index);
                }
                words.Insert(firstGlobalIndex, replacement);

                // The row text is rebuilt from the token list returned by the span search: the
                // matched tokens give way to the single digit string, and tokens are rejoined with
                // single spaces.
                var replacementTokens = bestProposal.LineTokens.ToList();
                replacementTokens.RemoveRange(bestProposal.StartTokenIndex, bestProposal.TokenCount);
                replacementTokens.Insert(bestProposal.StartTokenIndex, bestProposal.Alternative.Text);
                lines[bestProposal.LineIndex] = line with
                {
                    Text = string.Join(' ', replacementTokens)
                };
                changed = true;
            }
        }

        // Returning the same instance lets callers detect that nothing was rescued.
        if (!changed)
        {
            return selected;
        }

        var repairedLines = lines;
        // Page text is recomposed from the repaired lines in stable order so it agrees with the
        // edited line texts.
        return selected with
        {
            Lines = repairedLines,
            Words = words,
            Text = OcrLogicalTextComposer.Compose(OcrLogicalTextComposer.StableOrder(repairedLines))
        };
    }

    /// <summary>
    /// This pass applies only when the selected result comes from a "clean-auto-" profile. Each row
    /// is repaired at most once: all accepted proposals must agree on one lexical text, and the
    /// best of them is applied in place.
    /// </summary>
    internal static OcrRecognitionResult RescueMeasuredWordEdgeTruncations(
        OcrRecognitionResult selected,
        IReadOnlyList<OcrRecognitionResult> measuredCandidates)
    {
        ArgumentNullException.ThrowIfNull(selected);
        ArgumentNullException.ThrowIfNull(measuredCandidates);
        if (selected.Lines.Count == 0 || selected.Words.Count == 0 || measuredCandidates.Count < 2 ||
            !selected.ProfileId.StartsWith("clean-auto-", StringComparison.Ordinal))
        {
            return selected;
        }

        // Donors must share the selected result's image geometry and have at least one line and
        // one word; the selected instance itself is excluded by reference.
        var donors = measuredCandidates.Where(candidate =>
            !ReferenceEquals(candidate, selected)
            && candidate.ProfileId.StartsWith("clean-block-", StringComparison.Ordinal)
            && candidate.ImageWidth == selected.ImageWidth
            && candidate.ImageHeight == selected.ImageHeight
            && candidate.EffectiveDpi == selected.EffectiveDpi
            && candidate.AppliedRotationDegrees == selected.AppliedRotationDegrees
            && Math.Abs(candidate.AppliedDeskewDegrees - selected.AppliedDeskewDegrees) < 0.001
            && candidate.Lines.Count > 0 && candidate.Words.Count > 0).ToArray();
        if (donors.Length == 0)
        {
            return selected;
        }

        var lines = selected.Lines.ToList();
        var words = selected.Words.ToList();
        var changed = false;
        for (var lineIndex = 0; lineIndex < lines.Count; lineIndex++)
        {
            var sourceLine = lines[lineIndex];
            // A row with Unknown direction inherits the page direction before the vertical check.
            var sourceDirection = ResolveMeasuredLineDirection(
                sourceLine.ReadingDirection,
                selected.ReadingDirection);
            if (sourceDirection == OcrReadingDirection.TopToBottom)
            {
                continue;
            }

            var orderedWords = words
                .Select((word, globalIndex) => (Word: word, GlobalIndex: globalIndex))
                .Where(entry => GetLineIdentity(entry.Word) == GetLineIdentity(sourceLine))
                .OrderBy(entry => entry.Word.WordNumber <= 0 ? int.MaxValue : entry.Word.WordNumber)
                .ThenBy(entry => entry.Word.SequenceIndex < 0 ? int.MaxValue : entry.Word.SequenceIndex)
                .ToArray();
            // Rows need at least four words, as do donor rows below, so the first and last words
            // are distinct and enough inner words remain to serve as anchors.
            if (orderedWords.Length < 4)
            {
                continue;
            }

            var proposals = new List<MeasuredWordEdgeRescue>();
            foreach (var donor in donors)
            {
                foreach (var donorLine in donor.Lines)
                {
                    var donorDirection = ResolveMeasuredLineDirection(
                        donorLine.ReadingDirection,
                        donor.ReadingDirection);
                    // Whole-region sibling rows are separate scans.  Confidence
                    // may identify a stronger complete string, but it must not
                    // gradually graft unmeasured fragments from unrelated PSMs.
                    if (!AreMeasuredRenditionsOfSameAutomaticRow(sourceLine, donorLine) ||
                        !MeasuredLineDirectionsAreCompatible(sourceDirection, donorDirection))
                    {
                        continue;
                    }

                    // Rows that do not lie closely enough in the layout (affinity below .72) are
                    // not compared word by word.
                    var affinity = LineLayoutAffinity(sourceLine, donorLine);
                    if (affinity < .72)
                    {
                        continue;
                    }

                    // Example: with a source row mean of .80, a donor row mean of .70 passes (not
                    // below .68) but .66 is rejected. A negative source mean disables the relative
                    // test, leaving only the .62 floor.
                    var sourceMeanConfidence = GetLineConfidence(sourceLine, selected.MeanConfidence);
                    var donorMeanConfidence = GetLineConfidence(donorLine, donor.MeanConfidence);
                    // A blind complete-row mode must have at least a moderately
                    // useful reading before its edge token can be transplanted;
                    // Profile A cannot repair that full row by itself.
                    if (donorMeanConfidence < .62 ||
                        (sourceMeanConfidence >= 0 && donorMeanConfidence < sourceMeanConfidence - .12))
                    {
                        continue;
                    }

                    // Donor words are ordered by the same reading-order keys as the source words,
                    // so index 0 and the last index are comparable edges.
                    var donorWords = GetWordsForAutomaticLine(donor, donorLine)
                        .OrderBy(word => word.WordNumber <= 0 ? int.MaxValue : word.WordNumber)
                        .ThenBy(word => word.SequenceIndex < 0 ? int.MaxValue : word.SequenceIndex)
                        .ToArray();
                    if (donorWords.Length < 4)
                    {
                        continue;
                    }

                    // Only the leading and trailing token may gain only leading
                    // or trailing letters.  This deliberately cannot touch a
                    // left-anchored number/time or invent a full unrelated word.
                    foreach (var sourceEntry in orderedWords)
                    {
                        // Only the row's first and last words qualify, and only while their
                        // measured confidence lies in [0, .62). Superscripts and attached words
                        // are left alone.
                        var sourceWord = sourceEntry.Word;
                        var isFirst = sourceEntry.GlobalIndex == orderedWords[0].GlobalIndex;
                        var isLast = sourceEntry.GlobalIndex == orderedWords[^1].GlobalIndex;
                        if (!isFirst && !isLast || sourceWord.Confidence < 0 ||
                            sourceWord.Confidence >= .62 || sourceWord.IsSuperscript ||
                            sourceWord.AttachedToSequenceIndex >= 0)
                        {
                            continue;
                        }

                        // Verify that the source row owns this exact logical
                        // token; this is not a blanket substring search.
                        if (!TryFindUniqueMeasuredTokenSpan(
                                sourceLine.Text,
                                new[] { sourceWord.Text },
                                out var lineTokens,
                                out var lineTokenIndex))
                        {
                            continue;
                        }

                        for (var donorIndex = 0; donorIndex < donorWords.Length; donorIndex++)
                        {
                            var donorWord = donorWords[donorIndex];
                            // Donor words below .08 confidence carry no usable signal and are
                            // skipped.
                            if (donorWord.Confidence < .08 ||
                                donorWord.IsSuperscript || donorWord.AttachedToSequenceIndex >= 0)
                            {
                                continue;
                            }

                            var donorIsFirst = donorIndex == 0;
                            var donorIsLast = donorIndex == donorWords.Length - 1;
                            // Edges must correspond: a first source word is compared only with the
                            // donor's first word, and a last source word only with the donor's
                            // last word.
                            if (isFirst && !donorIsFirst || isLast && !donorIsLast)
                            {
                                continue;
                            }

                            // The donor text must extend the source by one or two letters or
                            // marks, the insertion must sit at a lexical edge of the source word,
                            // and the geometry must support that edge in the row's direction.
                            if (!TryGetSingleLexicalInsertion(
                                    sourceWord.Text,
                                    donorWord.Text,
                                    out var insertionIndex,
                                    out _) ||
                                !IsLexicalEdgeInsertion(sourceWord.Text, insertionIndex) ||
                                !HasStrongMeasuredWordEdgeGeometry(
                                    sourceWord, donorWord, insertionIndex, sourceDirection))
                            {
                                continue;
                            }

                            // The neighbouring word on the same side must also agree across the
                            // two rows, tying the edge to the row boundary.
                            if (!HasMeasuredAdjacentBoundaryAnchor(
                                    orderedWords.Select(entry => entry.Word).ToArray(),
                                    donorWords,
                                    isFirst))
                            {
                                continue;
                            }

                            // At least three agreeing words between the two rows are required
                            // before the longer word is trusted.
                            var anchors = CountMeasuredWordAnchors(
                                orderedWords.Select(entry => entry.Word),
                                donorWords,
                                sourceWord,
                                donorWord);
                            if (anchors < 3)
                            {
                                continue;
                            }

                            proposals.Add(new MeasuredWordEdgeRescue(
                                sourceEntry.GlobalIndex,
                                lineTokenIndex,
                                lineTokens,
                                donorWord,
                                anchors,
                                affinity));
                        }
                    }
                }
            }

            // Rows with no proposals keep their original word and text.
            if (proposals.Count == 0)
            {
                continue;
            }

            // The ownership test compares lexical characters, not spacing:
            // all proposals for this row must agree on one lexical text.
            var lexicalOwnershipGroups = proposals
                .GroupBy(
                    proposal => GetLexicalOcrText(proposal.Alternative.Text),
                    StringComparer.Ordinal)
                .ToArray();
            // If the first and last words propose different texts, or donors disagree on one word,
            // the row is left unchanged rather than choosing between them.
            if (lexicalOwnershipGroups.Length != 1)
            {
                continue;
            }

            // Ties are broken by anchor count, then row affinity, then mutual box coverage with
            // the replaced word, then donor confidence.
            var bestProposal = lexicalOwnershipGroups[0]
                .OrderByDescending(proposal => proposal.AnchorCount)
                .ThenByDescending(proposal => proposal.LineAffinity)
                .ThenByDescending(proposal =>
                    MutualWordCoverage(words[proposal.SourceGlobalWordIndex], proposal.Alternative))
                .ThenByDescending(proposal => proposal.Alternative.Confidence)
                .First();
            // Unlike the numeric pass, one word replaces one word at the same index, so global
            // indices for later rows stay valid.
            var replacedWord = words[bestProposal.SourceGlobalWordIndex];
            words[bestProposal.SourceGlobalWordIndex] = bestProposal.Alternative with
            {
                SequenceIndex = replacedWord.SequenceIndex,
                PageNumber = sourceLine.PageNumber,
                BlockNumber = sourceLine.BlockNumber,
                ParagraphNumber = sourceLine.ParagraphNumber,
                LineNumber = sourceLine.LineNumber,
                WordNumber = replacedWord.WordNumber,
                DetectedLanguageCode = string.IsNullOrWhiteSpace(sourceLine.DetectedLanguageCode)
                    ? bestProposal.Alternative.DetectedLanguageCode
                    : sourceLine.DetectedLanguageCode,
                IsSuperscript = false,
                AttachedToSequenceIndex = -1
            };
            // Only the owning token is swapped; the other tokens of the row text are kept and
            // rejoined with single spaces.
            var replacementTokens = bestProposal.LineTokens.ToArray();
            replacementTokens[bestProposal.LineTokenIndex] = bestProposal.Alternative.Text;
            lines[lineIndex] = sourceLine with { Text = string.Join(' ', replacementTokens) };
            changed = true;
        }
        if (!changed)
        {
            return selected;
        }

        var repairedLines = lines;
        return selected with
        {
            Lines = repairedLines,
            Words = words,
            Text = OcrLogicalTextComposer.Compose(OcrLogicalTextComposer.StableOrder(repairedLines))
        };
    }

    /// <summary>
    /// Unknown on a line means the line has no direction of its own, so the page direction applies.
    /// </summary>
    private static OcrReadingDirection ResolveMeasuredLineDirection(
        OcrReadingDirection lineDirection,
        OcrReadingDirection pageDirection) =>
        lineDirection == OcrReadingDirection.Unknown ? pageDirection : lineDirection;

    /// <summary>
    /// Unknown is treated as compatible with every direction; two known directions must be equal.
    /// </summary>
    private static bool MeasuredLineDirectionsAreCompatible(
        OcrReadingDirection first,
        OcrReadingDirection second) =>
        first == OcrReadingDirection.Unknown || second == OcrReadingDirection.Unknown || first == second;

    /// <summary>
    /// Both texts are split into lexical elements. The source must have at least four, and the
    /// donor must have one or two more. After their shared prefix, the rest of the source must
    /// reappear at the end of the donor, shifted by the insertion length. If each letter forms one
    /// element, source "ecord" and donor "Record" give index 0 and insertion "R", and "Recor" with
    /// "Record" gives index 5 and insertion "d".
    /// </summary>
    private static bool TryGetSingleLexicalInsertion(
        string shorterText,
        string longerText,
        out int insertionIndex,
        out string insertion)
    {
        insertionIndex = -1;
        insertion = string.Empty;
        var source = GetLexicalOcrElements(shorterText);
        var donor = GetLexicalOcrElements(longerText);
        var inserted = donor.Length - source.Length;
        if (source.Length < 4 || inserted is < 1 or > 2)
        {
            return false;
        }
        var common = 0;
        while (common < source.Length && source[common] == donor[common]) common++;
        for (var index = common; index < source.Length; index++)
        {
            if (source[index] != donor[index + inserted]) return false;
        }
        // The inserted elements sit right after the shared prefix. Any rune in them that is not a
        // letter or mark rejects the insertion, which keeps digits and punctuation from being
        // grafted on.
        var candidateElements = donor.Skip(common).Take(inserted).ToArray();
        if (candidateElements.Any(element => element.EnumerateRunes().Any(rune => !IsMeasuredLetterOrMark(rune))))
        {
            return false;
        }
        insertionIndex = common;
        insertion = string.Concat(candidateElements);
        return true;
    }
}
