/*
 * View model for one selectable split mode. It pairs the mode and a recommended flag with
 * localized label, description and badge text, which are looked up again on every read.
 */
using BraroFen.Models;
using BraroFen.Services;

namespace BraroFen.ViewModels.Pages;

public sealed class SplitModeOptionViewModel : BaseViewModel
{
    private readonly ILocalizationService localizationService;
    private readonly string labelKey;
    private readonly string descriptionKey;

    public SplitModeOptionViewModel(
        PdfSplitMode mode,
        string labelKey,
        string descriptionKey,
        bool isRecommended,
        ILocalizationService localizationService)
    {
        Mode = mode;
        this.labelKey = labelKey;
        this.descriptionKey = descriptionKey;
        IsRecommended = isRecommended;
        this.localizationService = localizationService;
    }

    public PdfSplitMode Mode { get; }

    public string Label => localizationService.GetString(labelKey);

    public string Description => localizationService.GetString(descriptionKey);

    public bool IsRecommended { get; }

    public string RecommendedBadge => localizationService.GetString("Split.Mode.Recommended");

    /// <summary>
    /// These text properties are computed from the localization service rather than stored, so
    /// after a language change this raises change notifications for all three to make bindings read
    /// them again.
    /// </summary>
    public void RefreshLocalization()
    {
        OnPropertyChanged(nameof(Label));
        OnPropertyChanged(nameof(Description));
        OnPropertyChanged(nameof(RecommendedBadge));
    }
}
