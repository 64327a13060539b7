/*
 * Builds output file names for OCR text and PDF results by filling the {name}, {lang}, {date} and
 * {time} placeholders in a pattern, ignoring case. Both formatters take the same steps: use a
 * default pattern if the given one is blank, substitute the placeholders, sanitize the result
 * through SafeFileNameSanitizer, then enforce the extension.
 */
using System.Globalization;
using System.IO;

namespace BraroFen.Models;

public static class OcrOutputNameFormatter
{
    public static string FormatTextFileName(string pattern, string sourceName, string languageCode, DateTimeOffset timestamp)
    {
        // Date uses yyyyMMdd and time uses HHmmss in invariant culture, so {time} for 14:05:09
        // becomes 140509.
        var cleaned = CleanFileName((string.IsNullOrWhiteSpace(pattern)
                ? "{name}-{lang}-ocr.txt"
                : pattern)
            .Replace("{name}", sourceName, StringComparison.OrdinalIgnoreCase)
            .Replace("{lang}", languageCode, StringComparison.OrdinalIgnoreCase)
            .Replace("{date}", timestamp.ToString("yyyyMMdd", CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase)
            .Replace("{time}", timestamp.ToString("HHmmss", CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase));

        return EnsureExtension(cleaned, sourceName, languageCode, ".txt");
    }

    public static string FormatPdfFileName(string pattern, string sourceName, string languageCode, DateTimeOffset timestamp)
    {
        var cleaned = CleanFileName((string.IsNullOrWhiteSpace(pattern)
                ? "{name}-{lang}-ocr.pdf"
                : pattern)
            .Replace("{name}", sourceName, StringComparison.OrdinalIgnoreCase)
            .Replace("{lang}", languageCode, StringComparison.OrdinalIgnoreCase)
            .Replace("{date}", timestamp.ToString("yyyyMMdd", CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase)
            .Replace("{time}", timestamp.ToString("HHmmss", CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase));

        return EnsureExtension(cleaned, sourceName, languageCode, ".pdf");
    }

    private static string CleanFileName(string value)
    {
        return SafeFileNameSanitizer.Sanitize(value, "Taldetix OCR");
    }

    private static string EnsureExtension(string cleaned, string sourceName, string languageCode, string extension)
    {
        // If sanitizing left a blank name, this rebuilds one from the raw source name and language
        // code, which are not sanitized here.
        if (string.IsNullOrWhiteSpace(cleaned))
        {
            cleaned = $"{sourceName}-{languageCode}-ocr{extension}";
        }

        // A different extension is replaced rather than appended, so report.pdf requested as text
        // becomes report.txt, and a missing extension is added.
        if (!Path.GetExtension(cleaned).Equals(extension, StringComparison.OrdinalIgnoreCase))
        {
            return Path.GetFileNameWithoutExtension(cleaned) + extension;
        }

        return cleaned;
    }
}
