/*
 * Asynchronously opens an OCR engine session for a companion language code; the call can be
 * cancelled.
 */
namespace BraroFen.Services;

internal interface IOcrVerticalCompanionSessionFactory
{
    Task<IOcrEngineSession> OpenVerticalCompanionAsync(string companionLanguageCode, CancellationToken cancellationToken = default);
}
