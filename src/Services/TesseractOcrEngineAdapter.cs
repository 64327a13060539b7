/*
 * Checks that the image path, tessdata directory and language code are filled in, then builds an
 * LSTM-only Tesseract engine on a thread-pool task, processes the image once and disposes the
 * engine. RecognizeCore does the work and is shared with the reusable session. It loads the image
 * and takes the full page text, then walks one result iterator three times to collect word, line
 * and symbol boxes, and returns them with the image size.
 */
using BraroFen.Models;
using Tesseract;

namespace BraroFen.Services;

/// <summary>
/// Runs the shipped Tesseract engine against a caller-provided image file and returns
/// OCR text plus word-, line-, and symbol-level geometry when available.
/// </summary>
public sealed class TesseractOcrEngineAdapter : IOcrEngineAdapter
{
    /// <summary>
    /// Runs one-shot OCR recognition with the LSTM engine over the supplied image.
    /// The caller owns image generation, page mapping, calibration, and overlay
    /// placement; this adapter never writes PDF output.
    /// </summary>
    public Task<OcrRecognitionResult> RecognizeAsync(
        string imagePath,
        string tessdataDirectory,
        string languageCode,
        CancellationToken cancellationToken = default)
    {
        // Arguments are checked before Task.Run, so bad input throws from the call itself rather
        // than faulting the returned task.
        if (string.IsNullOrWhiteSpace(imagePath))
        {
            throw new ArgumentException("An image path is required.", nameof(imagePath));
        }

        if (string.IsNullOrWhiteSpace(tessdataDirectory))
        {
            throw new ArgumentException("A tessdata directory is required.", nameof(tessdataDirectory));
        }

        if (string.IsNullOrWhiteSpace(languageCode))
        {
            throw new ArgumentException("An OCR language code is required.", nameof(languageCode));
        }

        // With the token given to Task.Run, cancellation before the task starts skips the delegate
        // entirely.
        return Task.Run<OcrRecognitionResult>(() =>
        {
            // This check covers cancellation between scheduling and the costly engine
            // construction.
            cancellationToken.ThrowIfCancellationRequested();
            using var engine = new TesseractEngine(tessdataDirectory, languageCode, EngineMode.LstmOnly);
            return RecognizeCore(engine, imagePath, cancellationToken);
        }, cancellationToken);
    }

    /// <summary>
    /// Does not dispose the engine; the image, page and iterator it creates are disposed on return,
    /// including on cancellation.
    /// </summary>
    internal static OcrRecognitionResult RecognizeCore(
        TesseractEngine engine,
        string imagePath,
        CancellationToken cancellationToken)
    {
        using var image = Pix.LoadFromFile(imagePath);
        cancellationToken.ThrowIfCancellationRequested();
        using var page = engine.Process(image);

        // A null page text becomes an empty string.
        var text = page.GetText() ?? string.Empty;
        var words = new List<OcrRecognizedWord>();
        var lines = new List<OcrRecognizedLine>();
        var symbols = new List<OcrRecognizedSymbol>();
        using var iterator = page.GetIterator();

        // The do-while reads the current element before advancing, so the first word is included;
        // on an empty page the whitespace check drops the first read.
        iterator.Begin();

        do
        {
            cancellationToken.ThrowIfCancellationRequested();
            var recognizedText = iterator.GetText(PageIteratorLevel.Word);
            if (!string.IsNullOrWhiteSpace(recognizedText)
                && iterator.TryGetBoundingBox(PageIteratorLevel.Word, out var box))
            {
                // Left and top are clamped to zero apart from the width, which uses the raw
                // corners: X1 = -3, X2 = 7 gives X = 0 and width 10, and X1 = X2 = 10 gives width
                // 1.
                words.Add(new OcrRecognizedWord(
                    recognizedText.Trim(),
                    Math.Max(0, box.X1),
                    Math.Max(0, box.Y1),
                    Math.Max(1, box.X2 - box.X1),
                    Math.Max(1, box.Y2 - box.Y1)));
            }
        }
        while (iterator.Next(PageIteratorLevel.Word));

        // Begin rewinds the iterator so this pass starts again from the page's first element.
        iterator.Begin();

        do
        {
            cancellationToken.ThrowIfCancellationRequested();
            var recognizedText = iterator.GetText(PageIteratorLevel.TextLine);
            if (!string.IsNullOrWhiteSpace(recognizedText)
                && iterator.TryGetBoundingBox(PageIteratorLevel.TextLine, out var box))
            {
                lines.Add(new OcrRecognizedLine(
                    recognizedText.Trim(),
                    Math.Max(0, box.X1),
                    Math.Max(0, box.Y1),
                    Math.Max(1, box.X2 - box.X1),
                    Math.Max(1, box.Y2 - box.Y1)));
            }
        }
        while (iterator.Next(PageIteratorLevel.TextLine));

        iterator.Begin();

        do
        {
            cancellationToken.ThrowIfCancellationRequested();
            var recognizedText = iterator.GetText(PageIteratorLevel.Symbol);
            if (!string.IsNullOrWhiteSpace(recognizedText)
                && iterator.TryGetBoundingBox(PageIteratorLevel.Symbol, out var box))
            {
                symbols.Add(new OcrRecognizedSymbol(
                    recognizedText.Trim(),
                    Math.Max(0, box.X1),
                    Math.Max(0, box.Y1),
                    Math.Max(1, box.X2 - box.X1),
                    Math.Max(1, box.Y2 - box.Y1)));
            }
        }
        while (iterator.Next(PageIteratorLevel.Symbol));

        // Width and height come from the loaded image, the pixel space the boxes are measured in.
        return new OcrRecognitionResult(text, image.Width, image.Height, words, lines, symbols);
    }
}
