/*
 * Downloads an OCR language pack over HTTP(S) into a new file and reports the percentage received
 * when the server sends a content length. HTTP errors, error status codes and timeouts become
 * IOException, which OcrLanguagePackVerifiedDownloaderAdapter treats as a failed source before it
 * tries the fallback; a cancellation asked for by the caller is passed on unchanged.
 */
using System.IO;
using System.Net.Http;
using BraroFen.Models;

namespace BraroFen.Services;

public sealed class HttpOcrLanguagePackDownloader : IOcrLanguagePackDownloader
{
    private static readonly HttpClient SharedHttpClient = new() { Timeout = TimeSpan.FromMinutes(5) };
    private readonly HttpClient httpClient;

    public HttpOcrLanguagePackDownloader(HttpClient? httpClient = null)
    {
        this.httpClient = httpClient ?? SharedHttpClient;
    }

    public async Task DownloadFileAsync(
        Uri source,
        string destinationPath,
        IProgress<ProgressInfo>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(source);
        var operationId = Guid.NewGuid();
        var title = Path.GetFileName(source.AbsolutePath);
        try
        {
            using var response = await this.httpClient.GetAsync(source, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            var totalBytes = response.Content.Headers.ContentLength;
            await using var input = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
            await using var output = new FileStream(destinationPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, FileOptions.Asynchronous);
            var buffer = new byte[81920];
            long receivedBytes = 0;
            var reportedPercent = -1;
            progress?.Report(new ProgressInfo(operationId, title, 0, source.Host, totalBytes is not > 0));
            int bytesRead;
            while ((bytesRead = await input.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
            {
                await output.WriteAsync(buffer.AsMemory(0, bytesRead), cancellationToken).ConfigureAwait(false);
                receivedBytes += bytesRead;
                if (totalBytes is > 0)
                {
                    var percent = (int)Math.Min(100, receivedBytes * 100 / totalBytes.Value);
                    if (percent != reportedPercent)
                    {
                        reportedPercent = percent;
                        progress?.Report(new ProgressInfo(operationId, title, percent, source.Host, false));
                    }
                }
            }
        }
        catch (HttpRequestException exception)
        {
            throw new IOException($"The OCR language pack could not be downloaded from {source.Host}.", exception);
        }
        catch (OperationCanceledException exception) when (!cancellationToken.IsCancellationRequested)
        {
            throw new IOException($"The OCR language pack download from {source.Host} timed out.", exception);
        }
    }
}
