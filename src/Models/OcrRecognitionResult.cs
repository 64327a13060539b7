/*
 * Holds the immutable result of one OCR pass: the recognized text, the source image size, the
 * word, line and symbol lists, and engine, layout and quality details set through init properties.
 * MedianTextHeight turns those lists into one text size.
 */
namespace BraroFen.Models;

public sealed record OcrRecognitionResult(
    string Text,
    int ImageWidth,
    int ImageHeight,
    IReadOnlyList<OcrRecognizedWord> Words,
    IReadOnlyList<OcrRecognizedLine> Lines,
    IReadOnlyList<OcrRecognizedSymbol> Symbols)
{
    /// <summary>
    /// Leaves Lines and Symbols empty, so MedianTextHeight can then draw only on word heights.
    /// </summary>
    public OcrRecognitionResult(
        string text,
        int imageWidth,
        int imageHeight,
        IReadOnlyList<OcrRecognizedWord> words)
        : this(text, imageWidth, imageHeight, words, Array.Empty<OcrRecognizedLine>(), Array.Empty<OcrRecognizedSymbol>())
    {
    }

    public string EngineId { get; init; } = "tesseract";

    public string EngineVersion { get; init; } = string.Empty;

    /// <summary>
    /// Defaults to -1 unless an initializer sets it.
    /// </summary>
    public double MeanConfidence { get; init; } = -1;

    public string ProfileId { get; init; } = "legacy";

    public int EffectiveDpi { get; init; }

    public int AppliedRotationDegrees { get; init; }

    public double AppliedDeskewDegrees { get; init; }

    public string DetectedScript { get; init; } = string.Empty;

    public IReadOnlyList<string> DetectedLanguageCodes { get; init; } = Array.Empty<string>();

    public OcrReadingDirection ReadingDirection { get; init; }

    public IReadOnlyList<string> QualityWarningKeys { get; init; } = Array.Empty<string>();

    internal bool RequiresHigherDetail { get; init; }

    /// <summary>Median height of the recognized words (of the lines when there are no words); 0 without text.</summary>
    public double MedianTextHeight
    {
        get
        {
            // Line heights are used only when there are no words at all; heights of zero or less
            // are dropped before sorting.
            var heights = (Words.Count > 0 ? Words.Select(word => word.Height) : Lines.Select(line => line.Height))
                .Where(height => height > 0)
                .Order()
                .ToArray();
            // No positive height, or empty lists, gives 0 instead of failing on an empty array.
            if (heights.Length == 0)
            {
                return 0;
            }

            var middle = heights.Length / 2;
            // With an even count the two middle values are averaged: heights 4, 6, 8, 10 give
            // middle 2 and (6 + 8) / 2 = 7; with an odd count 3, 5, 9 the result is 5.
            return heights.Length % 2 == 0 ? (heights[middle - 1] + heights[middle]) / 2d : heights[middle];
        }
    }
}
