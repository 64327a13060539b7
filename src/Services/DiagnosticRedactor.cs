/*
 * Masks passwords, tokens, OCR text and, unless allowed, Windows file paths in diagnostic text
 * before it is logged or shown. Input is first flattened to one line. Regex passes then run in a
 * fixed order: key=value secrets, "password" followed by words, OCR text labels, then unquoted and
 * quoted paths. Paths keep only their file name. Key-based checks blank a value entirely when its
 * name looks sensitive.
 */
using System.Text.RegularExpressions;

namespace BraroFen.Services;

public static partial class DiagnosticRedactor
{
    public static string Redact(string? value, bool includePrivatePaths = false)
    {
        if (string.IsNullOrWhiteSpace(value)) return string.Empty;

        // Flattening line breaks keeps each redacted value on a single line and lets the patterns
        // stop at delimiters instead of line ends.
        var result = value.Replace('\r', ' ').Replace('\n', ' ');
        // Keeps the key name and masks the value up to whitespace, a semicolon or a comma, so
        // "password=abc123;" becomes "password=[redacted];".
        result = PasswordAssignmentPattern().Replace(result, match => match.Groups[1].Value + "=[redacted]");
        // Runs after the assignment pass, so "password=[redacted]" is not matched again. "user
        // password hunter2 here" becomes "user [redacted-password]" up to the next period,
        // semicolon, comma or tab.
        result = PasswordWordPattern().Replace(result, "[redacted-password]");
        result = OcrTextPattern().Replace(result, "$1=[redacted-ocr-text]");
        if (!includePrivatePaths)
        {
            result = WindowsPathPattern().Replace(result, match => RedactPath(match.Value));
            result = QuotedWindowsPathPattern().Replace(result, match => "\"" + RedactPath(match.Groups[1].Value) + "\"");
        }

        return result;
    }

    public static string RedactDiagnosticValue(string key, string? value, bool includePrivatePaths = false)
    {
        // A sensitive key hides the value completely, without pattern matching.
        if (IsSensitiveKey(key)) return "[redacted]";
        return Redact(value, includePrivatePaths);
    }

    /// <summary>
    /// Case-insensitive substring test, so names such as "AccessToken" or "OcrTextPreview" also
    /// count. A blank key is never sensitive.
    /// </summary>
    public static bool IsSensitiveKey(string key)
    {
        return !string.IsNullOrWhiteSpace(key)
            && (key.Contains("password", StringComparison.OrdinalIgnoreCase)
                || key.Contains("secret", StringComparison.OrdinalIgnoreCase)
                || key.Contains("token", StringComparison.OrdinalIgnoreCase)
                || key.Contains("ocrtext", StringComparison.OrdinalIgnoreCase)
                || key.Contains("documentcontent", StringComparison.OrdinalIgnoreCase)
                || key.Contains("filecontent", StringComparison.OrdinalIgnoreCase));
    }

    private static string RedactPath(string path)
    {
        try
        {
            // Keeps the file name for context, so "C:\Users\x\report.pdf" becomes
            // "[redacted-path]\report.pdf". Any failure falls back to the bare marker.
            var fileName = Path.GetFileName(path.Trim('"'));
            return string.IsNullOrWhiteSpace(fileName) ? "[redacted-path]" : "[redacted-path]\\" + fileName;
        }
        catch
        {
            return "[redacted-path]";
        }
    }

    [GeneratedRegex(@"(?i)\b(currentPassword|userPassword|ownerPassword|password|secret|token)\s*[:=]\s*([^\s;,\t]+)")]
    private static partial Regex PasswordAssignmentPattern();

    [GeneratedRegex(@"(?i)\b(?:current|user|owner)?-?password\b\s+[^.;,\t]+")]
    private static partial Regex PasswordWordPattern();

    [GeneratedRegex(@"(?i)\b(ocr\s*text|recognized\s*text|page\s*text)\s*[:=]\s*[^|\t]+")]
    private static partial Regex OcrTextPattern();

    /// <summary>
    /// Only drive-letter paths ending in a name with a 1 to 8 character alphanumeric extension
    /// match.
    /// </summary>
    [GeneratedRegex(@"\b[A-Za-z]:\\(?:[^\t\r\n<>|?*:]+\\)*[^\t\r\n\\<>|?*:]+\.[A-Za-z0-9]{1,8}")]
    private static partial Regex WindowsPathPattern();

    [GeneratedRegex(@"""([A-Za-z]:\\(?:[^""\t\r\n<>|?*:]+\\)*[^""\t\r\n<>|?*:]+\.[A-Za-z0-9]{1,8})""")]
    private static partial Regex QuotedWindowsPathPattern();
}
