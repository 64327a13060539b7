/*
 * Builds SettingsPageViewModel entirely inside a temporary folder: strings from a small en.json,
 * settings in settings.json, and OCR packs and the correction engine in subfolders. Edits to page
 * properties are saved in the background. Tests await PendingSaveTask and then reload through a
 * fresh JsonSettingsService to see what reached the disk. The search tests match the text of these
 * English strings.
 */
using BraroFen.ViewModels.Pages;

namespace BraroFen.Tests;

public sealed class SettingsPageTests
{
    /// <summary>
    /// Only these keys exist. Search and validation tests match on this text: "CPU" is a keyword of
    /// the parallel-jobs setting, and "Combine" is the title of the merge topic.
    /// </summary>
    private const string English = """
        {
          "Settings.NamingPattern.Invalid": "The pattern needs {name}.",
          "Settings.Overwrite.Title": "Replace existing files",
          "Settings.ParallelJobs.Keywords": "threads, CPU",
          "Help.Topic.Merge.Title": "Combine documents"
        }
        """;

    private static JsonLocalizationService Localization(TestFolder folder)
    {
        File.WriteAllText(folder.File("en.json"), English);
        return new JsonLocalizationService(localizationDirectory: folder.Path);
    }

    private static SettingsPageViewModel Page(TestFolder folder) => new(
        Localization(folder),
        new JsonSettingsService(settingsFilePath: folder.File("settings.json")),
        ocrLanguagePackService: new OcrLanguagePackService(tessdataDirectory: folder.File("tessdata"), manifestPath: folder.File("ocr.json")),
        documentCorrectionEnginePackageService: new DocumentCorrectionEnginePackageService(componentsDirectory: folder.File("components")),
        logger: NullAppLogger.Instance);

    private static Task<AppSettings> ReloadAsync(TestFolder folder) =>
        new JsonSettingsService(settingsFilePath: folder.File("settings.json")).LoadAsync();

    [Fact]
    public async Task EditsAreClampedAndSaved()
    {
        using var folder = new TestFolder();
        var page = Page(folder);

        // 99 is above the maximum and 1 is below the minimum, and both are expected clamped, on
        // the page itself as well as in the saved file.
        page.ParallelTaskLimit = 99;
        page.ThumbnailCacheLimitMb = 1;
        page.NamingPattern = "{name} v2";
        await page.PendingSaveTask;
        var saved = await ReloadAsync(folder);

        Assert.Equal(AppSettings.MaximumParallelTaskLimit, page.ParallelTaskLimit);
        Assert.Equal(AppSettings.MaximumParallelTaskLimit, saved.ParallelTaskLimit);
        Assert.Equal(AppSettings.MinimumThumbnailCacheLimitMb, saved.ThumbnailCacheLimitMb);
        Assert.Equal("{name} v2", saved.DefaultOutputNamingPattern);
    }

    [Fact]
    public async Task NamingPatternWithoutNameIsRefused()
    {
        using var folder = new TestFolder();
        var page = Page(folder);
        page.NamingPattern = "{name} kept";

        // A pattern without {name} is refused: the error text comes from en.json, and the last
        // valid "{name} kept" remains on disk.
        page.NamingPattern = "{date} only";
        await page.PendingSaveTask;

        Assert.Equal("The pattern needs {name}.", page.NamingPatternError);
        Assert.Equal("{name} kept", (await ReloadAsync(folder)).DefaultOutputNamingPattern);
    }

    /// <summary>
    /// "replace EXISTING" finds "Replace existing files" regardless of case, and "cpu" finds the
    /// keyword "CPU". Opening the result leaves one visible section and selects both the section
    /// and the setting.
    /// </summary>
    [Theory]
    [InlineData("replace EXISTING", "overwrite", "safety")]
    [InlineData("cpu", "parallel-jobs", "performance")]
    public void SearchFindsTargetsByTheirLocalizedTextAndOpensThem(string query, string targetKey, string sectionKey)
    {
        using var folder = new TestFolder();
        var page = Page(folder);

        page.SearchText = query;
        var result = Assert.Single(page.SearchResults);
        page.OpenSearchResultCommand.Execute(result);

        Assert.Equal(targetKey, result.TargetKey);
        Assert.Equal(sectionKey, Assert.Single(page.VisibleSections).Key);
        Assert.Equal(sectionKey, page.SelectedSection?.Key);
        Assert.Equal(targetKey, page.SelectedSettingTargetKey);
    }

    [Fact]
    public void HelpSearchFiltersTopics()
    {
        using var folder = new TestFolder();
        var help = new HelpPageViewModel(Localization(folder));

        help.SearchText = "combine";
        var found = Assert.Single(help.VisibleTopics);
        // A whitespace-only search counts as no search and shows every topic again.
        help.SearchText = " ";

        Assert.Equal("merge", found.Id);
        Assert.Equal(help.Topics.Count, help.VisibleTopics.Count);
    }
}
