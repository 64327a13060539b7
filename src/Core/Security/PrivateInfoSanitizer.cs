using System.Text.RegularExpressions;

namespace BraroFen.Core.Security;

public static partial class PrivateInfoSanitizer
{
    public static string RemovePrivateInfo(string? text)
    {
        if (text is null)
        {
            return string.Empty;
        }

        var clean = text.ReplaceLineEndings("\n");
        clean = EmailRegex().Replace(clean, "[removed]");
        clean = UrlRegex().Replace(clean, "[removed]");
        clean = WindowsPathRegex().Replace(clean, "[removed]");
        clean = UnixUserPathRegex().Replace(clean, "[removed]");
        clean = KeyValueSecretRegex().Replace(clean, "$1=[removed]");
        clean = PasswordPhraseRegex().Replace(clean, "password=[removed]");
        clean = LongTokenRegex().Replace(clean, "[removed]");
        clean = OcrTextLineRegex().Replace(clean, "OCR Text=[removed]");

        return clean;
    }

    [GeneratedRegex(@"\b[A-Z0-9._%+\-]+@[A-Z0-9.\-]+\.[A-Z]{2,}\b", RegexOptions.IgnoreCase)]
    private static partial Regex EmailRegex();

    [GeneratedRegex(@"\bhttps?://[^\s\]}>\""'`]+", RegexOptions.IgnoreCase)]
    private static partial Regex UrlRegex();

    [GeneratedRegex(@"\b[A-Za-z]:\\(?:[^\t\r\n<>|?*:]+\\)*[^\t\r\n\\<>|?*:]+\.[A-Za-z0-9]{1,8}")]
    private static partial Regex WindowsPathRegex();

    [GeneratedRegex(@"(?<!\w)/(?:Users|home|var|tmp|opt|mnt|media|Volumes)/[^\s\]}>\""'`]+", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex UnixUserPathRegex();

    [GeneratedRegex(@"(?i)\b(?:current|user|owner)?-?password\b\s+[^.;,\t]+")]
    private static partial Regex PasswordPhraseRegex();

    [GeneratedRegex(@"(?i)\b(currentPassword|userPassword|ownerPassword|password|secret|token)\s*[:=]\s*([^\s;,\t]+)")]
    private static partial Regex KeyValueSecretRegex();

    [GeneratedRegex(@"\b[A-Za-z0-9_\-/+=]{50,}\b")]
    private static partial Regex LongTokenRegex();

    [GeneratedRegex(@"(?i)\b(ocr\s*text|recognized\s*text|page\s*text)\s*[:=]\s*[^|\t]+")]
    private static partial Regex OcrTextLineRegex();
}
