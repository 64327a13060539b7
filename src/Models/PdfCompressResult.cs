/*
 * Holds the outcome of a PDF compression run: a status, per-file results, summed sizes, elapsed
 * time, and optional keys for a validation message, a diagnostic log entry and a failure reason.
 * Callers build it through four static factories, one per status. Only Success carries files and
 * totals; the others pass an empty file list and zero sizes. The aggregate properties recompute
 * from Files on every read instead of caching, and ToString with PrintMembers writes every
 * positional and computed member by name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace BraroFen.Models;

public sealed record class PdfCompressResult(
    OperationResultStatus Status,
    IReadOnlyList<PdfCompressFileResult> Files,
    long OriginalTotalSize,
    long OutputTotalSize,
    TimeSpan Elapsed,
    string? ValidationMessageKey = null,
    string? DiagnosticLogEntryId = null,
    string? FailureReasonKey = null)
{
    public bool IsSuccess => Status == OperationResultStatus.Success;

    /// <summary>
    /// Drops entries whose OutputPath is null, empty or whitespace; the null-forgiving Select only
    /// narrows the type after that filter. A new array is built on each read, so OutputFileCount
    /// re-runs the query; with three files where one lacks a path it returns 2.
    /// </summary>
    public IReadOnlyList<string> OutputPaths => Files
        .Select(file => file.OutputPath)
        .Where(path => !string.IsNullOrWhiteSpace(path))
        .Select(path => path!)
        .ToArray();

    public int OutputFileCount => OutputPaths.Count;

    /// <summary>
    /// Files without a CreatedOutputSize count as 0, so only outputs actually written are totalled;
    /// sizes 500, null and 300 sum to 800.
    /// </summary>
    public long CreatedOutputTotalSize => Files.Sum(file => file.CreatedOutputSize ?? 0);

    /// <summary>
    /// Sums the same figure that Success stores in OutputTotalSize when the record is built.
    /// </summary>
    public long EffectiveTotalSize => Files.Sum(file => file.EffectiveResultSize);

    public bool AnySizeReduced => Files.Any(file => file.SizeReduced);

    /// <summary>
    /// Any yields false on an empty list, so failure results never report a missed target.
    /// </summary>
    public bool AnyTargetMissed => Files.Any(file => !file.TargetMet);

    public bool AnyNoMeaningfulReduction => Files.Any(file => file.Outcome == PdfCompressionOutcome.NoMeaningfulReduction);

    /// <summary>
    /// Returns exactly AnyNoMeaningfulReduction.
    /// </summary>
    [Obsolete("Use AnyNoMeaningfulReduction.")]
    public bool AnyAlreadyOptimized => AnyNoMeaningfulReduction;

    /// <summary>
    /// Totals are summed once here from the list: OriginalTotalSize from OriginalSize and
    /// OutputTotalSize from EffectiveResultSize.
    /// </summary>
    public static PdfCompressResult Success(IReadOnlyList<PdfCompressFileResult> files, TimeSpan elapsed)
    {
        return new PdfCompressResult(
            OperationResultStatus.Success,
            files,
            files.Sum(file => file.OriginalSize),
            files.Sum(file => file.EffectiveResultSize),
            elapsed);
    }

    public static PdfCompressResult ValidationFailure(string validationMessageKey, TimeSpan elapsed)
    {
        return new PdfCompressResult(
            OperationResultStatus.ValidationFailure,
            Array.Empty<PdfCompressFileResult>(),
            0,
            0,
            elapsed,
            ValidationMessageKey: validationMessageKey);
    }

    public static PdfCompressResult UserCancelled(TimeSpan elapsed)
    {
        return new PdfCompressResult(
            OperationResultStatus.UserCancelled,
            Array.Empty<PdfCompressFileResult>(),
            0,
            0,
            elapsed);
    }

    /// <summary>
    /// Like the other failure factories, passes no files and zero totals, so every aggregate reads
    /// 0 or false; only the diagnostic id and the optional reason key are set.
    /// </summary>
    public static PdfCompressResult UnexpectedError(
        string diagnosticLogEntryId,
        TimeSpan elapsed,
        string? failureReasonKey = null)
    {
        return new PdfCompressResult(
            OperationResultStatus.UnexpectedError,
            Array.Empty<PdfCompressFileResult>(),
            0,
            0,
            elapsed,
            DiagnosticLogEntryId: diagnosticLogEntryId,
            FailureReasonKey: failureReasonKey);
    }

    /// <summary>
    /// Produces "PdfCompressResult { Name = value, ... }". PrintMembers always returns true, so a
    /// space always comes before the closing brace.
    /// </summary>
    public override string ToString()
    {
        StringBuilder builder = new();
        builder.Append(nameof(PdfCompressResult));
        builder.Append(" { ");
        if (PrintMembers(builder))
        {
            builder.Append(' ');
        }

        builder.Append('}');
        return builder.ToString();
    }

    /// <summary>
    /// Appends positional members first, then computed ones, each as "Name = value" joined by
    /// commas. Collections print through their own ToString, not item by item, and each computed
    /// member re-runs its query over Files.
    /// </summary>
    private bool PrintMembers(StringBuilder builder)
    {
        builder.Append($"{nameof(Status)} = {Status}");
        builder.Append($", {nameof(Files)} = {Files}");
        builder.Append($", {nameof(OriginalTotalSize)} = {OriginalTotalSize}");
        builder.Append($", {nameof(OutputTotalSize)} = {OutputTotalSize}");
        builder.Append($", {nameof(Elapsed)} = {Elapsed}");
        builder.Append($", {nameof(ValidationMessageKey)} = {ValidationMessageKey}");
        builder.Append($", {nameof(DiagnosticLogEntryId)} = {DiagnosticLogEntryId}");
        builder.Append($", {nameof(FailureReasonKey)} = {FailureReasonKey}");
        builder.Append($", {nameof(IsSuccess)} = {IsSuccess}");
        builder.Append($", {nameof(OutputPaths)} = {OutputPaths}");
        builder.Append($", {nameof(OutputFileCount)} = {OutputFileCount}");
        builder.Append($", {nameof(CreatedOutputTotalSize)} = {CreatedOutputTotalSize}");
        builder.Append($", {nameof(EffectiveTotalSize)} = {EffectiveTotalSize}");
        builder.Append($", {nameof(AnySizeReduced)} = {AnySizeReduced}");
        builder.Append($", {nameof(AnyTargetMissed)} = {AnyTargetMissed}");
        builder.Append($", {nameof(AnyNoMeaningfulReduction)} = {AnyNoMeaningfulReduction}");
        builder.Append($", {nameof(AnyAlreadyOptimized)} = {AnyAlreadyOptimized}");
        return true;
    }
}
