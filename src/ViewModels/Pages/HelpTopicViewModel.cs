/*
 * Presents one help topic whose title, summary, paragraphs, badge and toggle text are looked up
 * through the localization service on every read, so no localized text is stored. Matches filters
 * topics by searching those texts and the raw search tags. IsExpanded drives which toggle text is
 * shown. After a language change, RefreshLocalization re-raises notifications so bound views read
 * the new strings.
 */
using System.Globalization;
using BraroFen.Services;

namespace BraroFen.ViewModels.Pages;

public sealed class HelpTopicViewModel : BaseViewModel
{
    private readonly ILocalizationService localizationService;
    private readonly string titleKey;
    private readonly string summaryKey;
    private readonly IReadOnlyList<string> paragraphKeys;
    private readonly IReadOnlyList<string> searchTags;
    private bool isExpanded;

    public HelpTopicViewModel(
        string id,
        string titleKey,
        string summaryKey,
        IReadOnlyList<string> paragraphKeys,
        IReadOnlyList<string> searchTags,
        ILocalizationService localizationService,
        bool isExpanded = false)
    {
        Id = id;
        this.titleKey = titleKey;
        this.summaryKey = summaryKey;
        this.paragraphKeys = paragraphKeys;
        this.searchTags = searchTags;
        this.localizationService = localizationService;
        this.isExpanded = isExpanded;
    }

    public string Id { get; }

    /// <summary>
    /// Each read goes back to the service, which is why RefreshLocalization only has to raise
    /// notifications and never reload anything.
    /// </summary>
    public string Title => localizationService.GetString(titleKey);

    public string Summary => localizationService.GetString(summaryKey);

    /// <summary>
    /// Compared by ordinal Id rather than by localized text, so the flag does not change with
    /// language and is left out of RefreshLocalization.
    /// </summary>
    public bool IsBeta => string.Equals(Id, "document-correction", StringComparison.Ordinal);

    public string BetaLabel => localizationService.GetString("Common.Beta");

    /// <summary>
    /// Builds a new array on every read, and Matches reads it once per search call.
    /// </summary>
    public IReadOnlyList<string> Paragraphs =>
        paragraphKeys.Select(localizationService.GetString).ToArray();

    public string ToggleText =>
        IsExpanded
            ? localizationService.GetString("Help.Guide.Topic.Hide")
            : localizationService.GetString("Help.Guide.Topic.Show");

    public bool IsExpanded
    {
        get => isExpanded;
        set
        {
            // ToggleText is derived from IsExpanded, so it is notified only when SetProperty
            // reports that the value actually changed.
            if (SetProperty(ref isExpanded, value))
            {
                OnPropertyChanged(nameof(ToggleText));
            }
        }
    }

    public bool Matches(string searchText)
    {
        // An empty or whitespace query matches every topic, so clearing the search shows all of
        // them.
        if (string.IsNullOrWhiteSpace(searchText))
        {
            return true;
        }

        var query = searchText.Trim();
        var compareInfo = localizationService.CurrentCompareInfo;

        // The search is culture-aware and ignores case and accents, so "cafe" matches "Café"; the
        // tags are matched as stored, without localization.
        return compareInfo.IndexOf(Title, query, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) >= 0
               || compareInfo.IndexOf(Summary, query, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) >= 0
               || Paragraphs.Any(paragraph =>
                   compareInfo.IndexOf(paragraph, query, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) >= 0)
               || searchTags.Any(tag =>
                   compareInfo.IndexOf(tag, query, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) >= 0);
    }

    public void RefreshLocalization()
    {
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(Summary));
        OnPropertyChanged(nameof(Paragraphs));
        OnPropertyChanged(nameof(ToggleText));
        OnPropertyChanged(nameof(BetaLabel));
    }
}
