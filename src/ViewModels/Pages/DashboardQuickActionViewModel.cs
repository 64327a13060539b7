/*
 * Models one dashboard quick-action tile, with fixed navigation data and flags set at construction
 * and display text looked up through the localization service on every read. Title and description
 * can fall back to a second key when the primary key yields blank text. After the language
 * changes, RefreshLocalization raises change notices so bound views read the derived strings
 * again.
 */
using BraroFen.Services;

namespace BraroFen.ViewModels.Pages;

public sealed class DashboardQuickActionViewModel : BaseViewModel
{
    private readonly ILocalizationService localizationService;
    private readonly string titleKey;
    private readonly string descriptionKey;
    private readonly string? fallbackTitleKey;
    private readonly string? fallbackDescriptionKey;

    public DashboardQuickActionViewModel(
        string navigationKey,
        string glyph,
        string titleKey,
        string descriptionKey,
        ILocalizationService localizationService,
        bool isBeginnerPrimary = false,
        int? maximumTransferPathCount = null,
        string? fallbackTitleKey = null,
        string? fallbackDescriptionKey = null,
        bool isBeta = false)
    {
        NavigationKey = navigationKey;
        Glyph = glyph;
        this.titleKey = titleKey;
        this.descriptionKey = descriptionKey;
        this.fallbackTitleKey = fallbackTitleKey;
        this.fallbackDescriptionKey = fallbackDescriptionKey;
        this.localizationService = localizationService;
        IsBeginnerPrimary = isBeginnerPrimary;
        MaximumTransferPathCount = maximumTransferPathCount;
        IsBeta = isBeta;
    }

    public string NavigationKey { get; }

    public string Glyph { get; }

    public bool IsBeginnerPrimary { get; }

    public int? MaximumTransferPathCount { get; }

    public bool IsBeta { get; }

    /// <summary>
    /// Title and Description are computed on each get rather than stored, so they only reach the
    /// view again when a property-changed notice is raised.
    /// </summary>
    public string Title => GetLocalizedText(titleKey, fallbackTitleKey);

    public string Description => GetLocalizedText(descriptionKey, fallbackDescriptionKey);

    public string BetaLabel
    {
        get
        {
            var label = localizationService.GetString("Common.Beta");
            // A missing or whitespace-only "Common.Beta" entry shows the literal beta character
            // instead.
            return string.IsNullOrWhiteSpace(label)
                ? "β"
                : label;
        }
    }

    /// <summary>
    /// For example, title "Scan" with label "Beta" gives "Scan, Beta", while a non-beta action uses
    /// the title alone.
    /// </summary>
    public string AutomationName => IsBeta ? $"{Title}, {BetaLabel}" : Title;

    public void RefreshLocalization()
    {
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(Description));
        OnPropertyChanged(nameof(BetaLabel));
        // AutomationName is derived from Title and BetaLabel, so it must be renotified too or it
        // keeps stale text.
        OnPropertyChanged(nameof(AutomationName));
    }

    private string GetLocalizedText(string key, string? fallbackKey)
    {
        var text = localizationService.GetString(key);
        // The fallback is used only when the primary text is blank and a non-blank fallback key
        // exists; otherwise the primary text is returned even if it is blank.
        return string.IsNullOrWhiteSpace(text) && !string.IsNullOrWhiteSpace(fallbackKey)
            ? localizationService.GetString(fallbackKey!)
            : text;
    }
}
