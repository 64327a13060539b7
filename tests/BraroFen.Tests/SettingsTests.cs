/*
 * Round-trips AppSettings through JsonSettingsService on a file in a temporary folder. Saved
 * values come back unchanged, except that a ParallelTaskLimit of 99 comes back clamped to the
 * maximum. A file that is not valid JSON loads as defaults.
 */
namespace BraroFen.Tests;

public sealed class SettingsTests
{
    [Fact]
    public async Task SavedSettingsLoadBackAndOutOfRangeValuesAreClamped()
    {
        using var folder = new TestFolder();
        var path = folder.File("settings.json");
        var writer = new JsonSettingsService(settingsFilePath: path);
        var settings = AppSettings.CreateDefault();
        settings.DefaultOutputNamingPattern = "{name} copy";
        settings.DefaultOverwriteBehavior = OverwriteBehavior.AutoRename;
        settings.ParallelTaskLimit = 99;
        await writer.SaveAsync(settings);

        var loaded = await new JsonSettingsService(settingsFilePath: path).LoadAsync();

        Assert.Equal("{name} copy", loaded.DefaultOutputNamingPattern);
        Assert.Equal(AppSettings.MaximumParallelTaskLimit, loaded.ParallelTaskLimit);
    }

    [Fact]
    public async Task UnreadableSettingsFileFallsBackToDefaults()
    {
        using var folder = new TestFolder();
        var path = folder.File("settings.json");
        // The text is not valid JSON, and LoadAsync is expected to return defaults here rather
        // than throw.
        await File.WriteAllTextAsync(path, "{ not json");

        var loaded = await new JsonSettingsService(settingsFilePath: path).LoadAsync();

        Assert.Equal(AppSettings.DefaultNamingPattern, loaded.DefaultOutputNamingPattern);
    }
}
