using BraroFen.Models;

namespace BraroFen.Services;

/// <summary>
/// Corrects document photos and scans: a preview of one page with its adjustments, and a run that
/// writes every page of the inputs into one PDF or into PNG pages.
/// </summary>
public interface IDocumentCorrectionService
{
    Task<DocumentCorrectionPreviewResult> CreatePreviewAsync(
        DocumentCorrectionPreviewRequest request,
        IProgress<ProgressInfo>? progress = null,
        CancellationToken cancellationToken = default);

    Task<DocumentCorrectionResult> ProcessAsync(
        DocumentCorrectionRequest request,
        IProgress<ProgressInfo>? progress = null,
        CancellationToken cancellationToken = default);
}
