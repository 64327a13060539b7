using BraroFen.Models;

namespace BraroFen.Services;

/// <summary>
/// Lists the pinned OCR language packs with their local install state and installs or removes
/// them in the tessdata folder that the OCR engine reads.
/// </summary>
public interface IOcrLanguagePackService
{
    /// <summary>Raised whenever a pack's install state changes; subscribers list the packs again.</summary>
    event EventHandler? LanguagePacksChanged;

    string TessdataDirectory { get; }

    Task<IReadOnlyList<OcrLanguagePack>> GetLanguagePacksAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Downloads and verifies the pack and returns it as installed. On an installed pack this is a
    /// reinstall: the current file is replaced only by a verified one.
    /// </summary>
    Task<OcrLanguagePack> InstallAsync(
        string languageCode,
        IProgress<ProgressInfo>? progress = null,
        CancellationToken cancellationToken = default);

    Task<OcrLanguagePack> RemoveAsync(string languageCode, CancellationToken cancellationToken = default);
}
