using BraroFen.Models;

namespace BraroFen.Services;

/// <summary>Validates a single image file for conversion.</summary>
public interface IImageFileValidationService
{
    Task<ConvertImageFileItem> ValidateAsync(string path, CancellationToken cancellationToken = default);
}
