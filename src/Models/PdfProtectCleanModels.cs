namespace BraroFen.Models;

/// <summary>
/// Parameters for <see cref="BraroFen.Services.IPdfProtectionService"/>.
/// </summary>
/// <param name="SourcePdfPath">Absolute path to the input PDF (read-only; never modified).</param>
/// <param name="Action">Which operation combination to execute.</param>
/// <param name="CurrentPassword">
/// Required when the source is encrypted (used as open password). Empty for unencrypted sources
/// with <see cref="PdfProtectCleanAction.CleanMetadataOnly"/> or
/// <see cref="PdfProtectCleanAction.ProtectOnly"/>.
/// </param>
/// <param name="UserPassword">
/// Password required to open the output PDF. Must be non-empty when
/// <see cref="ShouldProtect"/> is <see langword="true" />.
/// </param>
/// <param name="OwnerPassword">
/// Permissions password. Optional — when blank, defaults to the same value as
/// <paramref name="UserPassword"/>.
/// </param>
/// <param name="OutputFolder">Absolute folder where the output PDF is written. Created if missing.</param>
/// <param name="OutputFileName">
/// File name (no directory) for the output PDF.
/// </param>
/// <param name="CollisionBehavior">
/// Conflict policy when the desired output path already exists.
/// Defaults to <see cref="OutputCollisionBehavior.AutoRename"/> so silent overwrites never happen.
/// </param>
public sealed record PdfProtectCleanRequest(
    string SourcePdfPath,
    PdfProtectCleanAction Action,
    string CurrentPassword,
    string UserPassword,
    string OwnerPassword,
    string OutputFolder,
    string OutputFileName,
    OutputCollisionBehavior CollisionBehavior = OutputCollisionBehavior.AutoRename)
{
    public bool ShouldProtect => Action is
        PdfProtectCleanAction.ProtectOnly or
        PdfProtectCleanAction.ProtectAndClean;

    public bool ShouldRemovePassword => Action is PdfProtectCleanAction.RemovePassword;

    public bool ShouldCleanMetadata => Action is
        PdfProtectCleanAction.CleanMetadataOnly or
        PdfProtectCleanAction.ProtectAndClean;

    private bool PrintMembers(System.Text.StringBuilder builder)
    {
        builder.Append("SourcePdfPath = ").Append(SourcePdfPath);
        builder.Append(", Action = ").Append(Action.ToString());
        builder.Append(", CurrentPassword = ***");
        builder.Append(", UserPassword = ***");
        builder.Append(", OwnerPassword = ***");
        builder.Append(", OutputFolder = ").Append(OutputFolder);
        builder.Append(", OutputFileName = ").Append(OutputFileName);
        builder.Append(", CollisionBehavior = ").Append(CollisionBehavior.ToString());
        builder.Append(", ShouldProtect = ").Append(ShouldProtect.ToString());
        builder.Append(", ShouldRemovePassword = ").Append(ShouldRemovePassword.ToString());
        builder.Append(", ShouldCleanMetadata = ").Append(ShouldCleanMetadata.ToString());
        return true;
    }
}

/// <summary>
/// Outcome of <see cref="BraroFen.Services.IPdfProtectionService.ExecuteAsync"/>.
/// </summary>
/// <param name="Status">Operation-level outcome.</param>
/// <param name="OutputPath">
/// Absolute path of the written file. <see langword="null" /> for failure outcomes.
/// </param>
/// <param name="TotalPages">Total page count of the source document (zero on failure).</param>
/// <param name="OriginalSize">Source byte count on disk.</param>
/// <param name="OutputSize">Output byte count on disk (zero on failure).</param>
/// <param name="MetadataCleaned">
/// <see langword="true" /> when the metadata cleanup pass ran.
/// </param>
/// <param name="PasswordProtected">
/// <see langword="true" /> when the output is password protected.
/// </param>
/// <param name="PasswordRemoved">
/// <see langword="true" /> when the source's password protection was removed.
/// </param>
/// <param name="HasLikelyDigitalSignature">Heuristic flag — the source likely carries a digital signature.</param>
/// <param name="Elapsed">End-to-end wall-clock time for the operation.</param>
/// <param name="ValidationMessageKey">
/// Translation key (callers resolve via <see cref="Services.ILocalization"/>).
/// </param>
/// <param name="DiagnosticLogEntryId">Strict-correlation log entry id surfaced on failure.</param>
public sealed record PdfProtectCleanResult(
    OperationResultStatus Status,
    string? OutputPath,
    int TotalPages,
    long OriginalSize,
    long OutputSize,
    bool MetadataCleaned,
    bool PasswordProtected,
    bool PasswordRemoved,
    bool HasLikelyDigitalSignature,
    TimeSpan Elapsed,
    string? ValidationMessageKey = null,
    string? DiagnosticLogEntryId = null)
{
    public bool IsSuccess => Status == OperationResultStatus.Success;

    public static PdfProtectCleanResult Success(
        string outputPath,
        int totalPages,
        long originalSize,
        long outputSize,
        bool metadataCleaned,
        bool passwordProtected,
        bool passwordRemoved,
        bool hasLikelyDigitalSignature,
        TimeSpan elapsed) =>
        new(
            OperationResultStatus.Success,
            outputPath,
            totalPages,
            originalSize,
            outputSize,
            metadataCleaned,
            passwordProtected,
            passwordRemoved,
            hasLikelyDigitalSignature,
            elapsed);

    public static PdfProtectCleanResult ValidationFailure(
        string validationMessageKey,
        TimeSpan elapsed,
        bool hasLikelyDigitalSignature = false) =>
        new(
            OperationResultStatus.ValidationFailure,
            null,
            0,
            0L,
            0L,
            false,
            false,
            false,
            hasLikelyDigitalSignature,
            elapsed,
            ValidationMessageKey: validationMessageKey);

    public static PdfProtectCleanResult UserCancelled(TimeSpan elapsed) =>
        new(
            OperationResultStatus.UserCancelled,
            null,
            0,
            0L,
            0L,
            false,
            false,
            false,
            false,
            elapsed);

    public static PdfProtectCleanResult UnexpectedError(string diagnosticLogEntryId, TimeSpan elapsed) =>
        new(
            OperationResultStatus.UnexpectedError,
            null,
            0,
            0L,
            0L,
            false,
            false,
            false,
            false,
            elapsed,
            DiagnosticLogEntryId: diagnosticLogEntryId);
}
