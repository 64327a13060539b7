/*
 * Installs every catalog language that is not installed yet, one after another. A language that
 * fails is noted by its code and the run goes on with the next; cancellation stops the run. The
 * result holds how many languages are ready afterwards and the codes that failed. Progress names
 * the language being installed, its 1-based place in the catalog, and the overall percentage over
 * the languages that were missing at the start.
 */
using BraroFen.Models;

namespace BraroFen.Services;

public sealed record OcrBulkLanguageDownloadProgress(
    int CatalogIndex,
    int CatalogCount,
    OcrLanguagePack Language,
    double PercentComplete);

public sealed record OcrBulkLanguageDownloadResult(
    int ReadyCount,
    IReadOnlyList<string> FailedLanguageCodes);

public static class OcrBulkLanguageDownloadCoordinator
{
    public static async Task<OcrBulkLanguageDownloadResult> InstallMissingAsync(
        IOcrLanguagePackService languagePackService,
        IProgress<OcrBulkLanguageDownloadProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(languagePackService);
        var packs = await languagePackService.GetLanguagePacksAsync(cancellationToken).ConfigureAwait(false);
        var missingCount = packs.Count(pack => !pack.IsInstalled);
        var readyCount = packs.Count - missingCount;
        var failedCodes = new List<string>();
        var finishedCount = 0;
        for (var index = 0; index < packs.Count; index++)
        {
            var pack = packs[index];
            if (pack.IsInstalled)
                continue;
            cancellationToken.ThrowIfCancellationRequested();
            var catalogIndex = index + 1;
            var finishedBefore = finishedCount;
            void Report(double packPercent) => progress?.Report(new OcrBulkLanguageDownloadProgress(
                catalogIndex,
                packs.Count,
                pack,
                (finishedBefore + Math.Clamp(packPercent, 0, 100) / 100d) * 100d / missingCount));
            Report(0);
            try
            {
                await languagePackService.InstallAsync(
                    pack.TrainedDataCode,
                    new ImmediateProgress(info => Report(info.PercentComplete)),
                    cancellationToken).ConfigureAwait(false);
                readyCount++;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception)
            {
                failedCodes.Add(pack.TrainedDataCode);
            }

            finishedCount++;
        }

        return new OcrBulkLanguageDownloadResult(readyCount, failedCodes);
    }

    /// <summary>Forwards each report at once, so the overall progress keeps the per-pack order.</summary>
    private sealed class ImmediateProgress(Action<ProgressInfo> report) : IProgress<ProgressInfo>
    {
        public void Report(ProgressInfo value) => report(value);
    }
}
