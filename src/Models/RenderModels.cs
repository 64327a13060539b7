/*
 * Defines pixel sizes for rendering PDF pages, with preset sizes and a limit check, plus a record
 * holding one rendered page image together with its dimensions and whether it came from cache.
 */
namespace BraroFen.Models;

public sealed record PdfRenderSize(int Width, int Height)
{
    public static PdfRenderSize Thumbnail { get; } = new(160, 220);

    public static PdfRenderSize Preview { get; } = new(900, 1200);

    public static PdfRenderSize OcrOutput { get; } = new(1800, 2400);

    private const int MaximumDimension = 10_000;

    private const long MaximumPixelCount = 100_000_000;

    /// <summary>
    /// Rejects zero or negative sides first, then any side above 10,000 or a total pixel count
    /// above 100,000,000; 10,000 by 10,000 passes.
    /// </summary>
    public void ThrowIfInvalid()
    {
        if (Width <= 0 || Height <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(Width), "Render size must be positive.");
        }

        // The product is computed as a long so large widths and heights cannot overflow int before
        // the comparison.
        if (Width > MaximumDimension || Height > MaximumDimension || ((long)Width * Height) > MaximumPixelCount)
        {
            throw new ArgumentOutOfRangeException(nameof(Width), "Render size exceeds the safe rasterization limit.");
        }
    }
}

public sealed record PdfRenderedPage(
    string DocumentPath,
    int PageIndex,
    PdfRenderSize RequestedSize,
    int PixelWidth,
    int PixelHeight,
    byte[] ImageBytes,
    string ImageContentType,
    bool IsFromCache);
