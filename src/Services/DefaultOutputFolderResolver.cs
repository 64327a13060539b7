/*
 * Chooses an output folder: the trimmed configured default if one is set, otherwise the source
 * file's directory, and an empty string when neither exists.
 */
namespace BraroFen.Services;

public static class DefaultOutputFolderResolver
{
    public static string ResolveInitial(ISettingsService? settingsService)
    {
        return NormalizeFolder(settingsService?.Current.DefaultOutputFolder);
    }

    public static string ResolveForImport(ISettingsService? settingsService, string? sourcePath)
    {
        var configured = ResolveInitial(settingsService);
        if (!string.IsNullOrWhiteSpace(configured)) return configured;

        // A root path or a path without a directory yields null from GetDirectoryName, which
        // becomes empty.
        return string.IsNullOrWhiteSpace(sourcePath)
            ? string.Empty
            : Path.GetDirectoryName(sourcePath) ?? string.Empty;
    }

    private static string NormalizeFolder(string? folder)
    {
        return string.IsNullOrWhiteSpace(folder) ? string.Empty : folder.Trim();
    }
}
