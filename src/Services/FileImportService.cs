using BraroFen.Models;

namespace BraroFen.Services;

/// <summary>
/// Validates imported PDF paths with the PDF validation service. A path already listed, or given
/// twice, becomes a duplicate item unless duplicates are allowed; invalid files stay in the result
/// so the page can show why.
/// </summary>
public sealed class FileImportService : IFileImportService
{
    private readonly IPdfFileValidationService validationService;

    public FileImportService(IPdfFileValidationService? validationService = null)
    {
        this.validationService = validationService ?? new PdfFileValidationService();
    }

    public async Task<FileImportResult> ImportPathsAsync(
        IEnumerable<string> paths,
        IEnumerable<ImportedFileItem> currentItems,
        CancellationToken cancellationToken = default,
        bool allowDuplicates = false)
    {
        ArgumentNullException.ThrowIfNull(paths);
        ArgumentNullException.ThrowIfNull(currentItems);

        var items = new List<ImportedFileItem>();
        var seenPaths = new HashSet<string>(
            currentItems.Where(item => !string.IsNullOrWhiteSpace(item.Path)).Select(item => NormalizePath(item.Path)),
            StringComparer.OrdinalIgnoreCase);

        foreach (var path in paths.Where(path => !string.IsNullOrWhiteSpace(path)))
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!seenPaths.Add(NormalizePath(path)) && !allowDuplicates)
            {
                items.Add(ImportedFileItem.Duplicate(path, PdfValidationMessageKeys.ImportDuplicate));
                continue;
            }

            var validated = await validationService.ValidateAsync(path, cancellationToken).ConfigureAwait(false);
            items.Add(ImportedFileItem.FromPdfFile(validated));
        }

        return new FileImportResult(items);
    }

    /// <summary>The folder's .pdf files (any letter case), with or without its subfolders, in path order.</summary>
    public IReadOnlyList<string> GetPdfFilesFromFolder(string folder, bool includeSubfolders)
    {
        if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
        {
            return Array.Empty<string>();
        }

        var options = new EnumerationOptions
        {
            RecurseSubdirectories = includeSubfolders,
            IgnoreInaccessible = true,
            MatchCasing = MatchCasing.CaseInsensitive
        };
        return Directory.EnumerateFiles(folder, "*.pdf", options)
            .Where(path => Path.GetExtension(path).Equals(".pdf", StringComparison.OrdinalIgnoreCase))
            .Order(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    private static string NormalizePath(string path)
    {
        try
        {
            return Path.GetFullPath(path);
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return path.Trim();
        }
    }
}
