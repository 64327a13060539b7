/*
 * Wraps each text object in a page's content streams in a marked-content Span whose ActualText
 * entry carries supplied text, so that text extraction reads that text instead of the drawn
 * glyphs. The two public overloads turn runs or plain strings into assignments, and InjectCore
 * does the work. InjectCore gathers content streams from the given index onward, decodes them and
 * finds each BT…ET object that shows text. It also plans begin and end markers per object. Streams
 * are rewritten only when the number of found objects equals the number of assignments and the
 * marker plan succeeds; otherwise nothing changes and zero is returned.
 */
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;

namespace BraroFen.Services;

internal static class PdfActualTextContentInjector
{
    /// <summary>
    /// Each run uses ActualText when set, else Text. Its group index lets consecutive runs with the
    /// same group share one Span.
    /// </summary>
    public static int Inject(PdfPage page, int firstContentIndex, IReadOnlyList<SearchablePdfTextRun> runs)
    {
        ArgumentNullException.ThrowIfNull(runs);
        return InjectCore(
            page,
            firstContentIndex,
            [.. runs.Select(run => new ActualTextAssignment(
                run.ActualText ?? run.Text,
                run.ActualTextGroupIndex))]);
    }

    /// <summary>
    /// Plain strings get group -1, so each text object gets its own Span.
    /// </summary>
    public static int Inject(PdfPage page, int firstContentIndex, IReadOnlyList<string> actualTexts)
    {
        ArgumentNullException.ThrowIfNull(actualTexts);
        return InjectCore(
            page,
            firstContentIndex,
            [.. actualTexts.Select(text => new ActualTextAssignment(text, -1))]);
    }

    private static int InjectCore(
        PdfPage page,
        int firstContentIndex,
        IReadOnlyList<ActualTextAssignment> assignments)
    {
        ArgumentNullException.ThrowIfNull(page);

        if (assignments.Count == 0)
        {
            return 0;
        }

        List<PdfContent> contents = [];
        // A negative start is clamped to zero. Elements that are not PdfContent are left out.
        for (int index = Math.Max(0, firstContentIndex); index < page.Contents.Elements.Count; index++)
        {
            if (page.Contents.Elements.GetObject(index) is PdfContent content)
            {
                contents.Add(content);
            }
        }

        // Streams that cannot be uncompressed yield null and are dropped here. Their text objects
        // are not counted, so the assignments must match only the remaining streams.
        ContentAnalysis?[] analyses = [.. contents.Select(Analyze).Where(analysis => analysis is not null).Cast<ContentAnalysis>()];
        int textObjectCount = analyses.Sum(analysis => analysis!.TextObjects.Count);
        // A count mismatch returns before any stream is written, keeping the page untouched.
        if (textObjectCount != assignments.Count)
        {
            return 0;
        }

        MarkerPlan? markers = CreateMarkers(assignments);
        if (markers is null)
        {
            return 0;
        }
        // One assignment index runs across all streams, so assignment order follows stream order,
        // then object order.
        int assignmentIndex = 0;

        foreach (ContentAnalysis analysis in analyses)
        {
            System.Text.StringBuilder builder = new(analysis.Source.Length + (analysis.TextObjects.Count * 96));
            int pointer = 0;
            for (int textIndex = 0; textIndex < analysis.TextObjects.Count; textIndex++)
            {
                PdfTextObject textObject = analysis.TextObjects[textIndex];
                // Copies the unchanged source between the previous object's end and this object's
                // start.
                builder.Append(analysis.Source, pointer, textObject.Index - pointer);
                // Entries that CreateMarkers left null append nothing, which lets a grouped Span
                // start and end on different objects.
                builder.Append(markers.Begin[assignmentIndex]);
                builder.Append(textObject.Value);
                builder.Append(markers.End[assignmentIndex]);
                assignmentIndex++;
                pointer = textObject.Index + textObject.Length;
            }

            builder.Append(analysis.Source, pointer, analysis.Source.Length - pointer);
            // Latin-1 maps each char from 0 to 255 back to the same byte, so bytes outside the
            // inserted ASCII markers are written as they were read.
            analysis.Content.Stream.Value = System.Text.Encoding.Latin1.GetBytes(builder.ToString());
        }

        // At this point this equals the number of assignments.
        return assignmentIndex;
    }

    /// <summary>
    /// Fills begin and end markers per object index. Given groups [-1, 3, 3, -1], begins are set at
    /// 0, 1 and 3 and ends at 0, 2 and 3. The Span opened at 1 holds the texts of items 1 and 2.
    /// Returns null when one group appears in two separate stretches, for example [2, 5, 2].
    /// </summary>
    private static MarkerPlan? CreateMarkers(IReadOnlyList<ActualTextAssignment> assignments)
    {
        string[] begin = new string[assignments.Count];
        string[] end = new string[assignments.Count];
        HashSet<int> groups = [];

        for (int index = 0; index < assignments.Count;)
        {
            int group = assignments[index].GroupIndex;
            if (group < 0)
            {
                begin[index] = CreateBeginMarker(assignments[index].Text);
                end[index] = "EMC\n";
                index++;
                continue;
            }

            if (!groups.Add(group))
            {
                return null;
            }

            int next = index + 1;
            while (next < assignments.Count && assignments[next].GroupIndex == group)
            {
                next++;
            }

            // Group texts are joined with no separator.
            string combinedText = string.Concat(assignments.Skip(index).Take(next - index)
                .Select(entry => entry.Text));
            begin[index] = CreateBeginMarker(combinedText);
            end[next - 1] = "EMC\n";
            index = next;
        }

        return new MarkerPlan(begin, end);
    }

