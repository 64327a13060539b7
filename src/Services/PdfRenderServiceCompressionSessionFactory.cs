/*
 * Builds compression render sessions on top of a shared IPdfRenderService. Opening a session does
 * no file work: it only stores the path. Each page render is then forwarded to the service's
 * preview renderer with that path.
 */
using BraroFen.Models;

namespace BraroFen.Services;

internal sealed class PdfRenderServiceCompressionSessionFactory : ICompressionRenderSessionFactory
{
    private readonly IPdfRenderService renderService;

    public PdfRenderServiceCompressionSessionFactory(IPdfRenderService renderService)
    {
        this.renderService = renderService;
    }

    public Task<ICompressionRenderSession> OpenAsync(string path, CancellationToken cancellationToken = default)
    {
        // This is the only cancellation check. Creating the session is synchronous and does no
        // I/O, so there is nothing else to cancel.
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult<ICompressionRenderSession>(new Session(path, renderService));
    }

    private sealed class Session : ICompressionRenderSession
    {
        private readonly string path;
        private readonly IPdfRenderService renderService;

        public Session(string path, IPdfRenderService renderService)
        {
            this.path = path;
            this.renderService = renderService;
        }

        /// <summary>
        /// The session never opens the document, so it reports int.MaxValue instead of a real
        /// count. This gives callers no real upper bound on pageIndex.
        /// </summary>
        public int PageCount => int.MaxValue;

        public Task<PdfRenderedPage> RenderPageAsync(
            int pageIndex,
            PdfRenderSize size,
            CancellationToken cancellationToken = default)
        {
            return renderService.RenderPreviewAsync(path, pageIndex, size, cancellationToken);
        }

        /// <summary>
        /// There is nothing to release here. The session owns no resources, and the shared render
        /// service belongs to whoever supplied it.
        /// </summary>
        public ValueTask DisposeAsync()
        {
            return ValueTask.CompletedTask;
        }
    }
}
