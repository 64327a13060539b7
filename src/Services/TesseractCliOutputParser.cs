/*
 * Turns Tesseract command-line output into an OcrRecognitionResult: the plain text, the TSV layout
 * table and, optionally, hOCR markup. Parse reads TSV rows and takes the first level-1 row as the
 * page size. It groups level-5 word rows into lines by page, block, paragraph and line numbers. It
 * then fits a baseline and x-height per line, preferring hOCR `baseline` and `x_height` values
 * when an hOCR line overlaps the words. Those line metrics feed word baselines, superscript
 * detection and line records, and words are then linked back to their line by the same four-part
 * key.
 */
using System.Globalization;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using BraroFen.Models;

namespace BraroFen.Services;

internal static class TesseractCliOutputParser
{
    public static OcrRecognitionResult Parse(
        string text,
        string tsv,
        string engineVersion,
        OcrRecognitionOptions options,
        string? hocr = null,
        string languageCode = "")
    {
        // Validation comes first because `hocr` is optional and `languageCode` has a default, so
        // only these three arguments are required.
        ArgumentNullException.ThrowIfNull(text);
        ArgumentNullException.ThrowIfNull(tsv);
        ArgumentNullException.ThrowIfNull(options);

        var rows = ParseRows(tsv);
        // A TSV without a usable level-1 row means there is no page width or height to report, so
        // parsing stops with an exception instead of returning a zero-sized page.
        var page = rows.FirstOrDefault(row => row.Level == 1 && row.Width > 0 && row.Height > 0)
            ?? throw new InvalidDataException("Tesseract TSV output did not contain page geometry.");
        // Only level-5 rows with non-blank text and positive size count as words. The filtered
        // order becomes each word's SequenceIndex, so indexes have no gaps even if rows were
        // dropped.
        var words = rows.Where(row => row.Level == 5 && !string.IsNullOrWhiteSpace(row.Text) && row.Width > 0 && row.Height > 0).ToArray();
        // GroupBy keeps groups in the order their first word appears. CalculateLineMetrics relies
        // on that order when it falls back to matching hOCR lines by position.
        var lines = words
            .GroupBy(GetLineKey)
            .Select(group => group.OrderBy(row => row.WordNumber).ToArray())
            .ToArray();
        var hocrMetrics = ParseHocrLineMetrics(hocr);
        var lineMetrics = CalculateLineMetrics(lines, hocrMetrics);
        var normalizedLanguageCode = IsRealLanguageCode(languageCode) ? languageCode.Trim() : string.Empty;
        var recognizedWords = words
            .Select((row, sequenceIndex) =>
            {
                // A word whose line has no metrics gets null here. It then ends up with zero
                // x-height, zero angle and no baseline points.
                var metrics = lineMetrics.GetValueOrDefault(GetLineKey(row));
                var baselineSegment = CreateBaselineSegment(row.Left, row.Width, metrics);
                var word = new OcrRecognizedWord(
                    row.Text.Trim(),
                    Math.Max(0, row.Left),
                    Math.Max(0, row.Top),
                    Math.Max(1, row.Width),
                    Math.Max(1, row.Height))
                {
                    SequenceIndex = sequenceIndex,
                    PageNumber = row.PageNumber,
                    BlockNumber = row.BlockNumber,
                    ParagraphNumber = row.ParagraphNumber,
                    LineNumber = row.LineNumber,
                    WordNumber = row.WordNumber,
                    Confidence = row.Confidence < 0 ? -1 : Math.Clamp(row.Confidence / 100.0, 0, 1),
                    XHeight = metrics?.XHeight ?? 0,
                    DetectedLanguageCode = normalizedLanguageCode,
                    Quadrilateral = OcrTextQuadrilateral.FromBounds(Math.Max(0, row.Left), Math.Max(0, row.Top), Math.Max(1, row.Width), Math.Max(1, row.Height)),
                    BaselineAngleDegrees = metrics?.AngleDegrees ?? 0,
                    BaselineStart = baselineSegment?.Start,
                    BaselineEnd = baselineSegment?.End
                };
                return word;
            })
            .ToArray();
        // Superscript detection needs the final word geometry and line baselines, so it runs after
        // all words are built and replaces some of them with adjusted copies.
        recognizedWords = AttachSuperscripts(recognizedWords, lineMetrics);
        var recognizedLines = CreateLines(lines, text, lineMetrics, normalizedLanguageCode);
        var linesByKey = recognizedLines.ToDictionary(line => new TesseractLineKey(line.PageNumber, line.BlockNumber, line.ParagraphNumber, line.LineNumber));
        // Words are linked to their line only after CreateLines has run. A word whose line was
        // skipped for blank text gets the default value for Line.
        recognizedWords = recognizedWords.Select(word => word with { Line = linesByKey.GetValueOrDefault(new TesseractLineKey(word.PageNumber, word.BlockNumber, word.ParagraphNumber, word.LineNumber)) }).ToArray();
        // Lines are recomposed through OcrLogicalTextComposer when any exist. Otherwise the raw
        // Tesseract text is kept, so an empty TSV still returns whatever text came back.
        var logicalText = recognizedLines.Count > 0 ? OcrLogicalTextComposer.Compose(recognizedLines) : text;
        var confidenceValues = words.Where(row => row.Confidence >= 0).Select(row => Math.Clamp(row.Confidence / 100.0, 0, 1)).ToArray();
        // With no usable confidences the mean is 0, which also triggers the low-confidence warning
        // below.
        var meanConfidence = confidenceValues.Length == 0 ? 0 : confidenceValues.Average();
        // The reported DPI is held between 70 and 1200 whatever the options ask for; a request of
        // 2400, for instance, is reported as 1200.
        var effectiveDpi = Math.Clamp(options.EffectiveDpi, 70, 1200);
        var result = new OcrRecognitionResult(logicalText, page.Width, page.Height, recognizedWords, recognizedLines, Array.Empty<OcrRecognizedSymbol>())
        {
            EngineId = "tesseract-lstm",
            EngineVersion = engineVersion,
            MeanConfidence = meanConfidence,
            ProfileId = options.ProfileId,
            EffectiveDpi = effectiveDpi,
            DetectedScript = OcrTextMetadata.DetectScript(logicalText),
            DetectedLanguageCodes = string.IsNullOrEmpty(normalizedLanguageCode) ? [] : [normalizedLanguageCode],
            ReadingDirection = OcrTextMetadata.DetectReadingDirection(logicalText),
            QualityWarningKeys = meanConfidence < 0.5 ? ["ocr-quality-low-confidence"] : []
        };
        return result;
    }

