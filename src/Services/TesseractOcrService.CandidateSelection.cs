using System.Text;
using OpenCvSharp;
using BraroFen.Models;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.Content.Objects;

namespace BraroFen.Services;

public sealed partial class TesseractOcrService : IOcrService
{
    /// <summary>How a short line's text is matched when deciding whether it is a lone stray token.</summary>
    private enum RecognitionTextMatchPolicy
    {
        /// <summary>The line reads as one letter-or-digit token, punctuation around it ignored.</summary>
        SupportTextTwin,

        /// <summary>The trimmed line is exactly one letter-or-digit token, with nothing else.</summary>
        ExactForTinyHighConfidenceToken
    }

    /// <summary>
    /// Reads every prepared candidate of the page with one session (the primary one only when it is
    /// already robust), takes the strongest layout, supplements it with sparse-text rows, repairs
    /// numbers and word edges that other candidates measured better, adds a footnote detail pass
    /// and returns the page in its final reading order.
    /// </summary>
    private static async Task<OcrRecognitionResult> RecognizeBestCandidateAsync(
        IOcrEngineSession session,
        OcrPreparedPage preparedPage,
        CancellationToken cancellationToken,
        OcrRecognitionResult? measuredPrimaryRecognition)
    {
        var primaryCandidate = preparedPage.Candidates.FirstOrDefault()
            ?? throw new InvalidOperationException("OCR preprocessing did not provide a recognition candidate.");
        var primary = measuredPrimaryRecognition
            ?? OcrImagePreprocessor.MapRecognitionToSource(
                await session.RecognizeAsync(primaryCandidate.ImagePath, primaryCandidate.Options, cancellationToken)
                    .ConfigureAwait(false),
                primaryCandidate,
                preparedPage);
        var measured = new List<OcrRecognitionResult> { primary };
        if (!IsRobustRecognition(primary) || preparedPage.RequiresHigherDetail)
        {
            foreach (var candidate in preparedPage.Candidates.Skip(1))
            {
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    var raw = await session.RecognizeAsync(candidate.ImagePath, candidate.Options, cancellationToken)
                        .ConfigureAwait(false);
                    measured.Add(OcrImagePreprocessor.MapRecognitionToSource(raw, candidate, preparedPage));
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception exception) when (IsRecoverablePageFailure(exception))
                {
                    // A candidate the engine cannot read is not measured; the others still are.
                }
            }
        }

        var layoutCandidates = measured
            .Where(recognition => !recognition.ProfileId.StartsWith("clean-sparse-", StringComparison.Ordinal))
            .ToArray();
        var best = SelectPrimaryLayoutBackbone(layoutCandidates) ?? primary;
        var sparse = measured.FirstOrDefault(recognition =>
            recognition.ProfileId.StartsWith("clean-sparse-", StringComparison.Ordinal));
        if (sparse is not null)
        {
            best = TrySupplementSparseRecognition(best, sparse, layoutCandidates);
        }

        best = RescueMeasuredNumericTokens(best, measured);
        best = RescueMeasuredWordEdgeTruncations(best, measured);
        var footnoteDetail = await TryRecognizeFootnoteDetailAsync(session, preparedPage, best, cancellationToken)
            .ConfigureAwait(false);
        if (footnoteDetail is not null)
        {
            best = MergeFootnoteDetail(best, footnoteDetail);
        }

