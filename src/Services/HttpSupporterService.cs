/*
 * Fetches the supporters list, a JSON object of the form { "supporters": ["name", ...] }, and keeps
 * the last list it got in a local cache file. When the server cannot be reached or sends an error
 * or an unreadable list, the cached list is returned instead; without a usable cache the list is
 * empty. Names are trimmed and blank entries dropped.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BraroFen.Services;

public sealed class HttpSupporterService : ISupporterService
{
    public const string DefaultSupportersUrl = "https://vendor.example/supporters.json";
    private const long MaximumSupportersBytes = 256 * 1024;
    private static readonly HttpClient SharedHttpClient = new() { Timeout = TimeSpan.FromSeconds(15) };
    private readonly HttpClient httpClient;
    private readonly string supportersUrl;
    private readonly string cacheFilePath;

    public HttpSupporterService(
        HttpClient? httpClient = null,
        string supportersUrl = DefaultSupportersUrl,
        string? cacheFilePath = null)
    {
        this.httpClient = httpClient ?? SharedHttpClient;
        this.supportersUrl = supportersUrl;
        this.cacheFilePath = string.IsNullOrWhiteSpace(cacheFilePath) ? AppStoragePaths.SupportersCacheFilePath : cacheFilePath;
    }

    public async Task<IReadOnlyList<string>> GetSupportersAsync(CancellationToken cancellationToken = default)
    {
        string json;
        IReadOnlyList<string> supporters;
        try
        {
            using var response = await this.httpClient.GetAsync(this.supportersUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            json = await BoundedHttpContentReader.ReadUtf8StringAsync(response.Content, MaximumSupportersBytes, cancellationToken).ConfigureAwait(false);
            supporters = Parse(json);
        }
        catch (Exception ex) when (
            ex is HttpRequestException or InvalidDataException or JsonException or InvalidOperationException or NotSupportedException
            || (ex is TaskCanceledException && !cancellationToken.IsCancellationRequested))
        {
            return await ReadCacheAsync(cancellationToken).ConfigureAwait(false);
        }

        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(this.cacheFilePath)!);
            await File.WriteAllTextAsync(this.cacheFilePath, json, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The list is shown anyway; only the offline fallback misses this update.
        }

        return supporters;
    }

    private async Task<IReadOnlyList<string>> ReadCacheAsync(CancellationToken cancellationToken)
    {
        try
        {
            var bytes = await BoundedFileReader.ReadAllBytesAsync(this.cacheFilePath, MaximumSupportersBytes, cancellationToken).ConfigureAwait(false);
            return Parse(System.Text.Encoding.UTF8.GetString(bytes));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or JsonException)
        {
            return [];
        }
    }

    private static IReadOnlyList<string> Parse(string json)
    {
        var document = JsonSerializer.Deserialize<SupportersDocument>(json)
            ?? throw new JsonException("The supporters list is empty.");
        return (document.Supporters ?? [])
            .Where(static name => !string.IsNullOrWhiteSpace(name))
            .Select(static name => name!.Trim())
            .ToArray();
    }

    private sealed record SupportersDocument
    {
        [JsonPropertyName("supporters")]
        public List<string?>? Supporters { get; init; }
    }
}