    /// <summary>
    /// Builds one OcrRecognizedLine per word group. The line box is the union of its word boxes,
    /// and baseline, x-height and confidence come from the precomputed metrics.
    /// </summary>
    private static IReadOnlyList<OcrRecognizedLine> CreateLines(
        IReadOnlyList<TesseractTsvRow[]> groups,
        string text,
        IReadOnlyDictionary<TesseractLineKey, TesseractLineMetrics> lineMetrics,
        string languageCode)
    {
        // Windows line endings are normalized and blank lines removed, so the text lines can be
        // compared one-to-one with the TSV line groups.
        var textLines = text
            .Replace("\r\n", "\n", StringComparison.Ordinal)
            .Split('\n', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        // Tesseract's own line text is trusted only when the line count matches the group count
        // exactly. Otherwise every line falls back to its words joined by single spaces.
        var useTextLines = textLines.Length == groups.Count;
        var recognizedLines = new List<OcrRecognizedLine>(groups.Count);
        for (var index = 0; index < groups.Count; index++)
        {
            var group = groups[index];
            var left = group.Min(row => row.Left);
            var top = group.Min(row => row.Top);
            var right = group.Max(row => row.Left + row.Width);
            var bottom = group.Max(row => row.Top + row.Height);
            var reconstructed = string.Join(' ', group.Select(row => row.Text.Trim()));
            // Even when the counts match, a text line is used only if it holds the same non-space
            // characters as the joined words. This keeps line text and word boxes in agreement.
            var line = useTextLines && HaveEquivalentNonWhitespaceCharacters(textLines[index], reconstructed)
                ? textLines[index]
                : reconstructed;
            // Blank lines are skipped, but `index` still advances. SequenceIndex is the group
            // index, so skipped lines leave gaps in the line sequence.
            if (string.IsNullOrWhiteSpace(line)) continue;
            var key = new TesseractLineKey(group[0].PageNumber, group[0].BlockNumber, group[0].ParagraphNumber, group[0].LineNumber);
            var metrics = lineMetrics.GetValueOrDefault(key);
            var baselineSegment = CreateBaselineSegment(left, right - left, metrics);
            recognizedLines.Add(new OcrRecognizedLine(line, Math.Max(0, left), Math.Max(0, top), Math.Max(1, right - left), Math.Max(1, bottom - top))
            {
                SequenceIndex = index,
                PageNumber = key.PageNumber,
                BlockNumber = key.BlockNumber,
                ParagraphNumber = key.ParagraphNumber,
                LineNumber = key.LineNumber,
                MeanConfidence = metrics?.MeanConfidence ?? -1,
                XHeight = metrics?.XHeight ?? 0,
                DetectedLanguageCode = languageCode,
                Quadrilateral = OcrTextQuadrilateral.FromBounds(Math.Max(0, left), Math.Max(0, top), Math.Max(1, right - left), Math.Max(1, bottom - top)),
                BaselineAngleDegrees = metrics?.AngleDegrees ?? 0,
                BaselineStart = baselineSegment?.Start,
                BaselineEnd = baselineSegment?.End,
                ReadingDirection = OcrTextMetadata.DetectReadingDirection(line)
            });
        }
        return recognizedLines;
    }

    /// <summary>
    /// Compares two strings after NFC normalization and removal of all whitespace. For example, "a
    /// b" and "ab" are equal, while "ab" and "abc" are not.
    /// </summary>
    private static bool HaveEquivalentNonWhitespaceCharacters(string first, string second)
    {
        static string Compact(string value) => new(value.Normalize(System.Text.NormalizationForm.FormC)
            .Where(character => !char.IsWhiteSpace(character))
            .ToArray());
        return Compact(first).Equals(Compact(second), StringComparison.Ordinal);
    }

    /// <summary>
    /// Evaluates the line y = Slope·x + Intercept at the left and right edges of a span. Example:
    /// left 10, width 50, slope 0.02, intercept 100 gives (10, 100.2) and (60, 101.2). The end is
    /// kept at least one pixel past the start.
    /// </summary>
    private static (OcrImagePoint Start, OcrImagePoint End)? CreateBaselineSegment(int left, int width, TesseractLineMetrics? metrics)
    {
        // Missing metrics, an empty span or a non-finite slope or intercept yield no segment
        // rather than points with NaN coordinates.
        if (metrics == null || width <= 0 || !double.IsFinite(metrics.Slope) || !double.IsFinite(metrics.Intercept))
        {
            return null;
        }

        double startX = Math.Max(0, left);
        var endX = Math.Max(startX + 1, (double)left + width);
        return (
            new OcrImagePoint(startX, metrics.Slope * startX + metrics.Intercept),
            new OcrImagePoint(endX, metrics.Slope * endX + metrics.Intercept));
    }

    /// <summary>
    /// For each word group, computes angle, slope, intercept, x-height and mean confidence, keyed
    /// by the group's four-part line key.
    /// </summary>
    private static IReadOnlyDictionary<TesseractLineKey, TesseractLineMetrics> CalculateLineMetrics(
        IReadOnlyList<TesseractTsvRow[]> groups,
        IReadOnlyList<TesseractHocrLineMetrics> hocrMetrics)
    {
        var result = new Dictionary<TesseractLineKey, TesseractLineMetrics>();
        for (var index = 0; index < groups.Count; index++)
        {
            var group = groups[index];
            var key = new TesseractLineKey(group[0].PageNumber, group[0].BlockNumber, group[0].ParagraphNumber, group[0].LineNumber);
            // The median word height gives a scale for this line. Words shorter than 68% of it are
            // left out of the baseline fit, so small tokens do not pull the fit off. If fewer than
            // two words remain, all are used, because a slope needs at least two points.
            var medianHeight = Percentile(group.Select(row => (double)row.Height).Order().ToArray(), 0.5);
            var eligible = group.Where(row => row.Height >= medianHeight * 0.68).ToArray();
            if (eligible.Length < 2) eligible = group;
            var baseline = CalculateRobustBaseline(eligible);
            var hocr = MatchHocrLineMetrics(group, hocrMetrics, index);
            // An hOCR slope wins over the fitted one. If it implies an angle steeper than 30
            // degrees or is not finite, the fitted slope is used; that slope is already clamped to
            // 30 degrees.
            var slope = hocr?.Slope ?? baseline.Slope;
            var angle = Math.Atan(slope) * 180 / Math.PI;
            if (!double.IsFinite(angle) || Math.Abs(angle) > 30)
            {
                slope = baseline.Slope;
                angle = Math.Atan(slope) * 180 / Math.PI;
            }
            var hasHocrBounds = hocr != null && hocr.Right > hocr.Left && hocr.Bottom > hocr.Top;
            var lineLeft = hasHocrBounds ? hocr!.Left : group.Min(row => row.Left);
            var lineBottom = hasHocrBounds ? hocr!.Bottom : group.Max(row => row.Top + row.Height);
            // In hOCR, the baseline is measured from the bottom-left corner of the line box: y =
            // bottom + offset + slope·(x − left). Rewriting that as slope·x + intercept gives this
            // expression. Without hOCR bounds, the word group's own left and bottom stand in.
            var intercept = hocr == null
                ? baseline.Intercept
                : lineBottom + hocr.Offset - slope * lineLeft;
            // Despite the name, this holds each word's scaled confidence. Its average becomes the
            // line's MeanConfidence, or -1 when no word has a confidence.
            var uppercaseHeights = group
                .Where(row => row.Confidence >= 0)
                .Select(row => Math.Clamp(row.Confidence / 100.0, 0, 1))
                .ToArray();
            // With no positive hOCR x-height, the x-height is estimated as 72% of the median word
            // height, but never below 1. A median of 25 gives 18.
            var fallbackXHeight = Math.Max(1, medianHeight * 0.72);
            result[key] = new TesseractLineMetrics(
                angle,
                slope,
                intercept,
                hocr?.XHeight is > 0 ? hocr.XHeight : fallbackXHeight,
                uppercaseHeights.Length == 0 ? -1 : uppercaseHeights.Average());
        }
        return result;
    }

    /// <summary>
    /// Picks the hOCR line whose box best overlaps the word group. The score is the overlap area
    /// divided by the smaller of the two areas. Example: a 100×20 group and a 120×20 candidate
    /// overlapping 100×18 score 1800/2000 = 0.9.
    /// </summary>
    private static TesseractHocrLineMetrics? MatchHocrLineMetrics(
        IReadOnlyList<TesseractTsvRow> group,
        IReadOnlyList<TesseractHocrLineMetrics> metrics,
        int fallbackIndex)
    {
        if (metrics.Count == 0) return null;
        var left = group.Min(row => row.Left);
        var top = group.Min(row => row.Top);
        var right = group.Max(row => row.Left + row.Width);
        var bottom = group.Max(row => row.Top + row.Height);
        var groupArea = Math.Max(1, (right - left) * (double)(bottom - top));
        var match = metrics
            .Where(candidate => candidate.Right > candidate.Left && candidate.Bottom > candidate.Top)
            .Select(candidate =>
            {
                var overlapWidth = Math.Max(0, Math.Min(right, candidate.Right) - Math.Max(left, candidate.Left));
                var overlapHeight = Math.Max(0, Math.Min(bottom, candidate.Bottom) - Math.Max(top, candidate.Top));
                var candidateArea = Math.Max(1, (candidate.Right - candidate.Left) * (double)(candidate.Bottom - candidate.Top));
                var score = (double)overlapWidth * overlapHeight / Math.Min(groupArea, candidateArea);
                return (candidate, score);
            })
            .OrderByDescending(entry => entry.score)
            .FirstOrDefault();
        if (match.candidate is not null && match.score >= 0.35)
        {
            return match.candidate;
        }
        // Matching by position is allowed only when no hOCR line has a usable box at all. If boxed
        // lines exist but none scored 0.35, the group gets no hOCR metrics.
        if (metrics.Any(candidate => candidate.Right > candidate.Left && candidate.Bottom > candidate.Top) ||
            fallbackIndex < 0 ||
            fallbackIndex >= metrics.Count)
        {
            return null;
        }
        return metrics[fallbackIndex];
    }

    /// <summary>
    /// Marks words 1–99 as superscripts when they are small, sit above the line's baseline and lie
    /// close after the preceding word. Their baseline is redrawn near the marker's own bottom.
    /// </summary>
    private static OcrRecognizedWord[] AttachSuperscripts(
        IReadOnlyList<OcrRecognizedWord> source,
        IReadOnlyDictionary<TesseractLineKey, TesseractLineMetrics> lineMetrics)
    {
        var words = source.ToArray();
        var byLine = words
            .Select((word, index) => (Word: word, Index: index))
            .GroupBy(entry => new TesseractLineKey(entry.Word.PageNumber, entry.Word.BlockNumber, entry.Word.ParagraphNumber, entry.Word.LineNumber));
        foreach (var group in byLine)
        {
            // Words are ordered by TSV word number so that each candidate is compared with the
            // word just before it on the same line.
            var entries = group.OrderBy(entry => entry.Word.WordNumber).ThenBy(entry => entry.Word.SequenceIndex).ToArray();
            if (entries.Length < 2 || !lineMetrics.TryGetValue(group.Key, out var metrics)) continue;
            var medianHeight = Percentile(entries.Select(entry => (double)entry.Word.Height).Order().ToArray(), 0.5);
            for (var position = 1; position < entries.Length; position++)
            {
                var word = entries[position].Word;
                var @base = entries[position - 1].Word;
                // Example with a median height of 20: the marker must be at most 16.4 tall. Its
                // bottom must sit more than 1.2 above the baseline at its centre. Its gap from the
                // previous word must be at most 18.
                if (!IsFootnoteMarker(word.Text) || word.Height > medianHeight * 0.82) continue;
                var centerX = word.Left + word.Width / 2.0;
                var baselineY = metrics.Slope * centerX + metrics.Intercept;
                var wordBottom = word.Top + word.Height;
                var gap = word.Left - (@base.Left + @base.Width);
                if (wordBottom > baselineY - Math.Max(1, medianHeight * 0.06) || gap > medianHeight * 0.9) continue;
                // The new baseline sits at 84% of the marker's height. It runs parallel to the
                // line's slope and ends at the marker's right edge.
                var superscriptBaseline = word.Top + word.Height * 0.84;
                words[entries[position].Index] = word with
                {
                    IsSuperscript = true,
                    AttachedToSequenceIndex = @base.SequenceIndex,
                    BaselineStart = new OcrImagePoint(word.Left, superscriptBaseline),
                    BaselineEnd = new OcrImagePoint(word.Left + word.Width, superscriptBaseline + metrics.Slope * word.Width)
                };
            }
        }
        return words;
    }

    /// <summary>
    /// NumberStyles.None rejects signs, spaces and separators, so only plain digit strings such as
    /// "3" or "12" count; "0", "100" and "+1" do not.
    /// </summary>
    private static bool IsFootnoteMarker(string text) =>
        int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var value) && value is >= 1 and <= 99;

