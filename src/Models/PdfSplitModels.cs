/*
 * Models a PDF split: a request carrying the source file, split mode, page choices, output folder,
 * naming pattern and collision behavior; a plan listing the output parts, each with its page
 * numbers and output path; and a formatter that turns a naming pattern into a file name for one
 * part.
 */
using System.Globalization;

namespace BraroFen.Models;

public sealed record PdfSplitRequest(
    string SourcePath,
    PdfSplitMode Mode,
    string RangeText,
    int EveryNPages,
    IReadOnlyList<int> SelectedPageNumbers,
    string OutputFolder,
    string NamingPattern,
    OutputCollisionBehavior CollisionBehavior = OutputCollisionBehavior.AutoRename);

public sealed record PdfSplitPlan(
    string SourcePath,
    string SourceName,
    IReadOnlyList<PdfSplitPartPlan> Parts)
{
    public int OutputFileCount => Parts.Count;

    /// <summary>
    /// Sums page counts over all parts, so a page placed in two parts counts twice; for example,
    /// parts [1,2] and [2,3] give 4.
    /// </summary>
    public int TotalPageReferences => Parts.Sum(part => part.PageNumbers.Count);
}

public sealed record PdfSplitPartPlan(
    int PartNumber,
    string RangeLabel,
    IReadOnlyList<int> PageNumbers,
    string OutputPath);

public static class PdfSplitOutputNameFormatter
{
    public static string Format(
        string pattern,
        string sourceNameWithoutExtension,
        int partNumber,
        string rangeLabel,
        DateTimeOffset date)
    {
        if (string.IsNullOrWhiteSpace(pattern))
        {
            throw new ArgumentException("A naming pattern is required.", nameof(pattern));
        }

        // Placeholders match case-insensitively, so "{Part}" works too, and any unknown text stays
        // as written. Part 7 becomes "007", while part 1234 stays "1234". The date and time are
        // read from the offset's own clock value. For example, "{name}_{part}" with "report" and
        // part 3 gives "report_003".
        return pattern
            .Replace("{name}", sourceNameWithoutExtension, StringComparison.OrdinalIgnoreCase)
            .Replace("{part}", partNumber.ToString("000", CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase)
            .Replace("{range}", rangeLabel, StringComparison.OrdinalIgnoreCase)
            .Replace("{date}", date.ToString("yyyyMMdd", CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase)
            .Replace("{time}", date.ToString("HHmmss", CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase);
    }
}
