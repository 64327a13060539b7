/*
 * Describes one selectable output type. The value and enabled flag are fixed when it is built. The
 * label and description are looked up by resource key each time they are read, so
 * RefreshLocalization must run after a language switch for bindings to update.
 */
using BraroFen.Models;
using BraroFen.Services;

namespace BraroFen.ViewModels.Pages;

public sealed class OcrOutputTypeOptionViewModel : BaseViewModel
{
    /// <summary>
    /// Keys are stored rather than texts so the strings follow the current language.
    /// </summary>
    private readonly string labelKey;
    private readonly string descriptionKey;
    private readonly ILocalizationService localizationService;

    public OcrOutputTypeOptionViewModel(
        OcrOutputType value,
        string labelKey,
        string descriptionKey,
        bool isEnabled,
        ILocalizationService localizationService)
    {
        Value = value;
        this.labelKey = labelKey;
        this.descriptionKey = descriptionKey;
        IsEnabled = isEnabled;
        this.localizationService = localizationService;
    }

    public OcrOutputType Value { get; }

    public bool IsEnabled { get; }

    public string Label => localizationService.GetString(labelKey);

    public string Description => localizationService.GetString(descriptionKey);

    public void RefreshLocalization()
    {
        OnPropertyChanged(nameof(Label));
        OnPropertyChanged(nameof(Description));
    }

    public override string ToString()
    {
        return Label;
    }
}
