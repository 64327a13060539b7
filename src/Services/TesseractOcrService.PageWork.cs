/*
 * Holds the private helper types for page-level OCR work: work items, per-page recognition
 * results, and a success or failure result for a page list that carries a message key.
 * ExistingPdfTextGeometry opens a PDF once and returns the boxes of text already on a page, scaled
 * and flipped into output image coordinates, with results cached per page number. Dispose it when
 * done to release the PDF document.
 */
using BraroFen.Models;
using UglyToad.PdfPig;

namespace BraroFen.Services;

public sealed partial class TesseractOcrService : IOcrService
{
    private sealed record OcrPageWorkItem(string Path, string DisplayName, int PageNumber, bool IsPdfPage);
    private sealed record OcrPageImageResult(string SourcePath, string DisplayName, int PageNumber, string ImagePath, bool IsPdfPage, OcrRecognitionResult Recognition);
    private sealed record ExistingPdfTextRegion(double Left, double Top, double Width, double Height);

    private sealed class ExistingPdfTextGeometry : IDisposable
    {
        private readonly PdfDocument? document;
        /// <summary>
        /// Failed pages are cached as empty too, so a page that throws is not parsed again.
        /// </summary>
        private readonly Dictionary<int, IReadOnlyList<ExistingPdfTextRegion>> cache = new();

        private ExistingPdfTextGeometry(PdfDocument? document)
        {
            this.document = document;
        }

        public static ExistingPdfTextGeometry Open(string sourcePath)
        {
            try
            {
                return new ExistingPdfTextGeometry(PdfDocument.Open(sourcePath));
            }
            catch
            {
                // A file that cannot be opened still yields an instance, and GetRegions then
                // returns empty for every page instead of throwing.
                return new ExistingPdfTextGeometry(null);
            }
        }

        public IReadOnlyList<ExistingPdfTextRegion> GetRegions(int pageNumber, double outputPageWidth, double outputPageHeight)
        {
            if (document is null)
                return Array.Empty<ExistingPdfTextRegion>();
            if (cache.TryGetValue(pageNumber, out var cached))
                return cached;

            try
            {
                var page = document.GetPage(pageNumber);
                // Math.Max guards against a zero-size page. A 612-wide page rendered 1224 wide
                // gives scaleX 2.
                double scaleX = outputPageWidth / Math.Max(1, page.Width);
                double scaleY = outputPageHeight / Math.Max(1, page.Height);
                var words = page.GetWords().Where(word => !string.IsNullOrWhiteSpace(word.Text))
                    .Select(word => ToRegion(word.BoundingBox.Left, word.BoundingBox.Top, word.BoundingBox.Width, word.BoundingBox.Height, scaleX, outputPageHeight, scaleY))
                    .Where(region => region.Width > 0 && region.Height > 0)
                    .ToArray();
                // When word grouping yields no usable boxes, single glyph rectangles are used
                // instead.
                if (words.Length == 0)
                {
                    words = page.Letters.Where(letter => !string.IsNullOrWhiteSpace(letter.Value))
                        .Select(letter => ToRegion(letter.GlyphRectangle.Left, letter.GlyphRectangle.Top, letter.GlyphRectangle.Width, letter.GlyphRectangle.Height, scaleX, outputPageHeight, scaleY))
                        .Where(region => region.Width > 0 && region.Height > 0)
                        .ToArray();
                }

                cache[pageNumber] = words;
                return words;
            }
            catch
            {
                cache[pageNumber] = Array.Empty<ExistingPdfTextRegion>();
                return Array.Empty<ExistingPdfTextRegion>();
            }
        }

        private static ExistingPdfTextRegion ToRegion(double left, double top, double width, double height, double scaleX, double outputPageHeight, double scaleY)
        {
            return new ExistingPdfTextRegion(
                left * scaleX,
                Math.Clamp(outputPageHeight - (top * scaleY), 0, outputPageHeight),
                Math.Max(0, width * scaleX),
                Math.Max(0, height * scaleY));
        }

        public void Dispose()
        {
            document?.Dispose();
        }
    }

    private sealed class InlineProgress<T> : IProgress<T>
    {
        private Action<T> report;
        public InlineProgress(Action<T> report) => this.report = report;
        public void Report(T value) => report(value);
    }

    private sealed record PageWorkResult(bool IsSuccess, IReadOnlyList<OcrPageWorkItem> Pages, string? ValidationMessageKey)
    {
        public static PageWorkResult Success(IReadOnlyList<OcrPageWorkItem> pages) => new(true, pages, null);
        /// <summary>
        /// A failure always carries an empty page list, so callers never get a null list.
        /// </summary>
        public static PageWorkResult Failure(string validationMessageKey) => new(false, Array.Empty<OcrPageWorkItem>(), validationMessageKey);
    }
}
