/*
 * Parses page-range text against a page count; a success exposes a Spec that yields page numbers,
 * and a failure carries a validation message key.
 */
namespace BraroFen.Tests;

public sealed class PageRangeTests
{
    [Fact]
    public void RangesListsAndOpenEndsResolveAgainstThePageCount()
    {
        // With 7 pages, "5-end" gives 5, 6 and 7. The repeated page 2 appears once, and the result
        // is sorted as [1, 2, 5, 6, 7].
        var result = PageRangeSpec.Parse("5-end, 1-2, 2", pageCount: 7);

        Assert.True(result.IsSuccess);
        Assert.Equal([1, 2, 5, 6, 7], result.Spec!.GetPageNumbers(7));
    }

    [Theory]
    [InlineData("", "Validation.PageRange.Empty")]
    [InlineData("3-1", "Validation.PageRange.Reversed")]
    [InlineData("2-9", "Validation.PageRange.OutOfBounds")]
    [InlineData("a-2", "Validation.PageRange.Invalid")]
    public void InvalidRangesNameTheirValidationMessage(string text, string expectedKey)
    {
        // With 5 pages, "2-9" goes past the end and is OutOfBounds, while "3-1" is Reversed.
        var result = PageRangeSpec.Parse(text, pageCount: 5);

        Assert.False(result.IsSuccess);
        Assert.Equal(expectedKey, result.ValidationMessageKey);
    }
}
