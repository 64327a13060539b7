/*
 * Wraps one imported file item for display. Identity and validity are passed through from the item
 * unchanged, while the status, page-count and size texts are built on each read.
 * RefreshLocalization re-raises notifications for those texts after a language change.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using BraroFen.Models;
using BraroFen.Services;

namespace BraroFen.ViewModels.Pages;

public sealed partial class ImportedFileViewModel : BaseViewModel
{
    private readonly ILocalizationService localizationService;
    /// <summary>
    /// The toolkit generates an IsSelected property with change notification from this field.
    /// </summary>
    [ObservableProperty]
    private bool isSelected;

    public ImportedFileViewModel(ImportedFileItem item, ILocalizationService localizationService)
    {
        Item = item;
        this.localizationService = localizationService;
    }

    public ImportedFileItem Item { get; }
    public Guid Id => Item.Id;
    public string Path => Item.Path;
    public string DisplayName => Item.DisplayName;
    public bool IsValid => Item.IsValid;

    public string StatusText => localizationService.GetString(Item.ValidationMessageKey);

    public string PageCountText =>
        Item.PageCount.HasValue
            ? localizationService.Format("Import.File.PageCount", Item.PageCount.Value)
            : localizationService.GetString("Import.File.PageCountUnknown");

    /// <summary>
    /// A size of zero or less is shown as unknown rather than "0 B".
    /// </summary>
    public string FileSizeText =>
        Item.FileSize > 0
            ? FormatFileSize(Item.FileSize)
            : localizationService.GetString("Import.File.SizeUnknown");

    public void RefreshLocalization()
    {
        OnPropertyChanged(nameof(StatusText));
        OnPropertyChanged(nameof(PageCountText));
        OnPropertyChanged(nameof(FileSizeText));
    }

    /// <summary>
    /// Uses steps of 1024 with at most one decimal in the current culture: 1023 gives "1023 B",
    /// 1536 gives "1.5 KB", and sizes of 1024 MB or more stay in MB, so 2 GiB gives "2048 MB".
    /// </summary>
    private static string FormatFileSize(long bytes)
    {
        if (bytes < 1024)
        {
            return $"{bytes} B";
        }

        var kb = bytes / 1024d;
        if (kb < 1024)
        {
            return $"{kb:0.#} KB";
        }

        var mb = kb / 1024d;
        return $"{mb:0.#} MB";
    }
}
