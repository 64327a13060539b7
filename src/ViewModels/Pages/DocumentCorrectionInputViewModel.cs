/*
 * Holds one candidate input document for correction, with its path, size, page count, validation
 * result, hash and duplicate flag fixed at construction. The only mutable state is the selection
 * flag. Status and details text are resolved through localization on each read, and
 * RefreshLocalization renotifies them after a language change.
 */
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using BraroFen.Services;

namespace BraroFen.ViewModels.Pages;

public sealed partial class DocumentCorrectionInputViewModel : BaseViewModel
{
    private readonly ILocalizationService localizationService;

    public Guid Id { get; } = Guid.NewGuid();

    public DocumentCorrectionInputViewModel(
        string path,
        long fileSize,
        int pageCount,
        bool isValid,
        string validationMessageKey,
        string sha256,
        bool isDuplicate,
        ILocalizationService localizationService)
    {
        Path = path;
        FileSize = fileSize;
        // A negative page count is clamped to zero.
        PageCount = Math.Max(0, pageCount);
        IsValid = isValid;
        ValidationMessageKey = validationMessageKey;
        Sha256 = sha256;
        IsDuplicate = isDuplicate;
        this.localizationService = localizationService;
    }

    public string Path { get; }

    public string DisplayName => System.IO.Path.GetFileName(Path);

    public long FileSize { get; }

    public int PageCount { get; }

    public bool IsValid { get; }

    public string ValidationMessageKey { get; }

    public string Sha256 { get; }

    public bool IsDuplicate { get; }

    /// <summary>
    /// The duplicate message takes precedence over the validation message, even for a valid file.
    /// </summary>
    public string StatusText => IsDuplicate
        ? localizationService.GetString("DocumentCorrection.Input.Duplicate")
        : localizationService.GetString(ValidationMessageKey);

    public string DetailsText => localizationService.Format(
        "DocumentCorrection.Input.Details",
        FormatFileSize(FileSize),
        PageCount);

    /// <summary>
    /// The toolkit source generator creates a public IsSelected property with change notification,
    /// which is why the class is partial.
    /// </summary>
    [ObservableProperty]
    private bool isSelected;

    public void RefreshLocalization()
    {
        OnPropertyChanged(nameof(StatusText));
        OnPropertyChanged(nameof(DetailsText));
    }

    /// <summary>
    /// Uses 1024-based units with at most one decimal, so 500 gives "500 B", 1536 gives "1.5 KB"
    /// and 3145728 gives "3 MB".
    /// </summary>
    private static string FormatFileSize(long bytes)
    {
        if (bytes < 1024)
        {
            // Negative sizes also land here and print as "0 B".
            return $"{Math.Max(0, bytes)} B";
        }

        var kilobytes = bytes / 1024d;
        if (kilobytes < 1024)
        {
            return $"{kilobytes:0.#} KB";
        }

        // MB is the largest unit, so very large files show a big MB figure.
        return $"{kilobytes / 1024d:0.#} MB";
    }
}
