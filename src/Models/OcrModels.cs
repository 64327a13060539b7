namespace BraroFen.Models;

public sealed record OcrRecognizedSymbol(
    string Text,
    int Left,
    int Top,
    int Width,
    int Height);

/// <summary>
/// Canonical per-line OCR output: text, bounding box, confidence, metrics,
/// direction. Pure data — no engine internals — so it can cross the
/// engine/orchestration boundary unchanged.
/// </summary>
public sealed record OcrRecognizedLine(
    string Text,
    int Left,
    int Top,
    int Width,
    int Height)
{
    public int SequenceIndex { get; init; } = -1;

    public int PageNumber { get; init; }

    public int BlockNumber { get; init; }

    public int ParagraphNumber { get; init; }

    public int LineNumber { get; init; }

    public double MeanConfidence { get; init; } = -1;

    public double XHeight { get; init; }

    public string DetectedLanguageCode { get; init; } = string.Empty;

    public OcrTextQuadrilateral? Quadrilateral { get; init; }

    public double BaselineAngleDegrees { get; init; }

    public OcrImagePoint? BaselineStart { get; init; }

    public OcrImagePoint? BaselineEnd { get; init; }

    public OcrReadingDirection ReadingDirection { get; init; } = OcrReadingDirection.Unknown;

    /// <summary>Tesseract iterator level the line was read at (2 = text line); 0 when not reported.</summary>
    public int TesseractLevel { get; init; }

    /// <summary>The line's confidence: its mean word confidence (0..1), -1 when unknown.</summary>
    public double Confidence => MeanConfidence;
}

public readonly record struct OcrImagePoint(double X, double Y);

public readonly record struct OcrTextQuadrilateral(
    OcrImagePoint TopLeft,
    OcrImagePoint TopRight,
    OcrImagePoint BottomRight,
    OcrImagePoint BottomLeft)
{
    public static OcrTextQuadrilateral FromBounds(
        double left,
        double top,
        double width,
        double height)
    {
        return new OcrTextQuadrilateral(
            new OcrImagePoint(left, top),
            new OcrImagePoint(left + width, top),
            new OcrImagePoint(left + width, top + height),
            new OcrImagePoint(left, top + height));
    }
}