    /// <summary>
    /// Builds a PDF hex text string: a FE FF byte-order mark followed by UTF-16BE code units. For
    /// example, "A" becomes FEFF0041, and null becomes FEFF.
    /// </summary>
    internal static string EncodeActualText(string text)
    {
        byte[] content = System.Text.Encoding.BigEndianUnicode.GetBytes(text ?? string.Empty);
        byte[] payload = new byte[content.Length + 2];
        payload[0] = 0xFE;
        payload[1] = 0xFF;
        content.CopyTo(payload, 2);
        return Convert.ToHexString(payload);
    }

    private sealed record ContentAnalysis(
        PdfContent Content,
        string Source,
        IReadOnlyList<PdfTextObject> TextObjects);

    private sealed record PdfTextObject(int Index, int Length, string Value);

    private sealed record MarkerPlan(
        IReadOnlyList<string> Begin,
        IReadOnlyList<string> End);

    private readonly record struct ActualTextAssignment(string Text, int GroupIndex);

    private static ContentAnalysis? Analyze(PdfContent content)
    {
        // Filtered streams must be uncompressed before their operators can be read; if that fails,
        // the stream is skipped.
        if (content.Stream.IsFiltered() && !content.Stream.TryUncompress())
        {
            return null;
        }

        // Latin-1 gives one char per byte, so string indices match byte offsets in the stream.
        string source = System.Text.Encoding.Latin1.GetString(content.Stream.UnfilteredValue);
        IReadOnlyList<PdfTextObject> textObjects = FindTextObjects(source);
        return new ContentAnalysis(content, source, textObjects);
    }

    private static string CreateBeginMarker(string actualText)
        => $"/Span << /ActualText <{EncodeActualText(actualText)}> >> BDC\n";

    /// <summary>
    /// Records a text object only if a show-text operator appears between BT and ET. A second BT
    /// before ET restarts the object, and an ET with no open BT is ignored.
    /// </summary>
    private static IReadOnlyList<PdfTextObject> FindTextObjects(string source)
    {
        List<PdfTextObject> results = [];
        int? beginTextStart = null;
        bool hasShowText = false;

        foreach (PdfToken token in EnumerateOperatorTokens(source))
        {
            if (token.Value == "BT")
            {
                beginTextStart = token.Index;
                hasShowText = false;
                continue;
            }

            if (beginTextStart is null)
            {
                continue;
            }

            if (token.Value is "Tj" or "TJ" or "'" or "\"")
            {
                hasShowText = true;
                continue;
            }

            if (token.Value != "ET")
            {
                continue;
            }

            // The object's span takes in a trailing CR, LF or CRLF, so the end marker starts on
            // its own line.
            int end = token.Index + token.Length;
            if (end < source.Length && source[end] == '\r')
            {
                end++;
            }

            if (end < source.Length && source[end] == '\n')
            {
                end++;
            }

            if (hasShowText)
            {
                results.Add(new PdfTextObject(
                    beginTextStart.Value,
                    end - beginTextStart.Value,
                    source[beginTextStart.Value..end]));
            }

            beginTextStart = null;
            hasShowText = false;
        }

        return results;
    }

    /// <summary>
    /// Yields runs of regular characters such as operators and numbers, plus the single quote
    /// operators. Whitespace, comments, literal and hex strings, and other delimiters are skipped,
    /// so text inside strings is never taken for an operator.
    /// </summary>
    private static IEnumerable<PdfToken> EnumerateOperatorTokens(string source)
    {
        int index = 0;
        while (index < source.Length)
        {
            char value = source[index];
            if (char.IsWhiteSpace(value))
            {
                index++;
                continue;
            }

            if (value == '%')
            {
                // A comment runs to the end of its line.
                while (index < source.Length && source[index] is not '\r' and not '\n')
                {
                    index++;
                }

                continue;
            }

            if (value == '(')
            {
                index = SkipLiteralString(source, index);
                continue;
            }

            if (value == '<' && index + 1 < source.Length && source[index + 1] == '<')
            {
                index++;
                continue;
            }

            if (value == '<')
            {
                index++;
                while (index < source.Length && source[index] != '>')
                {
                    index++;
                }

                // Math.Min keeps an unterminated hex string from moving the index past the end.
                index = Math.Min(source.Length, index + 1);
                continue;
            }

            // Quote chars are not delimiters, so they are yielded here as one-char operators.
            if (value is '"' or '\'')
            {
                yield return new PdfToken(index, 1, value.ToString());
                index++;
                continue;
            }

            if (IsDelimiter(value))
            {
                index++;
                continue;
            }

            int start = index;
            while (index < source.Length && !char.IsWhiteSpace(source[index]) && !IsDelimiter(source[index]))
            {
                index++;
            }

            if (index > start)
            {
                yield return new PdfToken(start, index - start, source[start..index]);
            }
        }
    }

    /// <summary>
    /// Tracks parenthesis depth and skips each char after a backslash. For example, "(a(b)c)" goes
    /// from depth 1 to 2, back to 1, then to 0. Returns the index just after the closing paren, or
    /// the source length if the string is unterminated.
    /// </summary>
    private static int SkipLiteralString(string source, int start)
    {
        int depth = 1;
        bool escaped = false;
        int index = start + 1;
        while (index < source.Length && depth > 0)
        {
            char value = source[index++];
            if (escaped)
            {
                escaped = false;
            }
            else if (value == '\\')
            {
                escaped = true;
            }
            else if (value == '(')
            {
                depth++;
            }
            else if (value == ')')
            {
                depth--;
            }
        }

        return index;
    }

    private static bool IsDelimiter(char value)
        => value is '(' or ')' or '<' or '>' or '[' or ']' or '{' or '}' or '/' or '%';

    private readonly record struct PdfToken(int Index, int Length, string Value);
}
