/*
 * Merges two or more PDF files into one output file. MergeAsync may wait on a shared concurrency
 * gate, then checks the request, validates each input through the validation service, asks the
 * planning service for the final path and refuses any plan that would overwrite an input.
 * MergeValidatedFiles does the page copying on a thread-pool task, saving to a temporary file that
 * the journal then moves to the final path. Cancellation and any other exception inside the try
 * both delete the temporary file, and other errors are logged and returned as a result instead of
 * thrown. Progress runs from 0 to 10 during validation, 10 to 95 during copying, and then 100.
 */
using BraroFen.Models;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace BraroFen.Services;

public sealed class PdfMergeService : IPdfMergeService
{
    private readonly IPdfFileValidationService validationService;
    private readonly IOutputPlanningService outputPlanningService;
    private readonly IAppLogger logger;
    /// <summary>
    /// May be null, in which case merges run without throttling.
    /// </summary>
    private readonly IProcessingConcurrencyGate? concurrencyGate;

    /// <summary>
    /// Every dependency is optional; the defaults are the concrete services and a no-op logger.
    /// </summary>
    public PdfMergeService(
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

    public async Task<PdfMergeResult> MergeAsync(
        PdfMergeRequest request,
        IProgress<ProgressInfo>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);

        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        var operationId = Guid.NewGuid();
        const string title = "Merge PDFs";
        string? tempPath = null;
        // Disposed on every exit, while Complete is called only after a successful commit.
        using var outputJournal = new OutputCommitJournal();

        try
        {
            // The gate handle is held until the try block ends, and a null handle makes the using
            // a no-op. Cancelling while waiting lands in the cancellation branch.
            using var _ = concurrencyGate is null
                ? null
                : await concurrencyGate.EnterAsync(cancellationToken).ConfigureAwait(false);
            progress?.Report(new ProgressInfo(operationId, title, 0, string.Empty, false));

            // Blank entries are dropped before counting, so ["a.pdf", " ", "b.pdf"] counts as two
            // inputs.
            var inputPaths = request.InputPaths
                .Where(path => !string.IsNullOrWhiteSpace(path))
                .ToArray();

            if (inputPaths.Length < 2)
            {
                return PdfMergeResult.ValidationFailure(
                    "Validation.SelectAtLeastTwoPdfs",
                    stopwatch.Elapsed);
            }

            // Bookmark preservation is rejected as a validation failure rather than silently
            // ignored.
            if (request.PreserveBookmarks)
            {
                return PdfMergeResult.ValidationFailure(
                    "Merge.Validation.BookmarksUnsupported",
                    stopwatch.Elapsed);
            }

            if (string.IsNullOrWhiteSpace(request.OutputFolder))
            {
                return PdfMergeResult.ValidationFailure(
                    "Validation.ChooseOutputFolder",
                    stopwatch.Elapsed);
            }

            if (string.IsNullOrWhiteSpace(request.OutputFileName))
            {
                return PdfMergeResult.ValidationFailure(
                    "Merge.Validation.OutputFileNameRequired",
                    stopwatch.Elapsed);
            }

            var validatedFiles = new List<PdfFileItem>();
            // Stops at the first invalid input and returns its message key, so the files after it
            // are never validated.
            for (var index = 0; index < inputPaths.Length; index++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var validated = await validationService
                    .ValidateAsync(inputPaths[index], cancellationToken)
                    .ConfigureAwait(false);
                if (!validated.IsValid)
                {
                    return PdfMergeResult.ValidationFailure(
                        validated.ValidationMessageKey,
                        stopwatch.Elapsed);
                }

                validatedFiles.Add(validated);
                // Validation fills 0–10%: with 4 inputs, the second file (index 1) reports 2 / 4 *
                // 10 = 5.
                progress?.Report(new ProgressInfo(
                    operationId,
                    title,
                    Math.Min(10, (index + 1.0) / inputPaths.Length * 10),
                    string.Empty,
                    false));
            }

            var outputPlan = outputPlanningService.CreatePlan(
                request.OutputFolder,
                request.OutputFileName,
                validatedFiles.Select(file => file.Path),
                request.CollisionBehavior);
            // Full paths are compared without regard to case, so a relative or differently cased
            // input that matches the planned output is caught before anything is written.
            if (validatedFiles.Any(file => Path.GetFullPath(file.Path).Equals(
                Path.GetFullPath(outputPlan.FinalPath),
                StringComparison.OrdinalIgnoreCase)))
            {
                return PdfMergeResult.ValidationFailure(
                    "Validation.OutputWouldOverwriteOriginal",
                    stopwatch.Elapsed);
            }
            Directory.CreateDirectory(outputPlan.OutputFolder);
            // Assigned before the merge starts so that both catch blocks can delete the temporary
            // file.
            tempPath = TemporaryOutputFile.CreatePdfPath("merge");

            // The PdfSharp copy and save are synchronous, so they run off the caller's thread; the
            // token goes to both Task.Run and the method itself.
            var mergeResult = await Task
                .Run(
                    () => MergeValidatedFiles(
                        validatedFiles,
                        tempPath,
                        outputPlan.FinalPath,
                        outputJournal,
                        request.CollisionBehavior,
                        operationId,
                        title,
                        progress,
                        cancellationToken),
                    cancellationToken)
                .ConfigureAwait(false);

            stopwatch.Stop();
            // Reached only after MergeValidatedFiles has moved the file to its final location.
            outputJournal.Complete();
            return PdfMergeResult.Success(
                mergeResult.OutputPath,
                mergeResult.TotalPages,
                mergeResult.OriginalTotalSize,
                mergeResult.OutputSize,
                stopwatch.Elapsed);
        }
        catch (OperationCanceledException)
        {
            DeleteTemporaryOutput(tempPath);
            stopwatch.Stop();
            return PdfMergeResult.UserCancelled(stopwatch.Elapsed);
        }
        catch (Exception exception)
        {
            DeleteTemporaryOutput(tempPath);
            stopwatch.Stop();
            // Uses CancellationToken.None so the error is still logged if the caller's token is
            // cancelled. InputCount counts the raw input list, including blank entries.
            var logPath = await logger.WriteAsync(
                AppLogLevel.Error,
                "PDF merge failed.",
                exception,
                new Dictionary<string, string>
                {
                    ["InputCount"] = request.InputPaths.Count.ToString(),
                    ["OutputFolder"] = request.OutputFolder,
                },
                CancellationToken.None).ConfigureAwait(false);
            return PdfMergeResult.UnexpectedError(logPath, stopwatch.Elapsed);
        }
    }

