/*
 * Holds the data records for PDF split and PDF-to-image operations, plus the catalogue of
 * validation message keys. PdfSplitResult is built through its factories: only Success fills in
 * paths, counts and sizes. Each failure factory sets an empty path list and zero counts and sizes,
 * and carries a message key for the caller to show.
 */
namespace BraroFen.Models;

public sealed record PdfSplitResult(OperationResultStatus Status, IReadOnlyList<string> OutputPaths, int OutputFileCount, int TotalPageReferences, long OriginalSize, long OutputTotalSize, TimeSpan Elapsed, string? ValidationMessageKey = null, string? DiagnosticLogEntryId = null)
{
    public bool IsSuccess => Status == OperationResultStatus.Success;

    /// <summary>
    /// OutputFileCount is taken from outputPaths.Count, so it always matches the list. A null list
    /// throws on that read. ValidationMessageKey stays null on success.
    /// </summary>
    public static PdfSplitResult Success(IReadOnlyList<string> outputPaths, int totalPageReferences, long originalSize, long outputTotalSize, TimeSpan elapsed) =>
        new(OperationResultStatus.Success, outputPaths, outputPaths.Count, totalPageReferences, originalSize, outputTotalSize, elapsed);

    public static PdfSplitResult ValidationFailure(string validationMessageKey, TimeSpan elapsed) =>
        new(OperationResultStatus.ValidationFailure, Array.Empty<string>(), 0, 0, 0, 0, elapsed, validationMessageKey);

    /// <summary>
    /// Cancellation uses ValidationMessageKey for a fixed key of its own, which is not among the
    /// keys listed in PdfValidationMessageKeys.All.
    /// </summary>
    public static PdfSplitResult UserCancelled(TimeSpan elapsed) =>
        new(OperationResultStatus.UserCancelled, Array.Empty<string>(), 0, 0, 0, 0, elapsed, "Validation.OperationCancelled");

    /// <summary>
    /// The message key is fixed whether or not diagnosticLogEntryId is null. The id only links the
    /// result to a log entry.
    /// </summary>
    public static PdfSplitResult UnexpectedError(string? diagnosticLogEntryId, TimeSpan elapsed) =>
        new(OperationResultStatus.UnexpectedError, Array.Empty<string>(), 0, 0, 0, 0, elapsed, "Validation.OperationFailedNoOriginalsChanged", diagnosticLogEntryId);
}

/// <summary>
/// CollisionBehavior defaults to AutoRename when a caller leaves it out.
/// </summary>
public sealed record PdfToImagesRequest(string SourcePdfPath, string PageRangeText, PdfToImageOutputFormat OutputFormat, int ScalePercent, int JpegQuality, string OutputFolder, string NamingPattern, OutputCollisionBehavior CollisionBehavior = OutputCollisionBehavior.AutoRename);

public static class PdfValidationMessageKeys
{
    public const string Valid = "Validation.Pdf.Valid";
    public const string Missing = "Validation.Pdf.Missing";
    public const string Locked = "Validation.Pdf.Locked";
    public const string ZeroByte = "Validation.Pdf.ZeroByte";
    public const string NonPdfExtension = "Validation.Pdf.NonPdfExtension";
    public const string InvalidSignature = "Validation.Pdf.InvalidSignature";
    public const string Encrypted = "Validation.Pdf.Encrypted";
    public const string Corrupt = "Validation.Pdf.Corrupt";
    public const string Unsupported = "Validation.Pdf.Unsupported";
    public const string PageRangeEmpty = "Validation.PageRange.Empty";
    public const string PageRangeInvalid = "Validation.PageRange.Invalid";
    public const string PageRangeReversed = "Validation.PageRange.Reversed";
    public const string PageRangeOutOfBounds = "Validation.PageRange.OutOfBounds";
    public const string OutputWouldOverwriteOriginal = "Validation.OutputWouldOverwriteOriginal";
    public const string ImportDuplicate = "Validation.Import.Duplicate";

    /// <summary>
    /// All lists the fifteen constants above in declaration order. A new key must also be added
    /// here to appear in All.
    /// </summary>
    public static IReadOnlyList<string> All { get; } =
    [
        Valid, Missing, Locked, ZeroByte, NonPdfExtension, InvalidSignature, Encrypted, Corrupt, Unsupported,
        PageRangeEmpty, PageRangeInvalid, PageRangeReversed, PageRangeOutOfBounds, OutputWouldOverwriteOriginal, ImportDuplicate
    ];
}
