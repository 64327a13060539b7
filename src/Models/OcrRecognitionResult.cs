namespace BraroFen.Models;

public sealed record OcrRecognitionResult(
    string Text,
    int ImageWidth,
    int ImageHeight,
    IReadOnlyList<OcrRecognizedWord> Words,
    IReadOnlyList<OcrRecognizedLine> Lines,
    IReadOnlyList<OcrRecognizedSymbol> Symbols)
{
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
}
