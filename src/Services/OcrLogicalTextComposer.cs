/*
 * Turns OCR-recognized lines into one logical text string. StableOrder puts the lines in order
 * first, and Compose then joins them, using each line's paragraph identity, bounding box, reading
 * direction and script to choose the separator between neighbours. Two lines in the same paragraph
 * on different visual rows are joined with a space. A line ending in a hyphen is joined directly
 * to the next line, and its hyphen is dropped when letters stand on both sides of the break. Text
 * in the scripts that IsHanOrKana accepts is wrapped without spaces, and a change of paragraph or
 * reading direction gives a newline.
 */
using BraroFen.Models;
using System.Globalization;
using System.Text;

namespace BraroFen.Services;

internal static class OcrLogicalTextComposer
{
    public static IReadOnlyList<OcrRecognizedLine> StableOrder(IEnumerable<OcrRecognizedLine> source)
    {
        ArgumentNullException.ThrowIfNull(source);
        var input = source.Select((line, inputIndex) => (line, inputIndex)).ToArray();
        if (input.Length == 0 || input.Any(entry => entry.line.SequenceIndex < 0))
            return input.Select(entry => entry.line).ToArray();
        return input.OrderBy(entry => entry.line.SequenceIndex).ThenBy(entry => entry.inputIndex).Select(entry => entry.line).ToArray();
    }

    public static string Compose(IReadOnlyList<OcrRecognizedLine> orderedLines)
    {
        ArgumentNullException.ThrowIfNull(orderedLines);
        if (orderedLines.Count == 0) return string.Empty;
        var text = new StringBuilder();
        for (int index=0; index<orderedLines.Count; index++)
        {
            // The last line has no next line, so it gets no separator, and its trailing hyphen is
            // never removed.
            var next = index + 1 < orderedLines.Count ? orderedLines[index + 1] : null;
            text.Append(GetTextBeforeSeparator(orderedLines[index], next));
            if (next is not null) text.Append(GetSeparator(orderedLines[index], next));
        }
        return text.ToString();
    }

