/*
 * Immutable records carry a dewarp request (raw pixels plus width and height), its result (a
 * preview image, a point array with grid dimensions, a mesh-safety flag, the model version and
 * warning keys), progressive preview frames, and the outcome of a whole correction run.
 * DocumentCorrectionResult is built through its static factories, each of which pairs one status
 * with the fields that status uses.
 */
using BraroFen.Services;

namespace BraroFen.Models;

public sealed record DocumentDewarpRequest(byte[] Rgb24Pixels, int Width, int Height);

public sealed record DocumentDewarpResult(
    byte[] PreviewRgb24Pixels,
    int PreviewWidth,
    int PreviewHeight,
    float[] Points2D,
    int GridHeight,
    int GridWidth,
    bool IsMeshSafe,
    string ModelVersion,
    IReadOnlyList<string> WarningKeys);

public sealed record DocumentCorrectionProgressivePreviewFrame(byte[] OriginalPngBytes, byte[] CorrectedPngBytes);

public sealed record DocumentCorrectionPreviewResult(
    byte[] OriginalPngBytes,
    byte[] CorrectedPngBytes,
    DocumentCorrectionPageResult PageResult,
    string ModelVersion);

public sealed record DocumentCorrectionResult(
    OperationResultStatus Status,
    IReadOnlyList<string> OutputPaths,
    IReadOnlyList<DocumentCorrectionPageResult> PageResults,
    TimeSpan Elapsed,
    string ModelVersion,
    string? ValidationMessageKey = null,
    string? DiagnosticLogEntryId = null)
{
    /// <summary>
    /// Only Success counts here, so every other status, including cancellation, reads false.
    /// </summary>
    public bool IsSuccess => Status == OperationResultStatus.Success;

    public bool IsCancelled => Status == OperationResultStatus.UserCancelled;

    public static DocumentCorrectionResult Success(
        IReadOnlyList<string> outputPaths,
        IReadOnlyList<DocumentCorrectionPageResult> pageResults,
        TimeSpan elapsed,
        string modelVersion)
    {
        return new DocumentCorrectionResult(OperationResultStatus.Success, outputPaths, pageResults, elapsed, modelVersion);
    }

    /// <summary>
    /// Failure factories return empty path and page lists rather than null, so callers can
    /// enumerate them without checks. The model version defaults to an empty string.
    /// </summary>
    public static DocumentCorrectionResult ValidationFailure(string validationMessageKey, TimeSpan elapsed, string modelVersion = "")
    {
        return new DocumentCorrectionResult(
            OperationResultStatus.ValidationFailure,
            Array.Empty<string>(),
            Array.Empty<DocumentCorrectionPageResult>(),
            elapsed,
            modelVersion,
            validationMessageKey);
    }

    /// <summary>
    /// Cancellation leaves both message keys null, so IsCancelled is the only signal a caller gets.
    /// </summary>
    public static DocumentCorrectionResult UserCancelled(TimeSpan elapsed, string modelVersion = "")
    {
        return new DocumentCorrectionResult(
            OperationResultStatus.UserCancelled,
            Array.Empty<string>(),
            Array.Empty<DocumentCorrectionPageResult>(),
            elapsed,
            modelVersion);
    }

    /// <summary>
    /// The log entry id is passed by name to skip ValidationMessageKey, which stays null, so each
    /// result from these factories carries at most one of the two keys.
    /// </summary>
    public static DocumentCorrectionResult UnexpectedError(string diagnosticLogEntryId, TimeSpan elapsed, string modelVersion = "")
    {
        return new DocumentCorrectionResult(
            OperationResultStatus.UnexpectedError,
            Array.Empty<string>(),
            Array.Empty<DocumentCorrectionPageResult>(),
            elapsed,
            modelVersion,
            DiagnosticLogEntryId: diagnosticLogEntryId);
    }
}