    /// <summary>
    /// Fits a baseline through the bottom-centre points of the words using a Theil–Sen estimate.
    /// The slope is the median of all pairwise slopes and the intercept is the median of the
    /// per-point intercepts. Example: points (10, 50) and (30, 52) give slope 0.1 and intercept 49.
    /// </summary>
    private static TesseractBaseline CalculateRobustBaseline(IReadOnlyList<TesseractTsvRow> rows)
    {
        if (rows.Count == 0) return new(0, 0);
        var points = rows.Select(row => new OcrImagePoint(row.Left + row.Width / 2.0, row.Top + row.Height)).ToArray();
        var slopes = new List<double>();
        for (var first = 0; first < points.Length; first++)
        for (var second = first + 1; second < points.Length; second++)
        {
            var dx = points[second].X - points[first].X;
            // Pairs less than two pixels apart horizontally are skipped, so stacked or overlapping
            // words do not produce huge slopes. If no pair is left, the slope is 0.
            if (Math.Abs(dx) < 2) continue;
            slopes.Add((points[second].Y - points[first].Y) / dx);
        }
        var slope = slopes.Count == 0 ? 0 : Median(slopes);
        // The slope is limited to ±tan 30°, about ±0.577, which matches the 30-degree angle limit
        // applied to hOCR slopes.
        slope = Math.Clamp(slope, -Math.Tan(30 * Math.PI / 180), Math.Tan(30 * Math.PI / 180));
        var intercepts = points.Select(point => point.Y - slope * point.X).ToList();
        return new(slope, Median(intercepts));
    }

