using BraroFen.Models;

namespace BraroFen.Services;

/// <summary>An open PDF that renders pages for raster compression.</summary>
public interface ICompressionRenderSession : IAsyncDisposable
{
    Task<PdfRenderedPage> RenderPageAsync(
        int pageIndex,
        PdfRenderSize size,
        CancellationToken cancellationToken = default);
}
