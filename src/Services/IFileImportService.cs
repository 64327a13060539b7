using BraroFen.Models;

namespace BraroFen.Services;

/// <summary>Imports PDF paths for the tool pages and lists the PDFs of a folder.</summary>
public interface IFileImportService
{
    Task<FileImportResult> ImportPathsAsync(
        IEnumerable<string> paths,
        IEnumerable<ImportedFileItem> currentItems,
        CancellationToken cancellationToken = default,
        bool allowDuplicates = false);

    IReadOnlyList<string> GetPdfFilesFromFolder(string folder, bool includeSubfolders);
}
