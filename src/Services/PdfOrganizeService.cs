/*
 * Builds a new PDF from a chosen list of pages of one source PDF, adds each page's requested
 * rotation to its existing one, and writes the result to a planned output path. ExportAsync checks
 * the request and the source file, confirms every page points into that same source within its
 * page count, and plans the output path. It then runs ExportValidatedPlan on a thread-pool thread,
 * which saves to a temporary file and moves it to the final path through a commit journal.
 * Cancellation and unexpected exceptions delete the temporary file and come back as result values
 * rather than being thrown.
 */
using System.Diagnostics;
using System.Globalization;
using BraroFen.Models;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace BraroFen.Services;

public sealed class PdfOrganizeService : IPdfOrganizeService
{
    private readonly IPdfFileValidationService validationService;
    private readonly IOutputPlanningService outputPlanningService;
    private readonly IAppLogger logger;
    private readonly IProcessingConcurrencyGate? concurrencyGate;

    /// <summary>
    /// Any service left null gets a default instance, but a null concurrency gate means exports are
    /// not throttled at all.
    /// </summary>
    public PdfOrganizeService(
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

    public async Task<PdfOrganizeResult> ExportAsync(
        PdfOrganizeRequest request,
        IProgress<ProgressInfo>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);

        var stopwatch = Stopwatch.StartNew();
        var operationId = Guid.NewGuid();
        var title = request.OperationKind == PdfOrganizeOperationKind.ExtractSelected
            ? "Extract PDF pages"
            : "Organize PDF pages";
        string? tempPath = null;
        // The journal is disposed on every exit, but Complete is called only after the export
        // succeeds.
        using var outputJournal = new OutputCommitJournal();

        try
        {
            // A using on a null value is a no-op, so without a gate this line does nothing; with
            // one, the slot is held through validation and the whole export.
            using var _ = concurrencyGate is null
                ? null
                : await concurrencyGate.EnterAsync(cancellationToken).ConfigureAwait(false);
            progress?.Report(new ProgressInfo(operationId, title, 0, string.Empty));

            // The checks run in this order and the first failure returns its message key. Later
            // steps are skipped.
            if (string.IsNullOrWhiteSpace(request.SourcePath))
            {
                return PdfOrganizeResult.ValidationFailure("Validation.SelectAtLeastOnePdf", stopwatch.Elapsed);
            }

            if (request.Pages.Count == 0)
            {
                return PdfOrganizeResult.ValidationFailure("Organize.Validation.NoPagesToExport", stopwatch.Elapsed);
            }

            if (string.IsNullOrWhiteSpace(request.OutputFolder))
            {
                return PdfOrganizeResult.ValidationFailure("Validation.ChooseOutputFolder", stopwatch.Elapsed);
            }

            if (string.IsNullOrWhiteSpace(request.OutputFileName))
            {
                return PdfOrganizeResult.ValidationFailure("Organize.Validation.OutputFileNameRequired", stopwatch.Elapsed);
            }

            cancellationToken.ThrowIfCancellationRequested();
            var sourceFile = await validationService.ValidateAsync(request.SourcePath, cancellationToken).ConfigureAwait(false);
            if (!sourceFile.IsValid)
            {
                return PdfOrganizeResult.ValidationFailure(sourceFile.ValidationMessageKey, stopwatch.Elapsed);
            }

            // A missing page count becomes 0, so every page index then fails the range check
            // below.
            var pageCount = sourceFile.PageCount.GetValueOrDefault();
            // Each page must come from the request's source file, compared by full path ignoring
            // case, with an index in range. For a three-page source, only indices 0 to 2 pass.
            if (request.Pages.Any(page =>
                    !Path.GetFullPath(page.SourcePath).Equals(Path.GetFullPath(request.SourcePath), StringComparison.OrdinalIgnoreCase)
                    || page.SourcePageIndex < 0
                    || page.SourcePageIndex >= pageCount))
            {
                return PdfOrganizeResult.ValidationFailure("Organize.Validation.InvalidPagePlan", stopwatch.Elapsed);
            }

            var outputPlan = outputPlanningService.CreatePlan(
                request.OutputFolder,
                request.OutputFileName,
                originalPaths: [sourceFile.Path],
                request.CollisionBehavior);
            // The plan may adjust the requested name, so the check uses the planned final path to
            // refuse overwriting the source.
            if (Path.GetFullPath(outputPlan.FinalPath).Equals(Path.GetFullPath(sourceFile.Path), StringComparison.OrdinalIgnoreCase))
            {
                return PdfOrganizeResult.ValidationFailure("Validation.OutputWouldOverwriteOriginal", stopwatch.Elapsed);
            }

            Directory.CreateDirectory(outputPlan.OutputFolder);
            // The temporary path is assigned before the background work starts, so both catch
            // blocks can delete it.
            tempPath = TemporaryOutputFile.CreatePdfPath("organize");
            // Passing the token to Task.Run means a cancellation before the work starts also lands
            // in the cancellation handler.
            var result = await Task.Run(
                () => ExportValidatedPlan(sourceFile, request.Pages, tempPath, outputPlan.FinalPath, outputJournal, request.CollisionBehavior, operationId, title, progress, cancellationToken),
                cancellationToken
            ).ConfigureAwait(false);

            stopwatch.Stop();
            outputJournal.Complete();
            return PdfOrganizeResult.Success(
                result.OutputPath,
                result.TotalPages,
                result.OriginalSize,
                result.OutputSize,
                stopwatch.Elapsed);
        }
        catch (OperationCanceledException)
        {
            DeleteTemporaryOutput(tempPath);
            stopwatch.Stop();
            return PdfOrganizeResult.UserCancelled(stopwatch.Elapsed);
        }
        catch (Exception ex)
        {
            DeleteTemporaryOutput(tempPath);
            stopwatch.Stop();
            // The value returned by the logger is passed into the error result alongside the
            // elapsed time.
            return PdfOrganizeResult.UnexpectedError(
                await logger.WriteAsync(AppLogLevel.Error, "PDF organize operation failed.", ex, new Dictionary<string, string>
                {
                    ["SourcePath"] = request.SourcePath,
                    ["OutputFolder"] = request.OutputFolder,
                    ["PageCount"] = request.Pages.Count.ToString(CultureInfo.InvariantCulture),
                }).ConfigureAwait(false),
                stopwatch.Elapsed);
        }
    }

