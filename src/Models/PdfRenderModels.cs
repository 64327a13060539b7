namespace BraroFen.Models;

/// <summary>
/// Snapshot of the in-memory PDF page-render LRU cache: useful for the diagnostic log and for
/// guarding against memory growth during stress imports.
/// </summary>
/// <param name="EntryCount">Cached entry count.</param>
/// <param name="TotalBytes">Aggregated bitmap byte footprint.</param>
/// <param name="MaxBytes">Configured byte ceiling.</param>
/// <param name="MaxEntries">Configured entry ceiling.</param>
public sealed record PdfRenderCacheStats(
    int EntryCount,
    long TotalBytes,
    long MaxBytes,
    int MaxEntries);

/// <summary>
/// Small bag of document metadata the render service produces when a PDF is opened.
/// </summary>
/// <param name="Path">Absolute path to the PDF on disk.</param>
/// <param name="DisplayName">Short name for log lines (the filename portion of <paramref name="Path" />).</param>
/// <param name="PageCount">Page count from PdfPig's catalog.</param>
public sealed record PdfRenderDocumentInfo(
    string Path,
    string DisplayName,
    int PageCount);
