/*
 * Turns an OCR recognition result into text runs placed on a PDF page, each with page-space
 * geometry, the text to draw and an ActualText string for extraction. CreateRuns picks the first
 * usable source in a fixed order: compact word runs when requested, then line boxes, then lines
 * rebuilt from symbols, then word boxes, and finally recognized text laid out in plain rows.
 * ScaleGeometry and ScaleBox convert pixel boxes, quadrilaterals and baselines to page units. The
 * alignment helpers slice the normalized recognition text among word runs so their ActualText
 * concatenates back to it, and throw InvalidDataException when it cannot. The builder keeps no
 * state between calls; a SymbolLineGroup lives only inside one grouping pass.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BraroFen.Models;

namespace BraroFen.Services;

public static class SearchablePdfTextLayerBuilder
{
    /// <summary>
    /// Returns runs for one page by trying sources in a fixed order and returning the first that
    /// yields a usable result; recognition must not be null. A non-positive page size yields an
    /// empty list. Missing image dimensions skip every geometry path and go straight to the
    /// text-only fallback layout, because no pixel coordinate can be scaled to the page without
    /// them.
    /// </summary>
    public static IReadOnlyList<SearchablePdfTextRun> CreateRuns(
        OcrRecognitionResult recognition, double pageWidth, double pageHeight,
        SearchablePdfTextLayerRunMode runMode = SearchablePdfTextLayerRunMode.PreserveLines)
    {
        ArgumentNullException.ThrowIfNull(recognition);
        if (pageWidth <= 0 || pageHeight <= 0) return [];
        if (recognition.ImageWidth <= 0 || recognition.ImageHeight <= 0) return CreateFallbackRuns(recognition.Text, pageWidth, pageHeight);
        // Compact mode falls through to the line-based paths only when it produces no runs; a
        // contract failure inside it throws out of this method instead of falling through.
        if (runMode == SearchablePdfTextLayerRunMode.CompactWords)
        {
            var compactRuns = CreateCompactWordRuns(recognition, pageWidth, pageHeight);
            if (compactRuns.Count > 0) return compactRuns;
        }
        if (recognition.Lines.Count > 0)
        {
            // Lines are put in sequence order and blank lines are dropped before rows are built,
            // so orderedLines and logicalRows share indexes; the Select below relies on that to
            // pair each line's geometry with its row text.
            var orderedLines = StableOrder(recognition.Lines, line => line.SequenceIndex)
                .Where(line => !string.IsNullOrWhiteSpace(line.Text)).ToArray();
            var logicalRows = CreateLogicalPdfRows(orderedLines);
            // Each line keeps its own box and rotation but draws the logical row text, which may
            // have gained the first word of the next line after a line-break hyphen.
            var lineRuns = orderedLines.Select((line, index) => ScaleGeometry(
                    logicalRows[index].Text, line.Left, line.Top, line.Width, line.Height, line.Quadrilateral, line.BaselineAngleDegrees,
                    line.BaselineStart, line.BaselineEnd, line.SequenceIndex,
                    recognition.ImageWidth, recognition.ImageHeight, pageWidth, pageHeight))
                .Where(run => run.Width > 0 && run.Height > 0).ToArray();
            // Line runs are used only when no line was lost to a zero-size box; otherwise runs and
            // rows could not be paired one to one, and the method moves on to symbols.
            if (lineRuns.Length == logicalRows.Count) return AttachLogicalLineSeparators(lineRuns, logicalRows);
        }
        if (recognition.Symbols.Count > 0)
        {
            // This path is reached when there are no lines, all lines are blank, or a line box
            // scaled to zero size.
            var lineRuns = CreateLineRunsFromSymbols(recognition, pageWidth, pageHeight);
            if (lineRuns.Count > 0) return lineRuns;
        }
        // Word boxes are the last geometric source; the plain row layout of the recognized text is
        // the final resort.
        if (recognition.Words.Count > 0) return CreateWordGeometryRuns(recognition, pageWidth, pageHeight);
        return CreateFallbackRuns(recognition.Text, pageWidth, pageHeight);
    }


    /// <summary>
    /// Produces one run per word, preferring recognized words, then words split from symbols by
    /// horizontal gaps, then words spread across line boxes by character count. Only the
    /// recognized-word path is checked against the compact contract, and its result is returned
    /// even when empty.
    /// </summary>
    private static IReadOnlyList<SearchablePdfTextRun> CreateCompactWordRuns(
        OcrRecognitionResult recognition, double pageWidth, double pageHeight)
    {
        if (recognition.Words.Count > 0)
        {
            var runs = CreateWordGeometryRuns(recognition, pageWidth, pageHeight);
            ValidateCompactWordRunContract(recognition, runs);
            return runs;
        }
        if (recognition.Symbols.Count > 0)
        {
            var symbolWordRuns = CreateWordRunsFromSymbols(recognition, pageWidth, pageHeight);
            if (symbolWordRuns.Count > 0) return symbolWordRuns;
        }
        return recognition.Lines.Count > 0 ? CreateWordRunsFromLines(recognition, pageWidth, pageHeight) : [];
    }


    /// <summary>
    /// Throws InvalidDataException when word runs break the compact contract: the run count must
    /// equal the number of non-blank words, runs must follow the words' sequence order when every
    /// word has a non-negative index, and the joined ActualText (or Text where ActualText is null)
    /// must equal the recognition text after normalization. A word whose box scales to zero size is
    /// missing from the runs and so fails the count check.
    /// </summary>
    private static void ValidateCompactWordRunContract(OcrRecognitionResult recognition,
        IReadOnlyList<SearchablePdfTextRun> runs)
    {
        // INVARIANT: Compact mode stores one embedded text element for every accepted word.
        var orderedWords = StableOrder(recognition.Words, word => word.SequenceIndex)
            .Where(word => !string.IsNullOrWhiteSpace(word.Text))
            .ToArray();
        if (runs.Count != orderedWords.Length)
            throw new InvalidDataException("The searchable PDF run count does not match the accepted OCR words.");
        // The order check is skipped when any index is negative, because StableOrder then keeps
        // the input order instead of sorting.
        if (orderedWords.All(word => word.SequenceIndex >= 0) &&
            !runs.Select(run => run.SequenceIndex).SequenceEqual(orderedWords.Select(word => word.SequenceIndex)))
        {
            throw new InvalidDataException("The searchable PDF run order does not match the accepted OCR words.");
        }
        var expected = NormalizeCanonicalPdfText(recognition.Text);
        var actual = NormalizeCanonicalPdfText(string.Concat(runs.Select(run => run.ActualText ?? run.Text)));
        if (!actual.Equals(expected, StringComparison.Ordinal))
            throw new InvalidDataException("The searchable PDF runs contain text outside the accepted OCR layout.");
    }


    /// <summary>
    /// Makes texts comparable regardless of line-ending style or Unicode composition: CR LF and
    /// lone CR become LF, only newlines are trimmed from both ends while spaces survive, and the
    /// result is in NFC. For example, \r\nab\rc\n becomes ab\nc.
    /// </summary>
    private static string NormalizeCanonicalPdfText(string? text) => (text ?? string.Empty)
        .Replace("\r\n", "\n", StringComparison.Ordinal)
        .Replace('\r', '\n')
        .Trim('\n')
        .Normalize(NormalizationForm.FormC);


    /// <summary>
    /// Builds one run per non-blank word in sequence order from its box, quadrilateral and
    /// baseline, then gives each run an ActualText slice of the recognition text. Line-aware
    /// alignment is tried first so each line separator lands on that line's last word; when words
    /// and lines cannot be matched, the whole transcript is aligned word by word, which throws if
    /// the words do not spell it out.
    /// </summary>
    private static IReadOnlyList<SearchablePdfTextRun> CreateWordGeometryRuns(
        OcrRecognitionResult recognition, double pageWidth, double pageHeight)
    {
        WordGeometryEntry[] entries = [.. StableOrder(recognition.Words, word => word.SequenceIndex)
            .Where(word => !string.IsNullOrWhiteSpace(word.Text))
            .Select(word =>
            {
                // Inner whitespace is collapsed to single spaces, the form the alignment code
                // compares against.
                var normalized = NormalizeRunText(word.Text);
                return new WordGeometryEntry(word, ScaleGeometry(normalized,
                    word.Left, word.Top, word.Width, word.Height, word.Quadrilateral,
                    word.BaselineAngleDegrees, word.BaselineStart, word.BaselineEnd, word.SequenceIndex,
                    recognition.ImageWidth, recognition.ImageHeight, pageWidth, pageHeight));
            })
            .Where(entry => entry.Run.Width > 0 && entry.Run.Height > 0)];

        // INVARIANT: ActualText is an alignment between the canonical text and the embedded
        // geometry stream. Concatenating the entries' ActualText values recreates the
        // canonical transcript; if the text cannot be aligned, the page layer fails rather
        // than emitting divergent text.
        IReadOnlyList<string> actualTexts = TryCreateLineAwareActualTexts(recognition, entries, out var lineAwareActualTexts)
            ? lineAwareActualTexts
            : CreateCanonicalActualTexts(recognition.Text, [.. entries.Select(entry => entry.Run.Text)]);

        // runs and actualTexts share indexes with entries, since both alignment paths return one
        // string per entry in entry order.
        var runs = new SearchablePdfTextRun[entries.Length];
        for (var index = 0; index < entries.Length; index++)
            runs[index] = entries[index].Run with { ActualText = actualTexts[index] };
        return runs;
    }


    /// <summary>
    /// Splits the recognition text into one ActualText string per entry by grouping words under
    /// their lines. It returns false with an empty list when the structure cannot be used: no lines
    /// or entries, two lines with the same page, block, paragraph and line numbers, lines that do
    /// not compose to the recognition text, a word whose line is not among the non-blank lines, or
    /// a line without words. Once the structure matches, a misalignment throws instead of returning
    /// false.
    /// </summary>
    private static bool TryCreateLineAwareActualTexts(
        OcrRecognitionResult recognition, IReadOnlyList<WordGeometryEntry> entries,
        out IReadOnlyList<string> actualTexts)
    {
        actualTexts = [];
        var lines = StableOrder(recognition.Lines, line => line.SequenceIndex)
            .Where(line => !string.IsNullOrWhiteSpace(line.Text)).ToArray();
        if (lines.Length == 0 || entries.Count == 0) return false;
        var lineKeys = lines.Select(GetLineIdentity).ToArray();
        if (lineKeys.Distinct().Count() != lineKeys.Length) return false;
        var canonical = NormalizeCanonicalPdfText(recognition.Text);
        // The composed lines must reproduce the accepted text, or the per-line slices taken below
        // could not add up to it.
        if (!NormalizeCanonicalPdfText(OcrLogicalTextComposer.Compose(lines)).Equals(canonical, StringComparison.Ordinal))
            return false;

        var lineIndex = lineKeys.Select((key, index) => (key, index))
            .ToDictionary(entry => entry.key, entry => entry.index);
        // Indices are added in ascending entry order, so each line's words keep their global word
        // order.
        var entriesByLine = Enumerable.Range(0, lines.Length).Select(_ => new List<int>()).ToArray();
        for (var index = 0; index < entries.Count; index++)
        {
            if (!lineIndex.TryGetValue(GetLineIdentity(entries[index].Word), out var owner)) return false;
            entriesByLine[owner].Add(index);
        }
        if (entriesByLine.Any(indices => indices.Count == 0)) return false;

        var orderedTexts = new string[entries.Count];
        for (var lineNumber = 0; lineNumber < lines.Length; lineNumber++)
        {
            var indices = entriesByLine[lineNumber];
            var orderedEntries = indices.Select(index => entries[index]).ToArray();
            IReadOnlyList<string> lineTexts;
            // The line text excludes the separator to the next line; that separator is appended to
            // the line's last word further down.
            var lineText = OcrLogicalTextComposer.GetTextBeforeSeparator(
                lines[lineNumber], lineNumber + 1 < lines.Length ? lines[lineNumber + 1] : null);
            // Strict in-order matching is tried first; if a line's words do not match its text
            // character for character, the looser token grouping decides, and its own failure
            // propagates.
            try
            {
                lineTexts = CreateCanonicalActualTexts(lineText, [.. orderedEntries.Select(entry => entry.Run.Text)]);
            }
            catch (InvalidDataException)
            {
                lineTexts = CreateAlignedLineActualTexts(lineText, orderedEntries);
            }
            for (var alignment = 0; alignment < indices.Count; alignment++)
                orderedTexts[indices[alignment]] = lineTexts[alignment];
            // The final line gets no separator, so the joined result ends where the composed text
            // ends.
            if (lineNumber + 1 < lines.Length)
            {
                var lastIndex = indices[^1];
                orderedTexts[lastIndex] += OcrLogicalTextComposer.GetSeparator(lines[lineNumber], lines[lineNumber + 1]);
            }
        }
        // This check covers the whole assembly, separators included, against the canonical
        // transcript.
        if (!NormalizeCanonicalPdfText(string.Concat(orderedTexts)).Equals(canonical, StringComparison.Ordinal))
            throw new InvalidDataException("The searchable PDF runs contain text outside the accepted OCR layout: line-level actual text does not reconstruct the accepted text.");
        actualTexts = orderedTexts;
        return true;
    }

    /// <summary>
    /// Aligns a line's words with its whitespace-separated tokens when character matching failed. A
    /// new group starts at every word except one that is superscript, attached to a word already
    /// seen, or has no letter or digit; each group must then cover one token. For the line x² y
    /// with words x, superscript ² and y, the groups are [x, ²] and [y], giving ActualTexts x, "² "
    /// and y.
    /// </summary>
    private static IReadOnlyList<string> CreateAlignedLineActualTexts(
        string sourceText, IReadOnlyList<WordGeometryEntry> entries)
    {
        var canonical = NormalizeCanonicalPdfText(sourceText);
        var tokens = FindCanonicalTokenSpans(canonical);
        // A line with no tokens cannot host any word, so it is rejected outright.
        if (tokens.Count == 0)
            throw new InvalidDataException("The searchable PDF runs contain text outside the accepted OCR layout: the accepted line is empty.");

        var groups = new List<List<int>>();
        var closedSequenceIndexes = new HashSet<int>();
        for (var index = 0; index < entries.Count; index++)
        {
            var word = entries[index].Word;
            // Only words processed earlier count as closed, so attachment to a later word does not
            // merge groups.
            var attachesToClosedWord = word.AttachedToSequenceIndex >= 0 &&
                closedSequenceIndexes.Contains(word.AttachedToSequenceIndex);
            var isNonProse = word.Text.EnumerateRunes().All(rune => !Rune.IsLetterOrDigit(rune));
            if (groups.Count == 0 || !(word.IsSuperscript || attachesToClosedWord || isNonProse))
                groups.Add([]);
            groups[^1].Add(index);
            if (word.SequenceIndex >= 0) closedSequenceIndexes.Add(word.SequenceIndex);
        }
        // A count mismatch means the groups cannot be paired with tokens, and the line is
        // rejected.
        if (groups.Count != tokens.Count)
            throw new InvalidDataException("The searchable PDF runs contain text outside the accepted OCR layout: word groups do not match the accepted line tokens.");

        var actualTexts = new string[entries.Count];
        for (var tokenIndex = 0; tokenIndex < tokens.Count; tokenIndex++)
        {
            var token = tokens[tokenIndex];
            var tokenEnd = tokenIndex + 1 < tokens.Count ? tokens[tokenIndex + 1].Start : canonical.Length;
            // Only the first token takes the whitespace before it; each token's trailing
            // whitespace runs up to the next token's start, so the slices cover the line text
            // without gaps or overlap.
            var leading = canonical[(tokenIndex == 0 ? 0 : token.Start)..token.Start];
            var tokenText = canonical[token.Start..token.End];
            var trailing = canonical[token.End..tokenEnd];
            var group = groups[tokenIndex];
            var runTexts = group.Select(index => entries[index].Run.Text).ToArray();
            IReadOnlyList<string> tokenTexts;
            try
            {
                tokenTexts = CreateCanonicalActualTexts(tokenText, runTexts);
            }
            catch (InvalidDataException)
            {
                // OCR tokenizers can split a token differently from canonical text assembly.
                // Split the token locally across its runs; never emit text outside the
                // accepted canonical layout.
                tokenTexts = SplitCanonicalTextAcrossRuns(tokenText, runTexts);
            }
            for (var alignment = 0; alignment < group.Count; alignment++)
                actualTexts[group[alignment]] = tokenTexts[alignment];
            // Leading and trailing whitespace go to the group's first and last runs, so the words
            // inside one token stay adjacent.
            actualTexts[group[0]] = leading + actualTexts[group[0]];
            actualTexts[group[^1]] += trailing;
        }
        return actualTexts;
    }


    /// <summary>
    /// Divides a token's text among runs in proportion to their lengths in text elements, with cuts
    /// only at text-element starts. Each run weighs at least one element; cut points are
    /// cumulative, rounded away from zero, clamped so they never move backwards, and the last run
    /// takes the rest. For a six-element token and weights 1 and 3, the first cut is 1/4 × 6 = 1.5,
    /// rounded to 2, giving two and four elements. A slice can be empty when rounding leaves no
    /// room.
    /// </summary>
    private static IReadOnlyList<string> SplitCanonicalTextAcrossRuns(
        string canonical, IReadOnlyList<string> runTexts)
    {
        var sourceStarts = StringInfo.ParseCombiningCharacters(canonical);
        var sourceBoundaries = sourceStarts.Append(canonical.Length).ToArray();
        var weights = runTexts.Select(text => Math.Max(1,
            StringInfo.ParseCombiningCharacters(NormalizeRunText(text).Normalize(NormalizationForm.FormC)).Length)).ToArray();
        var totalWeight = weights.Sum();
        var texts = new string[runTexts.Count];
        var sourceBoundaryIndex = 0;
        var consumedWeight = 0;
        for (var index = 0; index < runTexts.Count; index++)
        {
            consumedWeight += weights[index];
            var nextSourceBoundaryIndex = index + 1 == runTexts.Count ? sourceStarts.Length :
                Math.Clamp((int)Math.Round((double)consumedWeight / totalWeight * sourceStarts.Length,
                    MidpointRounding.AwayFromZero), sourceBoundaryIndex, sourceStarts.Length);
            texts[index] = canonical[sourceBoundaries[sourceBoundaryIndex]..sourceBoundaries[nextSourceBoundaryIndex]];
            sourceBoundaryIndex = nextSourceBoundaryIndex;
        }
        return texts;
    }


    /// <summary>
    /// Returns start-inclusive, end-exclusive spans of maximal non-whitespace stretches; for "  ab
    /// c" it returns (2, 4) and (5, 6).
    /// </summary>
    private static IReadOnlyList<(int Start, int End)> FindCanonicalTokenSpans(string canonical)
    {
        var tokens = new List<(int Start, int End)>();
        var index = 0;
        while (index < canonical.Length)
        {
            while (index < canonical.Length && char.IsWhiteSpace(canonical[index])) index++;
            if (index >= canonical.Length) break;
            var start = index;
            while (index < canonical.Length && !char.IsWhiteSpace(canonical[index])) index++;
            tokens.Add((start, index));
        }
        return tokens;
    }

    /// <summary>
    /// Lines and words are matched by this four-part key, so a word belongs to a line only when all
    /// four numbers agree.
    /// </summary>
    private static (int PageNumber, int BlockNumber, int ParagraphNumber, int LineNumber) GetLineIdentity(
        OcrRecognizedLine line) => (line.PageNumber, line.BlockNumber, line.ParagraphNumber, line.LineNumber);

    private static (int PageNumber, int BlockNumber, int ParagraphNumber, int LineNumber) GetLineIdentity(
        OcrRecognizedWord word) => (word.PageNumber, word.BlockNumber, word.ParagraphNumber, word.LineNumber);

    /// <summary>
    /// Reports whether the run texts align in order to the source text, turning alignment failures
    /// into false; an empty run list is false here even though the aligner accepts it.
    /// </summary>
    internal static bool CanReconstructCanonicalText(string sourceText, IReadOnlyList<string> runTexts)
    {
        if (runTexts.Count == 0) return false;
        try
        {
            CreateCanonicalActualTexts(sourceText, runTexts);
            return true;
        }
        catch (InvalidDataException)
        {
            return false;
        }
    }

    /// <summary>
    /// Aligns runs to the normalized source by consuming each run's text in order, skipping
    /// whitespace before it and letting whitespace inside a run match any nonempty whitespace in
    /// the source. Each run then receives the source from its match start to the next run's match
    /// start, so the whitespace after a word belongs to that word; the first run also takes leading
    /// whitespace and the last takes everything to the end. For source "Hello  world" and runs
    /// Hello and world, the result is "Hello  " and world.
    /// </summary>
    private static IReadOnlyList<string> CreateCanonicalActualTexts(
        string sourceText, IReadOnlyList<string> runTexts)
    {
        // With no runs there is nothing to assign, so the empty-source check is not reached.
        if (runTexts.Count == 0) return [];
        var canonical = NormalizeCanonicalPdfText(sourceText);
        if (canonical.Length == 0)
            throw new InvalidDataException(
                "The searchable PDF runs contain text outside the accepted OCR layout: the accepted text is empty.");

        var boundaries = new int[runTexts.Count];
        var cursor = 0;
        for (var index = 0; index < runTexts.Count; index++)
        {
            var token = NormalizeRunText(runTexts[index]).Normalize(NormalizationForm.FormC);
            // A run that is blank after normalization never matches, since an empty token is
            // rejected.
            if (!TryConsumeCanonicalToken(canonical, token, cursor, out var tokenStart, out var tokenEnd))
                throw new InvalidDataException(
                    "The searchable PDF runs contain text outside the accepted OCR layout: " +
                    $"word order does not reconstruct the accepted text (run {index.ToString(CultureInfo.InvariantCulture)} of {runTexts.Count.ToString(CultureInfo.InvariantCulture)}, " +
                    $"source offset {cursor.ToString(CultureInfo.InvariantCulture)}, source {DescribeNextNonWhitespaceScalar(canonical, cursor)}, " +
                    $"run {DescribeNextNonWhitespaceScalar(token, 0)}).");
            boundaries[index] = tokenStart;
            cursor = tokenEnd;
        }
        // Leftover whitespace at the end is allowed, but any leftover character means a word is
        // missing from the runs.
        if (ContainsNonWhitespace(canonical.AsSpan(cursor)))
            throw new InvalidDataException(
                "The searchable PDF runs contain text outside the accepted OCR layout: accepted characters are missing " +
                $"(source offset {cursor.ToString(CultureInfo.InvariantCulture)} of {canonical.Length.ToString(CultureInfo.InvariantCulture)}, next {DescribeNextNonWhitespaceScalar(canonical, cursor)}).");

        var texts = new string[runTexts.Count];
        for (var index = 0; index < runTexts.Count; index++)
        {
            var start = index == 0 ? 0 : boundaries[index];
            var end = index + 1 < runTexts.Count ? boundaries[index + 1] : canonical.Length;
            texts[index] = canonical[start..end];
        }
        return texts;
    }

    /// <summary>
    /// Formats the next non-whitespace character at or after index as its code point and Unicode
    /// category, or &lt;end&gt;, so failure messages point at the mismatch.
    /// </summary>
    private static string DescribeNextNonWhitespaceScalar(string value, int index)
    {
        index = Math.Clamp(index, 0, value.Length);
        while (index < value.Length && char.IsWhiteSpace(value[index])) index++;
        if (index >= value.Length) return "<end>";
        var scalar = char.ConvertToUtf32(value, index);
        var category = CharUnicodeInfo.GetUnicodeCategory(value, index);
        return $"U+{scalar.ToString("X4", CultureInfo.InvariantCulture)}/{category}";
    }

    /// <summary>
    /// Matches one normalized token at the first non-whitespace position from cursor, comparing
    /// characters ordinally; a whitespace stretch in the token must meet at least one whitespace
    /// character in the source, and both sides then skip their whole stretch. On failure end is
    /// reset to cursor, and an empty token returns false. For source "a  b c" and token "a b" from
    /// cursor 0, start is 0 and end is 4.
    /// </summary>
    private static bool TryConsumeCanonicalToken(
        string canonical, string token, int cursor, out int start, out int end)
    {
        start = Math.Clamp(cursor, 0, canonical.Length);
        while (start < canonical.Length && char.IsWhiteSpace(canonical[start])) start++;

        var sourceIndex = start;
        var tokenIndex = 0;
        while (tokenIndex < token.Length)
        {
            if (char.IsWhiteSpace(token[tokenIndex]))
            {
                if (sourceIndex >= canonical.Length || !char.IsWhiteSpace(canonical[sourceIndex]))
                {
                    end = cursor;
                    return false;
                }
                while (tokenIndex < token.Length && char.IsWhiteSpace(token[tokenIndex])) tokenIndex++;
                while (sourceIndex < canonical.Length && char.IsWhiteSpace(canonical[sourceIndex])) sourceIndex++;
                continue;
            }
            if (sourceIndex >= canonical.Length || canonical[sourceIndex] != token[tokenIndex])
            {
                end = cursor;
                return false;
            }
            sourceIndex++;
            tokenIndex++;
        }
        end = sourceIndex;
        return token.Length > 0;
    }

    private static bool ContainsNonWhitespace(ReadOnlySpan<char> value)
    {
        foreach (var character in value)
            if (!char.IsWhiteSpace(character)) return true;
        return false;
    }

    /// <summary>
    /// Sorts by sequence index with input position breaking ties, so equal indexes keep their input
    /// order. If any item has a negative index, the original list is returned in input order.
    /// </summary>
    private static IReadOnlyList<T> StableOrder<T>(IReadOnlyList<T> items, Func<T, int> getSequenceIndex)
    {
        if (items.Count == 0 || items.Any(item => getSequenceIndex(item) < 0)) return items;
        return [.. items.Select((item, inputIndex) => (item, inputIndex)).OrderBy(entry => getSequenceIndex(entry.item)).ThenBy(entry => entry.inputIndex).Select(entry => entry.item)];
    }

    /// <summary>
    /// Sets each run's ActualText to its Text plus a line feed, except the last, so consecutive
    /// runs read as separate lines when text is extracted.
    /// </summary>
    private static IReadOnlyList<SearchablePdfTextRun> AttachLineSeparators(
        IReadOnlyList<SearchablePdfTextRun> runs)
    {
        if (runs.Count == 0) return runs;
        var separatedRuns = new SearchablePdfTextRun[runs.Count];
        for (var index = 0; index < runs.Count; index++)
        {
            separatedRuns[index] = runs[index] with
            {
                ActualText = runs[index].Text + (index + 1 < runs.Count ? "\n" : string.Empty)
            };
        }
        return separatedRuns;
    }

    /// <summary>
    /// Turns lines into rows of text plus the separator that follows each, using the composer's
    /// rules. Where a row ends in a line-break hyphen, either the composer's removable
    /// discretionary break or a hyphen character with an empty separator, the first word of the
    /// next row moves onto it. For inter- with an empty separator followed by "national law", the
    /// rows become inter-national with separator " " and law, which still concatenate to
    /// "inter-national law".
    /// </summary>
    private static IReadOnlyList<LogicalPdfRow> CreateLogicalPdfRows(
        IReadOnlyList<OcrRecognizedLine> lines)
    {
        if (lines.Count == 0) return [];
        var texts = lines.Select((line, index) => OcrLogicalTextComposer.GetTextBeforeSeparator(
            line, index + 1 < lines.Count ? lines[index + 1] : null)).ToArray();
        var separators = lines.Select((line, index) => index + 1 < lines.Count
            ? OcrLogicalTextComposer.GetSeparator(line, lines[index + 1]) : string.Empty).ToArray();
        for (var index = 0; index + 1 < lines.Count; index++)
        {
            var hasExplicitContinuation = OcrLogicalTextComposer.HasRemovableDiscretionaryHyphenBreak(
                lines[index], lines[index + 1]);
            var hasImplicitContinuation = separators[index].Length == 0 && EndsWithPdfLineBreakHyphen(texts[index]);
            if (!hasExplicitContinuation && !hasImplicitContinuation) continue;

            // A row that ends in a line-break hyphen takes over the first word of the
            // following row, so the hyphenated word stays together.
            var firstSpace = texts[index + 1].IndexOf(' ');
            // The move needs a space after a nonempty first word and more text after that space; a
            // next row that is a single word stays unchanged.
            if (firstSpace > 0 && firstSpace + 1 < texts[index + 1].Length)
            {
                var leadingFragment = texts[index + 1][..firstSpace];
                var remainder = texts[index + 1][(firstSpace + 1)..].TrimStart();
                if (leadingFragment.Length > 0 && remainder.Length > 0)
                {
                    texts[index] += leadingFragment;
                    texts[index + 1] = remainder;
                    // The space that separated the moved word from the rest becomes this row's
                    // separator, keeping the concatenation unchanged.
                    separators[index] = " ";
                }
            }
        }
        var rows = texts.Select((text, index) => new LogicalPdfRow(text, separators[index])).ToArray();
        // VERIFY: The drawn rows must reconstruct the composed OCR text exactly.
        var reconstructed = string.Concat(rows.Select(row => row.Text + row.Separator));
        var canonical = OcrLogicalTextComposer.Compose(lines);
        if (!reconstructed.Equals(canonical, StringComparison.Ordinal))
            throw new InvalidDataException("The searchable PDF rows do not reconstruct the accepted OCR text.");
        return rows;
    }


    /// <summary>
    /// True when the last non-whitespace character is a hyphen-minus, soft hyphen, hyphen or
    /// non-breaking hyphen.
    /// </summary>
    private static bool EndsWithPdfLineBreakHyphen(string text)
    {
        var trimmed = text.TrimEnd();
        return trimmed.Length > 0 && trimmed[^1] is '-' or '\u00AD' or '‐' or '‑';
    }

    /// <summary>
    /// Gives each line run its row text plus separator as ActualText and sets ActualTextGroupIndex
    /// to -1; runs and rows must pair by index, so a count mismatch throws.
    /// </summary>
    private static IReadOnlyList<SearchablePdfTextRun> AttachLogicalLineSeparators(
        IReadOnlyList<SearchablePdfTextRun> runs, IReadOnlyList<LogicalPdfRow> rows)
    {
        if (runs.Count != rows.Count)
            throw new InvalidDataException("The searchable PDF line geometry does not match the accepted OCR layout.");
        var separatedRuns = new SearchablePdfTextRun[runs.Count];
        for (var index = 0; index < runs.Count; index++)
            separatedRuns[index] = runs[index] with
            {
                ActualText = rows[index].Text + rows[index].Separator,
                ActualTextGroupIndex = -1
            };
        return separatedRuns;
    }
    /// <summary>
    /// Rebuilds line text from single symbols: symbols are grouped into lines, sorted left to
    /// right, and joined with a space wherever the horizontal gap exceeds 65% of the line's median
    /// symbol width. Each line becomes one axis-aligned run over the union of its symbols' boxes,
    /// with line feeds between lines in ActualText.
    /// </summary>
    private static IReadOnlyList<SearchablePdfTextRun> CreateLineRunsFromSymbols(
        OcrRecognitionResult recognition, double pageWidth, double pageHeight)
    {
        var lines = GroupSymbolsIntoLines(recognition.Symbols);
        if (lines.Count == 0) return [];
        var runs = lines.Select(line =>
        {
            var orderedSymbols = line.OrderBy(symbol => symbol.Left).ToArray();
            // Estimate a horizontal gap without narrow-form or CJK punctuation
            // being mistaken for the width of a typical character.
            var referenceWidth = orderedSymbols.Select(symbol => Math.Max(1, symbol.Width)).Order().ElementAt(orderedSymbols.Length / 2);
            var builder = new StringBuilder();
            OcrRecognizedSymbol? previous = null;
            foreach (var symbol in orderedSymbols)
            {
                if (previous is not null && symbol.Left - (previous.Left + previous.Width) > referenceWidth * 0.65)
                    builder.Append(' ');
                builder.Append(NormalizeRunText(symbol.Text));
                previous = symbol;
            }
            var left = orderedSymbols.Min(symbol => symbol.Left);
            var top = orderedSymbols.Min(symbol => symbol.Top);
            var right = orderedSymbols.Max(symbol => symbol.Left + symbol.Width);
            var bottom = orderedSymbols.Max(symbol => symbol.Top + symbol.Height);
            return ScaleBox(builder.ToString(), left, top, right - left, bottom - top,
                recognition.ImageWidth, recognition.ImageHeight, pageWidth, pageHeight);
        }).Where(run => !string.IsNullOrWhiteSpace(run.Text) && run.Width > 0 && run.Height > 0).ToArray();
        return AttachLineSeparators(runs);
    }

    /// <summary>
    /// Splits symbol lines into words with the same 65%-of-median gap rule and emits one
    /// axis-aligned run per word, line by line and left to right. ActualText is the word itself,
    /// with no spaces or line separators between runs.
    /// </summary>
    private static IReadOnlyList<SearchablePdfTextRun> CreateWordRunsFromSymbols(
        OcrRecognitionResult recognition, double pageWidth, double pageHeight)
    {
        var lines = GroupSymbolsIntoLines(recognition.Symbols);
        if (lines.Count == 0) return [];
        var runs = new List<SearchablePdfTextRun>();
        foreach (var line in lines)
        {
            var orderedSymbols = line.OrderBy(symbol => symbol.Left).ToArray();
            var referenceWidth = orderedSymbols.Select(symbol => Math.Max(1, symbol.Width)).Order().ElementAt(orderedSymbols.Length / 2);
            var currentWord = new List<OcrRecognizedSymbol>();
            OcrRecognizedSymbol? previous = null;
            foreach (var symbol in orderedSymbols)
            {
                // A wide gap closes the current word before the symbol is added; the last word of
                // each line is flushed after the loop.
                if (previous is not null && symbol.Left - (previous.Left + previous.Width) > referenceWidth * 0.65 && currentWord.Count > 0)
                {
                    AddSymbolWordRun(currentWord, recognition, pageWidth, pageHeight, runs);
                    currentWord.Clear();
                }
                currentWord.Add(symbol);
                previous = symbol;
            }
            AddSymbolWordRun(currentWord, recognition, pageWidth, pageHeight, runs);
        }
        return runs;
    }

    /// <summary>
    /// Clusters symbols into lines by vertical overlap, visiting them top to bottom, then left to
    /// right. A symbol joins the first group whose vertical span, widened by 35% of the symbol's
    /// height on each side, contains the symbol's vertical center; otherwise it starts a new group.
    /// Groups come back in creation order, which follows the top of their first symbol.
    /// </summary>
    private static IReadOnlyList<IReadOnlyList<OcrRecognizedSymbol>> GroupSymbolsIntoLines(
        IReadOnlyList<OcrRecognizedSymbol> symbols)
    {
        var ordered = symbols.Where(symbol => !string.IsNullOrWhiteSpace(symbol.Text)).OrderBy(symbol => symbol.Top).ThenBy(symbol => symbol.Left).ToArray();
        if (ordered.Length == 0) return [];
        var groups = new List<SymbolLineGroup>();
        foreach (var symbol in ordered)
        {
            var centerY = symbol.Top + symbol.Height / 2d;
            // Example: a group spanning 100 to 120 accepts a 20-pixel-tall symbol whose center
            // lies between 93 and 127, and its span then grows to include that symbol.
            var group = groups.FirstOrDefault(candidate => candidate.Accepts(centerY, symbol.Height)) ??
                        new SymbolLineGroup();
            // Only a newly created group is empty here, so it is registered once, just before its
            // first symbol.
            if (group.Symbols.Count == 0) groups.Add(group);
            group.Add(symbol);
        }
        return groups.Select(line => (IReadOnlyList<OcrRecognizedSymbol>)line.Symbols).ToArray();
    }

    /// <summary>
    /// Turns one word's symbols into a run over their combined box, joining their normalized text
    /// without spaces; empty or blank words and zero-size boxes are skipped.
    /// </summary>
    private static void AddSymbolWordRun(
        IReadOnlyList<OcrRecognizedSymbol> symbols, OcrRecognitionResult recognition,
        double pageWidth, double pageHeight, List<SearchablePdfTextRun> runs)
    {
        if (symbols.Count == 0) return;
        var text = string.Concat(symbols.Select(symbol => NormalizeRunText(symbol.Text)));
        if (string.IsNullOrWhiteSpace(text)) return;
        var left = symbols.Min(symbol => symbol.Left);
        var top = symbols.Min(symbol => symbol.Top);
        var right = symbols.Max(symbol => symbol.Left + symbol.Width);
        var bottom = symbols.Max(symbol => symbol.Top + symbol.Height);
        var run = ScaleBox(text, left, top, right - left, bottom - top,
            recognition.ImageWidth, recognition.ImageHeight, pageWidth, pageHeight);
        if (run.Width > 0 && run.Height > 0) runs.Add(run);
    }

    /// <summary>
    /// Approximates word boxes when only line boxes exist: each line's text is split on spaces and
    /// the line width is shared by character count, with one fixed gap between words. Each word's
    /// ActualText adds a space, or, for the line's last word, the composer's separator to the next
    /// line.
    /// </summary>
    private static IReadOnlyList<SearchablePdfTextRun> CreateWordRunsFromLines(
        OcrRecognitionResult recognition, double pageWidth, double pageHeight)
    {
        var runs = new List<SearchablePdfTextRun>();
        var lines = StableOrder(recognition.Lines, line => line.SequenceIndex)
            .Where(line => !string.IsNullOrWhiteSpace(line.Text)).ToArray();
        for (var lineIndex = 0; lineIndex < lines.Length; lineIndex++)
        {
            var line = lines[lineIndex];
            var joinedLineText = OcrLogicalTextComposer.GetTextBeforeSeparator(
                line, lineIndex + 1 < lines.Length ? lines[lineIndex + 1] : null);
            var words = joinedLineText.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) continue;
            var lineRun = ScaleBox(joinedLineText, line.Left, line.Top, line.Width, line.Height,
                recognition.ImageWidth, recognition.ImageHeight, pageWidth, pageHeight);
            if (lineRun.Width <= 0 || lineRun.Height <= 0) continue;
            var totalWeight = Math.Max(1, words.Sum(word => word.Length));
            // Derive the gap from the line height and width, not the average character width.
            var gap = words.Length > 1 ? Math.Min(lineRun.Height * 0.55, lineRun.Width * 0.035) : 0d;
            var availableWidth = Math.Max(1d, lineRun.Width - gap * (words.Length - 1));
            var x = lineRun.X;
            for (var wordIndex = 0; wordIndex < words.Length; wordIndex++)
            {
                var word = words[wordIndex];
                var width = availableWidth * word.Length / totalWeight;
                // The last word of the last line gets an empty trailing string.
                var trailing = wordIndex + 1 < words.Length ? " " :
                    (lineIndex + 1 < lines.Length ? OcrLogicalTextComposer.GetSeparator(lines[lineIndex], lines[lineIndex + 1]) : string.Empty);
                // Word runs are axis-aligned: angle 0, sequence index -1, width direction (1, 0)
                // and height direction (0, 1).
                runs.Add(new SearchablePdfTextRun(
                    word,
                    x,
                    lineRun.Top,
                    width,
                    lineRun.Height,
                    word + trailing,
                    0d,
                    -1,
                    1d,
                    0d,
                    0d,
                    1d));
                x += width + gap;
            }
        }
        return runs;
    }

    /// <summary>
    /// Scales a plain box with no quadrilateral, rotation, baseline or sequence index.
    /// </summary>
    private static SearchablePdfTextRun ScaleBox(string text, int left, int top, int width, int height,
        int imageWidth, int imageHeight, double pageWidth, double pageHeight)
        => ScaleGeometry(text, left, top, width, height, null, 0d, null, null, -1, imageWidth, imageHeight, pageWidth, pageHeight);

    /// <summary>
    /// Maps image-pixel geometry onto the page with separate x and y scale factors, treating an
    /// image dimension below 1 as 1. With a quadrilateral, the run starts at its scaled top-left
    /// corner, its width and height are averages of opposite edges, and its direction vectors come
    /// from the baseline or the averaged edges. Without one, the box is clamped inside the page and
    /// the directions follow from the baseline angle. The baseline origin is NaN when no usable
    /// baseline exists.
    /// </summary>
    private static SearchablePdfTextRun ScaleGeometry(
        string text, int left, int top, int width, int height,
        OcrTextQuadrilateral? quadrilateral, double baselineAngleDegrees,
        OcrImagePoint? baselineStart, OcrImagePoint? baselineEnd,
        int sequenceIndex,
        int imageWidth, int imageHeight, double pageWidth, double pageHeight)
    {
        // For a 2000×1000 image on a 600×300 page both factors are 0.3, so a left edge at pixel
        // 100 lands at 30.
        var scaleX = pageWidth / Math.Max(1d, imageWidth);
        var scaleY = pageHeight / Math.Max(1d, imageHeight);
        var scaledBaselineStart = baselineStart is { } rawBaselineStart
            ? ScalePoint(rawBaselineStart, scaleX, scaleY, pageWidth, pageHeight) : (OcrImagePoint?)null;
        var scaledBaselineEnd = baselineEnd is { } rawBaselineEnd
            ? ScalePoint(rawBaselineEnd, scaleX, scaleY, pageWidth, pageHeight) : (OcrImagePoint?)null;
        // A baseline counts only when both ends exist and, after clamping, lie more than 0.0001
        // apart.
        var hasBaseline = scaledBaselineStart is { } baselineStartValue && scaledBaselineEnd is { } baselineEndValue &&
            Distance(baselineStartValue, baselineEndValue) > 0.0001;
        if (quadrilateral is { } rawQuadrilateral)
        {
            var topLeft = ScalePoint(rawQuadrilateral.TopLeft, scaleX, scaleY, pageWidth, pageHeight);
            var topRight = ScalePoint(rawQuadrilateral.TopRight, scaleX, scaleY, pageWidth, pageHeight);
            var bottomRight = ScalePoint(rawQuadrilateral.BottomRight, scaleX, scaleY, pageWidth, pageHeight);
            var bottomLeft = ScalePoint(rawQuadrilateral.BottomLeft, scaleX, scaleY, pageWidth, pageHeight);
            var topWidth = Distance(topLeft, topRight);
            var bottomWidth = Distance(bottomLeft, bottomRight);
            var leftHeight = Distance(topLeft, bottomLeft);
            var rightHeight = Distance(topRight, bottomRight);
            var geometryWidth = (topWidth + bottomWidth) / 2d;
            var geometryHeight = (leftHeight + rightHeight) / 2d;
            var angle = Math.Atan2(topRight.Y - topLeft.Y, topRight.X - topLeft.X) * 180d / Math.PI;
            // A baseline angle above 0.01 degrees in magnitude takes precedence over the angle of
            // the top edge.
            var geometryAngle = Math.Abs(baselineAngleDegrees) > 0.01 ? baselineAngleDegrees : angle;
            if (double.IsNaN(geometryAngle) || double.IsInfinity(geometryAngle)) geometryAngle = 0d;
            // The width direction follows the baseline when present, else the mean of the top and
            // bottom edge vectors; the height direction is the mean of the left and right edges,
            // pointing from top to bottom.
            var precisionWidthVector = hasBaseline
                ? new OcrImagePoint(
                    scaledBaselineEnd!.Value.X - scaledBaselineStart!.Value.X,
                    scaledBaselineEnd.Value.Y - scaledBaselineStart.Value.Y)
                : new OcrImagePoint(
                    (topRight.X - topLeft.X + (bottomRight.X - bottomLeft.X)) / 2d,
                    (topRight.Y - topLeft.Y + (bottomRight.Y - bottomLeft.Y)) / 2d);
            var representationalHeightVector = new OcrImagePoint(
                (bottomLeft.X - topLeft.X + (bottomRight.X - topRight.X)) / 2d,
                (bottomLeft.Y - topLeft.Y + (bottomRight.Y - topRight.Y)) / 2d);
            // Lengths are floored at 0.0001 so a degenerate vector divides to zero components
            // instead of NaN.
            var precisionWidthLength = Math.Max(0.0001, Math.Sqrt(
                precisionWidthVector.X * precisionWidthVector.X + precisionWidthVector.Y * precisionWidthVector.Y));
            var representationalHeightVectorLength = Math.Max(0.0001, Math.Sqrt(
                representationalHeightVector.X * representationalHeightVector.X + representationalHeightVector.Y * representationalHeightVector.Y));

            return new SearchablePdfTextRun(text, topLeft.X, topLeft.Y, geometryWidth, geometryHeight, text, geometryAngle,
                sequenceIndex, precisionWidthVector.X / precisionWidthLength, precisionWidthVector.Y / precisionWidthLength,
                representationalHeightVector.X / representationalHeightVectorLength,
                representationalHeightVector.Y / representationalHeightVectorLength,
                hasBaseline ? scaledBaselineStart!.Value.X : double.NaN,
                hasBaseline ? scaledBaselineStart!.Value.Y : double.NaN);
        }
        // Width and height are clamped so the box never extends past the page's right or bottom
        // edge.
        var x = Math.Clamp(left * scaleX, 0, pageWidth);
        var y = Math.Clamp(top * scaleY, 0, pageHeight);
        var scaledWidth = Math.Clamp(width * scaleX, 0, pageWidth - x);
        var scaledHeight = Math.Clamp(height * scaleY, 0, pageHeight - y);
        var radians = baselineAngleDegrees * Math.PI / 180d;
        // The direction vectors are (1, 0) and (0, 1) rotated by the baseline angle, so an angle
        // of 0 leaves them unchanged.
        return new SearchablePdfTextRun(text, x, y, scaledWidth, scaledHeight, text, baselineAngleDegrees, sequenceIndex,
            Math.Cos(radians), Math.Sin(radians), -Math.Sin(radians), Math.Cos(radians),
            hasBaseline ? scaledBaselineStart!.Value.X : double.NaN,
            hasBaseline ? scaledBaselineStart!.Value.Y : double.NaN);
    }

    /// <summary>
    /// Clamps each scaled point onto the page, so corners and baselines outside the image land on
    /// the page edge.
    /// </summary>
    private static OcrImagePoint ScalePoint(
        OcrImagePoint point, double scaleX, double scaleY, double pageWidth, double pageHeight)
        => new(Math.Clamp(point.X * scaleX, 0, pageWidth), Math.Clamp(point.Y * scaleY, 0, pageHeight));

    private static double Distance(OcrImagePoint left, OcrImagePoint right)
        => Math.Sqrt(Math.Pow(right.X - left.X, 2d) + Math.Pow(right.Y - left.Y, 2d));

    /// <summary>
    /// Collapses every whitespace stretch to one space and drops the ends; " a \t b " becomes "a
    /// b".
    /// </summary>
    private static string NormalizeRunText(string text) => string.Join(' ', text.Split(
        default(char[]), StringSplitOptions.RemoveEmptyEntries));

    /// <summary>
    /// Lays recognized text out in rows when no geometry is usable: 24-unit margins, 8-unit rows,
    /// and a line length of the usable width divided by 3.3, but at least 40 characters. For a page
    /// 612 wide that is 564 / 3.3, truncated to 170. Blank source lines advance one row without a
    /// run, and text that does not fit above the bottom margin is dropped.
    /// </summary>
    private static IReadOnlyList<SearchablePdfTextRun> CreateFallbackRuns(
        string text, double pageWidth, double pageHeight)
    {
        if (string.IsNullOrWhiteSpace(text)) return [];
        var availableWidth = Math.Max(1d, pageWidth - 48d);
        var maximumCharacters = Math.Max(40, (int)(availableWidth / 3.3d));
        const double left = 24d;
        const double rowHeight = 8d;
        var top = 24d;
        var runs = new List<SearchablePdfTextRun>();
        foreach (var rawLine in text.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n'))
        {
            var remainder = rawLine.Trim();
            if (remainder.Length == 0) { top += rowHeight; continue; }
            while (remainder.Length > 0 && top < pageHeight - 24d)
            {
                // CJK and most non-Latin scripts have no mandatory spaces between
                // words, so space-only wrapping cannot make progress. Never interrupt
                // a UTF-16 surrogate pair, grapheme cluster or selector sequence.
                // Use existing spaces when a safe boundary is available, but always
                // produce a valid nonzero segment.
                var length = FindSafeWrapLength(remainder, maximumCharacters);
                var wrapped = remainder[..length].TrimEnd();
                runs.Add(new SearchablePdfTextRun(wrapped, left, top, availableWidth, rowHeight));
                remainder = remainder.Length == length ? string.Empty : remainder[length..].TrimStart();
                top += rowHeight;
            }
            if (top >= pageHeight - 24d) break;
        }
        // Wrapped pieces of one source line are also separated by line feeds in ActualText.
        return AttachLineSeparators(runs);
    }

    /// <summary>
    /// Returns how many characters go on the current row. Text within the limit fits whole;
    /// otherwise the cut is at the last space or tab among the first maximumLength characters,
    /// excluding that space, and without one it is at the last text-element start within the limit.
    /// The result is at least 1. With a limit of 40 and a space at index 35, it returns 35, and the
    /// caller trims the space from the remainder.
    /// </summary>
    private static int FindSafeWrapLength(string text, int maximumLength)
    {
        if (text.Length <= maximumLength) return text.Length;
        var candidateLength = Math.Min(maximumLength, text.Length);
        var lastSpace = text.LastIndexOfAny([' ', '\t'], candidateLength - 1, candidateLength);
        if (lastSpace > 0) return lastSpace;
        var start = StringInfo.ParseCombiningCharacters(text)
            .Where(index => index <= candidateLength)
            .DefaultIfEmpty(0)
            .Max();
        // When the only start within the limit is 0, the full limit is kept so the row still
        // advances.
        if (start > 0 && start < candidateLength) candidateLength = start;
        return Math.Max(1, candidateLength);
    }

    /// <summary>
    /// Keeps each word next to its scaled run so later alignment can still read the word's line
    /// key, superscript flag and attachment.
    /// </summary>
    private sealed record WordGeometryEntry(OcrRecognizedWord Word, SearchablePdfTextRun Run);

    /// <summary>
    /// A row's text and the separator that follows it; concatenating every pair yields the composed
    /// text.
    /// </summary>
    private sealed record LogicalPdfRow(string Text, string Separator);

    /// <summary>
    /// Collects one line of symbols and tracks their vertical extent; top and bottom start at the
    /// integer extremes so the first symbol added sets both.
    /// </summary>
    private sealed class SymbolLineGroup
    {
        private int top = int.MaxValue;
        private int bottom = int.MinValue;
        public List<OcrRecognizedSymbol> Symbols { get; } = [];
        public bool Accepts(double centerY, int symbolHeight) =>
            centerY >= top - symbolHeight * 0.35 && centerY <= bottom + symbolHeight * 0.35;
        public void Add(OcrRecognizedSymbol symbol)
        {
            Symbols.Add(symbol);
            top = Math.Min(top, symbol.Top);
            bottom = Math.Max(bottom, symbol.Top + symbol.Height);
        }
    }
}
