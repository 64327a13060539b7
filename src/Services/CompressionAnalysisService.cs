/*
 * Estimates how small a PDF could get under balanced and strong compression and caches each
 * result. Cache keys combine the case-folded full path, the file size, the last-write time and two
 * request options, so an edited file misses the cache. On a miss, the page, image and text
 * analysis runs on the thread pool. The result is stored, other entries for the same path are
 * removed, and the cache is trimmed to 128 entries. Invalidate lets callers drop a path's entries
 * explicitly.
 */
using BraroFen.Models;

namespace BraroFen.Services;

public sealed class CompressionAnalysisService : ICompressionAnalysisService
{
    private readonly System.Collections.Concurrent.ConcurrentDictionary<AnalysisKey, CompressionAnalysisResult> cache = new();

    public async Task<CompressionAnalysisResult> AnalyzeAsync(CompressionAnalysisRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        var info = new FileInfo(request.SourcePath);
        // Upper-casing makes paths that differ only in letter case share cache entries.
        var normalizedPath = Path.GetFullPath(request.SourcePath).ToUpperInvariant();
        var key = new AnalysisKey(normalizedPath, info.Length, info.LastWriteTimeUtc.Ticks, request.PreserveTextWhenPossible, request.RemoveMetadata);
        if (cache.TryGetValue(key, out var cached)) return cached;

        // Passing the token to Task.Run as well means no work starts if cancellation is already
        // requested.
        var result = await Task.Run(() => Analyze(request, info, cancellationToken), cancellationToken).ConfigureAwait(false);
        cache[key] = result;
        // Only the newest result per path is kept, including ones with different option flags, so
        // switching options recomputes.
        foreach (var stale in cache.Keys.Where(item => item.NormalizedPath == normalizedPath && item != key)) cache.TryRemove(stale, out _);
        if (cache.Count > 128)
        {
            // The removed keys are the first ones the concurrent dictionary enumerates, which is
            // not insertion order.
            foreach (var excess in cache.Keys.Take(cache.Count - 128)) cache.TryRemove(excess, out _);
        }
        return result;
    }

    /// <summary>
    /// Removes every entry for the path, whatever size, timestamp or options it was cached with.
    /// </summary>
    public void Invalidate(string sourcePath)
    {
        var normalizedPath = Path.GetFullPath(sourcePath).ToUpperInvariant();
        foreach (var key in cache.Keys.Where(item => item.NormalizedPath == normalizedPath)) cache.TryRemove(key, out _);
    }

    private static CompressionAnalysisResult Analyze(CompressionAnalysisRequest request, FileInfo info, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var text = PdfCompressService.AnalyzeSelectableText(request.SourcePath, cancellationToken);
        var features = PdfCompressService.AnalyzeDocumentFeatures(request.SourcePath, cancellationToken);
        // Bytes that image recompression cannot shrink, with a floor of 2 KiB per page. Example:
        // 10 pages, a 5,000,000-byte file and 4,000,000 bytes of supported images give max(20,480,
        // 1,000,000) = 1,000,000.
        var fixedBytes = Math.Max(features.PageCount * 2L * 1024L, info.Length - features.SupportedEncodedImageBytes);
        // With no supported images, a flat ratio is used instead. A 1,000,000-byte file that
        // contains images gives 720,000 here and 550,000 for strong.
        var balanced = features.SupportedImageCount > 0
            ? fixedBytes + features.EstimatedBalancedSupportedImageBytes
            : (long)Math.Ceiling(info.Length * (features.ImageCount > 0 ? .72 : .94));
        var strong = features.SupportedImageCount > 0
            ? fixedBytes + features.EstimatedStrongSupportedImageBytes
            : (long)Math.Ceiling(info.Length * (features.ImageCount > 0 ? .55 : .90));
        // Floors the smaller estimate at 12 KiB per page. With 10 pages and the example above,
        // this is max(122,880, 550,000) = 550,000, and maximum becomes max(550,000, 950,000) =
        // 950,000.
        var minimum = Math.Max(features.PageCount * 12L * 1024L, Math.Min(strong, balanced));
        var maximum = Math.Max(minimum, (long)Math.Floor(info.Length * .95));
        // Confidence is High with supported images, Medium with any images or selectable text, and
        // Low otherwise.
        var confidence = features.SupportedImageCount > 0 ? CompressionAnalysisConfidence.High :
            features.ImageCount > 0 ? CompressionAnalysisConfidence.Medium :
            text.HasText ? CompressionAnalysisConfidence.Medium : CompressionAnalysisConfidence.Low;
        return new CompressionAnalysisResult(
            request.SourcePath,
            info.Length,
            features.PageCount,
            text.Analyzed,
            text.HasText,
            features.HasDigitalSignature,
            features.HasStructureThatRequiresPreservation,
            features.ImageCount,
            features.SupportedImageCount,
            features.UnsupportedImageCount,
            features.EncodedImageBytes,
            features.SupportedEncodedImageBytes,
            features.MaximumSupportedImageLongEdgePixels,
            Math.Min(balanced, info.Length),
            Math.Min(strong, info.Length),
            Math.Min(minimum, info.Length),
            Math.Min(maximum, info.Length),
            confidence);
    }

    /// <summary>
    /// Value equality over all five fields makes this usable as a dictionary key, and a change to
    /// any of them is a cache miss.
    /// </summary>
    private readonly record struct AnalysisKey(string NormalizedPath, long FileSize, long LastWriteUtcTicks, bool PreserveTextWhenPossible, bool RemoveMetadata);
}
