/*
 * Reading the recent-file list is synchronous, while adding imported files and clearing are
 * asynchronous and cancellable.
 */
using BraroFen.Models;

namespace BraroFen.Services;

public interface IRecentFileService
{
    IReadOnlyList<RecentFile> GetRecentFiles();

    Task AddRecentFilesAsync(IEnumerable<ImportedFileItem> importedFiles, CancellationToken cancellationToken = default);

    Task ClearAsync(CancellationToken cancellationToken = default);
}
