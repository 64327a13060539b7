/*
 * Renders PDF pages to images, caching thumbnails in memory while previews are rendered afresh
 * each time. Every load or render opens a new session from the session factory, reads the page
 * count or renders one page, and disposes the session. Per document, keyed by full path without
 * regard to case, a shared CancellationTokenSource is linked with the caller's token, so
 * cancelling a document stops all of its in-flight work. Failures other than cancellation are
 * logged as warnings and rethrown.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using BraroFen.Models;

namespace BraroFen.Services;

public sealed class WindowsPdfRenderService : IPdfRenderService
{
    private readonly PdfThumbnailMemoryCache thumbnailCache;
    private readonly IAppLogger logger;
    /// <summary>
    /// Entries are added on first load or render of a document and removed only by the cancel
    /// methods.
    /// </summary>
    private readonly ConcurrentDictionary<string, CancellationTokenSource> documentCancellation = new(StringComparer.OrdinalIgnoreCase);
    private readonly IPdfRenderSessionFactory renderSessionFactory = new WindowsPdfRenderSessionFactory();

    public WindowsPdfRenderService(IAppLogger? logger = null, PdfThumbnailMemoryCache? thumbnailCache = null)
    {
        this.logger = logger ?? NullAppLogger.Instance;
        this.thumbnailCache = thumbnailCache ?? new PdfThumbnailMemoryCache(33554432L, 512);
    }

    public async Task<PdfRenderDocumentInfo> LoadDocumentInfoAsync(
        string documentPath,
        CancellationToken cancellationToken = default)
    {
        ThrowIfInvalidDocumentPath(documentPath);

        // Disposing the linked source at the end leaves the shared per-document source untouched.
        using var linkedCancellation = CreateLinkedCancellation(documentPath, cancellationToken);
        var token = linkedCancellation.Token;
        token.ThrowIfCancellationRequested();

        try
        {
            await using var session = await renderSessionFactory.OpenAsync(documentPath, token).ConfigureAwait(false);
            return new PdfRenderDocumentInfo(
                Path: documentPath,
                DisplayName: Path.GetFileName(documentPath),
                PageCount: session.PageCount);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown without being logged, so only real failures reach the log.
            throw;
        }
        catch (Exception exception)
        {
            await LogRenderFailureAsync(
                documentPath,
                pageIndex: null,
                "PDF document information could not be loaded.",
                exception).ConfigureAwait(false);
            throw;
        }
    }

    public async Task<PdfRenderedPage> RenderThumbnailAsync(
        string documentPath,
        int pageIndex,
        PdfRenderSize requestedSize,
        CancellationToken cancellationToken = default)
    {
        ThrowIfInvalidPageRequest(documentPath, pageIndex, requestedSize);

        // A cache hit returns without opening a session or registering a cancellation source, and
        // any difference in page or size misses the cache.
        if (thumbnailCache.TryGet(documentPath, pageIndex, requestedSize, out var cachedThumbnail))
        {
            return cachedThumbnail;
        }

        var renderedThumbnail = await RenderPageAsync(
            documentPath,
            pageIndex,
            requestedSize,
            cancellationToken).ConfigureAwait(false);

        // Only reached after a successful render, so failures and cancellations are never cached.
        thumbnailCache.Set(renderedThumbnail);
        return renderedThumbnail;
    }

    public Task<PdfRenderedPage> RenderPreviewAsync(
        string documentPath,
        int pageIndex,
        PdfRenderSize requestedSize,
        CancellationToken cancellationToken = default)
    {
        ThrowIfInvalidPageRequest(documentPath, pageIndex, requestedSize);
        return RenderPageAsync(documentPath, pageIndex, requestedSize, cancellationToken);
    }

    public void CancelDocumentRendering(string documentPath)
    {
        if (string.IsNullOrWhiteSpace(documentPath))
        {
            return;
        }

        var normalizedPath = NormalizePath(documentPath);
        // Removing before cancelling means operations already linked to this source stop, while
        // later calls for the same document get a new source and run normally.
        if (documentCancellation.TryRemove(normalizedPath, out var cancellation))
        {
            cancellation.Cancel();
            cancellation.Dispose();
        }
    }

    public void CancelAllRendering()
    {
        // Iterates a snapshot so entries can be removed during the loop, and TryRemove skips
        // entries that another caller has already taken.
        foreach (var entry in documentCancellation.ToArray())
        {
            if (documentCancellation.TryRemove(entry.Key, out var cancellation))
            {
                cancellation.Cancel();
                cancellation.Dispose();
            }
        }
    }

    public void ClearDocument(string documentPath)
    {
        CancelDocumentRendering(documentPath);
        // Rendering is cancelled before the cached thumbnails are dropped.
        thumbnailCache.ClearDocument(documentPath);
    }

    public PdfRenderCacheStats GetCacheStats()
    {
        return thumbnailCache.GetStats();
    }

    private async Task<PdfRenderedPage> RenderPageAsync(
        string documentPath,
        int pageIndex,
        PdfRenderSize requestedSize,
        CancellationToken cancellationToken)
    {
        using var linkedCancellation = CreateLinkedCancellation(documentPath, cancellationToken);
        var token = linkedCancellation.Token;
        token.ThrowIfCancellationRequested();

        try
        {
            await using var session = await renderSessionFactory.OpenAsync(documentPath, token).ConfigureAwait(false);
            return await session.RenderPageAsync(pageIndex, requestedSize, token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception)
        {
            await LogRenderFailureAsync(
                documentPath,
                pageIndex,
                "PDF page could not be rendered.",
                exception).ConfigureAwait(false);
            throw;
        }
    }

    private CancellationTokenSource CreateLinkedCancellation(string documentPath, CancellationToken cancellationToken)
    {
        var normalizedPath = NormalizePath(documentPath);
        // Concurrent calls for the same document usually share one source, and GetOrAdd may run
        // the factory more than once under contention.
        var documentSource = documentCancellation.GetOrAdd(normalizedPath, _ => new CancellationTokenSource());
        try
        {
            return CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, documentSource.Token);
        }
        catch (ObjectDisposedException)
        {
            // Reading the Token of a source disposed by a concurrent cancel throws
            // ObjectDisposedException; it is reported to callers as a cancellation instead.
            throw new OperationCanceledException("Document rendering was cancelled.", cancellationToken);
        }
    }

    private async ValueTask LogRenderFailureAsync(
        string documentPath,
        int? pageIndex,
        string message,
        Exception exception)
    {
        var context = new Dictionary<string, string>
        {
            ["DocumentPath"] = documentPath
        };

        if (pageIndex.HasValue)
        {
            // Invariant culture keeps the page index free of locale-specific formatting in the
            // log.
            context["PageIndex"] = pageIndex.Value.ToString(CultureInfo.InvariantCulture);
        }

        // CancellationToken.None lets the warning be written regardless of the caller's token.
        await logger.WriteAsync(
            AppLogLevel.Warning,
            message,
            exception,
            context,
            CancellationToken.None).ConfigureAwait(false);
    }

    private static void ThrowIfInvalidPageRequest(string documentPath, int pageIndex, PdfRenderSize requestedSize)
    {
        ThrowIfInvalidDocumentPath(documentPath);

        if (pageIndex < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(pageIndex), "Page index cannot be negative.");
        }

        // Size validation is left to PdfRenderSize itself.
        requestedSize.ThrowIfInvalid();
    }

    private static void ThrowIfInvalidDocumentPath(string documentPath)
    {
        if (string.IsNullOrWhiteSpace(documentPath))
        {
            throw new ArgumentException("A document path is required.", nameof(documentPath));
        }
    }

    private static string NormalizePath(string documentPath)
    {
        // Resolving to a full path lets relative and absolute spellings of the same file, such as
        // "docs/../a.pdf" and "a.pdf", share one cancellation entry.
        return Path.GetFullPath(documentPath);
    }
}
