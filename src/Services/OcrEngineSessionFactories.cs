/*
 * Defines the OCR session contract and two factories that open sessions. One factory always fails
 * with the message it was built with. The other wraps an adapter in a session that holds the
 * tessdata directory and language code and passes them to the adapter on each recognition call.
 */
using BraroFen.Models;

namespace BraroFen.Services;

public interface IOcrEngineSession : IAsyncDisposable
{
    Task<OcrRecognitionResult> RecognizeAsync(string imagePath, CancellationToken cancellationToken = default);

    Task<OcrRecognitionResult> RecognizeAsync(
        string imagePath,
        OcrRecognitionOptions options,
        CancellationToken cancellationToken = default)
    {
        // By default the options are dropped and the plain overload runs; implementers must
        // override this to use them.
        return RecognizeAsync(imagePath, cancellationToken);
    }
}

internal sealed class UnavailableOcrEngineSessionFactory : IOcrEngineSessionFactory
{
    private readonly string errorMessage;

    public UnavailableOcrEngineSessionFactory(string message)
    {
        errorMessage = message;
    }

    public Task<IOcrEngineSession> OpenAsync(string tessdataDirectory, string languageCode, CancellationToken cancellationToken = default)
    {
        // This method is not async, so a cancelled token throws right away, while the runtime
        // error arrives as a faulted task when awaited.
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromException<IOcrEngineSession>(new TesseractCliRuntimeValidationException(errorMessage));
    }
}

internal sealed class OcrEngineAdapterSessionFactory : IOcrEngineSessionFactory
{
    private readonly IOcrEngineAdapter adapter;

    public OcrEngineAdapterSessionFactory(IOcrEngineAdapter adapter)
    {
        this.adapter = adapter;
    }

    public Task<IOcrEngineSession> OpenAsync(string tessdataDirectory, string languageCode, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Opening does no work; the engine runs only when RecognizeAsync is called.
        return Task.FromResult<IOcrEngineSession>(new Session(adapter, tessdataDirectory, languageCode));
    }

    private sealed class Session : IOcrEngineSession
    {
        private readonly IOcrEngineAdapter adapter;
        private readonly string tessdataDirectory;
        private readonly string languageCode;

        public Session(IOcrEngineAdapter adapter, string tessdataDirectory, string languageCode)
        {
            this.adapter = adapter;
            this.tessdataDirectory = tessdataDirectory;
            this.languageCode = languageCode;
        }

        public Task<OcrRecognitionResult> RecognizeAsync(string imagePath, CancellationToken cancellationToken = default)
        {
            return adapter.RecognizeAsync(imagePath, tessdataDirectory, languageCode, cancellationToken);
        }

        /// <summary>
        /// The session owns no resources, so disposal has nothing to release.
        /// </summary>
        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }
}
