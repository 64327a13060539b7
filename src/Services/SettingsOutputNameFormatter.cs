/*
 * Turns a user output-name pattern into a sanitized PDF file name, and builds patterns from a
 * base, a suffix and an extension. FormatPdfName works in a fixed order: it fills the tokens,
 * forces the .pdf extension, then sanitizes, so the sanitizer sees the final name.
 */
using System.Globalization;
using System.IO;
using BraroFen.Models;

namespace BraroFen.Services;

/// <summary>
/// Resolves the user's configurable output-name pattern into a safe per-file output name.
/// Tokens: {name} = source file name (no extension), {date} = yyyyMMdd, {time} = HHmmss.
/// Sanitization is delegated to <see cref="SafeFileNameSanitizer"/>.
/// </summary>
public static class SettingsOutputNameFormatter
{
    public static string FormatPdfName(string? pattern, string? sourceName, DateTimeOffset timestamp)
    {
        // A blank pattern or source name falls back to a default. Token matching ignores case, so
        // {NAME} and {Date} also match.
        var template = string.IsNullOrWhiteSpace(pattern) ? "{name} - Taldetix" : pattern;
        var safeSource = string.IsNullOrWhiteSpace(sourceName) ? "Taldetix Output" : sourceName;

        var result = template
            .Replace("{name}", safeSource, StringComparison.OrdinalIgnoreCase)
            .Replace("{date}", timestamp.ToString("yyyyMMdd", CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase)
            .Replace("{time}", timestamp.ToString("HHmmss", CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase);

        // Example: pattern "{name} copy" with source "Report" gives "Report copy", which has no
        // extension, so it becomes "Report copy.pdf". A result ending in ".docx" keeps it and
        // gets ".pdf" appended.
        return SanitizeFileName(EnsurePdfExtension(result));
    }

    public static bool IsValidPattern(string? pattern)
    {
        // Requires the {name} token in any letter case, while FormatPdfName itself accepts
        // patterns without it.
        return !string.IsNullOrWhiteSpace(pattern) && pattern.Contains("{name}", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Combines a user base pattern with an optional fixed tool suffix and extension.</summary>
    public static string ComposePattern(string? basePattern, string? suffix, string? extension)
    {
        var effectiveBase = string.IsNullOrWhiteSpace(basePattern) ? "{name} - Taldetix" : basePattern.Trim();
        var normalizedExtension = string.IsNullOrWhiteSpace(extension)
            ? string.Empty
            : extension.StartsWith('.') ? extension : "." + extension;

        // Example: base "{name}.pdf", suffix " - merged", extension "pdf" normalizes to ".pdf",
        // strips it from the base and returns "{name} - merged.pdf", with no doubled extension.
        if (!string.IsNullOrEmpty(normalizedExtension) &&
            effectiveBase.EndsWith(normalizedExtension, StringComparison.OrdinalIgnoreCase))
        {
            effectiveBase = effectiveBase[..^normalizedExtension.Length];
        }

        return effectiveBase + (suffix ?? string.Empty) + normalizedExtension;
    }

    private static string SanitizeFileName(string fileName)
    {
        return SafeFileNameSanitizer.Sanitize(fileName, "Taldetix Output.pdf");
    }

    private static string EnsurePdfExtension(string fileName)
    {
        return Path.GetExtension(fileName).Equals(".pdf", StringComparison.OrdinalIgnoreCase)
            ? fileName
            : fileName + ".pdf";
    }
}
