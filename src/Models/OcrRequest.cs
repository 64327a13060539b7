/*
 * Immutable record holding the settings for an OCR run: input paths, language, output kind, page
 * range, destination folder and naming pattern.
 */
using System.Collections.Generic;

namespace BraroFen.Models;

public sealed record OcrRequest(
    IReadOnlyList<string> InputPaths,
    string LanguageCode,
    OcrOutputType OutputType,
    string PageRangeText,
    string OutputFolder,
    string NamingPattern,
    OutputCollisionBehavior CollisionBehavior = OutputCollisionBehavior.AutoRename)
{
    public string PageHeaderFormat { get; init; } = "{0} / Page {1}";

    public OcrLanguageSelectionMode LanguageSelectionMode { get; init; }

    /// <summary>
    /// Defaults to an empty array rather than null, so an unset candidate list reads as empty.
    /// </summary>
    public IReadOnlyList<string> CandidateLanguageCodes { get; init; } = System.Array.Empty<string>();
}
