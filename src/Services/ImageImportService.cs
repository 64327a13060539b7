/*
 * Turns a batch of paths into image items for the convert list, validating each one in input order
 * through the injected or default validator. Blank and nonexistent paths are dropped silently.
 * Paths already in the current list or earlier in the batch become duplicate items unless
 * duplicates are allowed.
 */
using System.IO;
using BraroFen.Models;

namespace BraroFen.Services;

public sealed class ImageImportService : IImageImportService
{
    private readonly IImageFileValidationService validationService;

    public ImageImportService(IImageFileValidationService? validationService = null)
    {
        this.validationService = validationService ?? new ImageFileValidationService();
    }

    public async Task<ConvertImageImportResult> ImportPathsAsync(
        IEnumerable<string> paths,
        IEnumerable<ConvertImageFileItem> currentItems,
        CancellationToken cancellationToken = default,
        bool allowDuplicates = false)
    {
        ArgumentNullException.ThrowIfNull(paths);
        ArgumentNullException.ThrowIfNull(currentItems);

        var items = new List<ConvertImageFileItem>();
        var seenPaths = new HashSet<string>(
            currentItems.Where(item => !string.IsNullOrWhiteSpace(item.Path)).Select(NormalizePath),
            StringComparer.OrdinalIgnoreCase);

        foreach (var path in paths.Where(path => !string.IsNullOrWhiteSpace(path)))
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!File.Exists(path))
            {
                continue;
            }

            var normalizedPath = NormalizePath(path);
            // Paths are compared as full paths, case-insensitively, so a relative and an absolute
            // path to the same file collide, as do paths that differ only in case.
            if (!allowDuplicates && !seenPaths.Add(normalizedPath))
            {
                items.Add(ConvertImageFileItem.Duplicate(path));
                continue;
            }

            // Only has effect when duplicates are allowed; otherwise the Add in the condition has
            // already recorded the path.
            seenPaths.Add(normalizedPath);
            items.Add(await validationService.ValidateAsync(path, cancellationToken).ConfigureAwait(false));
        }

        return new ConvertImageImportResult(items);
    }

    private static string NormalizePath(ConvertImageFileItem item) => NormalizePath(item.Path);

    private static string NormalizePath(string path)
    {
        try
        {
            return Path.GetFullPath(path);
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
        {
            // Paths that cannot be made absolute are compared trimmed, as given.
            return path.Trim();
        }
    }
}
