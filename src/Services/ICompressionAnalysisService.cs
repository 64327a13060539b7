using BraroFen.Models;

namespace BraroFen.Services;

/// <summary>Analyses a PDF to plan compression.</summary>
public interface ICompressionAnalysisService
{
    Task<CompressionAnalysisResult> AnalyzeAsync(CompressionAnalysisRequest request, CancellationToken cancellationToken = default);
}
