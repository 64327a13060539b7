/*
 * GetPrivacyReportAsync only reads. It checks for a signature, validates the file, then opens it
 * in Import mode on the thread pool and turns wrong passwords and read errors into Unreadable
 * reports. ApplyAsync holds the optional concurrency gate, checks the request and the source in a
 * fixed order, then runs WriteOutput on the thread pool. WriteOutput opens the file through
 * OpenForWriting, optionally clears metadata, sets or removes encryption and saves to a temporary
 * file. That file is then moved to its planned name through an OutputCommitJournal, which is
 * completed only on success.
 */
using System.Text;
using System.Xml;
using System.Xml.Linq;
using BraroFen.Models;
using PdfSharp;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace BraroFen.Services;

/// <summary>
/// Writes a password-protected (AES-256), unlocked or metadata-cleaned copy of one PDF and reports
/// which metadata a PDF carries. The source is never modified. An encrypted source opens with its
/// owner password in Modify mode; with only its user password it opens in Import mode and its
/// pages are copied into a new document.
/// </summary>
public sealed class PdfProtectCleanService : IPdfProtectCleanService
{
    private const string Title = "Protect and clean PDF";
    /// <summary>
    /// Used both when the password opens the source in neither mode during a write and when it
    /// fails during the report.
    /// </summary>
    private const string WrongPasswordKey = "ProtectClean.Validation.WrongPassword";
    private const string MetadataKey = "/Metadata";
    private const string CurrentPasswordRequiredKey = "ProtectClean.Validation.CurrentPasswordRequired";

    /// <summary>
    /// Info keys outside this set, compared exactly with their leading slash, count as extra
    /// metadata in the privacy report.
    /// </summary>
    private static readonly HashSet<string> StandardInfoKeys = new(StringComparer.Ordinal)
    {
        "/Title",
        "/Author",
        "/Subject",
        "/Keywords",
        "/Creator",
        "/Producer",
        "/CreationDate",
        "/ModDate",
        "/Trapped",
    };

    private readonly IPdfFileValidationService validationService;
    private readonly IOutputPlanningService outputPlanningService;
    private readonly IAppLogger logger;
    /// <summary>
    /// Null means calls are not limited; only ApplyAsync uses the gate, and the report does not
    /// wait for it.
    /// </summary>
    private readonly IProcessingConcurrencyGate? concurrencyGate;

    public PdfProtectCleanService(
        IPdfFileValidationService? validationService = null,
        IOutputPlanningService? outputPlanningService = null,
        IAppLogger? logger = null,
        IProcessingConcurrencyGate? concurrencyGate = null)
    {
        this.validationService = validationService ?? new PdfFileValidationService();
        this.outputPlanningService = outputPlanningService ?? new OutputPlanningService();
        this.logger = logger ?? NullAppLogger.Instance;
        this.concurrencyGate = concurrencyGate;
    }

    /// <summary>
    /// The signature check runs before validation, so even an Unreadable report says whether a
    /// signature is likely. Exceptions other than the four caught types propagate to the caller.
    /// </summary>
    public async Task<PdfMetadataPrivacyReport> GetPrivacyReportAsync(
        string sourcePdfPath,
        string? currentPassword = null,
        CancellationToken cancellationToken = default)
    {
        var hasSignature = await PdfSignatureHintDetector
            .HasLikelyDigitalSignatureAsync(sourcePdfPath, cancellationToken)
            .ConfigureAwait(false);
        var sourceFile = await validationService.ValidateAsync(sourcePdfPath, cancellationToken).ConfigureAwait(false);
        var isEncrypted = sourceFile.ValidationState == PdfValidationState.Encrypted;
        // The validator treats an encrypted file as invalid, so encryption is let through here and
        // handled below.
        if (!sourceFile.IsValid && !isEncrypted)
        {
            return PdfMetadataPrivacyReport.Unreadable(
                false,
                hasSignature,
                sourceFile.ValidationMessageKey ?? PdfValidationMessageKeys.Corrupt);
        }

        if (isEncrypted && string.IsNullOrEmpty(currentPassword))
        {
            return PdfMetadataPrivacyReport.Unreadable(true, hasSignature, CurrentPasswordRequiredKey);
        }

        return await Task.Run(
            () =>
            {
                try
                {
                    // Import mode is enough for reading the Info dictionary and the catalog's XMP
                    // stream.
                    using var document = isEncrypted
                        ? PdfReader.Open(sourcePdfPath, currentPassword, PdfDocumentOpenMode.Import)
                        : PdfReader.Open(sourcePdfPath, PdfDocumentOpenMode.Import);
                    return CreateReport(document, isEncrypted, hasSignature);
                }
                catch (PdfReaderException) when (isEncrypted)
                {
                    return PdfMetadataPrivacyReport.Unreadable(true, hasSignature, WrongPasswordKey);
                }
                catch (Exception exception) when (
                    exception is PdfReaderException or InvalidOperationException or IOException or NotSupportedException)
                {
                    return PdfMetadataPrivacyReport.Unreadable(isEncrypted, hasSignature, PdfValidationMessageKeys.Corrupt);
                }
            },
            cancellationToken).ConfigureAwait(false);
    }

