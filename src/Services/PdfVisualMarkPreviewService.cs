/*
 * Makes a preview image of one PDF page, with a visual mark drawn on it when a request is given.
 * Each call copies the chosen page into a one-page PDF, which is kept as bytes in a single-entry
 * cache. It then writes that page to a temporary file, draws the mark, renders page 0 of the file
 * through the session factory and deletes the temporary files. A semaphore lets only one such call
 * run at a time, and a separate lock with a generation counter lets Invalidate clear the cache at
 * any moment.
 */
using BraroFen.Models;

namespace BraroFen.Services;

public sealed class PdfVisualMarkPreviewService : IPdfVisualMarkPreviewService
{
    private readonly IPdfRenderSessionFactory renderSessionFactory;
    /// <summary>
    /// Held for the whole of RenderCoreAsync, so concurrent preview calls queue instead of
    /// overlapping; it is released in the finally block.
    /// </summary>
    private readonly SemaphoreSlim renderGate = new(initialCount: 1, maxCount: 1);
    private BasePageCacheKey? cachedBasePageKey;
    private byte[]? cachedBasePageBytes;
    private readonly object cacheSync = new();
    /// <summary>
    /// Bumped by Invalidate; an extraction that started under an older value does not store its
    /// result.
    /// </summary>
    private int cacheGeneration;

    public PdfVisualMarkPreviewService(IPdfRenderSessionFactory? renderSessionFactory = null)
    {
        this.renderSessionFactory = renderSessionFactory ?? new WindowsPdfRenderSessionFactory();
    }

    public Task<PdfRenderedPage> RenderMarkedPageAsync(
        PdfVisualMarkRequest request,
        int pageIndex,
        PdfRenderSize boundingSize,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        return RenderCoreAsync(request.SourcePdfPath, pageIndex, boundingSize, request, cancellationToken);
    }

    public Task<PdfRenderedPage> RenderSourcePageAsync(
        string sourcePdfPath,
        int pageIndex,
        PdfRenderSize boundingSize,
        CancellationToken cancellationToken = default)
    {
        return RenderCoreAsync(
            sourcePdfPath,
            pageIndex,
            boundingSize,
            request: null,
            cancellationToken);
    }

    /// <summary>
    /// Can be called without the render gate; the generation bump also stops an extraction already
    /// in progress from filling the cache again.
    /// </summary>
    public void Invalidate()
    {
        lock (cacheSync)
        {
            cachedBasePageKey = null;
            cachedBasePageBytes = null;
            cacheGeneration++;
        }
    }

