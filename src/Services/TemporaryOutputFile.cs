using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace BraroFen.Services;

/// <summary>
/// Owns disposable on-disk artifacts. Temporary files live under the app's temp
/// directory; committed outputs are independent files moved to the user's path.
/// </summary>
internal static class TemporaryOutputFile
{
    private static readonly Regex NumberedFileNamePattern = new(
        @"^(?<name>.*) \((?<number>[1-9][0-9]*)\)$",
        RegexOptions.CultureInvariant | RegexOptions.Compiled);

    /// <summary>Creates a unique PDF path under a sanitized per-operation temp folder.</summary>
    public static string CreatePdfPath(string operationName)
    {
        var safeOperation = NormalizeOperationName(operationName);
        var directory = Path.Combine(AppStoragePaths.TempRoot, safeOperation);

        Directory.CreateDirectory(directory);
        return Path.Combine(directory, $"{Guid.NewGuid():N}.pdf");
    }

    /// <summary>Creates a unique image path with a caller-supplied extension.</summary>
    public static string CreateImagePath(string operationName, string extension)
    {
        var safeOperation = NormalizeOperationName(operationName);
        var safeExtension = NormalizeExtension(extension);
        var directory = Path.Combine(AppStoragePaths.TempRoot, safeOperation);

        Directory.CreateDirectory(directory);
        return Path.Combine(directory, $"{Guid.NewGuid():N}{safeExtension}");
    }

    /// <summary>
    /// Moves a completed temporary artifact to its committed destination. When
    /// automatic collision renaming is requested, an existing <c>name.pdf</c> becomes
    /// <c>name (1).pdf</c>, then <c>name (2).pdf</c>, etc. Only destination-name
    /// existence races are retried this way; destination permission and I/O errors
    /// remain fatal. If the temporary file is on another volume, its contents are
    /// copied to a sibling staging file in the destination directory and then moved
    /// atomically into place so no partially written final file is exposed.
    /// </summary>
    public static string MoveToFinal(
        string temporaryPath,
        string finalPath,
        bool overwriteExisting = false,
        bool autoRenameOnCollision = false)
    {
        var requestedPath = Path.GetFullPath(finalPath);
        var destinationDirectory = Path.GetDirectoryName(requestedPath) ?? Directory.GetCurrentDirectory();

        Directory.CreateDirectory(destinationDirectory);

        if (overwriteExisting)
        {
            return MoveToCandidate(temporaryPath, requestedPath, overwriteExisting: true);
        }

        var candidate = requestedPath;
        var automaticSuffix = GetInitialNumberedSuffix(requestedPath, out var basePath);

        while (true)
        {
            try
            {
                return MoveToCandidate(temporaryPath, candidate, overwriteExisting: false);
            }
            catch (IOException) when (autoRenameOnCollision && File.Exists(candidate))
            {
                candidate = CreateNumberedPath(basePath, automaticSuffix);
                automaticSuffix++;
            }
        }
    }

    private static string MoveToCandidate(
        string temporaryPath,
        string finalPath,
        bool overwriteExisting)
    {
        try
        {
            File.Move(temporaryPath, finalPath, overwriteExisting);
            return finalPath;
        }
        catch (IOException) when (!File.Exists(finalPath))
        {
            // Covers permission/transient I/O failures separately from a genuine
            // destination-name collision, where File.Exists(finalPath) is true.
            return CopyAcrossVolumesAndCommit(temporaryPath, finalPath, overwriteExisting);
        }
    }

    private static string CopyAcrossVolumesAndCommit(
        string temporaryPath,
        string finalPath,
        bool overwriteExisting)
    {
        var destinationDirectory = Path.GetDirectoryName(finalPath) ?? Directory.GetCurrentDirectory();
        var staging = Path.Combine(
            destinationDirectory,
            $".{Path.GetFileName(finalPath)}.{Guid.NewGuid():N}.taldetix.tmp");

        try
        {
            File.Copy(temporaryPath, staging, overwrite: false);
            File.Move(staging, finalPath, overwriteExisting);
            DeleteQuietly(temporaryPath);
            return finalPath;
        }
        finally
        {
            DeleteQuietly(staging);
        }
    }

