using BraroFen.Models;

namespace BraroFen.Services;

/// <summary>Imports and validates image paths for image-to-PDF conversion.</summary>
public interface IImageImportService
{
    Task<ConvertImageImportResult> ImportPathsAsync(
        IEnumerable<string> paths,
        IEnumerable<ConvertImageFileItem> currentItems,
        CancellationToken cancellationToken = default,
        bool allowDuplicates = false);
}