    public async Task<PdfProtectCleanResult> ApplyAsync(
        PdfProtectCleanRequest request,
        IProgress<ProgressInfo>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);

        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        var operationId = Guid.NewGuid();
        string? tempPath = null;
        using var outputJournal = new OutputCommitJournal();

        try
        {
            using var _ = concurrencyGate is null
                ? null
                : await concurrencyGate.EnterAsync(cancellationToken).ConfigureAwait(false);
            progress?.Report(new ProgressInfo(operationId, Title, 0, string.Empty, false));

            if (string.IsNullOrWhiteSpace(request.SourcePdfPath))
            {
                return PdfProtectCleanResult.ValidationFailure("ProtectClean.Validation.SelectPdf", stopwatch.Elapsed);
            }

            if (string.IsNullOrWhiteSpace(request.OutputFolder))
            {
                return PdfProtectCleanResult.ValidationFailure("Validation.ChooseOutputFolder", stopwatch.Elapsed);
            }

            if (string.IsNullOrWhiteSpace(request.OutputFileName))
            {
                return PdfProtectCleanResult.ValidationFailure(
                    "ProtectClean.Validation.OutputFileNameRequired",
                    stopwatch.Elapsed);
            }

            // Protecting needs a user password; an empty owner password later falls back to it.
            if (request.ShouldProtect && string.IsNullOrEmpty(request.UserPassword))
            {
                return PdfProtectCleanResult.ValidationFailure(
                    "ProtectClean.Validation.UserPasswordRequired",
                    stopwatch.Elapsed);
            }

            var sourceFile = await validationService
                .ValidateAsync(request.SourcePdfPath, cancellationToken)
                .ConfigureAwait(false);
            // Encrypted sources are let past the validity check, because they still need a
            // password to be opened.
            var isEncrypted = sourceFile.ValidationState == PdfValidationState.Encrypted;
            if (!sourceFile.IsValid && !isEncrypted)
            {
                return PdfProtectCleanResult.ValidationFailure(
                    sourceFile.ValidationMessageKey ?? PdfValidationMessageKeys.Corrupt,
                    stopwatch.Elapsed);
            }

            // Detected after validation and passed along with the later failures and with success,
            // so the page can warn about a signature.
            var hasSignature = await PdfSignatureHintDetector
                .HasLikelyDigitalSignatureAsync(request.SourcePdfPath, cancellationToken)
                .ConfigureAwait(false);
            // Any action on an encrypted source needs the current password, including protecting
            // or cleaning it.
            if (isEncrypted && string.IsNullOrEmpty(request.CurrentPassword))
            {
                return PdfProtectCleanResult.ValidationFailure(CurrentPasswordRequiredKey, stopwatch.Elapsed, hasSignature);
            }

            // Removing a password only makes sense for a source that has one.
            if (request.ShouldRemovePassword && !isEncrypted)
            {
                return PdfProtectCleanResult.ValidationFailure(
                    "ProtectClean.Validation.NotPasswordProtected",
                    stopwatch.Elapsed,
                    hasSignature);
            }

            var outputPlan = outputPlanningService.CreatePlan(
                request.OutputFolder,
                request.OutputFileName,
                [request.SourcePdfPath],
                request.CollisionBehavior);
            Directory.CreateDirectory(outputPlan.OutputFolder);
            tempPath = TemporaryOutputFile.CreatePdfPath("protect-clean");
            progress?.Report(new ProgressInfo(operationId, Title, 10, string.Empty, false));

            // Opening and saving are synchronous PDFsharp work, so they run on the thread pool
            // with the token checked between steps.
            var execution = await Task
                .Run(
                    () => WriteOutput(
                        request,
                        isEncrypted,
                        tempPath,
                        outputPlan.FinalPath,
                        outputJournal,
                        operationId,
                        progress,
                        cancellationToken),
                    cancellationToken)
                .ConfigureAwait(false);

            stopwatch.Stop();
            // Null means OpenForWriting failed before anything was saved, so it is reported as a
            // wrong password with no log entry.
            if (execution is null)
            {
                TemporaryOutputFile.DeleteQuietly(tempPath);
                return PdfProtectCleanResult.ValidationFailure(WrongPasswordKey, stopwatch.Elapsed, hasSignature);
            }

            outputJournal.Complete();
            // The cleaned and removed flags are echoed from the request, while PasswordProtected
            // comes from WriteOutput's own decision.
            return PdfProtectCleanResult.Success(
                execution.OutputPath,
                execution.TotalPages,
                sourceFile.FileSize,
                execution.OutputSize,
                request.ShouldCleanMetadata,
                execution.PasswordProtected,
                request.ShouldRemovePassword,
                hasSignature,
                stopwatch.Elapsed);
        }
        catch (OperationCanceledException)
        {
            TemporaryOutputFile.DeleteQuietly(tempPath);
            stopwatch.Stop();
            return PdfProtectCleanResult.UserCancelled(stopwatch.Elapsed);
        }
        catch (Exception exception)
        {
            TemporaryOutputFile.DeleteQuietly(tempPath);
            stopwatch.Stop();
            var logPath = await logger.WriteAsync(
                AppLogLevel.Error,
                "PDF protect/clean operation failed.",
                exception,
                new Dictionary<string, string>
                {
                    ["SourcePath"] = request.SourcePdfPath,
                    ["OutputFolder"] = request.OutputFolder,
                    ["Action"] = request.Action.ToString(),
                },
                CancellationToken.None).ConfigureAwait(false);
            return PdfProtectCleanResult.UnexpectedError(logPath, stopwatch.Elapsed);
        }
    }

    /// <summary>
    /// PasswordProtected tells whether the committed copy needs a password to open.
    /// </summary>
    private sealed record ExecutionResult(string OutputPath, int TotalPages, long OutputSize, bool PasswordProtected);

    /// <summary>
    /// Returns null when the current password opens the source neither as owner nor as user.
    /// </summary>
    private static ExecutionResult? WriteOutput(
        PdfProtectCleanRequest request,
        bool isEncrypted,
        string tempPath,
        string finalPath,
        OutputCommitJournal outputJournal,
        Guid operationId,
        IProgress<ProgressInfo>? progress,
        CancellationToken cancellationToken)
    {
        // The current password is passed only for an encrypted source, so an unencrypted one opens
        // in Modify mode even if a password was typed.
        var document = OpenForWriting(request.SourcePdfPath, isEncrypted ? request.CurrentPassword : null);
        if (document is null)
        {
            return null;
        }

        bool passwordProtected;
        int totalPages;
        // Disposes whichever document OpenForWriting returned, including a copy it built.
        using (document)
        {
            cancellationToken.ThrowIfCancellationRequested();
            progress?.Report(new ProgressInfo(operationId, Title, 40, string.Empty, false));
            totalPages = document.PageCount;

            if (request.ShouldCleanMetadata)
            {
                // Clears every Info entry and removes the catalog's XMP stream, the two places the
                // report reads metadata from.
                document.Info.Elements.Clear();
                document.Internals.Catalog.Elements.Remove(MetadataKey);
            }

            // The branches are exclusive and in priority order: protect, then remove, then
            // re-protect an encrypted source.
            if (request.ShouldProtect)
            {
                // An empty owner password falls back to the user password, so both are the same.
                Protect(
                    document,
                    request.UserPassword,
                    string.IsNullOrEmpty(request.OwnerPassword) ? request.UserPassword : request.OwnerPassword);
            }
            else if (request.ShouldRemovePassword)
            {
                document.SecurityHandler.SetEncryptionToNoneAndResetPasswords();
            }
            else if (isEncrypted)
            {
                // Cleaning an encrypted source keeps the copy closed: it opens with the password
                // the user entered for the source.
                Protect(document, request.CurrentPassword, request.CurrentPassword);
            }

            // Protect gives true; removing from an encrypted source gives false; cleaning an
            // encrypted source gives true; cleaning an unencrypted one gives false.
            passwordProtected = request.ShouldProtect || (isEncrypted && !request.ShouldRemovePassword);
            cancellationToken.ThrowIfCancellationRequested();
            progress?.Report(new ProgressInfo(operationId, Title, 70, string.Empty, false));
            document.Save(tempPath);
        }

        // A cancel after saving but before the move leaves the temporary file for ApplyAsync's
        // catch handler to delete.
        cancellationToken.ThrowIfCancellationRequested();
        var committedPath = outputJournal.MoveToFinal(
            tempPath,
            finalPath,
            request.CollisionBehavior == OutputCollisionBehavior.ReplaceExistingConfirmed);
        progress?.Report(new ProgressInfo(operationId, Title, 100, string.Empty, false));
        return new ExecutionResult(committedPath, totalPages, new FileInfo(committedPath).Length, passwordProtected);
    }

    /// <summary>
    /// Opens the source for writing. The owner password (or none) gives Modify mode; a user
    /// password only allows Import mode, so the pages and the document information are copied into
    /// a new document. Returns null for a wrong password.
    /// </summary>
    private static PdfDocument? OpenForWriting(string path, string? password)
    {
        // With no password the file opens straight in Modify mode; a PdfReaderException from this
        // call is not caught and ends as a logged unexpected error.
        if (password is null)
        {
            return PdfReader.Open(path, PdfDocumentOpenMode.Modify);
        }

        try
        {
            // Any PdfReaderException in Modify mode is swallowed, and the same password is tried
            // again in Import mode.
            return PdfReader.Open(path, password, PdfDocumentOpenMode.Modify);
        }
        catch (PdfReaderException)
        {
        }

        PdfDocument source;
        try
        {
            // Failing in Import mode as well means the password fits neither role.
            source = PdfReader.Open(path, password, PdfDocumentOpenMode.Import);
        }
        catch (PdfReaderException)
        {
            return null;
        }

        using (source)
        {
            // Only the pages and the string-valued Info entries are carried over; other catalog
            // entries of the source, such as its XMP stream, are not copied. The source is
            // disposed once copying ends, and the caller owns the copy.
            var copy = new PdfDocument();
            foreach (var page in source.Pages)
            {
                copy.AddPage(page);
            }

            foreach (var key in source.Info.Elements.Keys)
            {
                if (source.Info.Elements[key] is PdfString value)
                {
                    copy.Info.Elements[key] = value;
                }
            }

            return copy;
        }
    }

    /// <summary>
    /// Both passwords are set before the handler is switched to V5, the AES-256 scheme the class
    /// promises.
    /// </summary>
    private static void Protect(PdfDocument document, string userPassword, string ownerPassword)
    {
        document.SecuritySettings.UserPassword = userPassword;
        document.SecuritySettings.OwnerPassword = ownerPassword;
        document.SecurityHandler.SetEncryptionToV5();
    }

    /// <summary>
    /// Title, author, subject and keywords count when they are not blank. Creator and producer
    /// count only when they hold something other than PDFsharp's own stamp. Extra metadata means a
    /// non-standard Info key or an XMP packet not written by PDFsharp.
    /// </summary>
    private static PdfMetadataPrivacyReport CreateReport(PdfDocument document, bool isEncrypted, bool hasSignature)
    {
        var info = document.Info;
        return new PdfMetadataPrivacyReport(
            true,
            isEncrypted,
            hasSignature,
            document.PageCount,
            !string.IsNullOrWhiteSpace(info.Title),
            !string.IsNullOrWhiteSpace(info.Author),
            !string.IsNullOrWhiteSpace(info.Subject),
            !string.IsNullOrWhiteSpace(info.Keywords),
            IsUserValue(info.Creator),
            IsUserValue(info.Producer),
            info.Elements.Keys.Any(key => !StandardInfoKeys.Contains(key)) || HasForeignXmp(document));
    }

    /// <summary>
    /// PDFsharp stamps its own name as Creator and Producer on every save, cleaned copies included;
    /// that stamp says nothing about the user and is not counted.
    /// </summary>
    private static bool IsUserValue(string value) =>
        !string.IsNullOrWhiteSpace(value) &&
        value != PdfSharpProductVersionInformation.Creator &&
        value != PdfSharpProductVersionInformation.Producer;

    /// <summary>
    /// PDFsharp also writes an XMP packet that only mirrors the document information (its
    /// pdf:Producer starts with PDFsharp's name); any other XMP packet counts as extra metadata.
    /// </summary>
    private static bool HasForeignXmp(PdfDocument document)
    {
        // Returns null when the catalog has no /Metadata entry, and then there is no XMP to judge.
        var metadata = document.Internals.Catalog.Elements.GetDictionary(MetadataKey);
        if (metadata?.Stream is null)
        {
            return false;
        }

        try
        {
            // The raw stream is decoded as UTF-8 and trimmed of NUL, space and line-break padding
            // at both ends before parsing.
            var xmp = XDocument.Parse(Encoding.UTF8.GetString(metadata.Stream.UnfilteredValue).Trim('\0', ' ', '\r', '\n'));
            XNamespace pdf = "http://ns.adobe.com/pdf/1.3/";
            // A Producer element comes first, then a Producer attribute such as on an
            // rdf:Description, and the first one found wins.
            var producer = xmp.Descendants(pdf + "Producer").Select(element => element.Value)
                .Concat(xmp.Descendants().Select(element => element.Attribute(pdf + "Producer")?.Value))
                .FirstOrDefault(value => value is not null);
            // A packet with no producer at all, or with one that does not start with PDFsharp's
            // name, counts as foreign.
            return producer?.StartsWith(PdfSharpProductVersionInformation.Title, StringComparison.Ordinal) != true;
        }
        catch (XmlException)
        {
            // An XMP stream that cannot be parsed is counted as extra metadata rather than
            // ignored.
            return true;
        }
    }
}
