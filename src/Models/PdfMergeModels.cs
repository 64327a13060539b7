/*
 * Records describing a PDF merge. The request carries the input paths, the output destination, the
 * bookmark choice and collision handling. The result pairs a status with output details, and its
 * factories give each failure kind its own message key.
 */
using System;
using System.Collections.Generic;

namespace BraroFen.Models;

/// <summary>
/// Collision behaviour defaults to AutoRename when the caller omits it.
/// </summary>
public sealed record PdfMergeRequest(
    IReadOnlyList<string> InputPaths,
    string OutputFolder,
    string OutputFileName,
    bool PreserveBookmarks,
    OutputCollisionBehavior CollisionBehavior = OutputCollisionBehavior.AutoRename
);

public sealed record PdfMergeResult(
    OperationResultStatus Status,
    string? OutputPath,
    int TotalPages,
    long OriginalTotalSize,
    long OutputSize,
    TimeSpan Elapsed,
    string? ValidationMessageKey = null,
    string? DiagnosticLogEntryId = null)
{
    public bool IsSuccess => Status == OperationResultStatus.Success;

    public static PdfMergeResult Success(string outputPath, int totalPages, long originalTotalSize, long outputSize, TimeSpan elapsed) =>
        new(OperationResultStatus.Success, outputPath, totalPages, originalTotalSize, outputSize, elapsed);

    /// <summary>
    /// Failure factories leave OutputPath null and the page count and both sizes at zero, so
    /// callers should read them only when IsSuccess is true.
    /// </summary>
    public static PdfMergeResult ValidationFailure(string validationMessageKey, TimeSpan elapsed) =>
        new(OperationResultStatus.ValidationFailure, null, 0, 0, 0, elapsed, validationMessageKey);

    public static PdfMergeResult UserCancelled(TimeSpan elapsed) =>
        new(OperationResultStatus.UserCancelled, null, 0, 0, 0, elapsed, "Validation.OperationCancelled");

    public static PdfMergeResult UnexpectedError(string diagnosticLogEntryId, TimeSpan elapsed) =>
        new(OperationResultStatus.UnexpectedError, null, 0, 0, 0, elapsed, "Validation.OperationFailedNoOriginalsChanged", diagnosticLogEntryId);
}
