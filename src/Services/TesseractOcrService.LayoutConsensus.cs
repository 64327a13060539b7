/*
 * Prunes one chosen OCR recognition by comparing its lines against each other and against peer
 * recognitions of the same page. PruneRecognitionToLayoutConsensus first removes overlapping
 * duplicate lines through RemoveOverlappingDuplicateLines, then drops small short fragments that
 * have no same-scale neighbour row. RemoveCompetingAutomaticRows runs a similar pairwise pass over
 * automatic rows of the same language family. It picks between two renditions either by peer
 * layout support, then letter/digit count, then recognition score, or, when their texts differ, by
 * score and then count. The pairwise passes share a keep array in which each comparison marks only
 * the losing line, and LineLayoutAffinity is the geometric measure behind the 0.34 and 0.42
 * thresholds. A result is rebuilt with a `with` copy and passed through
 * FinalizeAcceptedRecognitionLayout only when lines were actually removed.
 */
using OpenCvSharp;
using System.Security.Cryptography;
using BraroFen.Models;

namespace BraroFen.Services;

public sealed partial class TesseractOcrService : IOcrService
{
    private static string GetRecognitionLanguageFamily(OcrRecognitionResult recognition)
    {
        // The first real language code decides the family; without one the detected script is
        // used, and with neither the empty string is returned, so all such results compare as one
        // family.
        string? language = recognition.DetectedLanguageCodes.FirstOrDefault(IsRealLanguageCode);
        return language is null ? recognition.DetectedScript ?? string.Empty : GetLanguageFamily(language);
    }

    private static OcrRecognitionResult PruneRecognitionToLayoutConsensus(
        OcrRecognitionResult selected,
        IReadOnlyList<OcrRecognitionResult> peers)
    {
        // Only level-2 lines are considered here, ordered top-to-bottom and then left-to-right so
        // the pairwise pass below meets them in reading position.
        var sourceLines = selected.Lines
            .Where(line => line.TesseractLevel == 2)
            .OrderBy(line => line.Top)
            .ThenBy(line => line.Left)
            .ToArray();
        if (sourceLines.Length == 0) return selected;

        // Peers are excluded by reference, not by value, and a peer without any level-2 line
        // cannot take part in the consensus.
        var independentPeers = peers
            .Where(peer => !ReferenceEquals(peer, selected))
            .Where(peer => peer.Lines.Any(line => line.TesseractLevel == 2))
            .ToArray();
        // Even without usable peers the duplicate pass still runs; support counting inside it
        // skips the owner, so the unfiltered peers list is harmless here.
        if (independentPeers.Length == 0)
            return RemoveOverlappingDuplicateLines(selected, sourceLines, peers);

        var deduplicated = RemoveOverlappingDuplicateLines(selected, sourceLines, peers);
        // After deduplication every eligible line of any level is re-read, so the fragment test
        // below sees all the rows a fragment could sit next to.
        sourceLines = deduplicated.Lines
            .Where(IsConsensusEligibleLine)
            .OrderBy(line => line.Top)
            .ThenBy(line => line.Left)
            .ToArray();
        OcrRecognizedLine[] decisionLines = sourceLines
            .Where(line => line.TesseractLevel == 2)
            .ToArray();
        if (decisionLines.Length == 0) return deduplicated;

        // The median height of the level-2 lines is the body-text scale that fragments are
        // measured against.
        double referenceHeight = Percentile(decisionLines.Select(line => (double)line.Height).Order().ToArray(), 0.50);
        OcrRecognizedLine[] contentLines = sourceLines
            .Where(line => !IsUnsupportedStandaloneLayoutFragment(line, sourceLines, referenceHeight))
            .ToArray();
        // The result is rebuilt only when some, but not all, lines were dropped; if every line
        // looked like a fragment the deduplicated result is kept whole.
        if (contentLines.Length > 0 && contentLines.Length < sourceLines.Length)
        {
            // Unlike the other rebuilds, this text is joined with plain newlines in vertical order
            // rather than composed by OcrLogicalTextComposer.
            deduplicated = FinalizeAcceptedRecognitionLayout(deduplicated with
            {
                Text = string.Join(Environment.NewLine, contentLines.Select(line => line.Text)),
                Lines = contentLines
            });
        }

        return deduplicated;
    }

