/*
 * Resolves the file paths to import from a folder, with optional recursion into subfolders.
 */
using BraroFen.Models;

namespace BraroFen.Services;

public interface IFolderImportResolver
{
    Task<IReadOnlyList<string>> ResolvePdfPathsAsync(
        string folderPath,
        bool includeSubfolders,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Unless overridden, document resolution returns the same paths as PDF resolution.
    /// </summary>
    Task<IReadOnlyList<string>> ResolveDocumentPathsAsync(
        string folderPath,
        bool includeSubfolders,
        CancellationToken cancellationToken = default)
    {
        return ResolvePdfPathsAsync(folderPath, includeSubfolders, cancellationToken);
    }
}
