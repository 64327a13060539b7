/*
 * Tests the OCR language pack service against files served by LocalFileServer. CreateService
 * builds a catalog whose size and SHA-256 for each language come from the given bytes, with a
 * primary source under /a and a fallback under /b, so each test decides which source holds the
 * right bytes. State persists to a manifest file in the temporary folder, which a second service
 * over the same folder reads back.
 */
using System.Security.Cryptography;

namespace BraroFen.Tests;

public sealed class OcrLanguagePackTests
{
    /// <summary>
    /// The primary serves bytes of the right size but the wrong hash, so the install can only
    /// succeed through the fallback. A fresh service over the same files must then report the pack
    /// installed.
    /// </summary>
    [Fact]
    public async Task InstallsPackFromFallbackSourceWhenPrimaryHasWrongFileAndPersistsState()
    {
        using var folder = new TestFolder();
        var good = RandomNumberGenerator.GetBytes(4096);
        var wrong = RandomNumberGenerator.GetBytes(4096);
        using var server = new LocalFileServer(new() { ["/a/eng.traineddata"] = wrong, ["/b/eng.traineddata"] = good });
        var service = CreateService(folder, server, ("eng", good));
        var changes = 0;
        service.LanguagePacksChanged += (_, _) => changes++;

        var installed = await service.InstallAsync("eng");

        Assert.True(installed.IsInstalled);
        Assert.Equal(good, await File.ReadAllBytesAsync(Path.Combine(service.TessdataDirectory, "eng.traineddata")));
        Assert.True(changes > 0);
        var reloaded = Assert.Single(await CreateService(folder, server, ("eng", good)).GetLanguagePacksAsync());
        Assert.Equal(OcrLanguageInstallState.Installed, reloaded.InstallState);
    }

    /// <summary>
    /// Both sources serve the same wrong bytes, so there is one failure per source, no file is left
    /// in tessdata, and the pack ends Failed.
    /// </summary>
    [Fact]
    public async Task FileMatchingNeitherSourceHashIsRefusedAndNothingInstalled()
    {
        using var folder = new TestFolder();
        var expected = RandomNumberGenerator.GetBytes(4096);
        var served = RandomNumberGenerator.GetBytes(4096);
        using var server = new LocalFileServer(new() { ["/a/eng.traineddata"] = served, ["/b/eng.traineddata"] = served });
        var service = CreateService(folder, server, ("eng", expected));

        var error = await Assert.ThrowsAsync<VerifiedAssetDownloadException>(() => service.InstallAsync("eng"));

        Assert.Equal(2, error.Failures.Count);
        Assert.False(File.Exists(Path.Combine(service.TessdataDirectory, "eng.traineddata")));
        Assert.Equal(OcrLanguageInstallState.Failed, Assert.Single(await service.GetLanguagePacksAsync()).InstallState);
    }

    [Fact]
    public async Task RemoveDeletesInstalledPack()
    {
        using var folder = new TestFolder();
        var good = RandomNumberGenerator.GetBytes(2048);
        // Only the primary path is served, so this install needs no fallback.
        using var server = new LocalFileServer(new() { ["/a/eng.traineddata"] = good });
        var service = CreateService(folder, server, ("eng", good));
        await service.InstallAsync("eng");

        var removed = await service.RemoveAsync("eng");

        Assert.False(removed.IsInstalled);
        Assert.False(File.Exists(Path.Combine(service.TessdataDirectory, "eng.traineddata")));
        Assert.Equal(OcrLanguageInstallState.NotInstalled, Assert.Single(await service.GetLanguagePacksAsync()).InstallState);
    }

    /// <summary>
    /// eng is installed first, deu exists only at the fallback path, and fra has no file at either
    /// path. The bulk install should therefore count eng and deu as ready and report fra alone as
    /// failed.
    /// </summary>
    [Fact]
    public async Task InstallMissingCountsReadyAndFailedLanguages()
    {
        using var folder = new TestFolder();
        var eng = RandomNumberGenerator.GetBytes(1024);
        var deu = RandomNumberGenerator.GetBytes(1024);
        using var server = new LocalFileServer(new() { ["/a/eng.traineddata"] = eng, ["/b/deu.traineddata"] = deu });
        var service = CreateService(folder, server, ("eng", eng), ("deu", deu), ("fra", eng));
        await service.InstallAsync("eng");

        var result = await OcrBulkLanguageDownloadCoordinator.InstallMissingAsync(service);

        Assert.Equal(2, result.ReadyCount);
        Assert.Equal(["fra"], result.FailedLanguageCodes);
    }

    private static OcrLanguagePackService CreateService(TestFolder folder, LocalFileServer server, params (string Code, byte[] File)[] languages)
    {
        // Both URLs use the language code as the file name, for example the base URL followed by
        // a/eng.traineddata.
        string Url(string source, string code) => $"{server.BaseUrl}{source}/{code}.traineddata";
        var catalog = new OcrLanguageManifest("test", "test-ref", languages.Select(language => new OcrLanguagePack(
            language.Code,
            language.Code,
            Url("a", language.Code),
            language.File.Length,
            Convert.ToHexString(SHA256.HashData(language.File)),
            string.Empty,
            string.Empty,
            OcrLanguageInstallState.NotInstalled,
            [Url("a", language.Code), Url("b", language.Code)])).ToArray());
        return new OcrLanguagePackService(
            catalog: catalog,
            tessdataDirectory: folder.File("tessdata"),
            manifestPath: folder.File("ocr-language-manifest.json"));
    }
}