    /// <summary>
    /// Splitting on null separators breaks the text at any whitespace, so runs of whitespace
    /// collapse to single spaces and the ends are trimmed; a null text becomes empty.
    /// </summary>
    private static string NormalizeLineWhitespace(string text)
        => string.Join(' ', (text ?? string.Empty).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));

    public static string GetTextBeforeSeparator(OcrRecognizedLine current, OcrRecognizedLine? next)
    {
        ArgumentNullException.ThrowIfNull(current);
        var normalized = NormalizeLineWhitespace(current.Text);
        // Dropping the last character is safe here, because a removable break requires a non-empty
        // normalized text that ends in a hyphen character.
        return next is not null && IsRemovableDiscretionaryHyphenBreak(current, next, normalized)
            ? normalized[..^1]
            : normalized;
    }

    public static string GetSeparator(OcrRecognizedLine current, OcrRecognizedLine next)
    {
        ArgumentNullException.ThrowIfNull(current);
        ArgumentNullException.ThrowIfNull(next);
        // Side-by-side fragments of one visual row are tested first, so they are joined even when
        // their paragraph numbers differ.
        if (AreComplementaryFragmentsOfSameVisualRow(current, next))
            return EndsWithLineBreakHyphen(current.Text) ? string.Empty : UsesUnspacedLineWrap(current.Text, next.Text) ? string.Empty : " ";
        // Rows with known but different reading directions are kept apart with a newline.
        if (IsDifferentVisualRow(current, next) && current.ReadingDirection != OcrReadingDirection.Unknown
            && next.ReadingDirection != OcrReadingDirection.Unknown && current.ReadingDirection != next.ReadingDirection)
            return "\n";
        if (!HasValidParagraphIdentity(current) || !HasValidParagraphIdentity(next)
            || current.PageNumber != next.PageNumber || current.BlockNumber != next.BlockNumber
            || current.ParagraphNumber != next.ParagraphNumber) return "\n";
        // An empty separator after a hyphen yields "example" from "exam-" and "ple" once
        // GetTextBeforeSeparator drops the hyphen, and "2-3" from "2-" and "3", where the hyphen
        // stays.
        if (EndsWithLineBreakHyphen(current.Text))
            return string.Empty;
        return UsesUnspacedLineWrap(current.Text, next.Text) ? string.Empty : " ";
    }

    /// <summary>
    /// Uses the same test as GetTextBeforeSeparator, so callers can learn whether the trailing
    /// hyphen will be dropped.
    /// </summary>
    public static bool HasRemovableDiscretionaryHyphenBreak(OcrRecognizedLine current, OcrRecognizedLine next)
    {
        ArgumentNullException.ThrowIfNull(current);
        ArgumentNullException.ThrowIfNull(next);
        return IsRemovableDiscretionaryHyphenBreak(current, next, NormalizeLineWhitespace(current.Text));
    }

    private static bool AreComplementaryFragmentsOfSameVisualRow(OcrRecognizedLine current, OcrRecognizedLine next)
    {
        // A missing box or a TopToBottom direction on either line rules out side-by-side
        // fragments.
        if (current.Width <= 0 || current.Height <= 0 || next.Width <= 0 || next.Height <= 0
            || current.ReadingDirection == OcrReadingDirection.TopToBottom
            || next.ReadingDirection == OcrReadingDirection.TopToBottom) return false;
        var vertical = Math.Max(0, Math.Min(current.Top + current.Height, next.Top + next.Height) - Math.Max(current.Top, next.Top));
        // Tops 100 and 104 with height 20 overlap by min(120, 124) - max(100, 104) = 16 pixels,
        // which is 0.8 of the shorter height and passes the 0.45 minimum.
        if (vertical / (double)Math.Max(1, Math.Min(current.Height, next.Height)) < 0.45) return false;
        var horizontal = Math.Max(0, Math.Min(current.Left + current.Width, next.Left + next.Width) - Math.Max(current.Left, next.Left));
        // The horizontal overlap may be at most 8% of the narrower width, so the boxes sit next to
        // each other rather than stacked.
        if (horizontal / (double)Math.Max(1, Math.Min(current.Width, next.Width)) > 0.08) return false;
        var narrow = Math.Min(current.Width, next.Width);
        var wide = Math.Max(current.Width, next.Width);
        // The narrower box may be at most 38% of the wider one; widths 100 and 300 pass, because
        // 100 <= 114.
        if (narrow > wide * 0.38) return false;
        var direction = current.ReadingDirection != OcrReadingDirection.Unknown ? current.ReadingDirection : next.ReadingDirection;
        // The direction comes from current, or from next when current's is Unknown. The current
        // fragment must start on the reading-order side: left of next for LeftToRight or Unknown,
        // and right of it for RightToLeft.
        if (!(direction == OcrReadingDirection.RightToLeft ? current.Left >= next.Left : current.Left <= next.Left)) return false;
        var gap = direction == OcrReadingDirection.RightToLeft ? current.Left - (next.Left + next.Width) : next.Left - (current.Left + current.Width);
        // With a taller height of 20, a gap of up to 70 pixels still counts as the same row.
        return gap <= Math.Max(current.Height, next.Height) * 3.5;
    }

    private static bool HasValidParagraphIdentity(OcrRecognizedLine line)
        => line.PageNumber > 0 && line.BlockNumber > 0 && line.ParagraphNumber > 0;

    private static bool IsRemovableDiscretionaryHyphenBreak(OcrRecognizedLine current, OcrRecognizedLine next, string normalizedCurrent)
    {
        // Unlike EndsWithLineBreakHyphen, U+2011 is not accepted here, so a line ending in it gets
        // an empty separator but keeps its character.
        if (!HasValidParagraphIdentity(current) || !HasValidParagraphIdentity(next) || current.PageNumber != next.PageNumber || current.BlockNumber != next.BlockNumber
            || current.ParagraphNumber != next.ParagraphNumber || !IsDifferentVisualRow(current, next) || normalizedCurrent.Length == 0
            || normalizedCurrent[^1] is not ('-' or '\u00AD' or '\u2010')) return false;
        // An empty remainder gives the default rune U+0000, which is not a letter, so a lone
        // hyphen is never removed.
        return IsLetterOrMark(GetLastRune(normalizedCurrent[..^1]))
            && IsLetterOrMark(GetFirstRune(NormalizeLineWhitespace(next.Text)));
    }

    private static bool IsDifferentVisualRow(OcrRecognizedLine current, OcrRecognizedLine next)
    {
        // When both heights are known, the lines are different rows if their vertical overlap is
        // below 45% of the shorter height.
        if (current.Height > 0 && next.Height > 0)
        {
            var overlap = Math.Max(0, Math.Min(current.Top + current.Height, next.Top + next.Height) - Math.Max(current.Top, next.Top));
            return overlap / (double)Math.Max(1, Math.Min(current.Height, next.Height)) < 0.45;
        }
        // Without heights, both line numbers must be positive and differ; otherwise the lines
        // count as the same row.
        return current.LineNumber > 0 && next.LineNumber > 0 && current.LineNumber != next.LineNumber;
    }

    private static bool IsLetterOrMark(System.Text.Rune rune)
    {
        if (System.Text.Rune.IsLetter(rune)) return true;
        var category = System.Text.Rune.GetUnicodeCategory(rune);
        return category is UnicodeCategory.NonSpacingMark or UnicodeCategory.SpacingCombiningMark or UnicodeCategory.EnclosingMark;
    }

    private static System.Text.Rune GetFirstRune(string value) => value.EnumerateRunes().FirstOrDefault();

    private static System.Text.Rune GetLastRune(string value)
    {
        System.Text.Rune result = default;
        foreach (var rune in value.EnumerateRunes()) result = rune;
        return result;
    }

    private static bool EndsWithLineBreakHyphen(string text)
    {
        var normalized = text.TrimEnd();
        return normalized.Length > 0 && normalized[^1] is '-' or '\u00AD' or '\u2010' or '\u2011';
    }

    private static bool UsesUnspacedLineWrap(string current, string next)
    {
        var containsWordScript = false;
        // The texts of both lines are scanned, so a match on either side of the break affects the
        // result.
        foreach (var rune in (current + next).EnumerateRunes())
        {
            // Any rune that IsHangul accepts makes the result false at once, even when IsHanOrKana
            // runes also occur.
            if (IsHangul(rune)) return false;
            if (IsHanOrKana(rune)) containsWordScript = true;
        }
        return containsWordScript;
    }

    private static bool IsHanOrKana(System.Text.Rune rune)
        => rune.Value is (>= 0x3040 and <= 0x30FF)
            or (>= 0x31F0 and <= 0x31FF)
            or (>= 0x3400 and <= 0x4DBF)
            or (>= 0x4E00 and <= 0x9FFF)
            or (>= 0xF900 and <= 0xFAFF)
            or (>= 0xFF65 and <= 0xFF9F)
            or (>= 0x20000 and <= 0x2A6DF)
            or (>= 0x2A700 and <= 0x2EE5F)
            or (>= 0x2F800 and <= 0x2FA1F)
            or (>= 0x30000 and <= 0x323AF)
            or (>= 0x1AFF0 and <= 0x1B16F);

    private static bool IsHangul(System.Text.Rune rune)
        => rune.Value is (>= 0x1100 and <= 0x11FF)
            or (>= 0x3130 and <= 0x318F)
            or (>= 0xA960 and <= 0xA97F)
            or (>= 0xAC00 and <= 0xD7AF)
            or (>= 0xD7B0 and <= 0xD7FF)
            or (>= 0xFFA0 and <= 0xFFDC);
}
