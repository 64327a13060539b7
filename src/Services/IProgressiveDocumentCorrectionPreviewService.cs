/*
 * Builds a correction preview while handing frames to the previewAvailable callback, which is
 * asynchronous and receives the cancellation token, then returns a final result.
 */
using BraroFen.Models;

namespace BraroFen.Services;

public interface IProgressiveDocumentCorrectionPreviewService
{
    Task<DocumentCorrectionPreviewResult> CreateProgressivePreviewAsync(
        DocumentCorrectionPreviewRequest request,
        Func<DocumentCorrectionProgressivePreviewFrame, CancellationToken, Task> previewAvailable,
        IProgress<ProgressInfo>? progress = null,
        CancellationToken cancellationToken = default);
}
