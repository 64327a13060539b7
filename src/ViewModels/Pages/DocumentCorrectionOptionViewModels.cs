/*
 * Pairs an appearance or output-format value with localization keys so a list can show translated
 * text. The text is looked up on every read and never stored, so nothing is cached. After a
 * language switch, the owner must call RefreshLocalization on each item so bindings read the
 * properties again.
 */
using BraroFen.Models;
using BraroFen.Services;

namespace BraroFen.ViewModels.Pages;

public sealed class DocumentCorrectionAppearanceOptionViewModel : BaseViewModel
{
    private readonly ILocalizationService _localizationService;
    private readonly string _labelKey;

    public DocumentCorrectionAppearanceOptionViewModel(
        DocumentCorrectionAppearance value,
        string labelKey,
        ILocalizationService localizationService)
    {
        Value = value;
        _labelKey = labelKey;
        _localizationService = localizationService;
    }

    public DocumentCorrectionAppearance Value { get; }

    /// <summary>
    /// Resolved from the key on each get, so it always matches the service's current language.
    /// </summary>
    public string Label => _localizationService.GetString(_labelKey);

    public void RefreshLocalization()
    {
        // Only raises the change notification; the new text comes from the next read of Label.
        OnPropertyChanged(nameof(Label));
    }

    public override string ToString()
    {
        return Label;
    }
}

public sealed class DocumentCorrectionOutputFormatOptionViewModel : BaseViewModel
{
    private readonly ILocalizationService _localizationService;
    private readonly string _labelKey;
    private readonly string _descriptionKey;

    public DocumentCorrectionOutputFormatOptionViewModel(
        DocumentCorrectionOutputFormat value,
        string labelKey,
        string descriptionKey,
        ILocalizationService localizationService)
    {
        Value = value;
        _labelKey = labelKey;
        _descriptionKey = descriptionKey;
        _localizationService = localizationService;
    }

    public DocumentCorrectionOutputFormat Value { get; }

    public string Label => _localizationService.GetString(_labelKey);

    /// <summary>
    /// Uses its own key, independent of the label key.
    /// </summary>
    public string Description => _localizationService.GetString(_descriptionKey);

    public void RefreshLocalization()
    {
        OnPropertyChanged(nameof(Label));
        // Both properties need notifying; omitting this would leave the description in the old
        // language.
        OnPropertyChanged(nameof(Description));
    }

    public override string ToString()
    {
        return Label;
    }
}
