using BraroFen.Models;

namespace BraroFen.Services;

/// <summary>
/// Runs the self-test of a model file that passed its size and SHA-256 check, before it becomes the
/// active engine; throws when the model fails it.
/// </summary>
public interface IDocumentCorrectionEnginePackageValidator
{
    Task ValidateAsync(
        string modelPath,
        DocumentCorrectionEnginePackage package,
        CancellationToken cancellationToken = default);
}
