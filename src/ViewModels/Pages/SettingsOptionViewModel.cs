using BraroFen.Services;

namespace BraroFen.ViewModels.Pages;

/// <summary>
/// Represents one visible option in a settings selector.
/// </summary>
/// <typeparam name="T">The option value type.</typeparam>
public sealed class SettingsOptionViewModel<T> : BaseViewModel
{
    private readonly ILocalizationService localizationService;
    private readonly string labelKey;
    private readonly string? descriptionKey;

    /// <summary>
    /// Initializes a localized settings option.
    /// </summary>
    /// <param name="value">The preference value.</param>
    /// <param name="labelKey">The localization key used for the label.</param>
    /// <param name="localizationService">The localization service used by the UI.</param>
    /// <param name="descriptionKey">The optional localization key used for descriptive text.</param>
    public SettingsOptionViewModel(
        T value,
        string labelKey,
        ILocalizationService localizationService,
        string? descriptionKey = null)
    {
        Value = value;
        this.labelKey = labelKey;
        this.localizationService = localizationService;
        this.descriptionKey = descriptionKey;
    }

    /// <summary>
    /// Gets the preference value represented by this option.
    /// </summary>
    public T Value { get; }

    /// <summary>
    /// Gets the localized option label.
    /// </summary>
    public string Label => localizationService.GetString(labelKey);

    /// <summary>
    /// Gets optional localized descriptive text.
    /// </summary>
    public string Description => string.IsNullOrWhiteSpace(descriptionKey)
        ? string.Empty
        : localizationService.GetString(descriptionKey);

    /// <summary>
    /// Raises property-changed notifications for localized text.
    /// </summary>
    public void RefreshLocalization()
    {
        OnPropertyChanged(nameof(Label));
        OnPropertyChanged(nameof(Description));
    }
}
