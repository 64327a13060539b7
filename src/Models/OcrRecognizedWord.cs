/*
 * Describes one recognized word as an immutable record: its text and pixel box, its page, block,
 * paragraph, line and word numbers, and optional confidence, language, superscript, baseline and
 * shape details.
 */
namespace BraroFen.Models;

public sealed record OcrRecognizedWord(string Text, int Left, int Top, int Width, int Height)
{
    /// <summary>
    /// SequenceIndex, AttachedToSequenceIndex and Confidence default to -1 when not initialized,
    /// while the other numbers default to 0.
    /// </summary>
    public int SequenceIndex { get; init; } = -1;

    public int PageNumber { get; init; }

    public int BlockNumber { get; init; }

    public int ParagraphNumber { get; init; }

    public int LineNumber { get; init; }

    public int WordNumber { get; init; }

    public double Confidence { get; init; } = -1;

    public double XHeight { get; init; }

    public string DetectedLanguageCode { get; init; } = string.Empty;

    public bool IsSuperscript { get; init; }

    public int AttachedToSequenceIndex { get; init; } = -1;

    /// <summary>
    /// Quadrilateral and both baseline points stay null unless set.
    /// </summary>
    public OcrTextQuadrilateral? Quadrilateral { get; init; }

    public double BaselineAngleDegrees { get; init; }

    public OcrImagePoint? BaselineStart { get; init; }

    public OcrImagePoint? BaselineEnd { get; init; }

    /// <summary>The recognized line this word was read in, when the engine reported it.</summary>
    public OcrRecognizedLine? Line { get; init; }
}
