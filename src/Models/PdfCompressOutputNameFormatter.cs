using System.Globalization;

namespace BraroFen.Models;

/// <summary>
/// Resolves a user-entered output-name pattern into a concrete base name.
/// Supported placeholders: <c>{name}</c> (source file name without extension),
/// <c>{mode}</c> (safe / balanced / strong / target), <c>{date}</c> (yyyyMMdd),
/// <c>{time}</c> (HHmmss).
/// </summary>
public static class PdfCompressOutputNameFormatter
{
    public static string Format(string? pattern, string sourceName, PdfCompressionMode mode, DateTimeOffset timestamp)
    {
        if (string.IsNullOrWhiteSpace(pattern))
        {
            return sourceName + " - compressed.pdf";
        }

        return pattern
            .Replace("{name}", sourceName, StringComparison.OrdinalIgnoreCase)
            .Replace("{mode}", ToToken(mode), StringComparison.OrdinalIgnoreCase)
            .Replace("{date}", timestamp.ToString("yyyyMMdd", CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase)
            .Replace("{time}", timestamp.ToString("HHmmss", CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase);
    }

    private static string ToToken(PdfCompressionMode mode) => mode switch
    {
        PdfCompressionMode.SafeOptimize => "safe",
        PdfCompressionMode.Balanced => "balanced",
        PdfCompressionMode.Strong => "strong",
        PdfCompressionMode.TargetSize => "target",
        _ => "compressed"
    };
}
