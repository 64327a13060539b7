/*
 * Backs the Help page: one guide topic per tool and for the app as a whole, each with a title,
 * a summary and paragraphs read from the localization service. The search text filters the
 * visible topics through HelpTopicViewModel.Matches; an empty search shows them all. After a
 * language change, RefreshLocalization makes the view read every text again and filters anew.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BraroFen.Services;

namespace BraroFen.ViewModels.Pages;

public sealed partial class HelpPageViewModel : BaseViewModel
{
    /// <summary>
    /// Topic id and resource name; a topic's texts are "Help.Topic.{Name}.Title", ".Summary",
    /// ".Paragraph1" and ".Paragraph2".
    /// </summary>
    private static readonly (string Id, string Name)[] TopicDefinitions =
    [
        ("getting-started", "GettingStarted"),
        ("smart-recipes", "SmartRecipes"),
        ("merge", "Merge"),
        ("organize", "Organize"),
        ("split", "Split"),
        ("compress", "Compress"),
        ("convert", "Convert"),
        ("document-correction", "DocumentCorrection"),
        ("ocr", "Ocr"),
        ("sign-watermark", "SignWatermark"),
        ("protect-clean", "ProtectClean"),
        ("batch-queue", "BatchQueue"),
        ("settings", "Settings"),
        ("privacy", "Privacy"),
        ("troubleshooting", "Troubleshooting")
    ];

    private readonly ILocalizationService localizationService;

    [ObservableProperty]
    private string searchText = string.Empty;

    public HelpPageViewModel(ILocalizationService localizationService)
    {
        this.localizationService = localizationService;
        Topics = TopicDefinitions
            .Select(topic => new HelpTopicViewModel(
                topic.Id,
                $"Help.Topic.{topic.Name}.Title",
                $"Help.Topic.{topic.Name}.Summary",
                [$"Help.Topic.{topic.Name}.Paragraph1", $"Help.Topic.{topic.Name}.Paragraph2"],
                [topic.Id.Replace('-', ' ')],
                localizationService,
                isExpanded: topic.Id == "getting-started"))
            .ToArray();
        VisibleTopics = new ObservableCollection<HelpTopicViewModel>(Topics);
    }

    public IReadOnlyList<HelpTopicViewModel> Topics { get; }

    public ObservableCollection<HelpTopicViewModel> VisibleTopics { get; }

    public string Title => localizationService.GetString("Help.Title");

    public string Description => localizationService.GetString("Help.Description");

    public string SearchPlaceholder => localizationService.GetString("Help.Search.Placeholder");

    public string NoResultsText => localizationService.GetString("Help.Search.NoResults");

    public bool HasNoResults => VisibleTopics.Count == 0;

    [RelayCommand]
    private void ClearSearch() => SearchText = string.Empty;

    [RelayCommand]
    private static void ToggleTopic(HelpTopicViewModel? topic)
    {
        if (topic is not null)
        {
            topic.IsExpanded = !topic.IsExpanded;
        }
    }

    public void RefreshLocalization()
    {
        foreach (var topic in Topics)
        {
            topic.RefreshLocalization();
        }

        ApplySearch();
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(Description));
        OnPropertyChanged(nameof(SearchPlaceholder));
        OnPropertyChanged(nameof(NoResultsText));
    }

    partial void OnSearchTextChanged(string value) => ApplySearch();

    private void ApplySearch()
    {
        VisibleTopics.Clear();
        foreach (var topic in Topics.Where(topic => topic.Matches(SearchText)))
        {
            VisibleTopics.Add(topic);
        }

        OnPropertyChanged(nameof(HasNoResults));
    }
}
