using BraroFen.Models;

namespace BraroFen.Services;

/// <summary>Runs one-shot OCR of an image file with a tessdata directory and a language.</summary>
public interface IOcrEngineAdapter
{
    Task<OcrRecognitionResult> RecognizeAsync(
        string imagePath,
        string tessdataDirectory,
        string languageCode,
        CancellationToken cancellationToken = default);
}

/// <summary>Opens reusable OCR engine sessions for one language over a tessdata directory.</summary>
public interface IOcrEngineSessionFactory
{
    Task<IOcrEngineSession> OpenAsync(
        string tessdataDirectory,
        string languageCode,
        CancellationToken cancellationToken = default);
}

/// <summary>A session that offers a cheaper recognition for measuring candidate languages.</summary>
internal interface IOcrLanguageProbeSession : IOcrEngineSession
{
    Task<OcrRecognitionResult> RecognizeLanguageProbeAsync(
        string imagePath,
        OcrRecognitionOptions options,
        CancellationToken cancellationToken = default);
}

/// <summary>One prepared raster of a page with the recognition options it is read with.</summary>
internal sealed record OcrPreparedCandidate(
    string ImagePath,
    OcrRecognitionOptions Options,
    int RotationDegrees,
    double DeskewDegrees);

/// <summary>A page image prepared for OCR: its source raster, its candidates and its layout measurements.</summary>
internal sealed record OcrPreparedPage(
    string SourceImagePath,
    IReadOnlyList<OcrPreparedCandidate> Candidates,
    bool RequiresHigherDetail,
    int ImageWidth,
    int ImageHeight)
{
    public int MedianComponentHeight { get; init; }

    public double SmallComponentFraction { get; init; }

    public bool HasMultipleTextScales { get; init; }

    public bool HasStrongVerticalLineGeometry { get; init; }
}