    /// <summary>
    /// A line is a removable fragment only when all three hold: at most seven letters or digits,
    /// height under 60% of the reference, and no same-scale neighbour; with reference 30 a 15 px
    /// "ii" passes the first two because 15 &lt; 18.
    /// </summary>
    private static bool IsUnsupportedStandaloneLayoutFragment(
        OcrRecognizedLine line,
        IReadOnlyList<OcrRecognizedLine> pageLines,
        double referenceHeight)
    {
        if (line.Text.Count(char.IsLetterOrDigit) > 7) return false;
        // A zero or negative reference height turns the test off, so no line is ever dropped on a
        // page without measurable body text.
        if (referenceHeight <= 0 || line.Height >= referenceHeight * 0.60) return false;

        // A short fragment is not automatically decorative.  It must be close to body
        // text and must have a body-height neighbouring row to the same relation.
        return !pageLines.Any(candidate => !ReferenceEquals(candidate, line)
            && AreNeighbouringLinesAtSameScale(line, candidate));
    }

    /// <summary>
    /// Two lines count as same-scale neighbours when the smaller height is at least 72% of the
    /// larger and the vertical gap is at most 2.25 times the larger; heights 10 and 13 at tops 0
    /// and 30 give ratio 0.77 and gap 20 ≤ 29.25, so they match.
    /// </summary>
    private static bool AreNeighbouringLinesAtSameScale(OcrRecognizedLine first, OcrRecognizedLine second)
    {
        int largerHeight = Math.Max(first.Height, second.Height);
        if (largerHeight <= 0 || Math.Min(first.Height, second.Height) / (double)largerHeight < 0.72)
            return false;

        int firstBottom = first.Top + first.Height;
        int secondBottom = second.Top + second.Height;
        // Overlapping rows give a negative gap, which is clamped to zero.
        double verticalGap = Math.Max(
            0,
            Math.Max(first.Top, second.Top) - Math.Min(firstBottom, secondBottom));
        return verticalGap <= largerHeight * 2.25;
    }

    /// <summary>
    /// Compares every pair of lines that are both still kept; a pair must sit on the same physical
    /// line and carry the same content, and PreferConsensusLine picks which one stays.
    /// </summary>
    private static OcrRecognitionResult RemoveOverlappingDuplicateLines(
        OcrRecognitionResult selected,
        IReadOnlyList<OcrRecognizedLine> sourceLines,
        IReadOnlyList<OcrRecognitionResult> peers)
    {
        var keep = Enumerable.Repeat(true, sourceLines.Count).ToArray();

        for (int index = 0; index < sourceLines.Count; index++)
        {
            // A line already marked as the loser no longer eliminates others.
            if (!keep[index]) continue;

            for (int comparison = index + 1; comparison < sourceLines.Count; comparison++)
            {
                if (!keep[comparison]) continue;

                OcrRecognizedLine first = sourceLines[index];
                OcrRecognizedLine second = sourceLines[comparison];
                if (!AreLikelySamePhysicalLine(first, second)) continue;
                if (!LineTextsRepresentSameContent(first.Text, second.Text)) continue;

                int weakerIndex = ReferenceEquals(
                    PreferConsensusLine(first, second, selected, peers), first)
                    ? comparison
                    : index;
                keep[weakerIndex] = false;
                // Once the outer line has lost, later comparisons for it would be meaningless, so
                // the inner loop stops.
                if (weakerIndex == index) break;
            }
        }

        // Only the lines passed in survive in the rebuilt result, so in the call from
        // PruneRecognitionToLayoutConsensus lines of other levels are not carried over when
        // anything is removed.
        OcrRecognizedLine[] deduplicated = sourceLines.Where((_, index) => keep[index]).ToArray();
        // Returning the original instance when nothing was removed keeps reference identity, which
        // the ReferenceEquals checks elsewhere depend on.
        if (deduplicated.Length == 0 || deduplicated.Length == sourceLines.Count)
            return selected;

        return FinalizeAcceptedRecognitionLayout(selected with
        {
            Text = OcrLogicalTextComposer.Compose(deduplicated),
            Lines = deduplicated
        });
    }