    private sealed record MergeExecutionResult(
        string OutputPath,
        int TotalPages,
        long OriginalTotalSize,
        long OutputSize);

    private static MergeExecutionResult MergeValidatedFiles(
        IReadOnlyList<PdfFileItem> files,
        string tempPath,
        string finalPath,
        OutputCommitJournal outputJournal,
        OutputCollisionBehavior collisionBehavior,
        Guid operationId,
        string title,
        IProgress<ProgressInfo>? progress,
        CancellationToken cancellationToken)
    {
        // Totals come from the page counts recorded during validation, with a missing count adding
        // 0.
        var totalPages = files.Sum(file => file.PageCount ?? 0);
        var originalTotalSize = files.Sum(file => file.FileSize);
        var copiedPages = 0;

        using (var outputDocument = new PdfDocument())
        {
            foreach (var file in files)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Each source is opened in Import mode so its pages can be added to another
                // document, and it is disposed once its pages are copied.
                using var sourceDocument = PdfReader.Open(file.Path, PdfDocumentOpenMode.Import);
                for (var pageIndex = 0; pageIndex < sourceDocument.PageCount; pageIndex++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    outputDocument.AddPage(sourceDocument.Pages[pageIndex]);
                    copiedPages++;

                    // Copying fills 10–95%: with 40 total pages, 10 copied pages report 10 + 10 /
                    // 40 * 85 = 31.25. A total of zero reports 10.
                    var percent = totalPages == 0
                        ? 10
                        : 10 + copiedPages / (double)totalPages * 85;
                    progress?.Report(new ProgressInfo(operationId, title, percent, string.Empty, false));
                }
            }

            // Saved inside the using block so the document is written before it is disposed.
            outputDocument.Save(tempPath);
        }

        // Last cancellation point; once the move below has run, the merge is no longer cancelled.
        cancellationToken.ThrowIfCancellationRequested();

        // An existing file may be replaced only when the collision behavior is
        // ReplaceExistingConfirmed. The size and the result use the path this call returns, not
        // finalPath.
        var committedPath = outputJournal.MoveToFinal(
            tempPath,
            finalPath,
            collisionBehavior == OutputCollisionBehavior.ReplaceExistingConfirmed);
        var outputSize = new FileInfo(committedPath).Length;

        progress?.Report(new ProgressInfo(operationId, title, 100, string.Empty, false));

        return new MergeExecutionResult(committedPath, totalPages, originalTotalSize, outputSize);
    }

    private static void DeleteTemporaryOutput(string? tempPath)
    {
        TemporaryOutputFile.DeleteQuietly(tempPath);
    }
}
