/*
 * Loads document info and renders thumbnails and previews of single pages, each returned as a
 * nullable result, plus cancelling per document or overall, clearing one document and reading
 * cache stats.
 */
using BraroFen.Models;
using Windows.Data.Pdf;
using Windows.Storage;
using Windows.Storage.Streams;

namespace BraroFen.Services;

public interface IPdfRenderService
{
    Task<PdfRenderDocumentInfo?> LoadDocumentInfoAsync(string documentPath, CancellationToken cancellationToken = default);

    /// <summary>
    /// Thumbnail and preview calls share one signature, and both may return null, so callers must
    /// check before use.
    /// </summary>
    Task<PdfRenderedPage?> RenderThumbnailAsync(
        string documentPath,
        int pageIndex,
        PdfRenderSize requestedSize,
        CancellationToken cancellationToken = default);

    Task<PdfRenderedPage?> RenderPreviewAsync(
        string documentPath,
        int pageIndex,
        PdfRenderSize requestedSize,
        CancellationToken cancellationToken = default);

    void CancelDocumentRendering(string documentPath);

    void CancelAllRendering();

    void ClearDocument(string documentPath);

    PdfRenderCacheStats GetCacheStats();
}
