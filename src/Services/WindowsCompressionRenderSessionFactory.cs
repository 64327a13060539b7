/*
 * Adapts the sessions from a Windows PDF render session factory to the compression session
 * interface. It opens the underlying session asynchronously, wraps it, and forwards page count,
 * rendering and disposal unchanged.
 */
using BraroFen.Models;

namespace BraroFen.Services;

public sealed class WindowsCompressionRenderSessionFactory : ICompressionRenderSessionFactory
{
    /// <summary>
    /// Each factory instance creates its own Windows session factory rather than receiving one from
    /// outside.
    /// </summary>
    private readonly IPdfRenderSessionFactory renderSessionFactory = new WindowsPdfRenderSessionFactory();

    public async Task<ICompressionRenderSession> OpenAsync(string path, CancellationToken cancellationToken = default)
    {
        // ConfigureAwait(false) means wrapping the session does not have to resume on the caller's
        // synchronization context.
        var session = await renderSessionFactory.OpenAsync(path, cancellationToken).ConfigureAwait(false);
        return new WindowsCompressionRenderSession(session);
    }

    private sealed class WindowsCompressionRenderSession : ICompressionRenderSession
    {
        private readonly IPdfRenderSession session;

        public WindowsCompressionRenderSession(IPdfRenderSession session)
        {
            this.session = session;
        }

        public int PageCount => session.PageCount;

        public Task<PdfRenderedPage> RenderPageAsync(
            int pageIndex,
            PdfRenderSize size,
            CancellationToken cancellationToken = default)
        {
            return session.RenderPageAsync(pageIndex, size, cancellationToken);
        }

        public ValueTask DisposeAsync()
        {
            // The wrapper owns the inner session, so disposing the wrapper disposes the session.
            return session.DisposeAsync();
        }
    }
}