    private static OrganizeExecutionResult ExportValidatedPlan(
        PdfFileItem sourceFile,
        IReadOnlyList<OrganizePagePlanItem> pages,
        string tempPath,
        string finalPath,
        OutputCommitJournal outputJournal,
        OutputCollisionBehavior collisionBehavior,
        Guid operationId,
        string title,
        IProgress<ProgressInfo>? progress,
        CancellationToken cancellationToken)
    {
        // Import mode opens the source so its pages can be copied into another document with
        // AddPage.
        using (var sourceDocument = PdfReader.Open(sourceFile.Path, PdfDocumentOpenMode.Import))
        using (var outputDocument = new PdfDocument())
        {
            for (var index = 0; index < pages.Count; index++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var page = pages[index];
                var outputPage = outputDocument.AddPage(sourceDocument.Pages[page.SourcePageIndex]);
                // Rotations add up. A page already at 270 degrees with a requested 180 gives 450,
                // which is normalized to 90.
                outputPage.Rotate = NormalizeRotation(outputPage.Rotate + (int)page.Rotation);

                // Page progress spans 5 to 95 percent. With four pages, the first reports 5 + 0.25
                // × 90 = 27.5 and the last reports 95.
                progress?.Report(new ProgressInfo(
                    operationId,
                    title,
                    5 + ((index + 1d) / pages.Count * 90d),
                    string.Empty));
            }

            // The document is saved only to the temporary path, so the final path stays untouched
            // until the move.
            outputDocument.Save(tempPath);
        }

        // This is the last cancellation point; once the move starts, the export finishes.
        cancellationToken.ThrowIfCancellationRequested();
        // Only an explicitly confirmed replacement allows overwriting an existing file at the
        // final path.
        var replaceExisting = collisionBehavior == OutputCollisionBehavior.ReplaceExistingConfirmed;
        // The size is read from the path that MoveToFinal returns, not from the requested final
        // path.
        var outputPath = outputJournal.MoveToFinal(tempPath, finalPath, replaceExisting);
        var outputSize = new FileInfo(outputPath).Length;
        progress?.Report(new ProgressInfo(operationId, title, 100, string.Empty));

        return new OrganizeExecutionResult(
            outputPath,
            pages.Count,
            sourceFile.FileSize,
            outputSize);
    }

    private static int NormalizeRotation(int degrees)
    {
        // In C#, the remainder keeps the sign of the dividend. For -90, the remainder is -90, and
        // adding 360 yields 270.
        var normalized = degrees % 360;
        return normalized < 0 ? normalized + 360 : normalized;
    }

    private static void DeleteTemporaryOutput(string? tempPath)
    {
        TemporaryOutputFile.DeleteQuietly(tempPath);
    }

    /// <summary>
    /// Carries the background step's output back to ExportAsync, which builds the public success
    /// result from it.
    /// </summary>
    private sealed record OrganizeExecutionResult(
        string OutputPath,
        int TotalPages,
        long OriginalSize,
        long OutputSize);
}
