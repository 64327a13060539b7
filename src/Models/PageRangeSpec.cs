/*
 * Parses page-range text such as "1-3, 5, 7-end" into segments and expands them into page numbers.
 * Parse splits the text on commas, and ParseSegment reads each token, stopping at the first
 * failure with a validation message key. GetPageNumbers later turns the segments into a sorted,
 * de-duplicated list for a given page count.
 */
using System.Globalization;

namespace BraroFen.Models;

public sealed record PageRangeSegment(
    int StartPage,
    int? EndPage,
    bool EndsAtLastPage)
{
    /// <summary>
    /// An open end follows the page count, and a single page such as "5" has its end equal to its
    /// start.
    /// </summary>
    public int ResolveEndPage(int pageCount) => EndsAtLastPage ? pageCount : EndPage ?? StartPage;
}

public sealed class PageRangeSpec
{
    private PageRangeSpec(string sourceText, IReadOnlyList<PageRangeSegment> segments)
    {
        SourceText = sourceText;
        Segments = segments;
    }

    public string SourceText { get; }
    public IReadOnlyList<PageRangeSegment> Segments { get; }

    public IReadOnlyList<int> GetPageNumbers(int pageCount)
    {
        if (pageCount < 1)
            return [];

        // The SortedSet merges overlaps and orders the output: "5, 1-3, 2" gives 1, 2, 3, 5.
        var pages = new SortedSet<int>();
        foreach (var segment in Segments)
        {
            // Ends are clamped to the page count because a spec parsed without one may exceed it.
            // A start past the count adds nothing.
            var end = Math.Min(segment.ResolveEndPage(pageCount), pageCount);
            for (var page = segment.StartPage; page <= end; page++)
                pages.Add(page);
        }

        return pages.ToArray();
    }

    public static PageRangeParseResult Parse(string? input, int? pageCount = null)
    {
        if (string.IsNullOrWhiteSpace(input))
            return PageRangeParseResult.Failure("Validation.PageRange.Empty");

        var segments = new List<PageRangeSegment>();
        var parts = input.Split(',', StringSplitOptions.TrimEntries);
        if (parts.Length == 0)
            return PageRangeParseResult.Failure("Validation.PageRange.Empty");

        foreach (var part in parts)
        {
            var segmentResult = ParseSegment(part, pageCount);
            if (!segmentResult.IsSuccess)
                return PageRangeParseResult.Failure(segmentResult.ValidationMessageKey!);
            segments.Add(segmentResult.Segment!);
        }

        return PageRangeParseResult.Success(new PageRangeSpec(input.Trim(), segments));
    }

    private static PageRangeSegmentParseResult ParseSegment(string token, int? pageCount)
    {
        // "1-2-3" splits into three bounds and fails, and "-3" has an empty start and fails its
        // parse.
        var bounds = token.Split('-', StringSplitOptions.TrimEntries);
        if (bounds.Length is > 2 or 0)
            return PageRangeSegmentParseResult.Failure("Validation.PageRange.Invalid");
        if (!TryParsePositivePage(bounds[0], out var start))
            return PageRangeSegmentParseResult.Failure("Validation.PageRange.Invalid");

        var isOpenEnd = false;
        int? end = start;
        if (bounds.Length == 2)
        {
            if (bounds[1].Equals("end", StringComparison.OrdinalIgnoreCase))
            {
                isOpenEnd = true;
                end = null;
            }
            else if (TryParsePositivePage(bounds[1], out var parsedEnd))
            {
                end = parsedEnd;
            }
            else
            {
                return PageRangeSegmentParseResult.Failure("Validation.PageRange.Invalid");
            }
        }

        // Reversed ranges such as "4-2" are rejected, and open-ended ones skip this check.
        if (!isOpenEnd && end is not null && end < start)
            return PageRangeSegmentParseResult.Failure("Validation.PageRange.Reversed");

        // Bounds are checked only when a page count is supplied: with a count of 10, "8-12" fails
        // as out of bounds.
        if (pageCount is not null)
        {
            var resolvedEnd = isOpenEnd ? pageCount.Value : end!.Value;
            if (start > pageCount.Value || resolvedEnd > pageCount.Value)
                return PageRangeSegmentParseResult.Failure("Validation.PageRange.OutOfBounds");
        }

        return PageRangeSegmentParseResult.Success(new PageRangeSegment(start, end, isOpenEnd));
    }

    /// <summary>
    /// NumberStyles.None rejects signs, spaces and separators, so "+3" fails, and "0" fails the
    /// positive check.
    /// </summary>
    private static bool TryParsePositivePage(string value, out int page) =>
        int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out page) && page > 0;
}

public sealed record PageRangeParseResult(
    bool IsSuccess,
    PageRangeSpec? Spec,
    string? ValidationMessageKey)
{
    public static PageRangeParseResult Success(PageRangeSpec spec) => new(true, spec, null);
    public static PageRangeParseResult Failure(string validationMessageKey) => new(false, null, validationMessageKey);
}
