/*
 * Stamps a text or image mark onto chosen pages of a PDF and writes the result to a planned output
 * path. ApplyAsync checks the request, validates the source file, turns the page selection into
 * zero-based indexes and plans the output. It refuses a plan that would overwrite the source, then
 * runs the page loop on a thread-pool task, which saves to a temporary PDF and moves it into place
 * through the commit journal. Cancellation and unexpected errors delete the temporary PDF.
 * Temporary images gathered while rendering are deleted on every exit path.
 */
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using PdfSharp.Drawing;
using PdfSharp.Drawing.Layout;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using BraroFen.Models;

namespace BraroFen.Services;

public sealed class PdfVisualMarkService : IPdfVisualMarkService
{
    /// <summary>
    /// Matching ignores case, so ".PNG" and ".Jpeg" both pass. Only the file name is checked here,
    /// not the file's content.
    /// </summary>
    private static readonly HashSet<string> SupportedImageExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".png",
        ".jpg",
        ".jpeg",
        ".bmp",
        ".tif",
        ".tiff",
    };

    private readonly IPdfFileValidationService validationService;
    private readonly IOutputPlanningService outputPlanningService;
    private readonly IAppLogger logger;
    /// <summary>
    /// When no gate is supplied, operations run without any limit on how many run at once.
    /// </summary>
    private readonly IProcessingConcurrencyGate? concurrencyGate;

    public PdfVisualMarkService(
        IPdfFileValidationService? validationService = null,
        IOutputPlanningService? outputPlanningService = null,
        IAppLogger? logger = null,
        IProcessingConcurrencyGate? concurrencyGate = null)
    {
        // Each dependency falls back to a default, so the service can be built with no arguments.
        this.validationService = validationService ?? new PdfFileValidationService();
        this.outputPlanningService = outputPlanningService ?? new OutputPlanningService();
        this.logger = logger ?? NullAppLogger.Instance;
        this.concurrencyGate = concurrencyGate;
    }

    public async Task<PdfVisualMarkResult> ApplyAsync(
        PdfVisualMarkRequest request,
        IProgress<ProgressInfo>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);

        var stopwatch = Stopwatch.StartNew();
        var operationId = Guid.NewGuid();
        string? tempPath = null;
        var tempImagePaths = new List<string>();

        // Complete is called only on the success path, just before the result is returned.
        using var outputJournal = new OutputCommitJournal();

        try
        {
            // The lease is held for the whole try block and is released when it exits. A cancelled
            // wait lands in the OperationCanceledException handler and is reported as a user
            // cancel.
            using var controlledOperationScope = concurrencyGate is null
                ? null
                : await concurrencyGate.EnterAsync(cancellationToken).ConfigureAwait(false);

            progress?.Report(new ProgressInfo(operationId, "Sign and watermark PDF", 0, string.Empty, false));

            var requestValidationMessage = ValidateRequestShape(request);
            if (requestValidationMessage is not null)
            {
                return PdfVisualMarkResult.ValidationFailure(requestValidationMessage, stopwatch.Elapsed, false);
            }

            cancellationToken.ThrowIfCancellationRequested();

            var sourceFile = await validationService.ValidateAsync(request.SourcePdfPath, cancellationToken).ConfigureAwait(false);
            // The signature hint is computed before the validity check, so even a validation
            // failure can report it.
            var hasLikelyDigitalSignature = await PdfSignatureHintDetector.HasLikelyDigitalSignatureAsync(request.SourcePdfPath, cancellationToken).ConfigureAwait(false);
            if (!sourceFile.IsValid)
            {
                return PdfVisualMarkResult.ValidationFailure(sourceFile.ValidationMessageKey!, stopwatch.Elapsed, hasLikelyDigitalSignature);
            }

            // A missing page count becomes 0. In All mode that gives an empty selection, and no
            // page is marked.
            var pageCount = sourceFile.PageCount.GetValueOrDefault();
            var selectedPagesResult = ResolveSelectedPages(request, pageCount);
            if (!selectedPagesResult.IsSuccess)
            {
                return PdfVisualMarkResult.ValidationFailure(selectedPagesResult.ValidationMessageKey ?? "Validation.PageRange.Invalid", stopwatch.Elapsed, hasLikelyDigitalSignature);
            }

            var outputPlan = outputPlanningService.CreatePlan(
                request.OutputFolder,
                request.OutputFileName,
                [sourceFile.Path],
                request.CollisionBehavior);

            // Both paths are made absolute and compared ignoring case. A relative output path that
            // names the source file is therefore still caught.
            if (Path.GetFullPath(outputPlan.FinalPath).Equals(Path.GetFullPath(sourceFile.Path), StringComparison.OrdinalIgnoreCase))
            {
                return PdfVisualMarkResult.ValidationFailure("Validation.OutputWouldOverwriteOriginal", stopwatch.Elapsed, hasLikelyDigitalSignature);
            }

            Directory.CreateDirectory(outputPlan.OutputFolder);
            tempPath = TemporaryOutputFile.CreatePdfPath("visual-mark");

            // tempImagePaths is filled by the render session on the worker thread and cleaned up
            // by the finally block below.
            var executionResult = await Task.Run(() => ApplyValidatedRequest(
                request,
                sourceFile,
                selectedPagesResult.PageIndexes,
                tempPath,
                outputPlan.FinalPath,
                outputJournal,
                hasLikelyDigitalSignature,
                tempImagePaths,
                operationId,
                "Sign and watermark PDF",
                progress,
                cancellationToken), cancellationToken).ConfigureAwait(false);

            stopwatch.Stop();
            outputJournal.Complete();
            return PdfVisualMarkResult.Success(
                executionResult.OutputPath,
                executionResult.TotalPages,
                executionResult.MarkedPageCount,
                executionResult.OriginalSize,
                executionResult.OutputSize,
                executionResult.HasLikelyDigitalSignature,
                stopwatch.Elapsed);
        }
        catch (OperationCanceledException)
        {
            // tempPath is still null if the failure happened before the temporary file path was
            // created.
            DeleteTemporaryOutput(tempPath);
            stopwatch.Stop();
            return PdfVisualMarkResult.UserCancelled(stopwatch.Elapsed);
        }
        catch (Exception exception)
        {
            DeleteTemporaryOutput(tempPath);
            stopwatch.Stop();
            // CancellationToken.None keeps the log write from being skipped. The returned log path
            // is handed to the result.
            var logPath = await logger.WriteAsync(
                AppLogLevel.Error,
                "PDF visual sign/watermark operation failed.",
                exception,
                new Dictionary<string, string>
                {
                    ["SourcePath"] = request.SourcePdfPath,
                    ["OutputFolder"] = request.OutputFolder,
                    ["Operation"] = request.Operation.ToString(),
                    ["MarkKind"] = request.MarkKind.ToString(),
                },
                CancellationToken.None).ConfigureAwait(false);
            return PdfVisualMarkResult.UnexpectedError(logPath, stopwatch.Elapsed);
        }
        finally
        {
            // This runs on every exit, including early validation returns, cancellation and
            // errors.
            DeleteFiles(tempImagePaths);
        }
    }

    /// <summary>
    /// Checks run in a fixed order and return the first failing message key, or null if all pass.
    /// Opacity must be 1–100 and scale 10–400, both inclusive.
    /// </summary>
    private static string? ValidateRequestShape(PdfVisualMarkRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.SourcePdfPath))
        {
            return "SignWatermark.Validation.SelectPdf";
        }

        if (request.MarkKind == PdfVisualMarkKind.Text && string.IsNullOrWhiteSpace(request.Text))
        {
            return "SignWatermark.Validation.TextRequired";
        }

        if (request.MarkKind == PdfVisualMarkKind.Image)
        {
            if (string.IsNullOrWhiteSpace(request.ImagePath))
            {
                return "SignWatermark.Validation.ImageRequired";
            }

            if (!File.Exists(request.ImagePath))
            {
                return "SignWatermark.Validation.ImageMissing";
            }

            if (!SupportedImageExtensions.Contains(Path.GetExtension(request.ImagePath)))
            {
                return "SignWatermark.Validation.ImageUnsupported";
            }
        }

        if (request.OpacityPercent is < 1 or > 100)
        {
            return "SignWatermark.Validation.OpacityRange";
        }

        if (request.ScalePercent is < 10 or > 400)
        {
            return "SignWatermark.Validation.ScaleRange";
        }

        if (string.IsNullOrWhiteSpace(request.OutputFolder))
        {
            return "Validation.ChooseOutputFolder";
        }

        if (string.IsNullOrWhiteSpace(request.OutputFileName))
        {
            return "SignWatermark.Validation.OutputFileNameRequired";
        }

        return null;
    }

    /// <summary>
    /// Turns the selection into a set of zero-based page indexes. For example, if the spec yields
    /// page numbers 2 and 3, the set is {1, 2}.
    /// </summary>
    private static SelectedPagesResult ResolveSelectedPages(PdfVisualMarkRequest request, int pageCount)
    {
        if (request.PageSelectionMode == PdfVisualMarkPageSelectionMode.All)
        {
            return SelectedPagesResult.Success(Enumerable.Range(0, pageCount).ToHashSet());
        }

        var parseResult = PageRangeSpec.Parse(request.PageRangeText, pageCount);
        if (!parseResult.IsSuccess || parseResult.Spec is null)
        {
            return SelectedPagesResult.Failure(parseResult.ValidationMessageKey ?? "Validation.PageRange.Invalid");
        }

        return SelectedPagesResult.Success(parseResult.Spec.GetPageNumbers(pageCount).Select(page => page - 1).ToHashSet());
    }

    /// <summary>
    /// Runs synchronously on a worker thread. It opens the source in modify mode, draws on the
    /// selected pages, saves to tempPath and only then commits to the final location.
    /// </summary>
    private static VisualMarkExecutionResult ApplyValidatedRequest(
        PdfVisualMarkRequest request,
        PdfFileItem sourceFile,
        IReadOnlySet<int> selectedPageIndexes,
        string tempPath,
        string finalPath,
        OutputCommitJournal outputJournal,
        bool hasLikelyDigitalSignature,
        ICollection<string> tempImagePaths,
        Guid operationId,
        string title,
        IProgress<ProgressInfo>? progress,
        CancellationToken cancellationToken)
    {
        // The session is disposed when the method ends, after the save and the move.
        using var renderSession = VisualMarkPageRenderer.CreateSession(request, tempImagePaths);

        using (var document = PdfReader.Open(sourceFile.Path, PdfDocumentOpenMode.Modify))
        {
            // The loop visits every page, not only the selected ones, so progress moves forward
            // evenly and cancellation is checked on each page.
            for (var pageIndex = 0; pageIndex < document.PageCount; pageIndex++)
            {
                cancellationToken.ThrowIfCancellationRequested();

                if (selectedPageIndexes.Contains(pageIndex))
                {
                    renderSession.Draw(document.Pages[pageIndex]);
                }

                // Progress maps pages onto 5–95 percent. With 4 pages, finishing page 2 gives 5 +
                // 2/4 × 90 = 50. Math.Max keeps the divisor at least 1.
                progress?.Report(new ProgressInfo(
                    operationId,
                    title,
                    5 + (pageIndex + 1d) / Math.Max(1, document.PageCount) * 90,
                    (pageIndex + 1).ToString(CultureInfo.InvariantCulture),
                    false));
            }

            // Only the temporary copy is written. The source file on disk is left as it was.
            document.Save(tempPath);
        }

        // This is the last cancellation point. Once the move starts, the operation runs to
        // completion.
        cancellationToken.ThrowIfCancellationRequested();
        // Replacing an existing file is allowed only when the caller confirmed it. The path
        // returned here is the one reported and measured for output size.
        var finalOutputPath = outputJournal.MoveToFinal(
            tempPath,
            finalPath,
            request.CollisionBehavior == OutputCollisionBehavior.ReplaceExistingConfirmed);

        progress?.Report(new ProgressInfo(operationId, title, 100, string.Empty, false));

        // TotalPages comes from the validated page count, and MarkedPageCount is the size of the
        // selection set.
        return new VisualMarkExecutionResult(
            finalOutputPath,
            sourceFile.PageCount.GetValueOrDefault(),
            selectedPageIndexes.Count,
            sourceFile.FileSize,
            new FileInfo(finalOutputPath).Length,
            hasLikelyDigitalSignature);
    }

    /// <summary>
    /// Forwards to the renderer's routine, so code with internal access can reach it through this
    /// service.
    /// </summary>
    internal static void ApplyOpacityToBgra32(Span<byte> pixels, double opacity)
    {
        VisualMarkPageRenderer.ApplyOpacityToBgra32(pixels, opacity);
    }

    private static void DeleteTemporaryOutput(string? tempPath)
    {
        TemporaryOutputFile.DeleteQuietly(tempPath);
    }

    /// <summary>
    /// The paths are copied to an array before the loop, so the list can change without breaking
    /// the iteration.
    /// </summary>
    private static void DeleteFiles(IEnumerable<string> paths)
    {
        foreach (var path in paths.ToArray())
        {
            DeleteTemporaryOutput(path);
        }
    }

    private sealed record SelectedPagesResult(
        bool IsSuccess,
        IReadOnlySet<int> PageIndexes,
        string? ValidationMessageKey)
    {
        public static SelectedPagesResult Success(IReadOnlySet<int> pageIndexes)
            => new(true, pageIndexes, null);

        /// <summary>
        /// A failure carries an empty set, so PageIndexes is never null.
        /// </summary>
        public static SelectedPagesResult Failure(string validationMessageKey)
            => new(false, new HashSet<int>(), validationMessageKey);
    }

    private sealed record VisualMarkExecutionResult(
        string OutputPath,
        int TotalPages,
        int MarkedPageCount,
        long OriginalSize,
        long OutputSize,
        bool HasLikelyDigitalSignature);
}
