/*
 * Renders pages from an open PDF, either at an exact size or fitted inside a bounding box.
 */
using System.Security.Cryptography;
using System.Windows;
using BraroFen.Models;

namespace BraroFen.Services;

public interface IPdfRenderSession : IAsyncDisposable
{
    int PageCount { get; }

    Task<PdfRenderedPage> RenderPageAsync(
        int pageIndex,
        PdfRenderSize size,
        CancellationToken cancellationToken = default);

    Task<PdfRenderedPage> RenderPageToFitAsync(
        int pageIndex,
        PdfRenderSize boundingSize,
        CancellationToken cancellationToken = default);

    Task<PdfRenderedPage> RenderPageForOcrAsync(
        int pageIndex,
        int targetDpi,
        long maximumPixelCount,
        CancellationToken cancellationToken = default)
    {
        // The default fits the page in a square box chosen from the DPI alone: 400 dpi or more
        // gives 6,000 pixels a side, and 300 dpi gives 4,500.
        return RenderPageToFitAsync(
            pageIndex,
            new PdfRenderSize(targetDpi >= 400 ? 6_000 : 4_500, targetDpi >= 400 ? 6_000 : 4_500),
            cancellationToken);
    }
}
