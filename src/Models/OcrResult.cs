namespace BraroFen.Models;

/// <summary>A page that could not be recognized; the other pages of the run still complete.</summary>
public sealed record OcrPageFailure(
    string SourcePath,
    string SourceDisplayName,
    int PageNumber,
    string FailureCode);

/// <summary>Outcome of an OCR run: written outputs, per-page text and the pages that failed.</summary>
public sealed record OcrResult(
    OperationResultStatus Status,
    IReadOnlyList<string> OutputPaths,
    IReadOnlyList<OcrPageTextResult> PageTexts,
    IReadOnlyList<OcrPageFailure> PageFailures,
    TimeSpan Elapsed,
    string? ValidationMessageKey = null,
    string? DiagnosticLogEntryId = null)
{
    public bool IsSuccess => Status == OperationResultStatus.Success;

    public bool HasPageFailures => PageFailures.Count > 0;

    public IReadOnlyList<string> DetectedLanguageCodes => PageTexts
        .SelectMany(page => page.DetectedLanguageCodes)
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .ToArray();

    public IReadOnlyList<string> QualityWarningKeys => PageTexts
        .SelectMany(page => page.QualityWarningKeys)
        .Distinct(StringComparer.Ordinal)
        .ToArray();

    public static OcrResult Success(
        IReadOnlyList<string> outputPaths,
        IReadOnlyList<OcrPageTextResult> pageTexts,
        TimeSpan elapsed,
        IReadOnlyList<OcrPageFailure>? pageFailures = null) =>
        new(OperationResultStatus.Success, outputPaths, pageTexts, pageFailures ?? Array.Empty<OcrPageFailure>(), elapsed);

    public static OcrResult ValidationFailure(string? validationMessageKey, TimeSpan elapsed) =>
        new(OperationResultStatus.ValidationFailure, Array.Empty<string>(), Array.Empty<OcrPageTextResult>(), Array.Empty<OcrPageFailure>(), elapsed, validationMessageKey);

    public static OcrResult UserCancelled(TimeSpan elapsed) =>
        new(OperationResultStatus.UserCancelled, Array.Empty<string>(), Array.Empty<OcrPageTextResult>(), Array.Empty<OcrPageFailure>(), elapsed, "Validation.OperationCancelled");

    public static OcrResult UnexpectedError(string? diagnosticLogEntryId, TimeSpan elapsed) =>
        new(OperationResultStatus.UnexpectedError, Array.Empty<string>(), Array.Empty<OcrPageTextResult>(), Array.Empty<OcrPageFailure>(), elapsed, "Validation.OperationFailedNoOriginalsChanged", diagnosticLogEntryId);
}
