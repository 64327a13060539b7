/*
 * Plans where an operation writes its PDF: a sanitized name with the .pdf extension in the output
 * folder. A plan never lands on one of the original (or already reserved) paths; such a name, and
 * under AutoRename an existing file's name, gets the " (n)" suffix that TemporaryOutputFile uses.
 */
using System.Globalization;
using BraroFen.Models;

namespace BraroFen.Services;

public sealed class OutputPlanningService : IOutputPlanningService
{
    private const string FallbackFileName = "Taldetix Output.pdf";

    public OutputPlan CreateSafeCopyPlan(
        string sourcePath,
        string? outputFolder = null,
        OutputCollisionBehavior collisionBehavior = OutputCollisionBehavior.AutoRename)
    {
        // Without a folder the copy goes beside its source, named by the default pattern
        // ("Report.pdf" becomes "Report - Taldetix.pdf").
        var folder = string.IsNullOrWhiteSpace(outputFolder)
            ? Path.GetDirectoryName(Path.GetFullPath(sourcePath)) ?? string.Empty
            : outputFolder;
        var fileName = SettingsOutputNameFormatter.FormatPdfName(
            AppSettings.DefaultNamingPattern,
            Path.GetFileNameWithoutExtension(sourcePath),
            DateTimeOffset.Now);
        return CreatePlan(folder, fileName, [sourcePath], collisionBehavior);
    }

    public OutputPlan CreateMergedPlan(
        string outputFolder,
        DateTimeOffset timestamp,
        OutputCollisionBehavior collisionBehavior = OutputCollisionBehavior.AutoRename)
    {
        return CreatePlan(
            outputFolder,
            $"Taldetix Merged - {timestamp.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture)}.pdf",
            [],
            collisionBehavior);
    }

    public OutputPlan CreatePlan(
        string outputFolder,
        string requestedFileName,
        IEnumerable<string> originalPaths,
        OutputCollisionBehavior collisionBehavior = OutputCollisionBehavior.AutoRename)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(outputFolder);
        ArgumentNullException.ThrowIfNull(originalPaths);

        var folder = Path.GetFullPath(outputFolder);
        var fileName = EnsurePdfExtension(SafeFileNameSanitizer.Sanitize(requestedFileName, FallbackFileName));
        var reservedPaths = new HashSet<string>(
            originalPaths.Where(path => !string.IsNullOrWhiteSpace(path)).Select(Path.GetFullPath),
            StringComparer.OrdinalIgnoreCase);

        // The requested name is kept unless it is reserved, or it exists and may not be replaced.
        var finalPath = Path.Combine(folder, fileName);
        if (reservedPaths.Contains(finalPath)
            || (File.Exists(finalPath) && collisionBehavior != OutputCollisionBehavior.ReplaceExistingConfirmed))
        {
            finalPath = FindFreeNumberedPath(folder, fileName, reservedPaths);
        }

        return new OutputPlan(folder, Path.GetFileName(finalPath), collisionBehavior, finalPath);
    }

    /// <summary>
    /// "name.pdf" continues as "name (1).pdf", "name (2).pdf", ...; a name that already ends in
    /// " (n)" continues at n + 1. A numbered name is taken only when no file and no reserved path has it.
    /// </summary>
    private static string FindFreeNumberedPath(string folder, string fileName, ISet<string> reservedPaths)
    {
        for (var number = TemporaryOutputFile.GetInitialNumberedSuffix(Path.Combine(folder, fileName), out var basePath);
             number < int.MaxValue;
             number++)
        {
            var candidate = TemporaryOutputFile.CreateNumberedPath(basePath, number);
            if (!reservedPaths.Contains(candidate) && !File.Exists(candidate))
            {
                return candidate;
            }
        }

        throw new IOException("A safe non-overwriting output path could not be planned.");
    }

    private static string EnsurePdfExtension(string fileName)
    {
        return Path.GetExtension(fileName).Equals(".pdf", StringComparison.OrdinalIgnoreCase)
            ? fileName
            : Path.GetFileNameWithoutExtension(fileName) + ".pdf";
    }
}
