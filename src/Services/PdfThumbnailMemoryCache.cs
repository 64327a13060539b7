/*
 * An in-memory least-recently-used cache of rendered PDF pages. Each entry is keyed by the
 * absolute path, page index, requested width and height, plus the file's length and last-write
 * ticks, so a page rendered before the file changed on disk stops matching. A dictionary maps each
 * key to a node in a linked list whose front holds the most recently used entry. Hits and inserts
 * move or add nodes at the front, and trimming evicts from the back. Every public member that
 * touches the shared collections or the byte total does so under one lock.
 */
using BraroFen.Models;

namespace BraroFen.Services;

/// <summary>
/// Keeps recently rendered PDF pages in memory so repeated UI thumbnail refreshes
/// do not have to render unchanged pages again.
/// </summary>
public sealed class PdfThumbnailMemoryCache
{
    private readonly object _syncRoot = new();
    /// <summary>
    /// Values are list nodes, so a hit can move its node to the front in constant time; the
    /// dictionary and the list must always hold the same entries.
    /// </summary>
    private readonly Dictionary<PdfThumbnailCacheKey, LinkedListNode<PdfThumbnailCacheEntry>> _entries = new();
    private readonly LinkedList<PdfThumbnailCacheEntry> _lruEntries = new();
    /// <summary>
    /// Sum of ByteCount over the held entries; it is kept in step only through Set, RemoveNode and
    /// Clear.
    /// </summary>
    private long _totalBytes;

    /// <summary>
    /// The defaults are 32 MiB (33,554,432 bytes) and 512 entries.
    /// </summary>
    public PdfThumbnailMemoryCache(long maxBytes = 32 * 1024 * 1024, int maxEntries = 512)
    {
        if (maxBytes <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(maxBytes), "Cache byte limit must be positive.");
        }

        if (maxEntries <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(maxEntries), "Cache entry limit must be positive.");
        }

        MaxBytes = maxBytes;
        MaxEntries = maxEntries;
    }

    public long MaxBytes { get; }

    public int MaxEntries { get; }

    public bool TryGet(string documentPath, int pageIndex, PdfRenderSize requestedSize, out PdfRenderedPage? renderedPage)
    {
        // The key is built outside the lock because it reads file metadata from disk.
        var key = CreateKey(documentPath, pageIndex, requestedSize);
        lock (_syncRoot)
        {
            if (!_entries.TryGetValue(key, out var node))
            {
                renderedPage = null;
                return false;
            }

            _lruEntries.Remove(node);
            _lruEntries.AddFirst(node);
            // The stored copy keeps IsFromCache false; only the returned copy is flagged true.
            renderedPage = node.Value.Page with { IsFromCache = true };
            return true;
        }
    }

    public void Set(PdfRenderedPage renderedPage)
    {
        // An image larger than the whole byte budget is skipped, since trimming would evict it and
        // everything else.
        if (renderedPage.ImageBytes.Length > MaxBytes)
        {
            return;
        }

        var key = CreateKey(renderedPage.DocumentPath, renderedPage.PageIndex, renderedPage.RequestedSize);
        var storedPage = renderedPage with { IsFromCache = false };
        lock (_syncRoot)
        {
            // Removes entries for the same page and size whose key differs, such as an older file
            // fingerprint or a path differing only in letter case, so stale renders are freed at
            // once rather than aging out.
            foreach (var nestedScaleEntry in _entries
                .Where(pair => pair.Key.DocumentPath.Equals(key.DocumentPath, StringComparison.OrdinalIgnoreCase)
                               && pair.Key.PageIndex == key.PageIndex
                               && pair.Key.Width == key.Width
                               && pair.Key.Height == key.Height
                               && pair.Key != key)
                .Select(pair => pair.Value)
                .ToArray())
            {
                RemoveNode(nestedScaleEntry);
            }

            if (_entries.TryGetValue(key, out var existingNode))
            {
                // Removing the old node first keeps _totalBytes from counting a replaced entry
                // twice.
                RemoveNode(existingNode);
            }

            var entry = new PdfThumbnailCacheEntry(key, storedPage, storedPage.ImageBytes.LongLength);
            var node = new LinkedListNode<PdfThumbnailCacheEntry>(entry);
            _lruEntries.AddFirst(node);
            _entries[key] = node;
            _totalBytes += entry.ByteCount;
            // The new entry sits at the front, so it is evicted last; with 512 entries already
            // held, inserting one removes only the oldest.
            TrimToLimits();
        }
    }

    public void ClearDocument(string documentPath)
    {
        var normalizedPath = NormalizePath(documentPath);
        lock (_syncRoot)
        {
            // ToArray snapshots the matches, because RemoveNode changes the dictionary during the
            // loop.
            foreach (var node in _entries
                .Where(pair => pair.Key.DocumentPath.Equals(normalizedPath, StringComparison.OrdinalIgnoreCase))
                .Select(pair => pair.Value)
                .ToArray())
            {
                RemoveNode(node);
            }
        }
    }

    public void Clear()
    {
        lock (_syncRoot)
        {
            _entries.Clear();
            _lruEntries.Clear();
            _totalBytes = 0;
        }
    }

    public PdfRenderCacheStats GetStats()
    {
        lock (_syncRoot)
        {
            return new PdfRenderCacheStats(_entries.Count, _totalBytes, MaxBytes, MaxEntries);
        }
    }

    private void TrimToLimits()
    {
        while (_totalBytes > MaxBytes || _entries.Count > MaxEntries)
        {
            var oldestNode = _lruEntries.Last;
            // Stops the loop if the list is empty while a limit still reads as exceeded.
            if (oldestNode is null)
            {
                break;
            }

            RemoveNode(oldestNode);
        }
    }

    private void RemoveNode(LinkedListNode<PdfThumbnailCacheEntry> node)
    {
        _lruEntries.Remove(node);
        _entries.Remove(node.Value.Key);
        _totalBytes -= node.Value.ByteCount;
    }

    private static PdfThumbnailCacheKey CreateKey(string documentPath, int pageIndex, PdfRenderSize requestedSize)
    {
        var normalizedPath = NormalizePath(documentPath);
        var (fileLength, lastWriteTicks) = GetFileFingerprint(normalizedPath);
        return new PdfThumbnailCacheKey(normalizedPath, pageIndex, requestedSize.Width, requestedSize.Height, fileLength, lastWriteTicks);
    }

    private static (long FileLength, long LastWriteTicks) GetFileFingerprint(string path)
    {
        try
        {
            var fileInfo = new FileInfo(path);
            // A missing or unreadable file gets the fingerprint (0, 0), so its pages are still
            // cached by path, page and size.
            return fileInfo.Exists
                ? (fileInfo.Length, fileInfo.LastWriteTimeUtc.Ticks)
                : (0, 0);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return (0, 0);
        }
    }

    private static string NormalizePath(string documentPath)
        => string.IsNullOrWhiteSpace(documentPath) ? string.Empty : Path.GetFullPath(documentPath);

    private sealed record PdfThumbnailCacheKey(
        string DocumentPath,
        int PageIndex,
        int Width,
        int Height,
        long FileLength,
        long LastWriteTicks);

    private sealed record PdfThumbnailCacheEntry(
        PdfThumbnailCacheKey Key,
        PdfRenderedPage Page,
        long ByteCount);
}
