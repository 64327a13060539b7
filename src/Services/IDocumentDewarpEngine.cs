using BraroFen.Models;

namespace BraroFen.Services;

/// <summary>A loaded dewarp model that predicts the sampling grid of one RGB24 page image.</summary>
public interface IDocumentDewarpEngine : IDisposable
{
    string ModelVersion { get; }

    Task<DocumentDewarpResult> DewarpAsync(
        DocumentDewarpRequest request,
        CancellationToken cancellationToken = default);
}
