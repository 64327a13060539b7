/*
 * Builds an LSTM-only Tesseract engine once, on a thread-pool task, and wraps it in a session that
 * keeps it for many recognitions. Each session call hands that same engine to
 * TesseractOcrEngineAdapter.RecognizeCore on its own task, and the engine is freed only when the
 * session is disposed.
 */
using Tesseract;

namespace BraroFen.Services;

/// <summary>
/// Opens reusable Tesseract engine sessions for explicit OCR workflows.
/// </summary>
public sealed class TesseractOcrEngineSessionFactory : IOcrEngineSessionFactory
{
    /// <summary>
    /// Opens a reusable Tesseract session over a validated tessdata directory.
    /// </summary>
    public Task<IOcrEngineSession> OpenAsync(
        string tessdataDirectory,
        string languageCode,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(tessdataDirectory))
        {
            throw new ArgumentException("A tessdata directory is required.", nameof(tessdataDirectory));
        }

        if (string.IsNullOrWhiteSpace(languageCode))
        {
            throw new ArgumentException("An OCR language code is required.", nameof(languageCode));
        }

        return Task.Run<IOcrEngineSession>(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Not disposed here: ownership passes to the Session, and if construction throws, no
            // session is returned.
            var engine = new TesseractEngine(tessdataDirectory, languageCode, EngineMode.LstmOnly);
            return new Session(engine);
        }, cancellationToken);
    }

    private sealed class Session(TesseractEngine engine) : IOcrEngineSession
    {
        public Task<BraroFen.Models.OcrRecognitionResult> RecognizeAsync(
            string imagePath,
            CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(imagePath))
            {
                throw new ArgumentException("An image path is required.", nameof(imagePath));
            }

            // RecognizeCore disposes its image, page and iterator but leaves the engine open for
            // the next call.
            return Task.Run<BraroFen.Models.OcrRecognitionResult>(() => TesseractOcrEngineAdapter.RecognizeCore(
                engine,
                imagePath,
                cancellationToken), cancellationToken);
        }

        public ValueTask DisposeAsync()
        {
            // The engine is released synchronously, so the returned ValueTask is already complete.
            engine.Dispose();
            return ValueTask.CompletedTask;
        }
    }
}
