/*
 * Wraps one input file record for display. The kind, page count, size and status texts are read
 * from the item and passed through the localization service each time they are read. IsSelected is
 * the only state the row keeps itself. Because the texts are computed rather than stored, a
 * language switch needs RefreshLocalization so bindings read them again.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using BraroFen.Models;
using BraroFen.Services;

namespace BraroFen.ViewModels.Pages;

public sealed partial class OcrInputFileViewModel : BaseViewModel
{
    private readonly ILocalizationService localizationService;

    [ObservableProperty] private bool isSelected;

    public OcrInputFileViewModel(OcrInputFileItem item, ILocalizationService localizationService)
    {
        Item = item;
        this.localizationService = localizationService;
    }

    public OcrInputFileItem Item { get; }

    public string Path => Item.Path;

    public string DisplayName => Item.DisplayName;

    public bool IsValid => Item.IsValid;

    public string StatusText => localizationService.GetString(Item.ValidationMessageKey);

    public string KindText
    {
        get
        {
            // PDF is checked before image, so an item flagged as both shows as PDF. An item with
            // neither flag gets the unsupported text.
            if (Item.IsPdf)
            {
                return localizationService.GetString("Ocr.Input.Kind.Pdf");
            }

            return Item.IsImage
                ? localizationService.GetString("Ocr.Input.Kind.Image")
                : localizationService.GetString("Ocr.Input.Kind.Unsupported");
        }
    }

    /// <summary>
    /// A missing page count reuses the size-unknown text.
    /// </summary>
    public string PageCountText => Item.PageCount.HasValue
        ? localizationService.Format("Ocr.Input.PageCount", Item.PageCount.Value)
        : localizationService.GetString("Import.File.SizeUnknown");

    /// <summary>
    /// A size of zero or less shows the unknown text instead of "0 B".
    /// </summary>
    public string FileSizeText => Item.FileSize > 0
        ? FormatFileSize(Item.FileSize)
        : localizationService.GetString("Import.File.SizeUnknown");

    public void RefreshLocalization()
    {
        OnPropertyChanged(nameof(StatusText));
        OnPropertyChanged(nameof(KindText));
        OnPropertyChanged(nameof(PageCountText));
        OnPropertyChanged(nameof(FileSizeText));
    }

    /// <summary>
    /// Steps by 1024 with at most one decimal, formatted in the current thread culture. For
    /// example, 1536 bytes gives 1.5 KB.
    /// </summary>
    private static string FormatFileSize(long bytes)
    {
        if (bytes < 1024)
        {
            return $"{bytes} B";
        }

        double kilobytes = bytes / 1024d;
        if (kilobytes < 1024d)
        {
            return $"{kilobytes:0.#} KB";
        }

        return $"{kilobytes / 1024d:0.#} MB";
    }
}
