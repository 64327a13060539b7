/*
 * Tests the About page's update check, the supporter list service and the private-info sanitizer
 * without reaching outside hosts. The update check uses an in-process handler that records the
 * requested address and answers with a fixed status and body. A localization folder holds only the
 * three status texts, so the outcome is compared as a plain word. The supporter test serves the
 * list from a local server, then shuts the server down so the next call must fall back to the
 * cache.
 */
using System.Net;
using BraroFen.ViewModels.Pages;

namespace BraroFen.Tests;

public sealed class UpdateAndSupportTests
{
    /// <summary>
    /// Fixes the distribution channel to Installer for the release-target resolver.
    /// </summary>
    private sealed class InstallerChannel : IAppDistributionChannelProvider
    {
        public AppDistributionChannel CurrentChannel => AppDistributionChannel.Installer;
    }

    /// <summary>Answers every request in-process with one status and body, and records the address asked for.</summary>
    private sealed class ManifestHandler(HttpStatusCode status, Func<string> body) : HttpMessageHandler
    {
        public Uri? RequestedUri { get; private set; }

        /// <summary>
        /// The body is produced at request time through the delegate, which lets the CURRENT case
        /// read the view model's version once it exists.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            RequestedUri = request.RequestUri;
            return Task.FromResult(new HttpResponseMessage(status) { Content = new StringContent(body()) });
        }
    }

    /// <summary>
    /// Cases are a far newer version, the running version, malformed JSON, a non-numeric version
    /// and a server error. Only the first two must allow opening the release.
    /// </summary>
    [Theory]
    [InlineData(200, "{\"version\":\"v999.0\"}", "available")]
    [InlineData(200, "CURRENT", "up to date")]
    [InlineData(200, "{ not json", "unavailable")]
    [InlineData(200, "{\"version\":\"soon\"}", "unavailable")]
    [InlineData(500, "{\"version\":\"999.0\"}", "unavailable")]
    public async Task AboutPageUpdateCheckReportsTheManifestAgainstTheRunningVersion(int status, string body, string expected)
    {
        using var folder = new TestFolder();
        File.WriteAllText(folder.File("en.json"), """
            {"About.Update.Status.Available":"available","About.Update.Status.UpToDate":"up to date","About.Update.Status.Unavailable":"unavailable"}
            """);
        // The test assembly stands in for the program's, whose WPF assembly attributes cannot load here.
        var metadataAssembly = typeof(UpdateAndSupportTests).Assembly;
        AboutPageViewModel? about = null;
        // "CURRENT" stands for the running version itself, with its "+build" suffix if it has one.
        var handler = new ManifestHandler((HttpStatusCode)status, () => body == "CURRENT" ? $"{{\"version\":\"{about!.CurrentVersionText}\"}}" : body);
        about = new AboutPageViewModel(
            new JsonLocalizationService(localizationDirectory: folder.Path),
            new JsonSettingsService(settingsFilePath: folder.File("settings.json")),
            new HttpUpdateService(new HttpClient(handler)),
            metadataAssembly,
            new UpdateReleaseTargetResolver(new InstallerChannel(), metadataAssembly));

        await about.CheckForUpdatesCommand.ExecuteAsync(null);

        // The request must go to the same address the page displays.
        Assert.Equal(about.UpdateManifestUrlText, handler.RequestedUri?.ToString());
        Assert.Equal(expected, about.UpdateStatusText);
        Assert.Equal(expected != "unavailable", about.CanOpenRelease);
    }

    [Fact]
    public async Task SupportersComeFromTheServerThenFromTheCacheWhenItIsDown()
    {
        using var folder = new TestFolder();
        // One name has surrounding spaces and one entry is empty; the expected list is trimmed
        // with the empty entry dropped.
        using var server = new LocalFileServer(new() { ["/supporters.json"] = "{\"supporters\":[\" Ada \",\"\",\"Grace\"]}"u8.ToArray() });
        var url = server.BaseUrl + "supporters.json";

        var fromServer = await new HttpSupporterService(supportersUrl: url, cacheFilePath: folder.File("cache.json")).GetSupportersAsync();
        // Disposing the server makes the second fetch fail, so its result must come from the cache
        // file the first call wrote.
        server.Dispose();
        var fromCache = await new HttpSupporterService(supportersUrl: url, cacheFilePath: folder.File("cache.json")).GetSupportersAsync();
        // With the server down and a cache path that was never written, the result is an empty
        // list rather than an error.
        var withoutCache = await new HttpSupporterService(supportersUrl: url, cacheFilePath: folder.File("none.json")).GetSupportersAsync();

        Assert.Equal(["Ada", "Grace"], fromServer);
        Assert.Equal(["Ada", "Grace"], fromCache);
        Assert.Empty(withoutCache);
    }

    [Fact]
    public void PrivateInfoSanitizerRemovesWholeUserPathsAnywhereInTheText()
    {
        // Both a Linux home path and a macOS user path are replaced whole, file name included,
        // while the surrounding text and the newline stay.
        var clean = BraroFen.Core.Security.PrivateInfoSanitizer.RemovePrivateInfo(
            "Failed to open /home/alice/Documents/tax.pdf\nsaved to /Users/bob/out.pdf");

        Assert.Equal("Failed to open [removed]\nsaved to [removed]", clean);
    }
}
