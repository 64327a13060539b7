/*
 * Immutable records carry the inputs and the outcome of a visible watermark or stamp operation.
 * The request bundles the source path, mark content, placement, appearance, page selection, layer
 * and output settings. Defaults for tile spacing, colour and collision handling let callers omit
 * those settings. The result is built through four factory methods, one per status. Each
 * non-success factory zeroes every count and size, nulls the output path and attaches a message
 * key, and the unexpected-error case also carries a diagnostic log entry id.
 */
namespace BraroFen.Models;

/// <summary>
/// User-selected settings for the visible-mark operation.
/// </summary>
public sealed record PdfVisualMarkRequest(
    string SourcePdfPath,
    PdfVisualMarkOperation Operation,
    PdfVisualMarkKind MarkKind,
    string Text,
    string ImagePath,
    PdfVisualMarkPlacement Placement,
    double CustomXPercent,
    double CustomYPercent,
    int OpacityPercent,
    int ScalePercent,
    int RotationDegrees,
    PdfVisualMarkPageSelectionMode PageSelectionMode,
    string PageRangeText,
    PdfVisualMarkLayer Layer,
    string OutputFolder,
    string OutputFileName,
    bool MakeTextSelectable,
    int TileSpacingPercent = 100,
    string MarkColorHex = "#13598F",
    OutputCollisionBehavior CollisionBehavior = OutputCollisionBehavior.AutoRename);

/// <summary>
/// Outcome of writing a visible watermark or simple visible stamp to a copied output PDF.
/// </summary>
public sealed record PdfVisualMarkResult(
    OperationResultStatus Status,
    string? OutputPath,
    int TotalPages,
    int MarkedPageCount,
    long OriginalSize,
    long OutputSize,
    bool HasLikelyDigitalSignature,
    TimeSpan Elapsed,
    string? ValidationMessageKey = null,
    string? DiagnosticLogEntryId = null)
{
    /// <summary>
    /// True only for Success, so every other status, including UserCancelled, counts as not
    /// successful.
    /// </summary>
    public bool IsSuccess => Status == OperationResultStatus.Success;

    /// <summary>
    /// Leaves ValidationMessageKey and DiagnosticLogEntryId at their null defaults, so a successful
    /// result carries no message.
    /// </summary>
    public static PdfVisualMarkResult Success(
        string outputPath,
        int totalPages,
        int markedPageCount,
        long originalSize,
        long outputSize,
        bool hasLikelyDigitalSignature,
        TimeSpan elapsed) => new(
            OperationResultStatus.Success,
            outputPath,
            totalPages,
            markedPageCount,
            originalSize,
            outputSize,
            hasLikelyDigitalSignature,
            elapsed);

    /// <summary>
    /// The one failure factory that passes through a caller-given signature flag, which defaults to
    /// false; the other two failure factories always report false.
    /// </summary>
    public static PdfVisualMarkResult ValidationFailure(
        string validationMessageKey,
        TimeSpan elapsed,
        bool hasLikelyDigitalSignature = false) => new(
            OperationResultStatus.ValidationFailure,
            OutputPath: null,
            TotalPages: 0,
            MarkedPageCount: 0,
            OriginalSize: 0,
            OutputSize: 0,
            hasLikelyDigitalSignature,
            elapsed,
            validationMessageKey);

    /// <summary>
    /// Uses a fixed message key instead of one supplied by the caller.
    /// </summary>
    public static PdfVisualMarkResult UserCancelled(TimeSpan elapsed) => new(
        OperationResultStatus.UserCancelled,
        OutputPath: null,
        TotalPages: 0,
        MarkedPageCount: 0,
        OriginalSize: 0,
        OutputSize: 0,
        HasLikelyDigitalSignature: false,
        elapsed,
        "Validation.OperationCancelled");

    /// <summary>
    /// Pairs a fixed message key with the caller's log entry id, and is the only factory that sets
    /// DiagnosticLogEntryId.
    /// </summary>
    public static PdfVisualMarkResult UnexpectedError(string diagnosticLogEntryId, TimeSpan elapsed) => new(
        OperationResultStatus.UnexpectedError,
        OutputPath: null,
        TotalPages: 0,
        MarkedPageCount: 0,
        OriginalSize: 0,
        OutputSize: 0,
        HasLikelyDigitalSignature: false,
        elapsed,
        "Validation.OperationFailedNoOriginalsChanged",
        diagnosticLogEntryId);
}
