/*
 * Compresses a PDF per request and returns a result, with optional progress reporting and
 * cancellation.
 */
using BraroFen.Models;

namespace BraroFen.Services;

public interface IPdfCompressService
{
    Task<PdfCompressResult> CompressAsync(
        PdfCompressRequest request,
        IProgress<ProgressInfo>? progress = null,
        CancellationToken cancellationToken = default);
}