    private async Task<PdfRenderedPage> RenderCoreAsync(
        string sourcePdfPath,
        int pageIndex,
        PdfRenderSize boundingSize,
        PdfVisualMarkRequest? request,
        CancellationToken cancellationToken)
    {
        // Checked before taking the gate, so a bad path fails at once without waiting behind other
        // renders.
        if (string.IsNullOrWhiteSpace(sourcePdfPath) || !File.Exists(sourcePdfPath))
        {
            throw new FileNotFoundException("The source PDF could not be opened for preview.", sourcePdfPath);
        }

        boundingSize.ThrowIfInvalid();
        await renderGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        string? previewPath = null;
        // Handed to VisualMarkPageRenderer.Draw inside WritePreviewPdf; every path it holds is
        // deleted in the finally block, even when rendering fails.
        var temporaryImagePaths = new List<string>();
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            var basePageBytes = await GetOrCreateBasePageAsync(
                    sourcePdfPath,
                    pageIndex,
                    cancellationToken)
                .ConfigureAwait(false);

            previewPath = TemporaryOutputFile.CreatePdfPath("visual-mark-preview");
            await Task.Run(
                    () => WritePreviewPdf(
                        basePageBytes,
                        previewPath,
                        request,
                        temporaryImagePaths,
                        cancellationToken),
                    cancellationToken)
                .ConfigureAwait(false);

            cancellationToken.ThrowIfCancellationRequested();
            // The preview file is built from the one-page extract, so index 0 is the requested
            // page.
            await using var renderSession = await renderSessionFactory
                .OpenAsync(previewPath, cancellationToken)
                .ConfigureAwait(false);
            var renderedPage = await renderSession
                .RenderPageToFitAsync(0, boundingSize, cancellationToken)
                .ConfigureAwait(false);
            // The session reports the temporary file and page 0; this copy puts back the caller's
            // source path and page index.
            return renderedPage with
            {
                DocumentPath = Path.GetFullPath(sourcePdfPath),
                PageIndex = pageIndex
            };
        }
        finally
        {
            TemporaryOutputFile.DeleteQuietly(previewPath);
            foreach (var imagePath in temporaryImagePaths)
            {
                TemporaryOutputFile.DeleteQuietly(imagePath);
            }

            renderGate.Release();
        }
    }

    private async Task<byte[]> GetOrCreateBasePageAsync(
        string sourcePdfPath,
        int pageIndex,
        CancellationToken cancellationToken)
    {
        var fileInfo = new FileInfo(sourcePdfPath);
        // Length and last write time are part of the key, so rewriting the file at the same path
        // makes the next lookup miss.
        var key = new BasePageCacheKey(
            Path.GetFullPath(sourcePdfPath),
            fileInfo.Length,
            fileInfo.LastWriteTimeUtc,
            pageIndex);
        int generation;
        lock (cacheSync)
        {
            // Record equality compares all four fields, so only the same page of an unchanged file
            // is a hit.
            if (cachedBasePageKey == key && cachedBasePageBytes is not null)
            {
                return cachedBasePageBytes;
            }

            // The generation is read inside the lock, before the slow extraction runs outside it.
            generation = cacheGeneration;
        }

        var bytes = await Task.Run(
                () => CreateBasePageBytes(key.Path, pageIndex, cancellationToken),
                cancellationToken)
            .ConfigureAwait(false);
        lock (cacheSync)
        {
            // If Invalidate ran during extraction, this caller still gets the bytes, but they are
            // not cached.
            if (generation == cacheGeneration)
            {
                cachedBasePageKey = key;
                cachedBasePageBytes = bytes;
            }
        }

        return bytes;
    }

    private static byte[] CreateBasePageBytes(
        string sourcePdfPath,
        int pageIndex,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        using var source = PdfSharp.Pdf.IO.PdfReader.Open(
            sourcePdfPath,
            PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import);
        // The unsigned cast also catches negative indices: -1 becomes 4294967295, which can never
        // be below the page count.
        if ((uint)pageIndex >= (uint)source.PageCount)
        {
            throw new ArgumentOutOfRangeException(nameof(pageIndex));
        }

        using var selectedDocument = new PdfSharp.Pdf.PdfDocument();
        selectedDocument.AddPage(source.Pages[pageIndex]);
        using var stream = new MemoryStream();
        selectedDocument.Save(stream, closeStream: false);
        cancellationToken.ThrowIfCancellationRequested();
        return stream.ToArray();
    }

    private static void WritePreviewPdf(
        byte[] basePageBytes,
        string previewPath,
        PdfVisualMarkRequest? request,
        ICollection<string> temporaryImagePaths,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Opening a read-only view of the cached bytes and saving to previewPath leaves the cached
        // array unchanged for later calls.
        using var stream = new MemoryStream(basePageBytes, writable: false);
        using var document = PdfSharp.Pdf.IO.PdfReader.Open(
            stream,
            PdfSharp.Pdf.IO.PdfDocumentOpenMode.Modify);
        if (request is not null)
        {
            // With no request the base page is saved as it is, which is how RenderSourcePageAsync
            // shows the unmarked page.
            VisualMarkPageRenderer.Draw(document.Pages[0], request, temporaryImagePaths);
        }

        cancellationToken.ThrowIfCancellationRequested();
        document.Save(previewPath);
    }

    private sealed record BasePageCacheKey(
        string Path,
        long Length,
        DateTime LastWriteTimeUtc,
        int PageIndex);
}
