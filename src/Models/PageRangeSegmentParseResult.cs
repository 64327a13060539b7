/*
 * Holds the outcome of parsing one page-range segment; the factories set Segment only on success
 * and a validation message key only on failure.
 */
namespace BraroFen.Models;

internal sealed record PageRangeSegmentParseResult(
    bool IsSuccess,
    PageRangeSegment? Segment,
    string? ValidationMessageKey)
{
    public static PageRangeSegmentParseResult Success(PageRangeSegment segment)
        => new(true, segment, null);

    public static PageRangeSegmentParseResult Failure(string validationMessageKey)
        => new(false, null, validationMessageKey);
}
