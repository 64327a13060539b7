/*
 * Merges PDFs described by a request, with optional progress and cancellation, returning a merge
 * result.
 */
using BraroFen.Models;

namespace BraroFen.Services;

public interface IPdfMergeService
{
    Task<PdfMergeResult> MergeAsync(
        PdfMergeRequest request,
        IProgress<ProgressInfo>? progress = null,
        CancellationToken cancellationToken = default);
}
