/*
 * Asynchronously opens a render session for a path; the result is nullable.
 */
using Windows.Data.Pdf;
using Windows.Storage;

namespace BraroFen.Services;

public interface IPdfRenderSessionFactory
{
    Task<IPdfRenderSession?> OpenAsync(string path, CancellationToken cancellationToken = default);
}
