namespace BraroFen.Services;

/// <summary>Tells whether a photo would gain from document correction (perspective, lighting, blur).</summary>
public interface IDocumentPhotoQualityAnalyzer
{
    Task<DocumentPhotoQualityAssessment> AnalyzeAsync(
        string imagePath,
        CancellationToken cancellationToken = default);
}
