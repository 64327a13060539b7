using BraroFen.Models;

namespace BraroFen.Services;

/// <summary>
/// Fetches one OCR language pack file from one source into a new file. Failures to reach or read
/// the source are reported as IOException so that the verified downloader moves on to the next
/// pinned source; cancellation stays an OperationCanceledException.
/// </summary>
public interface IOcrLanguagePackDownloader
{
    Task DownloadFileAsync(
        Uri source,
        string destinationPath,
        IProgress<ProgressInfo>? progress = null,
        CancellationToken cancellationToken = default);
}
