namespace BraroFen.Services;

/// <summary>Writes corrected pages as one PDF or as PNG pages and returns the paths written.</summary>
public interface IDocumentCorrectionPdfWriter
{
    Task<IReadOnlyList<string>> WriteAsync(
        DocumentCorrectionWriteRequest request,
        CancellationToken cancellationToken = default);
}