        best = FinalizeAcceptedRecognitionLayout(best);
        return best with { RequiresHigherDetail = best.RequiresHigherDetail || preparedPage.RequiresHigherDetail };
    }

    /// <summary>
    /// Puts the lines in reading order (their sequence when every line has one, else top to bottom
    /// in the line's direction) and drops weak fragments that a stronger line of the same row covers.
    /// </summary>
    private static IEnumerable<OcrRecognizedLine> NormalizeFinalReadingOrder(
        OcrRecognitionResult recognition,
        IReadOnlyList<OcrRecognizedLine> initialOrder)
    {
        IReadOnlyList<OcrRecognizedLine> ordered = initialOrder.Any(line => line.SequenceIndex < 0)
            ? initialOrder
                .OrderBy(line => line.Top)
                .ThenBy(line => (line.ReadingDirection == OcrReadingDirection.Unknown ? recognition.ReadingDirection : line.ReadingDirection)
                    == OcrReadingDirection.RightToLeft
                        ? -(line.Left + line.Width)
                        : line.Left)
                .ToArray()
            : initialOrder;
        return ordered.Where(line => !IsDominatedSingleColumnFragment(
            line,
            ordered.Where(peer => IsSameVisualRow(line, peer)).ToArray()));
    }

    private static bool IsSameVisualRow(OcrRecognizedLine first, OcrRecognizedLine second)
    {
        var overlap = Math.Min(first.Top + first.Height, second.Top + second.Height) - Math.Max(first.Top, second.Top);
        return overlap > 0 && overlap >= Math.Min(first.Height, second.Height) * 0.5;
    }

    /// <summary>
    /// Finds the line's single token under the policy; false when the line holds more (or less)
    /// than one letter-or-digit token.
    /// </summary>
    private static bool RecognitionTextContainsTarget(
        string text,
        RecognitionTextMatchPolicy policy,
        out string token)
    {
        token = string.Empty;
        var tokens = NormalizeOcrComparisonTokens(text);
        if (tokens.Count != 1)
        {
            return false;
        }

        var trimmed = text.Trim().Normalize(NormalizationForm.FormC);
        if (policy == RecognitionTextMatchPolicy.ExactForTinyHighConfidenceToken
            && !trimmed.EnumerateRunes().All(Rune.IsLetterOrDigit))
        {
            return false;
        }

        token = policy == RecognitionTextMatchPolicy.ExactForTinyHighConfidenceToken
            ? trimmed
            : new string(trimmed.Where(char.IsLetterOrDigit).ToArray());
        return true;
    }

    /// <summary>
    /// How many characters a lone line may hold and still count as a stray mark: three at body
    /// text height, fewer for smaller lines, more for larger ones.
    /// </summary>
    private static int shortLineTextLimit(OcrRecognizedLine line, double medianTextHeight)
    {
        if (medianTextHeight <= 0 || line.Height <= 0)
        {
            return 3;
        }

        return Math.Clamp((int)Math.Round(3 * line.Height / medianTextHeight), 1, 6);
    }

    /// <summary>
    /// A horizontal line with no neighbouring line at the same scale: the shape of a handwritten
    /// mark or stamp among printed rows.
    /// </summary>
    private static bool IsLocalRelativeAxisAlignedHandwritingCandidate(
        OcrRecognizedLine line,
        IReadOnlyList<OcrRecognizedLine> pageLines)
    {
        if (Math.Abs(line.BaselineAngleDegrees) > 2 || IsAutomaticLineVertical(line))
        {
            return false;
        }

        return !pageLines.Any(candidate => candidate != line
            && AreNeighbouringLinesAtSameScale(line, candidate));
    }

    /// <summary>
    /// A word's text without white space, in the order it stands in its line: a word whose
    /// characters the line holds only reversed (a visual-order right-to-left reading) is turned round.
    /// </summary>
    private static string ReadingText(string lineText, string wordText)
    {
        var compact = CompactOcrText(wordText);
        var line = CompactOcrText(lineText);
        if (line.Contains(compact, StringComparison.Ordinal))
        {
            return compact;
        }

        var reversed = string.Concat(compact.EnumerateRunes().Reverse());
        return line.Contains(reversed, StringComparison.Ordinal) ? reversed : compact;
    }

    /// <summary>Intersection of two boxes over the smaller box's area.</summary>
    private static double OverlapRatio(Rect first, Rect second)
    {
        var intersection = first & second;
        if (intersection.Width <= 0 || intersection.Height <= 0)
        {
            return 0;
        }

        var smallerArea = Math.Max(1d, Math.Min((double)first.Width * first.Height, (double)second.Width * second.Height));
        return (double)intersection.Width * intersection.Height / smallerArea;
    }

    private static bool ContainsTextOutput(CObject contentObject)
    {
        return contentObject switch
        {
            COperator cOperator => cOperator.Name.ToString() is "Tj" or "TJ" or "'" or "\"",
            CSequence sequence => sequence.Any(ContainsTextOutput),
            _ => false
        };
    }

    private static bool PageContentBytesLikelyContainText(PdfPage page)
    {
        foreach (var item in page.Contents.Elements)
        {
            var stream = (item as PdfDictionary) ?? (item as PdfReference)?.Value as PdfDictionary;
            var bytes = stream?.Stream?.UnfilteredValue;
            if (bytes is { Length: > 0 } && PdfTextOperators.Any(textOperator => bytes.AsSpan().IndexOf(textOperator) >= 0))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>A Unicode font embedded whole, chosen to cover the text's script.</summary>
    private static XFont CreateEmbeddedTextLayerFont(string text, double fontSize)
    {
        var family = OcrTextMetadata.DetectScript(text) switch
        {
            "Japanese" => "Yu Gothic",
            "Korean" => "Malgun Gothic",
            "Han" => "Microsoft YaHei",
            "Devanagari" => "Nirmala UI",
            _ => "Arial"
        };
        return new XFont(family, fontSize, XFontStyleEx.Regular, EmbeddedUnicodeFontOptions);
    }
}
