/*
 * Opens a PDF with Windows.Data.Pdf and returns a session that owns the read stream until
 * DisposeAsync. Each render method checks disposal and the page index and takes a per-session
 * lock. It then picks a pixel size: the one given, a size fitted to a box, or one derived from a
 * DPI and a pixel budget. A shared routine renders the page at that size into memory and copies
 * out the image bytes.
 */
using BraroFen.Models;
using Windows.Storage;
using Windows.Storage.Streams;

namespace BraroFen.Services;

public sealed class WindowsPdfRenderSessionFactory : IPdfRenderSessionFactory
{
    public async Task<IPdfRenderSession> OpenAsync(string path, CancellationToken cancellationToken = default)
    {
        // A missing file is reported as FileNotFoundException before any Windows storage call is
        // made.
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            throw new FileNotFoundException("The PDF could not be opened for rendering.", path);
        }

        cancellationToken.ThrowIfCancellationRequested();
        var fullPath = Path.GetFullPath(path);
        var file = await StorageFile.GetFileFromPathAsync(fullPath).AsTask(cancellationToken).ConfigureAwait(false);
        var sourceStream = await file.OpenReadAsync().AsTask(cancellationToken).ConfigureAwait(false);

        try
        {
            var document = await Windows.Data.Pdf.PdfDocument.LoadFromStreamAsync(sourceStream)
                .AsTask(cancellationToken)
                .ConfigureAwait(false);

            return new WindowsPdfRenderSession(fullPath, document, sourceStream);
        }
        catch
        {
            // If loading fails or is cancelled, the stream opened above is disposed here, because
            // no session exists yet to own it.
            sourceStream.Dispose();
            throw;
        }
    }

    private sealed class WindowsPdfRenderSession : IPdfRenderSession
    {
        /// <summary>
        /// Keeps renders on one session from overlapping, and DisposeAsync waits on it so the
        /// stream is not disposed during a render.
        /// </summary>
        private readonly SemaphoreSlim renderLock = new(1, 1);
        private string documentPath;
        private Windows.Data.Pdf.PdfDocument document;
        private IRandomAccessStream sourceStream;
        /// <summary>
        /// 0 while open and 1 once disposed; it is an int so that Interlocked.Exchange can set it
        /// exactly once.
        /// </summary>
        private int disposed;

        public WindowsPdfRenderSession(
            string documentPath,
            Windows.Data.Pdf.PdfDocument document,
            IRandomAccessStream sourceStream)
        {
            this.documentPath = documentPath;
            this.document = document;
            this.sourceStream = sourceStream;
        }

        /// <summary>
        /// The checked cast makes a page count above int.MaxValue throw OverflowException instead
        /// of turning negative.
        /// </summary>
        public int PageCount => checked((int)document.PageCount);

        public async Task<PdfRenderedPage> RenderPageAsync(
            int pageIndex,
            PdfRenderSize size,
            CancellationToken cancellationToken = default)
        {
            ObjectDisposedException.ThrowIf(Volatile.Read(ref disposed) != 0, this);
            size.ThrowIfInvalid();
            ThrowIfPageIndexInvalid(pageIndex);

            await renderLock.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                // Checked again after the wait, because DisposeAsync can start while this call is
                // queued on the lock.
                ObjectDisposedException.ThrowIf(Volatile.Read(ref disposed) != 0, this);

                using var page = document.GetPage((uint)pageIndex);
                return await RenderCoreAsync(page, pageIndex, size, cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                renderLock.Release();
            }
        }

        public async Task<PdfRenderedPage> RenderPageToFitAsync(
            int pageIndex,
            PdfRenderSize boundingSize,
            CancellationToken cancellationToken = default)
        {
            ObjectDisposedException.ThrowIf(Volatile.Read(ref disposed) != 0, this);
            boundingSize.ThrowIfInvalid();
            ThrowIfPageIndexInvalid(pageIndex);

            await renderLock.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                ObjectDisposedException.ThrowIf(Volatile.Read(ref disposed) != 0, this);

                using var page = document.GetPage((uint)pageIndex);
                var pageWidth = Math.Max(1, (double)page.Size.Width);
                var pageHeight = Math.Max(1, (double)page.Size.Height);
                // The smaller ratio keeps the aspect ratio inside the box: a 612 by 792 page in an
                // 800 by 600 box gives min(1.307, 0.758) = 0.758, so the render size is 464 by
                // 600.
                var scale = Math.Min(
                    boundingSize.Width / pageWidth,
                    boundingSize.Height / pageHeight);
                var renderSize = new PdfRenderSize(
                    Math.Max(1, (int)Math.Round(pageWidth * scale)),
                    Math.Max(1, (int)Math.Round(pageHeight * scale)));

                return await RenderCoreAsync(page, pageIndex, renderSize, cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                renderLock.Release();
            }
        }

        public async Task<PdfRenderedPage> RenderPageForOcrAsync(
            int pageIndex,
            int targetDpi,
            long maximumPixelCount,
            CancellationToken cancellationToken = default)
        {
            ObjectDisposedException.ThrowIf(Volatile.Read(ref disposed) != 0, this);
            // Only 72 to 1200 DPI is accepted; a pixel budget of zero or less is rejected next.
            if (targetDpi is < 72 or > 1200)
            {
                throw new ArgumentOutOfRangeException(nameof(targetDpi));
            }

            if (maximumPixelCount <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(maximumPixelCount));
            }

            ThrowIfPageIndexInvalid(pageIndex);
            await renderLock.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                ObjectDisposedException.ThrowIf(Volatile.Read(ref disposed) != 0, this);
                using var page = document.GetPage((uint)pageIndex);
                // page.Size is treated as 96 units per inch, so an 816 by 1056 page at 300 DPI
                // becomes 2550 by 3300 pixels.
                var width = Math.Max(1, (double)page.Size.Width / 96d * targetDpi);
                var height = Math.Max(1, (double)page.Size.Height / 96d * targetDpi);
                // This only shrinks, never enlarges: with 4,000,000 pixels allowed, sqrt(4,000,000
                // / 8,415,000) is about 0.689, and the 10000-pixel side limit gives 1, so the
                // result is 1758 by 2275.
                var pixelBudgetScale = Math.Min(1, Math.Sqrt(maximumPixelCount / Math.Max(1, width * height)));
                var dimensionBudgetScale = Math.Min(1, 10000d / Math.Max(width, height));
                var scale = Math.Min(pixelBudgetScale, dimensionBudgetScale);
                var renderSize = new PdfRenderSize(
                    Math.Max(1, (int)Math.Round(width * scale)),
                    Math.Max(1, (int)Math.Round(height * scale)));
                renderSize.ThrowIfInvalid();
                return await RenderCoreAsync(page, pageIndex, renderSize, cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                renderLock.Release();
            }
        }

        public async ValueTask DisposeAsync()
        {
            // The exchange makes disposal run only once; later calls return at once and renders
            // fail on the disposed flag.
            if (Interlocked.Exchange(ref disposed, 1) != 0)
            {
                return;
            }

            // Waiting here lets a render already in progress finish with the stream before the
            // stream is disposed.
            await renderLock.WaitAsync().ConfigureAwait(false);
            try
            {
                sourceStream.Dispose();
            }
            finally
            {
                renderLock.Release();
                renderLock.Dispose();
            }
        }

        private async Task<PdfRenderedPage> RenderCoreAsync(
            Windows.Data.Pdf.PdfPage page,
            int pageIndex,
            PdfRenderSize size,
            CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            using var stream = new InMemoryRandomAccessStream();
            // Width and height are set explicitly, so the output has exactly size's pixel
            // dimensions on an opaque white background.
            var options = new Windows.Data.Pdf.PdfPageRenderOptions
            {
                DestinationWidth = (uint)size.Width,
                DestinationHeight = (uint)size.Height,
                BackgroundColor = Windows.UI.Color.FromArgb(255, 255, 255, 255)
            };

            await page.RenderToStreamAsync(stream, options).AsTask(cancellationToken).ConfigureAwait(false);
            stream.Seek(0);

            using var input = stream.AsStreamForRead();
            using var output = new MemoryStream();
            await input.CopyToAsync(output, cancellationToken).ConfigureAwait(false);

            // Width and height repeat size's values; the bytes are labelled image/png, which is
            // the renderer's default because options set no encoder.
            return new PdfRenderedPage(
                documentPath,
                pageIndex,
                size,
                size.Width,
                size.Height,
                output.ToArray(),
                "image/png",
                false);
        }

        private void ThrowIfPageIndexInvalid(int pageIndex)
        {
            // The unsigned cast turns negative indices into huge values, so one comparison rejects
            // them along with indices at or past the page count.
            if ((uint)pageIndex >= document.PageCount)
            {
                throw new ArgumentOutOfRangeException(nameof(pageIndex));
            }
        }
    }
}