    internal static int GetInitialNumberedSuffix(string requestedPath, out string basePath)
    {
        var directory = Path.GetDirectoryName(requestedPath) ?? string.Empty;
        var extension = Path.GetExtension(requestedPath);
        var filename = Path.GetFileNameWithoutExtension(requestedPath);
        var match = NumberedFileNamePattern.Match(filename);

        if (match.Success
            && int.TryParse(
                match.Groups["number"].Value,
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out var existingNumber)
            && existingNumber < int.MaxValue)
        {
            basePath = Path.Combine(directory, match.Groups["name"].Value + extension);
            return existingNumber + 1;
        }

        basePath = requestedPath;
        return 1;
    }

    internal static string CreateNumberedPath(string basePath, int number)
    {
        if (number < 1)
        {
            throw new IOException("A safe non-overwriting output path could not be created.");
        }

        var directory = Path.GetDirectoryName(basePath) ?? string.Empty;
        var extension = Path.GetExtension(basePath);
        var filename = Path.GetFileNameWithoutExtension(basePath);

        return Path.Combine(directory, $"{filename} ({number}){extension}");
    }

    /// <summary>Best-effort cleanup for stale files after a cancelled or failed operation.</summary>
    public static void DeleteQuietly(string? path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            return;
        }

        try
        {
            File.Delete(path);
        }
        catch (IOException)
        {
            // The file may still be in use by a non-cooperative process.
        }
        catch (UnauthorizedAccessException)
        {
            // Temporary cleanup must not mask the original operation outcome.
        }
    }

    /// <summary>
    /// Deletes app-temp files only if they are older than
    /// <paramref name="maximumAge"/>. Reparse-point files and directories are
    /// skipped, so cleanup never follows or deletes a link target outside the
    /// app's temp folder. Missing roots or files deleted out from under a live
    /// enumeration are skipped rather than treated as fatal.
    /// </summary>
    public static int CleanupStaleFiles(
        TimeSpan maximumAge,
        string? rootDirectory = null,
        TimeProvider? timeProvider = null)
    {
        if (maximumAge < TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(maximumAge));
        }

        var root = Path.GetFullPath(rootDirectory ?? AppStoragePaths.TempRoot);
        if (!Directory.Exists(root))
        {
            return 0;
        }

        var cutoff = (timeProvider ?? TimeProvider.System).GetUtcNow().UtcDateTime - maximumAge;
        var options = new EnumerationOptions
        {
            RecurseSubdirectories = true,
            IgnoreInaccessible = true,
            AttributesToSkip = FileAttributes.ReparsePoint
        };
        var removed = 0;

        try
        {
            foreach (var path in Directory.EnumerateFiles(root, "*", options))
            {
                try
                {
                    var info = new FileInfo(path);
                    if (info.LastWriteTimeUtc >= cutoff)
                    {
                        continue;
                    }

                    info.Delete();
                    removed++;
                }
                catch (Exception ex) when (ex is IOException
                    || ex is UnauthorizedAccessException
                    || ex is ArgumentException
                    || ex is NotSupportedException)
                {
                    // Best-effort: a file removed mid-enumeration or held by another
                    // process is skipped; never delete a path outside the root.
                }
            }

            // Longest paths first, so nested directories are removed before their parents.
            foreach (var directory in Directory.EnumerateDirectories(root, "*", options)
                .OrderByDescending(path => path.Length))
            {
                try
                {
                    if (!Directory.EnumerateFileSystemEntries(directory).Any())
                    {
                        Directory.Delete(directory);
                    }
                }
                catch (Exception ex) when (ex is IOException
                    || ex is UnauthorizedAccessException
                    || ex is ArgumentException
                    || ex is NotSupportedException)
                {
                    // Non-empty or in-use: left behind with the file-age invariant.
                }
            }
        }
        catch (Exception ex) when (ex is IOException
            || ex is UnauthorizedAccessException
            || ex is ArgumentException
            || ex is NotSupportedException)
        {
            // A failed enumeration must not abort startup.
        }

        return removed;
    }

    private static string NormalizeOperationName(string? operationName)
    {
        var safe = string.Concat((operationName ?? string.Empty).Select(
            character => char.IsLetterOrDigit(character) || character == '-' ? character : '-')).Trim('-');
        return string.IsNullOrWhiteSpace(safe) ? "operation" : safe;
    }

    private static string NormalizeExtension(string? extension)
    {
        var safe = new string((extension ?? string.Empty).Trim().TrimStart('.')
            .Where(char.IsLetterOrDigit)
            .Take(16).ToArray());
        return string.IsNullOrWhiteSpace(safe) ? ".tmp" : $".{safe}";
    }
}
