/*
 * Holds the request and result records for file operations, plus the naming rules for converted
 * output files. Image import items carry a validation state, and the import result derives its
 * valid, invalid and duplicate counts from that state alone. Output names come from a pattern in
 * which the {name}, {date} and {time} tokens are replaced first; page images then also get {page}
 * and {format} replaced and have their extension forced.
 */
using System.IO;

namespace BraroFen.Models;

public sealed record CompressionAnalysisRequest(
    string SourcePath,
    bool PreserveTextWhenPossible,
    bool RemoveMetadata);

public sealed record ConvertImageFileItem(
    Guid Id,
    string Path,
    string DisplayName,
    long FileSize,
    int? PixelWidth,
    int? PixelHeight,
    double DpiX,
    double DpiY,
    ConvertImageValidationState ValidationState,
    string ValidationMessageKey)
{
    public bool IsValid => ValidationState == ConvertImageValidationState.Valid;

    /// <summary>
    /// Builds a placeholder for a repeated path: size 0, no pixel size and 96 DPI, since the file
    /// is not read again.
    /// </summary>
    public static ConvertImageFileItem Duplicate(string path) =>
        new(Guid.NewGuid(),
            path,
            System.IO.Path.GetFileName(path),
            0,
            null,
            null,
            96,
            96,
            ConvertImageValidationState.Duplicate,
            "Validation.Image.Duplicate");
}

public sealed record ConvertImageImportResult(IReadOnlyList<ConvertImageFileItem> Items)
{
    public int ValidCount => Items.Count(item => item.IsValid);
    /// <summary>
    /// Duplicates are left out here, so the three counts never overlap.
    /// </summary>
    public int InvalidCount => Items.Count(item => !item.IsValid && item.ValidationState != ConvertImageValidationState.Duplicate);
    public int DuplicateCount => Items.Count(item => item.ValidationState == ConvertImageValidationState.Duplicate);
}

public static class ConvertOutputNameFormatter
{
    public static string FormatImagePdfName(
        string pattern,
        string sourceName,
        DateTimeOffset timestamp)
    {
        return ReplaceCommonTokens(pattern, sourceName, timestamp);
    }

    public static string FormatPageImageName(
        string pattern,
        string sourceName,
        int pageNumber,
        PdfToImageOutputFormat format,
        DateTimeOffset timestamp)
    {
        // Any format other than Jpg yields ".png".
        var extension = format == PdfToImageOutputFormat.Jpg ? ".jpg" : ".png";
        // Page 7 becomes "007"; page 1234 stays "1234".
        var result = ReplaceCommonTokens(pattern, sourceName, timestamp)
            .Replace("{page}", pageNumber.ToString("000", System.Globalization.CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase)
            .Replace("{format}", extension.TrimStart('.'), StringComparison.OrdinalIgnoreCase);
        return EnsureExtension(result, extension);
    }

    private static string ReplaceCommonTokens(string pattern, string sourceName, DateTimeOffset timestamp)
    {
        // This default also applies to page images, so "report" becomes "report - converted.png"
        // once the extension is forced.
        if (string.IsNullOrWhiteSpace(pattern))
            pattern = "{name} - converted.pdf";

        return pattern
            .Replace("{name}", sourceName, StringComparison.OrdinalIgnoreCase)
            .Replace("{date}", timestamp.ToString("yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase)
            .Replace("{time}", timestamp.ToString("HHmmss", System.Globalization.CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase);
    }

    private static string EnsureExtension(string value, string extension)
    {
        // A differing extension is swapped, so "scan.pdf" with ".jpg" becomes "scan.jpg".
        // GetFileNameWithoutExtension also drops any directory part.
        return Path.GetExtension(value).Equals(extension, StringComparison.OrdinalIgnoreCase)
            ? value
            : Path.GetFileNameWithoutExtension(value) + extension;
    }
}

public sealed record DiagnosticSummaryRequest(
    string FeatureArea,
    string RecentErrorType,
    bool IncludePrivatePaths = false);