    /// <summary>
    /// Collapses pairs of rows that are measured renditions of the same automatic row, keeping one
    /// line from each pair.
    /// </summary>
    private static OcrRecognitionResult RemoveCompetingAutomaticRows(
        OcrRecognitionResult recognition,
        IReadOnlyList<OcrRecognitionResult> measuredRecognitions)
    {
        // Whitespace-only lines are left out, and lines with a negative SequenceIndex sort after
        // all sequenced lines, ordered among themselves by Top.
        OcrRecognizedLine[] sourceLines = recognition.Lines
            .Where(line => !string.IsNullOrWhiteSpace(line.Text))
            .OrderBy(line => line.SequenceIndex < 0 ? int.MaxValue : line.SequenceIndex)
            .ThenBy(line => line.Top)
            .ToArray();
        // With fewer than two non-blank lines there is no pair to compare.
        if (sourceLines.Length < 2) return recognition;

        bool[] keep = Enumerable.Repeat(true, sourceLines.Length).ToArray();
        for (int first = 0; first < sourceLines.Length; first++)
        {
            if (!keep[first]) continue;

            for (int second = first + 1; second < sourceLines.Length; second++)
            {
                if (!keep[second]) continue;

                OcrRecognizedLine firstLine = sourceLines[first];
                OcrRecognizedLine secondLine = sourceLines[second];
                if (!AreMeasuredRenditionsOfSameAutomaticRow(firstLine, secondLine)) continue;
                // Rows whose resolved language families differ are never treated as competitors,
                // even when their geometry matches.
                if (!GetLineLanguageFamily(firstLine, recognition).Equals(
                    GetLineLanguageFamily(secondLine, recognition), StringComparison.Ordinal))
                {
                    continue;
                }

                // Matching content is settled by peer consensus; differing texts fall back to
                // score and letter count, with the recognition's mean confidence as the fallback.
                OcrRecognizedLine preferred = LineTextsRepresentSameContent(firstLine.Text, secondLine.Text)
                    ? PreferConsensusLine(firstLine, secondLine, recognition, measuredRecognitions)
                    : PreferMeasuredAutomaticLine(firstLine, secondLine, recognition.MeanConfidence);

                int weakerIndex = ReferenceEquals(preferred, firstLine) ? second : first;
                keep[weakerIndex] = false;
                if (weakerIndex == first) break;
            }
        }

        // If anything is removed, the blank lines filtered out above are also absent from the
        // rebuilt result.
        OcrRecognizedLine[] protectedLines = sourceLines.Where((_, index) => keep[index]).ToArray();
        if (protectedLines.Length == sourceLines.Length) return recognition;

        return FinalizeAcceptedRecognitionLayout(recognition with
        {
            Text = OcrLogicalTextComposer.Compose(protectedLines),
            Lines = protectedLines
        });
    }

    /// <summary>
    /// Scores within 0.008 of each other count as a tie; for example 0.910 against 0.905 differs by
    /// 0.005, so the line with more letters or digits wins, and a further tie goes to the first
    /// line.
    /// </summary>
    private static OcrRecognizedLine PreferMeasuredAutomaticLine(
        OcrRecognizedLine first,
        OcrRecognizedLine second,
        double fallbackConfidence)
    {
        double firstScore = LineRecognitionScore(first, fallbackConfidence);
        double secondScore = LineRecognitionScore(second, fallbackConfidence);
        if (Math.Abs(firstScore - secondScore) > 0.008)
            return firstScore > secondScore ? first : second;

        int firstMeaningful = first.Text.Count(char.IsLetterOrDigit);
        int secondMeaningful = second.Text.Count(char.IsLetterOrDigit);
        return firstMeaningful >= secondMeaningful ? first : second;
    }

