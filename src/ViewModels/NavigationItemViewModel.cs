/*
 * Represents one navigation entry. Its keys are fixed at construction, and its title, group and
 * tooltip hold raw keys until ApplyLocalization replaces them with strings from the localization
 * service. The destination page is built lazily the first time Page is read, and CreatedPage
 * reports it without forcing creation. Pinning sets IsPinned, which moves GroupTitle between the
 * favourites title and the base group title cached by the last localization pass, then raises
 * PinnedChanged. Both cached group titles stay empty until ApplyLocalization has run once.
 */
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BraroFen.Services;

namespace BraroFen.ViewModels;

public sealed partial class NavigationItemViewModel : ObservableObject
{
    /// <summary>
    /// ExecutionAndPublication runs the factory at most once, even when several threads read Page
    /// at the same moment.
    /// </summary>
    private readonly Lazy<BaseViewModel> page;
    [NotifyPropertyChangedFor(nameof(AutomationName))]
    [ObservableProperty]
    [NotNull]
    private string? title;
    [ObservableProperty]
    [NotNull]
    private string? groupTitle;
    [ObservableProperty]
    [NotNull]
    private string? toolTip;
    /// <summary>
    /// Changing this re-queries PinCommand, whose CanExecute reads only CanPin.
    /// </summary>
    [NotifyCanExecuteChangedFor(nameof(PinCommand))]
    [ObservableProperty]
    private bool canPin;
    [NotifyCanExecuteChangedFor(nameof(PinCommand))]
    [ObservableProperty]
    private bool isPinned;
    /// <summary>
    /// These are cached here so OnIsPinnedChanged can swap the group title without a localization
    /// service; they stay empty until ApplyLocalization runs.
    /// </summary>
    private string localizedBaseGroupTitle = string.Empty;
    private string localizedFavoritesGroupTitle = string.Empty;

    public NavigationItemViewModel(string key, string titleKey, string glyph, Func<BaseViewModel> pageFactory, string groupTitleKey = "Navigation.Group.Tools", bool isBeta = false)
    {
        ArgumentNullException.ThrowIfNull(pageFactory);

        Key = key;
        TitleKey = titleKey;
        title = titleKey;
        Glyph = glyph;
        IsBeta = isBeta;
        // This unlocalized label is used until ApplyLocalization resolves the real one; non-beta
        // entries keep an empty label.
        betaLabel = isBeta ? "β" : string.Empty;
        page = new Lazy<BaseViewModel>(pageFactory, System.Threading.LazyThreadSafetyMode.ExecutionAndPublication);
        GroupTitleKey = groupTitleKey;
        groupTitle = groupTitleKey;
        ToolTipKey = GetDefaultToolTipKey(key, titleKey);
        toolTip = titleKey;
    }

