/*
 * Holds the outcome of an organize job, including page count, byte sizes and elapsed time.
 */
namespace BraroFen.Models;

public sealed record PdfOrganizeResult(
    OperationResultStatus Status,
    string? OutputPath,
    int TotalPages,
    long OriginalSize,
    long OutputSize,
    TimeSpan Elapsed,
    string? ValidationMessageKey = null,
    string? DiagnosticLogEntryId = null)
{
    public bool IsSuccess => Status == OperationResultStatus.Success;

    public static PdfOrganizeResult Success(string outputPath, int totalPages, long originalSize, long outputSize, TimeSpan elapsed) =>
        new(OperationResultStatus.Success, outputPath, totalPages, originalSize, outputSize, elapsed);

    /// <summary>
    /// Non-success factories leave OutputPath null and set pages and both sizes to zero, but keep
    /// the measured elapsed time.
    /// </summary>
    public static PdfOrganizeResult ValidationFailure(string validationMessageKey, TimeSpan elapsed) =>
        new(OperationResultStatus.ValidationFailure, null, 0, 0, 0, elapsed, validationMessageKey);

    public static PdfOrganizeResult UserCancelled(TimeSpan elapsed) =>
        new(OperationResultStatus.UserCancelled, null, 0, 0, 0, elapsed, "Validation.OperationCancelled");

    /// <summary>
    /// A fixed message key is used here, and the diagnostic log entry id is kept so the failure can
    /// be found in the log.
    /// </summary>
    public static PdfOrganizeResult UnexpectedError(string diagnosticLogEntryId, TimeSpan elapsed) =>
        new(OperationResultStatus.UnexpectedError, null, 0, 0, 0, elapsed, "Validation.OperationFailedNoOriginalsChanged", diagnosticLogEntryId);
}