    /// <summary>
    /// A pair whose mutual coverage is below 0.42 can still match only through the text-and-layout
    /// exception, and every pair must then share an orientation and lie within the normal-distance
    /// limit.
    /// </summary>
    internal static bool AreMeasuredRenditionsOfSameAutomaticRow(
        OcrRecognizedLine first,
        OcrRecognizedLine second)
    {
        double parallelOverlap = MutualLineCoverage(first, second);
        if (parallelOverlap < 0.42)
        {
            // A weakly overlapping pair is accepted only when the recognized text
            // itself is the same content and the layouts still agree; unrelated
            // nearby automatic rows are never suppressed.
            if (!LineTextsRepresentSameContent(first.Text, second.Text)
                || LineLayoutAffinity(first, second) < 0.42)
            {
                return false;
            }
        }

        if (!TryGetCommonAutomaticLineOrientation(first, second, out bool horizontal)) return false;

        double thickness = Math.Max(
            1,
            Math.Min(
                GetAutomaticLineThickness(first, horizontal),
                GetAutomaticLineThickness(second, horizontal)));
        double normalDistance = GetAutomaticLineNormalDistance(first, second, horizontal);
        // The allowed offset is 32% of the thinner line's thickness but never under 2 px;
        // thickness 20 allows 6.4 px, and thickness 5 allows only the 2 px floor.
        return normalDistance <= Math.Max(2.0, thickness * 0.32);
    }

    /// <summary>
    /// The line's own code wins when it is real; otherwise the recognition's first real code is
    /// used, then its script, then the empty string.
    /// </summary>
    private static string GetLineLanguageFamily(OcrRecognizedLine line, OcrRecognitionResult recognition)
    {
        string? language = IsRealLanguageCode(line.DetectedLanguageCode)
            ? line.DetectedLanguageCode
            : recognition.DetectedLanguageCodes.FirstOrDefault(IsRealLanguageCode);
        return language is null ? recognition.DetectedScript ?? string.Empty : GetLanguageFamily(language);
    }

    /// <summary>
    /// Decides in three steps: more peers with a layout match, then more letters or digits, then
    /// the higher recognition score, and on a full tie the first line wins.
    /// </summary>
    private static OcrRecognizedLine PreferConsensusLine(
        OcrRecognizedLine first,
        OcrRecognizedLine second,
        OcrRecognitionResult owner,
        IReadOnlyList<OcrRecognitionResult> peers)
    {
        int firstSupport = CountLineLayoutSupport(first, owner, peers);
        int secondSupport = CountLineLayoutSupport(second, owner, peers);
        if (firstSupport != secondSupport)
            return firstSupport > secondSupport ? first : second;

        // Support is only used for complete physical lines.  A short glyph or
        // decorative fragment cannot win merely because another short fragment
        // also landed in the same neighbourhood.
        int firstMeaningful = first.Text.Count(char.IsLetterOrDigit);
        int secondMeaningful = second.Text.Count(char.IsLetterOrDigit);
        if (firstMeaningful != secondMeaningful)
            return firstMeaningful > secondMeaningful ? first : second;

        return LineRecognitionScore(first, owner.MeanConfidence)
            >= LineRecognitionScore(second, owner.MeanConfidence)
            ? first
            : second;
    }

    /// <summary>
    /// Each peer other than the owner counts at most once, however many of its eligible lines
    /// match.
    /// </summary>
    private static int CountLineLayoutSupport(
        OcrRecognizedLine line,
        OcrRecognitionResult owner,
        IReadOnlyList<OcrRecognitionResult> peers)
        => peers.Count(peer =>
            !ReferenceEquals(peer, owner) && GetConsensusEligibleLines(peer).Any(candidate =>
                LinesShareLayoutIdentity(line, candidate)));

    /// <summary>
    /// Lines with more than seven letters or digits need only a layout match in a peer; shorter
    /// lines also need identical normalized text so that a nearby stray glyph cannot vouch for
    /// them.
    /// </summary>
    private static bool HasLineLayoutConsensus(
        OcrRecognizedLine line,
        OcrRecognitionResult owner,
        IReadOnlyList<OcrRecognitionResult> peers)
    {
        int meaningfulCharacters = line.Text.Count(char.IsLetterOrDigit);
        return peers
            .Where(peer => !ReferenceEquals(peer, owner))
            .SelectMany(GetConsensusEligibleLines)
            .Any(candidate => LinesShareLayoutIdentity(line, candidate)
                && (meaningfulCharacters > 7
                    || ShortLineTextsMatch(line.Text, candidate.Text)));
    }