    public string Key { get; }
    public string TitleKey { get; }
    public string Glyph { get; }
    public bool IsBeta { get; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AutomationName))]
    [NotNull]
    private string? betaLabel = string.Empty;

    /// <summary>
    /// For example, title "Merge" with beta label "β" gives "Merge, β"; a non-beta entry, or one
    /// with a blank label, gives the title alone.
    /// </summary>
    public string AutomationName => IsBeta && !string.IsNullOrWhiteSpace(BetaLabel)
        ? Title + ", " + BetaLabel
        : Title;
    public BaseViewModel Page => page.Value;
    public BaseViewModel? CreatedPage => page.IsValueCreated ? page.Value : null;
    public string GroupTitleKey { get; }
    public string ToolTipKey { get; }
    [ObservableProperty]
    [NotNull]
    private string? pinLabel = string.Empty;
    [ObservableProperty]
    [NotNull]
    private string? unpinLabel = string.Empty;

    public event EventHandler? PinnedChanged;

    public void ApplyLocalization(ILocalizationService localizationService)
    {
        var localizedTitle = localizationService.GetString(TitleKey);
        var localizedBetaLabel = IsBeta ? ResolveBetaLabel(localizationService) : string.Empty;
        var localizedToolTip = localizationService.GetString(ToolTipKey);
        Title = localizedTitle;
        localizedBaseGroupTitle = localizationService.GetString(GroupTitleKey);
        localizedFavoritesGroupTitle = localizationService.GetString("Navigation.Group.Favorites");
        // The group is chosen from the current pin state, so re-localizing a pinned entry keeps it
        // under favourites.
        GroupTitle = IsPinned ? localizedFavoritesGroupTitle : localizedBaseGroupTitle;
        BetaLabel = localizedBetaLabel;
        // The tooltip is built from the localized title plus the first sentence of the localized
        // description.
        ToolTip = BuildToolTip(localizedTitle, localizedToolTip);
        PinLabel = localizationService.GetString("Navigation.Action.Pin");
        UnpinLabel = localizationService.GetString("Navigation.Action.Unpin");
    }

    /// <summary>
    /// The generated setter calls this only when the value actually changes, so PinnedChanged fires
    /// once per real change.
    /// </summary>
    partial void OnIsPinnedChanged(bool value)
    {
        GroupTitle = value ? localizedFavoritesGroupTitle : localizedBaseGroupTitle;
        PinnedChanged?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand(CanExecute = nameof(CanPin))]
    private void Pin() => IsPinned = true;

    [RelayCommand]
    private void Unpin() => IsPinned = false;

    /// <summary>
    /// A blank title gives an empty tooltip, whatever the description holds.
    /// </summary>
    private static string BuildToolTip(string title, string description)
    {
        if (string.IsNullOrWhiteSpace(title))
        {
            return string.Empty;
        }

        // When ToolTipKey fell back to the title key, both strings come from the same key; this
        // check keeps the title from being shown twice.
        if (string.IsNullOrWhiteSpace(description) || string.Equals(title, description, StringComparison.Ordinal))
        {
            return title;
        }

        var summary = GetSummarySentence(description);
        return string.IsNullOrWhiteSpace(summary)
            ? title
            : title + Environment.NewLine + summary;
    }

    private static string GetSummarySentence(string description)
    {
        var normalized = description.Replace('\r', ' ').Replace('\n', ' ').Trim();
        if (normalized.Length == 0)
        {
            return string.Empty;
        }

        // The first '.', '!' or '?' ends the summary; for example, "Join files. Keeps order."
        // gives "Join files.". A mark at index 0 is ignored and falls through to the length rule.
        var sentenceEnd = normalized.IndexOfAny(['.', '!', '?']);
        if (sentenceEnd > 0)
        {
            return normalized[..(sentenceEnd + 1)].Trim();
        }

        // With no sentence end, text of up to 110 characters is kept whole; longer text is cut to
        // its first 109 characters, trailing spaces removed, and "..." added.
        return normalized.Length <= 110
            ? normalized
            : normalized[..109].TrimEnd() + "...";
    }

    /// <summary>
    /// Known navigation keys map to page description keys; any other key reuses the title key,
    /// which leaves the tooltip as the title alone.
    /// </summary>
    private static string GetDefaultToolTipKey(string key, string titleKey) => key switch
    {
        "dashboard" => "Page.Dashboard.Description",
        "smart-recipes" => "Page.SmartRecipes.Description",
        "merge" => "Page.Merge.Description",
        "organize" => "Page.Organize.Description",
        "split" => "Page.Split.Description",
        "compress" => "Page.Compress.Description",
        "convert" => "Page.Convert.Description",
        "document-correction" => "Page.DocumentCorrection.Description",
        "ocr" => "Page.OCR.Description",
        "sign-watermark" => "Page.SignWatermark.Description",
        "protect-clean" => "Page.ProtectClean.Description",
        "batch-queue" => "Page.BatchQueue.Description",
        "settings" => "Page.Settings.Description",
        _ => titleKey
    };

    /// <summary>
    /// A blank resource falls back to "β", so a beta entry always shows some label.
    /// </summary>
    private static string ResolveBetaLabel(ILocalizationService localizationService)
    {
        var value = localizationService.GetString("Common.Beta");
        return string.IsNullOrWhiteSpace(value) ? "β" : value;
    }
}
