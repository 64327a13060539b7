/*
 * Opening a session does no file work: OpenAsync only honours cancellation and wraps the path, so
 * a bad or missing file shows up only when a page is rendered.
 */
using BraroFen.Models;

namespace BraroFen.Services;

/// <summary>
/// Adapts an injected IPdfRenderService to the generic session factory shape. Every
/// render request is forwarded to the service's preview rendering.
/// </summary>
internal sealed class PdfRenderServiceSessionFactory(IPdfRenderService renderService) : IPdfRenderSessionFactory
{
    private readonly IPdfRenderService renderService = renderService;

    public Task<IPdfRenderSession> OpenAsync(string path, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        IPdfRenderSession session = new Session(path, renderService);
        return Task.FromResult(session);
    }

    private sealed class Session(string path, IPdfRenderService renderService) : IPdfRenderSession
    {
        /// <summary>
        /// The session never reads the document, so it reports int.MaxValue and leaves any page
        /// index check to RenderPreviewAsync.
        /// </summary>
        public int PageCount => int.MaxValue;

        public Task<PdfRenderedPage> RenderPageAsync(
            int pageIndex,
            PdfRenderSize size,
            CancellationToken cancellationToken = default) =>
            renderService.RenderPreviewAsync(path, pageIndex, size, cancellationToken);

        /// <summary>
        /// The bounding size goes to the same preview call as RenderPageAsync's size, so both
        /// methods give the same result for the same arguments.
        /// </summary>
        public Task<PdfRenderedPage> RenderPageToFitAsync(
            int pageIndex,
            PdfRenderSize boundingSize,
            CancellationToken cancellationToken = default) =>
            renderService.RenderPreviewAsync(path, pageIndex, boundingSize, cancellationToken);

        /// <summary>
        /// There is nothing to release, because the session holds only a path and a shared service
        /// reference.
        /// </summary>
        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }
}
