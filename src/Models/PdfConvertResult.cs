/*
 * Holds the outcome of a PDF conversion run: status, output paths and their count, original and
 * output total sizes, elapsed time, and an optional validation message key or diagnostic log entry
 * id. Unlike the compression result, it takes size totals from the caller instead of deriving them
 * from per-file records. Four static factories, one per status, fill the record, and ToString
 * lists each member by name.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace BraroFen.Models;

public sealed record class PdfConvertResult(
    OperationResultStatus Status,
    IReadOnlyList<string> OutputPaths,
    int OutputCount,
    long OriginalTotalSize,
    long OutputTotalSize,
    TimeSpan Elapsed,
    string? ValidationMessageKey = null,
    string? DiagnosticLogEntryId = null)
{
    public bool IsSuccess => Status == OperationResultStatus.Success;

    /// <summary>
    /// OutputCount is fixed from outputPaths.Count at construction. The sizes are stored as given,
    /// with no check against the paths.
    /// </summary>
    public static PdfConvertResult Success(
        IReadOnlyList<string> outputPaths,
        long originalTotalSize,
        long outputTotalSize,
        TimeSpan elapsed)
    {
        return new PdfConvertResult(
            OperationResultStatus.Success,
            outputPaths,
            outputPaths.Count,
            originalTotalSize,
            outputTotalSize,
            elapsed);
    }

    /// <summary>
    /// The key lands in ValidationMessageKey by position. Every failure factory passes an empty
    /// path array and zero count and sizes.
    /// </summary>
    public static PdfConvertResult ValidationFailure(string validationMessageKey, TimeSpan elapsed)
    {
        return new PdfConvertResult(
            OperationResultStatus.ValidationFailure,
            Array.Empty<string>(),
            0,
            0,
            0,
            elapsed,
            validationMessageKey);
    }

    public static PdfConvertResult UserCancelled(TimeSpan elapsed)
    {
        return new PdfConvertResult(
            OperationResultStatus.UserCancelled,
            Array.Empty<string>(),
            0,
            0,
            0,
            elapsed);
    }

    /// <summary>
    /// Sets only the diagnostic id; this result has no failure reason key.
    /// </summary>
    public static PdfConvertResult UnexpectedError(string diagnosticLogEntryId, TimeSpan elapsed)
    {
        return new PdfConvertResult(
            OperationResultStatus.UnexpectedError,
            Array.Empty<string>(),
            0,
            0,
            0,
            elapsed,
            DiagnosticLogEntryId: diagnosticLogEntryId);
    }

    /// <summary>
    /// Same shape as the compression result's text form; PrintMembers always returns true, so the
    /// trailing space is always written.
    /// </summary>
    public override string ToString()
    {
        StringBuilder builder = new();
        builder.Append(nameof(PdfConvertResult));
        builder.Append(" { ");
        if (PrintMembers(builder))
        {
            builder.Append(' ');
        }

        builder.Append('}');
        return builder.ToString();
    }

    private bool PrintMembers(StringBuilder builder)
    {
        builder.Append($"{nameof(Status)} = {Status}");
        builder.Append($", {nameof(OutputPaths)} = {OutputPaths}");
        builder.Append($", {nameof(OutputCount)} = {OutputCount}");
        builder.Append($", {nameof(OriginalTotalSize)} = {OriginalTotalSize}");
        builder.Append($", {nameof(OutputTotalSize)} = {OutputTotalSize}");
        builder.Append($", {nameof(Elapsed)} = {Elapsed}");
        builder.Append($", {nameof(ValidationMessageKey)} = {ValidationMessageKey}");
        builder.Append($", {nameof(DiagnosticLogEntryId)} = {DiagnosticLogEntryId}");
        builder.Append($", {nameof(IsSuccess)} = {IsSuccess}");
        return true;
    }
}