    /// <summary>
    /// Collects `baseline`, x-height and `bbox` values from the title of every hOCR element whose
    /// class list contains ocr_line. The class and title values may be in either single or double
    /// quotes.
    /// </summary>
    private static IReadOnlyList<TesseractHocrLineMetrics> ParseHocrLineMetrics(string? hocr)
    {
        if (string.IsNullOrWhiteSpace(hocr)) return [];
        var result = new List<TesseractHocrLineMetrics>();
        foreach (Match tag in Regex.Matches(
                     hocr,
                     "<[^>]+class\\s*=\\s*(['\\\"])\\s*[^'\\\"]*\\bocr_line\\b[^'\\\"]*\\1[^>]*>",
                     RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
        {
            var titleMatch = Regex.Match(tag.Value, "title\\s*=\\s*(['\\\"])(?<value>.*?)\\1", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            if (!titleMatch.Success) continue;
            // Title values are HTML-decoded before the semicolon-separated properties are matched.
            var title = WebUtility.HtmlDecode(titleMatch.Groups["value"].Value);
            var baseline = Regex.Match(title, "(?:^|;)\\s*baseline\\s+(?<slope>-?\\d+(?:\\.\\d+)?)\\s+(?<offset>-?\\d+(?:\\.\\d+)?)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            // Lines without a `baseline` property are dropped entirely, even if they have a
            // bounding box.
            if (!baseline.Success) continue;
            if (!double.TryParse(baseline.Groups["slope"].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var slope) ||
                !double.TryParse(baseline.Groups["offset"].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var offset))
            {
                continue;
            }
            var xHeight = Regex.Match(title, "(?:^|;)\\s*(?:x_height|x_size)\\s+(?<value>\\d+(?:\\.\\d+)?)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            // An `x_size` value is scaled by the same 0.72 ratio used for the fallback x-height.
            // An `x_height` value is used as is, and a missing one gives 0, which
            // CalculateLineMetrics treats as absent.
            var y = xHeight.Success && double.TryParse(xHeight.Groups["value"].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var yValue)
                ? yValue * (title.Contains("x_size", StringComparison.OrdinalIgnoreCase) ? 0.72 : 1)
                : 0;
            var bbox = Regex.Match(title, "(?:^|;)\\s*bbox\\s+(?<left>-?\\d+)\\s+(?<top>-?\\d+)\\s+(?<right>-?\\d+)\\s+(?<bottom>-?\\d+)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            int left = 0, top = 0, right = 0, bottom = 0;
            // A bbox that fails to parse or has no positive width and height is stored as all
            // zeros. The matcher then ignores it as having no bounds.
            var hasBoundingBox = bbox.Success &&
                                 int.TryParse(bbox.Groups["left"].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out left) &&
                                 int.TryParse(bbox.Groups["top"].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out top) &&
                                 int.TryParse(bbox.Groups["right"].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out right) &&
                                 int.TryParse(bbox.Groups["bottom"].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out bottom) &&
                                 right > left && bottom > top;
            result.Add(new TesseractHocrLineMetrics(slope, offset, y, hasBoundingBox ? left : 0, hasBoundingBox ? top : 0, hasBoundingBox ? right : 0, hasBoundingBox ? bottom : 0));
        }
        return result;
    }

    private static bool IsVerticalCompanionLanguageCode(string value) =>
        value.Equals("jpn_vert", StringComparison.OrdinalIgnoreCase) ||
        value.Equals("chi_sim_vert", StringComparison.OrdinalIgnoreCase) ||
        value.Equals("kor_vert", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Only a single, concrete code made of ASCII letters, digits and underscores counts. Combined
    /// codes like "eng+deu", the special values and the vertical variants are rejected, and the
    /// words and lines then get an empty language code.
    /// </summary>
    private static bool IsRealLanguageCode(string value) =>
        !string.IsNullOrWhiteSpace(value) &&
        !value.Equals("all", StringComparison.OrdinalIgnoreCase) &&
        !value.Equals("auto", StringComparison.OrdinalIgnoreCase) &&
        !value.Equals("osd", StringComparison.OrdinalIgnoreCase) &&
        !IsVerticalCompanionLanguageCode(value) &&
        !value.Contains('+', StringComparison.Ordinal) &&
        value.All(character => char.IsAsciiLetterOrDigit(character) || character == '_');

    private static TesseractLineKey GetLineKey(TesseractTsvRow row) => new(row.PageNumber, row.BlockNumber, row.ParagraphNumber, row.LineNumber);

    /// <summary>
    /// Linear interpolation between the nearest ranks of an already sorted list. Example: [10, 20,
    /// 30, 40] at 0.5 gives position 1.5 and returns 25. An empty list gives 0.
    /// </summary>
    private static double Percentile(IReadOnlyList<double> sortedValues, double percentile)
    {
        if (sortedValues.Count == 0) return 0;
        var position = Math.Clamp(percentile, 0, 1) * (sortedValues.Count - 1);
        var low = (int)Math.Floor(position);
        var high = (int)Math.Ceiling(position);
        if (low == high) return sortedValues[low];
        var fraction = position - low;
        return sortedValues[low] * (1 - fraction) + sortedValues[high] * fraction;
    }

    /// <summary>
    /// Sorts the list passed in, in place. Callers should pass a list they do not need in its
    /// original order.
    /// </summary>
    private static double Median(List<double> values)
    {
        if (values.Count == 0) return 0;
        values.Sort();
        var middle = values.Count / 2;
        return values.Count % 2 == 0 ? (values[middle - 1] + values[middle]) / 2 : values[middle];
    }

    /// <summary>
    /// Reads Tesseract TSV into rows with 12 columns. The header row and any line with non-numeric
    /// fields fail to parse and are skipped.
    /// </summary>
    private static IReadOnlyList<TesseractTsvRow> ParseRows(string tsv)
    {
        var rows = new List<TesseractTsvRow>();
        foreach (var line in tsv.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            // A leading byte-order mark is removed so that the first field of the first line still
            // parses as a number.
            var fields = line.TrimStart('\uFEFF').Split('\t');
            if (fields.Length < 12 ||
                !TryParseInteger(fields[0], out var level) ||
                !TryParseInteger(fields[1], out var page) ||
                !TryParseInteger(fields[2], out var block) ||
                !TryParseInteger(fields[3], out var paragraph) ||
                !TryParseInteger(fields[4], out var lineNumber) ||
                !TryParseInteger(fields[5], out var word) ||
                !TryParseInteger(fields[6], out var left) ||
                !TryParseInteger(fields[7], out var top) ||
                !TryParseInteger(fields[8], out var width) ||
                !TryParseInteger(fields[9], out var height) ||
                !double.TryParse(fields[10], NumberStyles.Float, CultureInfo.InvariantCulture, out var confidence))
            {
                continue;
            }
            // Word text containing tabs would be split across extra fields, so everything from
            // column 11 onward is joined back with tabs.
            var text = fields.Length == 12 ? fields[11] : string.Join('\t', fields.Skip(11));
            rows.Add(new TesseractTsvRow(level, page, block, paragraph, lineNumber, word, left, top, width, height, confidence, text));
        }
        return rows;
    }

    private static bool TryParseInteger(string value, out int result) =>
        int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out result);

    /// <summary>
    /// One parsed TSV row; the fields follow the column order read in ParseRows.
    /// </summary>
    private sealed record TesseractTsvRow(
        int Level,
        int PageNumber,
        int BlockNumber,
        int ParagraphNumber,
        int LineNumber,
        int WordNumber,
        int Left,
        int Top,
        int Width,
        int Height,
        double Confidence,
        string Text);

    /// <summary>
    /// Identifies a line by the four numbers Tesseract uses for it; words, metrics and lines are
    /// all matched on this key.
    /// </summary>
    private readonly record struct TesseractLineKey(int PageNumber, int BlockNumber, int ParagraphNumber, int LineNumber);
    private sealed record TesseractLineMetrics(double AngleDegrees, double Slope, double Intercept, double XHeight, double MeanConfidence);
    /// <summary>
    /// Left, Top, Right and Bottom are all zero when the hOCR line had no usable bbox.
    /// </summary>
    private sealed record TesseractHocrLineMetrics(double Slope, double Offset, double XHeight, int Left, int Top, int Right, int Bottom);
    private readonly record struct TesseractBaseline(double Slope, double Intercept);
}
