/*
 * Wraps an imported file for a smart recipe's input list. Path, name and validity pass straight
 * through from the item, while its validation message key and page count become localized text.
 * RefreshLocalization re-notifies the two localized properties after a language change.
 */
using BraroFen.Models;
using BraroFen.Services;

namespace BraroFen.ViewModels.Pages;

public sealed class SmartRecipeInputFileViewModel : BaseViewModel
{
    private readonly ILocalizationService localizationService;

    public SmartRecipeInputFileViewModel(ImportedFileItem item, ILocalizationService localizationService)
    {
        Item = item;
        this.localizationService = localizationService;
    }

    public ImportedFileItem Item { get; }

    public string Path => Item.Path;

    public string DisplayName => Item.DisplayName;

    public bool IsValid => Item.IsValid;

    public string StatusText => localizationService.GetString(Item.ValidationMessageKey);

    /// <summary>
    /// A known page count is formatted into the count text; a null count falls back to the
    /// unknown-count string.
    /// </summary>
    public string PageCountText => Item.PageCount is int pageCount
        ? localizationService.Format("Import.File.PageCount", pageCount)
        : localizationService.GetString("Import.File.PageCountUnknown");

    public void RefreshLocalization()
    {
        OnPropertyChanged(nameof(StatusText));
        OnPropertyChanged(nameof(PageCountText));
    }
}
