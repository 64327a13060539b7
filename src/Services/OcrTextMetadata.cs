/*
 * Labels text with a script name taken from the Unicode ranges of its characters, then derives a
 * reading direction from that label. Right-to-left applies only to the Arabic and Hebrew labels.
 */
using BraroFen.Models;

namespace BraroFen.Services;

internal static class OcrTextMetadata
{
    public static string DetectScript(string? text)
    {
        var hasLetter = false;
        foreach (var rune in (text ?? string.Empty).EnumerateRunes())
        {
            var value = rune.Value;
            if (value is >= 0x0600 and <= 0x08FF) return "Arabic";
            if (value is >= 0x0590 and <= 0x05FF) return "Hebrew";
            if (value is >= 0x0900 and <= 0x097F) return "Devanagari";
            if (value is >= 0x0400 and <= 0x052F) return "Cyrillic";
            if (value is >= 0x3040 and <= 0x30FF || value is >= 0x31F0 and <= 0x31FF) return "Japanese";
            if (value is >= 0x1100 and <= 0x11FF || value is >= 0x3130 and <= 0x318F || value is >= 0xAC00 and <= 0xD7AF) return "Korean";
            // Han characters only set a flag, so a later kana or Hangul character still wins. For
            // example, "漢字かな" returns "Japanese", and Han is reported only if no listed script
            // appears.
            if (value is >= 0x3400 and <= 0x4DBF || value is >= 0x4E00 and <= 0x9FFF || value is >= 0xF900 and <= 0xFAFF) hasLetter = true;
        }

        if (hasLetter) return "Han";
        // Any other letter, including Greek, counts as "Latin". Null, empty or letterless text
        // gives an empty string.
        return (text ?? string.Empty).Any(char.IsLetter) ? "Latin" : string.Empty;
    }

    public static OcrReadingDirection DetectReadingDirection(string? text)
    {
        var script = DetectScript(text);
        return script is "Arabic" or "Hebrew"
            ? OcrReadingDirection.RightToLeft
            : string.IsNullOrEmpty(script) ? OcrReadingDirection.Unknown : OcrReadingDirection.LeftToRight;
    }
}
