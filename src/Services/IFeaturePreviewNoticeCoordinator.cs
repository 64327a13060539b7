namespace BraroFen.Services;

/// <summary>Shows one-time notices for features in preview.</summary>
public interface IFeaturePreviewNoticeCoordinator
{
    Task ShowDocumentCorrectionNoticeIfNeededAsync(CancellationToken cancellationToken = default);
}
