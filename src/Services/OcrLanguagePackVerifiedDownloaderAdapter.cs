/*
 * Downloads an OCR language pack from two pinned sources in turn, checks each staged copy against
 * the expected size, the size limit and the SHA-256 hash, and moves the first copy that passes to
 * the destination path. Each attempt writes to its own uniquely named .part file in the staging
 * directory, and that file is deleted when the attempt fails or is cancelled. A failure of one of
 * the caught kinds is recorded, and the loop then tries the next source. If both sources fail, the
 * recorded failures and the last exception go into a single VerifiedAssetDownloadException.
 */
using BraroFen.Models;
using System.IO;
using System.Security.Cryptography;
using System.Threading;

namespace BraroFen.Services;

internal sealed class OcrLanguagePackVerifiedDownloaderAdapter : IVerifiedAssetDownloader
{
    private readonly IOcrLanguagePackDownloader downloader;

    public OcrLanguagePackVerifiedDownloaderAdapter(IOcrLanguagePackDownloader downloader)
    {
        this.downloader = downloader;
    }

    public async Task<VerifiedAssetDownloadResult> DownloadAsync(VerifiedAssetDownloadRequest request, IProgress<ProgressInfo>? progress = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // The request must hold exactly two sources, and the primary and fallback sources must
        // differ.
        if (request.Sources.Count != 2 || request.PrimarySource == request.FallbackSource)
            throw new ArgumentException("Exactly two distinct pinned sources are required.", nameof(request));
        Directory.CreateDirectory(request.StagingDirectory);
        var failures = new List<VerifiedAssetSourceFailure>(2);
        Exception? lastError = null;
        for (int index = 0; index < request.Sources.Count; index++)
        {
            var source = request.Sources[index];
            // The index and a fresh GUID keep staging names apart between the two sources and
            // between concurrent runs, so one attempt never overwrites another's partial file.
            var stagingPath = Path.Combine(request.StagingDirectory, $"{request.AssetId}.source-{index + 1}.{Guid.NewGuid():N}.part");
            try
            {
                await downloader.DownloadFileAsync(source, stagingPath, progress, cancellationToken).ConfigureAwait(false);
                var hash = await VerifyAsync(stagingPath, request, cancellationToken).ConfigureAwait(false);
                var destinationDirectory = Path.GetDirectoryName(request.DestinationPath);
                if (!string.IsNullOrWhiteSpace(destinationDirectory)) Directory.CreateDirectory(destinationDirectory);
                // Checked after verification and before the move, so a cancelled run never
                // publishes the asset; the catch below then deletes the staged file.
                cancellationToken.ThrowIfCancellationRequested();
                File.Move(stagingPath, request.DestinationPath, true);
                // After the move the staging name no longer refers to a file, so it is cleared.
                stagingPath = string.Empty;
                return new VerifiedAssetDownloadResult(source, index, request.DestinationPath, request.ExpectedSize, hash);
            }
            catch (OperationCanceledException)
            {
                TemporaryOutputFile.DeleteQuietly(stagingPath);
                throw;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException or CryptographicException)
            {
                TemporaryOutputFile.DeleteQuietly(stagingPath);
                failures.Add(new VerifiedAssetSourceFailure(source.Host, index, exception.GetType().Name));
                lastError = exception;
            }
        }
        throw new VerifiedAssetDownloadException("The OCR language pack could not be downloaded and verified from either pinned source.", failures, lastError);
    }

    private static async Task<string> VerifyAsync(string path, VerifiedAssetDownloadRequest request, CancellationToken cancellationToken)
    {
        var file = new FileInfo(path);
        // The file must exist, its length must equal ExpectedSize exactly, and that length must
        // not exceed MaximumSize.
        if (!file.Exists || file.Length != request.ExpectedSize || file.Length > request.MaximumSize)
            throw new InvalidDataException("The OCR language pack size did not match its pinned metadata.");
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 131072, FileOptions.SequentialScan | FileOptions.Asynchronous);
        // Convert.ToHexString gives uppercase hex, so the comparison ignores case; the caller
        // receives the uppercase form.
        var hash = Convert.ToHexString(await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false));
        if (!hash.Equals(request.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The OCR language pack did not match its pinned SHA-256 hash.");
        return hash;
    }
}