    private static IReadOnlyList<OcrRecognizedLine> GetConsensusEligibleLines(
        OcrRecognitionResult recognition)
    {
        return recognition.Lines.Where(IsConsensusEligibleLine).ToArray();
    }

    /// <summary>
    /// A line takes part in consensus only when it has at least one letter or digit, a positive
    /// size and a non-negative position.
    /// </summary>
    private static bool IsConsensusEligibleLine(OcrRecognizedLine line)
        => !string.IsNullOrWhiteSpace(line.Text)
            && line.Text.Any(char.IsLetterOrDigit)
            && line.Width > 0
            && line.Height > 0
            && line.Left >= 0
            && line.Top >= 0;

    private static bool LinesShareLayoutIdentity(OcrRecognizedLine first, OcrRecognizedLine second)
        => LineLayoutAffinity(first, second) >= 0.42;

    /// <summary>
    /// The affinity is the larger of the mutual line coverage and the horizontal overlap weighted
    /// by vertical centre closeness; lines at left 0 and 50, width 100, tops 0 and 10, height 20
    /// give overlap 0.5 times closeness 0.6, which is 0.3.
    /// </summary>
    private static double LineLayoutAffinity(OcrRecognizedLine first, OcrRecognizedLine second)
    {
        double parallelOverlap = MutualLineCoverage(first, second);
        double perpendicularOverlap = Math.Max(
            0,
            Math.Min(first.Left + first.Width, second.Left + second.Width)
            - Math.Max(first.Left, second.Left))
            / Math.Max(1.0, Math.Min(first.Width, second.Width));
        double firstCenter = first.Top + first.Height / 2.0;
        double secondCenter = second.Top + second.Height / 2.0;
        // Centres further apart than 1.25 times the taller height contribute nothing from the
        // horizontal-overlap term.
        double tolerance = Math.Max(first.Height, second.Height) * 1.25;
        double placementAffinity = tolerance <= 0
            ? 0
            : Math.Max(0, 1 - Math.Abs(firstCenter - secondCenter) / tolerance);
        return Math.Max(parallelOverlap, perpendicularOverlap * placementAffinity);
    }

    /// <summary>
    /// This threshold is looser than the 0.42 used for layout identity, so duplicates within one
    /// result may align less closely than cross-peer matches.
    /// </summary>
    private static bool AreLikelySamePhysicalLine(OcrRecognizedLine first, OcrRecognizedLine second)
        => LineLayoutAffinity(first, second) >= 0.34;

    private static bool ShortLineTextsMatch(string first, string second)
        => NormalizeLineIdentity(first).Equals(NormalizeLineIdentity(second), StringComparison.Ordinal);

    /// <summary>
    /// Normalized texts match when equal, or when the shorter one has at least four runes and lies
    /// inside the longer one; "ABCD" matches "ABCDE", but "ABC" does not, and an empty identity
    /// never matches.
    /// </summary>
    private static bool LineTextsRepresentSameContent(string first, string second)
    {
        string firstIdentity = NormalizeLineIdentity(first);
        string secondIdentity = NormalizeLineIdentity(second);
        if (firstIdentity.Length == 0 || secondIdentity.Length == 0) return false;
        if (firstIdentity.Equals(secondIdentity, StringComparison.Ordinal)) return true;

        string shorter = firstIdentity.Length <= secondIdentity.Length
            ? firstIdentity
            : secondIdentity;
        string longer = firstIdentity.Length > secondIdentity.Length
            ? firstIdentity
            : secondIdentity;
        return shorter.EnumerateRunes().Count() >= 4 && longer.Contains(shorter, StringComparison.Ordinal);
    }

    private static string NormalizeLineIdentity(string text)
        => string.Concat(NormalizeOcrComparisonTokens(text));
}
