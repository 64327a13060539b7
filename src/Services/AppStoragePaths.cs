/*
 * Computes once, in the type's static initializers, the fixed per-user paths the app uses: a root
 * under the local application data folder with log, settings, cache, OCR and component locations
 * beneath it, plus a scratch root under the system temp path. Nothing here creates or checks
 * directories.
 */
namespace BraroFen.Services;

/// <summary>Local per-user storage roots for app settings and diagnostic snapshots.</summary>
public static class AppStoragePaths
{
    /// <summary>
    /// Declared first because static initializers run in textual order and the later ones read it;
    /// placed below them, Path.Combine would receive null and throw.
    /// </summary>
    public static string LocalAppDataRoot { get; } = Path.Combine(
        Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData),
        "Taldetix",
        "BraroFen");

    public static string LogsFolder { get; } =
        Path.Combine(LocalAppDataRoot, "Logs");

    public static string SettingsFilePath { get; } =
        Path.Combine(LocalAppDataRoot, "settings.json");

    public static string SupportersCacheFilePath { get; } =
        Path.Combine(LocalAppDataRoot, "supporters-cache.json");

    public static string OcrFolder { get; } =
        Path.Combine(LocalAppDataRoot, "ocr");

    /// <summary>
    /// Depends on OcrFolder being initialized above it.
    /// </summary>
    public static string OcrTessdataFolder { get; } =
        Path.Combine(OcrFolder, "tessdata");

    public static string OcrLanguageManifestPath { get; } =
        Path.Combine(OcrFolder, "ocr-language-manifest.json");

    public static string ComponentsFolder { get; } =
        Path.Combine(LocalAppDataRoot, "components");

    public static string ComponentsCatalogFolder { get; } =
        Path.Combine(ComponentsFolder, "catalog");

    public static string ComponentsDownloadsFolder { get; } =
        Path.Combine(ComponentsFolder, "downloads");

    public static string DocumentCorrectionComponentsFolder { get; } =
        Path.Combine(ComponentsFolder, "document-correction");

    /// <summary>Per-user scratch root for the app; never fall back to a relative path.</summary>
    public static string TempRoot { get; } =
        Path.Combine(Path.GetTempPath(), "BraroFen");
}
