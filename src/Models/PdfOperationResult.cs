/*
 * Packs the outcome of a PDF operation into a status, output paths and message keys. Each factory
 * fills the fields to match its status, and only Success is given output paths.
 */
namespace BraroFen.Models;

public sealed record PdfOperationResult(
    OperationResultStatus Status,
    IReadOnlyList<string> OutputPaths,
    string SummaryKey,
    string? ValidationMessageKey = null,
    string? DiagnosticLogEntryId = null)
{
    public bool IsSuccess => Status == OperationResultStatus.Success;

    /// <summary>
    /// ToArray copies the paths, so later changes to the caller's sequence leave the result
    /// unchanged.
    /// </summary>
    public static PdfOperationResult Success(string summaryKey, IEnumerable<string> outputPaths) =>
        new(OperationResultStatus.Success, outputPaths.ToArray(), summaryKey);

    /// <summary>
    /// The one key fills both SummaryKey and ValidationMessageKey.
    /// </summary>
    public static PdfOperationResult ValidationFailure(string validationMessageKey) =>
        new(OperationResultStatus.ValidationFailure, Array.Empty<string>(), validationMessageKey, validationMessageKey);

    public static PdfOperationResult UserCancelled() =>
        new(OperationResultStatus.UserCancelled, Array.Empty<string>(), "Validation.OperationCancelled");

    public static PdfOperationResult UnexpectedError(string diagnosticLogEntryId) =>
        new(OperationResultStatus.UnexpectedError, Array.Empty<string>(), "Validation.OperationFailedNoOriginalsChanged", "Validation.OperationFailedNoOriginalsChanged", diagnosticLogEntryId);
}
