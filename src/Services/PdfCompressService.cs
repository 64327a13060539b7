/*
 * Compresses one or more PDFs into new files, choosing per file among several candidate outputs
 * and keeping the smallest one that meets the mode's rules. CompressAsync validates the request
 * and inputs, plans output names, then hands everything to CompressValidatedFilesAsync, which
 * analyzes each file, builds candidate plans, writes each candidate to a temporary PDF, picks a
 * winner and moves it into place through the output journal. Candidates are structural re-saves,
 * in-place re-encoding of JPEG/RGB image objects, or full-page rasters with an optional invisible
 * text layer. The temporaryFiles and createdOutputs lists are shared by every step so cancellation
 * or failure can delete everything written so far. In TargetSize mode a byte budget is split
 * across files and pages, and up to four writes per file refine a budget factor toward the target.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using BraroFen.Models;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;

namespace BraroFen.Services;

public sealed class PdfCompressService : IPdfCompressService
{
    /// <summary>
    /// Caps the TargetSize candidate writes per file, counting both planned candidates and the
    /// refinement write; once reached, the planned-candidate loop stops and the refinement blocks
    /// are skipped.
    /// </summary>
    private const int MaximumTargetCandidateWrites = 4;
    private const double PointsPerInch = 72d;
    /// <summary>
    /// Limits on a rendered page: 16,000,000 pixels in total and 8,192 pixels on either side,
    /// applied together by CreateRasterRenderSize.
    /// </summary>
    private const long MaximumRasterPixelsPerPage = 16_000_000L;
    private const int MaximumRasterDimension = 8_192;
    /// <summary>
    /// Image-object settings for the Balanced and Strong plans; the same pairs drive the size
    /// estimates sampled in AnalyzeImageResources, so changing one changes both the output and the
    /// estimate.
    /// </summary>
    internal const int BalancedImageMaximumLongEdgePixels = 1_680;
    internal const int StrongImageMaximumLongEdgePixels = 960;
    internal const int BalancedImageJpegQuality = 72;
    internal const int StrongImageJpegQuality = 45;

    private readonly IPdfFileValidationService validationService;
    private readonly IOutputPlanningService outputPlanningService;
    private readonly IAppLogger logger;
    private readonly TimeProvider timeProvider;
    private readonly ICompressionRenderSessionFactory renderSessionFactory;
    private readonly IProcessingConcurrencyGate? concurrencyGate;
    private readonly ICompressionAnalysisService analysisService;

    /// <summary>
    /// Invoked once for every TargetSize candidate write, including refinement writes, just before
    /// that write starts; it is not invoked in the other modes.
    /// </summary>
    internal Action? CandidateWriteStartedForTesting { get; set; }

    /// <summary>
    /// Runs OcrPdfFontBootstrap.Initialize once per process before any instance is created, so
    /// every path that draws text layers or opens documents starts after it.
    /// </summary>
    static PdfCompressService()
    {
        OcrPdfFontBootstrap.Initialize();
    }

    public PdfCompressService(
        IPdfFileValidationService? validationService = null,
        IOutputPlanningService? outputPlanningService = null,
        IAppLogger? logger = null,
        TimeProvider? timeProvider = null,
        IPdfRenderService? renderService = null,
        IProcessingConcurrencyGate? concurrencyGate = null,
        ICompressionRenderSessionFactory? renderSessionFactory = null,
        ICompressionAnalysisService? analysisService = null)
    {
        this.validationService = validationService ?? new PdfFileValidationService();
        this.outputPlanningService = outputPlanningService ?? new OutputPlanningService();
        this.logger = logger ?? NullAppLogger.Instance;
        this.timeProvider = timeProvider ?? TimeProvider.System;
        // An explicit session factory wins; otherwise a supplied render service is wrapped in an
        // adapter, and only when neither is given is the Windows factory used.
        this.renderSessionFactory = renderSessionFactory
            ?? (renderService == null
                ? new WindowsCompressionRenderSessionFactory()
                : new PdfRenderServiceCompressionSessionFactory(renderService));
        // The gate is optional; when null, compressions do not wait on each other.
        this.concurrencyGate = concurrencyGate;
        this.analysisService = analysisService ?? new CompressionAnalysisService();
    }

    public async Task<PdfCompressResult> CompressAsync(
        PdfCompressRequest request,
        IProgress<ProgressInfo>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Request validation below returns a failure result rather than throwing, and checks run
        // in order: at least one non-blank path, a positive target in TargetSize mode, an output
        // folder, a naming pattern, then each file; the first failure ends the call.
        ArgumentNullException.ThrowIfNull(request);

        var stopwatch = Stopwatch.StartNew();
        var operationId = Guid.NewGuid();
        var temporaryFiles = new List<string>();
        var createdOutputs = new List<string>();
        // The journal moves winning candidates into their final paths; Complete is reached only
        // after every file has been processed without an exception.
        using var outputJournal = new OutputCommitJournal();

        try
        {
            // Entering the gate happens inside the try, so a cancellation while waiting is
            // reported as a user cancellation, and the gate is released when the try block is
            // left.
            using var gate = concurrencyGate == null
                ? null
                : await concurrencyGate.EnterAsync(cancellationToken).ConfigureAwait(false);
            progress?.Report(new ProgressInfo(operationId, "Compress PDFs", 0, string.Empty, false));
            // Blank entries are dropped silently rather than failing validation.
            var inputPaths = request.InputPaths.Where(path => !string.IsNullOrWhiteSpace(path)).ToArray();
            if (inputPaths.Length == 0) return PdfCompressResult.ValidationFailure("Validation.SelectAtLeastOnePdf", stopwatch.Elapsed);
            if (request.Mode == PdfCompressionMode.TargetSize &&
                (!request.TargetSizeBytes.HasValue || request.TargetSizeBytes.Value <= 0))
            {
                return PdfCompressResult.ValidationFailure("Compress.Validation.TargetRequired", stopwatch.Elapsed);
            }

            if (string.IsNullOrWhiteSpace(request.OutputFolder))
                return PdfCompressResult.ValidationFailure("Validation.ChooseOutputFolder", stopwatch.Elapsed);
            if (string.IsNullOrWhiteSpace(request.NamingPattern))
                return PdfCompressResult.ValidationFailure("Compress.Validation.NamingPatternRequired", stopwatch.Elapsed);

            var validatedFiles = new List<PdfFileItem>();
            // Validation progress fills 0 to 8 percent; with 4 files the reports are 2, 4, 6 and
            // 8.
            for (var index = 0; index < inputPaths.Length; index++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var validation = await validationService.ValidateAsync(inputPaths[index], cancellationToken).ConfigureAwait(false);
                if (!validation.IsValid)
                    return PdfCompressResult.ValidationFailure(validation.ValidationMessageKey, stopwatch.Elapsed);
                validatedFiles.Add(validation);
                progress?.Report(new ProgressInfo(
                    operationId,
                    "Compress PDFs",
                    Math.Min(8d, ((index + 1d) / inputPaths.Length) * 8d),
                    string.Empty,
                    false));
            }

            // The folder is created before naming so the planning service sees the real directory.
            Directory.CreateDirectory(request.OutputFolder!);
            var outputPlans = CreateOutputPlans(request, validatedFiles);
            var results = await CompressValidatedFilesAsync(
                request,
                validatedFiles,
                outputPlans,
                analysisService,
                renderSessionFactory,
                temporaryFiles,
                createdOutputs,
                outputJournal,
                CandidateWriteStartedForTesting,
                operationId,
                "Compress PDFs",
                progress,
                cancellationToken).ConfigureAwait(false);
            stopwatch.Stop();
            outputJournal.Complete();
            progress?.Report(new ProgressInfo(operationId, "Compress PDFs", 100, string.Empty, false));
            return PdfCompressResult.Success(results, stopwatch.Elapsed);
        }
        catch (OperationCanceledException)
        {
            // Both temporary candidates and already-committed outputs are deleted, so a cancelled
            // batch leaves no partial results behind.
            DeleteFiles(temporaryFiles);
            DeleteFiles(createdOutputs);
            stopwatch.Stop();
            return PdfCompressResult.UserCancelled(stopwatch.Elapsed);
        }
        catch (Exception ex)
        {
            DeleteFiles(temporaryFiles);
            DeleteFiles(createdOutputs);
            stopwatch.Stop();
            // Logging uses CancellationToken.None so the error is still written when the caller's
            // token is already cancelled; the returned reference goes into the result.
            var reference = await logger.WriteAsync(
                AppLogLevel.Error,
                "PDF compression failed.",
                ex,
                new Dictionary<string, string>
                {
                    ["InputCount"] = request.InputPaths.Count.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    ["OutputFolder"] = request.OutputFolder!,
                    ["Mode"] = request.Mode.ToString()
                }, CancellationToken.None).ConfigureAwait(false);
            return PdfCompressResult.UnexpectedError(reference, stopwatch.Elapsed, GetFailureReasonKey(ex));
        }
    }

    /// <summary>
    /// Builds one output plan per validated file, in input order, so plans[i] belongs to files[i].
    /// </summary>
    private IReadOnlyList<OutputPlan> CreateOutputPlans(
        PdfCompressRequest request,
        IReadOnlyList<PdfFileItem> files)
    {
        // The reserved list starts with every input path, and each plan's final path is appended
        // before the next CreatePlan call, so later plans are created knowing both the inputs and
        // the outputs planned before them.
        var reservedPaths = files.Select(file => file.Path).ToList();
        var plans = new List<OutputPlan>();
        // One timestamp is used for the whole batch, so every name formatted from the pattern gets
        // the same time value.
        var requestCreatedAt = request.OperationTimestamp ?? timeProvider.GetLocalNow();
        foreach (var file in files)
        {
            var outputName = PdfCompressOutputNameFormatter.Format(
                request.NamingPattern,
                Path.GetFileNameWithoutExtension(file.Path),
                request.Mode,
                requestCreatedAt);
            var plan = outputPlanningService.CreatePlan(
                request.OutputFolder!,
                outputName,
                reservedPaths,
                request.CollisionBehavior);
            reservedPaths.Add(plan.FinalPath);
            plans.Add(plan);
        }

        return plans;
    }

    /// <summary>
    /// Runs the per-file pipeline: analyze all files first, then for each file build candidate
    /// plans, write candidates, optionally refine in TargetSize mode, choose the best and commit
    /// it. Progress moves from 9 to 18 percent for analysis, 18 to 88 for candidate writing and 99
    /// at the end. Structural write failures propagate and abort the batch; failures of other
    /// candidate kinds are kept in rasterFailure and only matter if no candidate is acceptable.
    /// </summary>
    private static async Task<IReadOnlyList<PdfCompressFileResult>> CompressValidatedFilesAsync(
        PdfCompressRequest request,
        IReadOnlyList<PdfFileItem> files,
        IReadOnlyList<OutputPlan> outputPlans,
        ICompressionAnalysisService analysisService,
        ICompressionRenderSessionFactory renderSessionFactory,
        ICollection<string> temporaryFiles,
        ICollection<string> createdOutputs,
        OutputCommitJournal outputJournal,
        Action? candidateWriteStarted,
        Guid operationId,
        string title,
        IProgress<ProgressInfo>? progress,
        CancellationToken cancellationToken)
    {
        var results = new List<PdfCompressFileResult>();
        var analyses = new CompressionAnalysisResult[files.Count];
        // Outside TargetSize mode the remaining budget stays 0 and is never read.
        var remainingTargetBytes = request.Mode == PdfCompressionMode.TargetSize ? request.TargetSizeBytes ?? 0L : 0L;
        // Each file counts as at least 1 byte so the proportional split below never divides by
        // zero.
        var remainingOriginalBytes = files.Sum(file => Math.Max(1L, file.FileSize));
        progress?.Report(new ProgressInfo(operationId, title, 9, string.Empty, false));

        for (var analysisIndex = 0; analysisIndex < files.Count; analysisIndex++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            analyses[analysisIndex] = await analysisService.AnalyzeAsync(new CompressionAnalysisRequest(
                files[analysisIndex].Path,
                request.PreserveTextWhenPossible,
                request.RemoveMetadata), cancellationToken).ConfigureAwait(false);
            progress?.Report(new ProgressInfo(
                operationId,
                title,
                8d + ((analysisIndex + 1d) / Math.Max(1, files.Count)) * 10d,
                string.Empty,
                false));
        }

        for (var fileIndex = 0; fileIndex < files.Count; fileIndex++)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var file = files[fileIndex];
            var outputPlan = outputPlans[fileIndex];
            var analysis = analyses[fileIndex];
            var originalSize = Math.Max(1L, file.FileSize);
            // The last file receives whatever budget is left; earlier files receive a share
            // proportional to their size among the files not yet processed. Example: target
            // 1,000,000 for files of 3,000,000 and 1,000,000 gives the first file floor(1,000,000
            // × 3,000,000 / 4,000,000) = 750,000; if it ends at 700,000, the second file gets the
            // remaining 300,000.
            var effectiveTargetSizeBytes = request.Mode != PdfCompressionMode.TargetSize
                ? (long?)null
                : fileIndex == files.Count - 1
                    ? Math.Max(1L, remainingTargetBytes)
                    : Math.Max(1L, (long)Math.Floor(remainingTargetBytes * originalSize / (double)Math.Max(1L, remainingOriginalBytes)));
            var candidatePlans = CreateCandidatePlans(
                request.Mode,
                analysis,
                request.PreserveTextWhenPossible,
                file.FileSize,
                effectiveTargetSizeBytes);
            var candidates = new List<CompressedCandidate>();
            Exception? rasterFailure = null;
            ICompressionRenderSession? renderSession = null;
            Dictionary<int, byte[]>? preEncodedJpegPages = null;
            // Rendered page PNGs are cached to disk only in TargetSize mode, where more than one
            // raster write of the same file can occur.
            Dictionary<int, string>? renderedPageCache =
                request.Mode == PdfCompressionMode.TargetSize
                    ? new Dictionary<int, string>()
                    : null;
            // Ensures the Balanced raster benefit is sampled at most once per file.
            var hasMeasuredBalancedRasterBenefit = false;
            var targetWriteCount = 0;

            try
            {
                for (var candidateIndex = 0; candidateIndex < candidatePlans.Count; candidateIndex++)
                {
                    // Checked before each planned write, so at most MaximumTargetCandidateWrites
                    // planned candidates are written and none remain for refinement once the cap
                    // is hit.
                    if (request.Mode == PdfCompressionMode.TargetSize &&
                        targetWriteCount >= MaximumTargetCandidateWrites)
                    {
                        break;
                    }

                    if (request.Mode == PdfCompressionMode.TargetSize)
                    {
                        targetWriteCount++;
                        candidateWriteStarted?.Invoke();
                    }

                    var plan = candidatePlans[candidateIndex];
                    var tempPath = TemporaryOutputFile.CreatePdfPath("compress");
                    // Registered before the write so a cancellation during the write still deletes
                    // the file.
                    temporaryFiles.Add(tempPath);
                    try
                    {
                        if (plan.Kind == CompressionCandidateKind.Raster)
                        {
                            // The render session is opened lazily on the first raster plan and
                            // reused by later raster plans and the raster refinement; it is
                            // disposed in the finally block.
                            renderSession ??= await renderSessionFactory.OpenAsync(file.Path, cancellationToken)
                                .ConfigureAwait(false);
                            // In Balanced mode the first raster plan first renders a few sample
                            // pages and projects the output size; if rasterizing is not projected
                            // to pay off, the loop ends without writing a raster candidate.
                            if (request.Mode == PdfCompressionMode.Balanced && !hasMeasuredBalancedRasterBenefit)
                            {
                                hasMeasuredBalancedRasterBenefit = true;
                                var sample = await MeasureBalancedRasterBenefitAsync(
                                    file,
                                    renderSession,
                                    plan,
                                    cancellationToken).ConfigureAwait(false);
                                if (!sample.ShouldRasterize)
                                {
                                    temporaryFiles.Remove(tempPath);
                                    DeleteFiles([tempPath]);
                                    break;
                                }

                                // The sampled pages were encoded with this same plan's DPI and
                                // quality, so they are reused by the write instead of being
                                // rendered twice.
                                preEncodedJpegPages = sample.EncodedPages;
                            }

                            await WriteRasterizedCandidateAsync(
                                file,
                                tempPath,
                                renderSession,
                                request.RemoveMetadata,
                                plan.JpegQuality,
                                plan.TargetDpi,
                                plan.PreservesSelectableText && analysis.HasMeaningfulSelectableText,
                                request.Mode == PdfCompressionMode.TargetSize ? effectiveTargetSizeBytes : null,
                                plan.TargetBudgetFactor,
                                preEncodedJpegPages,
                                renderedPageCache,
                                temporaryFiles,
                                fileIndex,
                                files.Count,
                                candidateIndex,
                                candidatePlans.Count,
                                operationId,
                                title,
                                progress,
                                cancellationToken).ConfigureAwait(false);
                        }
                        else if (plan.Kind == CompressionCandidateKind.ImageObjects)
                        {
                            // Image-object writing is synchronous PDF and bitmap work, so it runs
                            // on the thread pool.
                            await Task.Run(() => WriteImageObjectCandidate(
                                file,
                                tempPath,
                                plan,
                                request.RemoveMetadata,
                                request.Mode == PdfCompressionMode.TargetSize ? effectiveTargetSizeBytes : null,
                                analysis.SupportedEncodedImageBytes,
                                fileIndex,
                                files.Count,
                                candidateIndex,
                                candidatePlans.Count,
                                operationId,
                                title,
                                progress,
                                cancellationToken), cancellationToken).ConfigureAwait(false);
                        }
                        else
                        {
                            await Task.Run(() => WriteCompressedCandidate(
                                file,
                                tempPath,
                                request.RemoveMetadata,
                                fileIndex,
                                files.Count,
                                candidateIndex,
                                candidatePlans.Count,
                                operationId,
                                title,
                                progress,
                                cancellationToken), cancellationToken).ConfigureAwait(false);
                        }

                        // A raster candidate that claims to keep text must pass the text
                        // comparison; the throw lands in the catch below, so the candidate is
                        // discarded and recorded as a raster failure.
                        if (plan.Kind == CompressionCandidateKind.Raster &&
                            plan.PreservesSelectableText &&
                            analysis.HasMeaningfulSelectableText &&
                            !HasEquivalentSelectableText(file.Path, tempPath, cancellationToken))
                        {
                            throw new InvalidOperationException("Selectable text could not be preserved safely.");
                        }

                        candidates.Add(new CompressedCandidate(
                            tempPath,
                            new FileInfo(tempPath).Length,
                            plan.Mode,
                            plan.PreservesSelectableText,
                            plan.Kind,
                            plan.TargetBudgetFactor,
                            plan.JpegQuality));
                        var currentSize = candidates[^1].Size;
                        // In Balanced mode an image candidate at or below 85 percent of the
                        // original ends the loop, so the raster plan is never tried; a
                        // 4,000,000-byte file stops at 3,400,000 bytes or less.
                        if (plan.Kind == CompressionCandidateKind.ImageObjects &&
                            request.Mode == PdfCompressionMode.Balanced &&
                            currentSize <= file.FileSize * 0.85)
                        {
                            break;
                        }

                        // In TargetSize mode an image candidate inside the target window ends the
                        // loop early.
                        if (plan.Kind == CompressionCandidateKind.ImageObjects &&
                            request.Mode == PdfCompressionMode.TargetSize &&
                            effectiveTargetSizeBytes.HasValue &&
                            IsWithinTargetWindow(currentSize, effectiveTargetSizeBytes.Value))
                        {
                            break;
                        }
                    }
                    catch (Exception exception) when (plan.Kind != CompressionCandidateKind.Structural &&
                                                      !(exception is OperationCanceledException))
                    {
                        rasterFailure = exception;
                        temporaryFiles.Remove(tempPath);
                        DeleteFiles([tempPath]);
                    }
                }

                // When no candidate landed inside the window and a write slot is left, one more
                // image-object write is made with a budget factor interpolated from the existing
                // image candidates.
                if (request.Mode == PdfCompressionMode.TargetSize &&
                    effectiveTargetSizeBytes.HasValue &&
                    effectiveTargetSizeBytes.Value > 0 &&
                    targetWriteCount < MaximumTargetCandidateWrites &&
                    !candidates.Any(candidate => IsWithinTargetWindow(candidate.Size, effectiveTargetSizeBytes.Value)))
                {
                    var imageCandidates = candidates
                        .Where(candidate => candidate.Kind == CompressionCandidateKind.ImageObjects)
                        .OrderBy(candidate => candidate.TargetBudgetFactor)
                        .ToArray();
                    var imageRefinementFactor = CalculateTargetRefinementFactor(imageCandidates, effectiveTargetSizeBytes.Value);
                    // The refined factor must differ by more than 0.005 from every factor already
                    // tried, otherwise the write would repeat an existing candidate.
                    if (imageRefinementFactor.HasValue &&
                        imageCandidates.All(candidate => Math.Abs(candidate.TargetBudgetFactor - imageRefinementFactor.Value) > 0.005))
                    {
                        // The last image-object plan is the seed, so the refined write keeps its
                        // quality and long-edge limit and changes only the budget factor.
                        var seedPlan = candidatePlans.Last(plan => plan.Kind == CompressionCandidateKind.ImageObjects);
                        var refinedPlan = seedPlan with { TargetBudgetFactor = imageRefinementFactor.Value };
                        var refinedTempPath = TemporaryOutputFile.CreatePdfPath("compress");
                        targetWriteCount++;
                        candidateWriteStarted?.Invoke();
                        temporaryFiles.Add(refinedTempPath);
                        try
                        {
                            await Task.Run(() => WriteImageObjectCandidate(
                                file,
                                refinedTempPath,
                                refinedPlan,
                                request.RemoveMetadata,
                                effectiveTargetSizeBytes,
                                analysis.SupportedEncodedImageBytes,
                                fileIndex,
                                files.Count,
                                candidatePlans.Count,
                                candidatePlans.Count + 1,
                                operationId,
                                title,
                                null,
                                cancellationToken), cancellationToken).ConfigureAwait(false);
                            candidates.Add(new CompressedCandidate(
                                refinedTempPath,
                                new FileInfo(refinedTempPath).Length,
                                refinedPlan.Mode,
                                refinedPlan.PreservesSelectableText,
                                refinedPlan.Kind,
                                refinedPlan.TargetBudgetFactor,
                                refinedPlan.JpegQuality));
                        }
                        catch (Exception exception) when (!(exception is OperationCanceledException))
                        {
                            rasterFailure = exception;
                            temporaryFiles.Remove(refinedTempPath);
                            DeleteFiles([refinedTempPath]);
                        }
                    }
                }

                // The raster refinement runs only if a raster plan was attempted, which is what a
                // non-null render session shows, and only if the image refinement did not already
                // use the last write slot or reach the window.
                if (request.Mode == PdfCompressionMode.TargetSize &&
                    effectiveTargetSizeBytes.HasValue &&
                    effectiveTargetSizeBytes.Value > 0 &&
                    renderSession != null &&
                    targetWriteCount < MaximumTargetCandidateWrites &&
                    !candidates.Any(candidate => IsWithinTargetWindow(candidate.Size, effectiveTargetSizeBytes.Value)))
                {
                    var rasterCandidates = candidates
                        .Where(candidate => candidate.Kind == CompressionCandidateKind.Raster)
                        .OrderBy(candidate => candidate.TargetBudgetFactor)
                        .ToArray();
                    var refinementFactor = CalculateTargetRefinementFactor(rasterCandidates, effectiveTargetSizeBytes.Value);
                    if (refinementFactor.HasValue &&
                        rasterCandidates.All(candidate => Math.Abs(candidate.TargetBudgetFactor - refinementFactor.Value) > 0.005))
                    {
                        var seedPlan = candidatePlans.Last(plan => plan.Kind == CompressionCandidateKind.Raster);
                        var refinedPlan = seedPlan with { TargetBudgetFactor = refinementFactor.Value };
                        var refinedTempPath = TemporaryOutputFile.CreatePdfPath("compress");
                        targetWriteCount++;
                        candidateWriteStarted?.Invoke();
                        temporaryFiles.Add(refinedTempPath);
                        try
                        {
                            await WriteRasterizedCandidateAsync(
                                file,
                                refinedTempPath,
                                renderSession,
                                request.RemoveMetadata,
                                refinedPlan.JpegQuality,
                                refinedPlan.TargetDpi,
                                refinedPlan.PreservesSelectableText && analysis.HasMeaningfulSelectableText,
                                effectiveTargetSizeBytes,
                                refinedPlan.TargetBudgetFactor,
                                null,
                                renderedPageCache,
                                temporaryFiles,
                                fileIndex,
                                files.Count,
                                candidatePlans.Count,
                                candidatePlans.Count + 1,
                                operationId,
                                title,
                                null,
                                cancellationToken).ConfigureAwait(false);
                            if (refinedPlan.PreservesSelectableText &&
                                analysis.HasMeaningfulSelectableText &&
                                !HasEquivalentSelectableText(file.Path, refinedTempPath, cancellationToken))
                            {
                                throw new InvalidOperationException(
                                    "Selectable text could not be preserved safely.");
                            }

                            candidates.Add(new CompressedCandidate(
                                refinedTempPath,
                                new FileInfo(refinedTempPath).Length,
                                refinedPlan.Mode,
                                refinedPlan.PreservesSelectableText,
                                refinedPlan.Kind,
                                refinedPlan.TargetBudgetFactor,
                                refinedPlan.JpegQuality));
                        }
                        catch (Exception exception) when (!(exception is OperationCanceledException))
                        {
                            rasterFailure = exception;
                            temporaryFiles.Remove(refinedTempPath);
                            DeleteFiles([refinedTempPath]);
                        }
                    }
                }
            }
            finally
            {
                // Runs even on failure, releasing the render session and deleting cached page
                // renders, which are also removed from temporaryFiles because they no longer
                // exist.
                if (renderSession != null) await renderSession.DisposeAsync().ConfigureAwait(false);
                if (renderedPageCache != null)
                {
                    DeleteFiles(renderedPageCache.Values);
                    foreach (var cachePath in renderedPageCache.Values)
                    {
                        temporaryFiles.Remove(cachePath);
                    }
                }
            }

            // Guards ChooseBestCandidate, which expects at least one candidate.
            if (candidates.Count == 0)
            {
                throw new InvalidOperationException("No compression candidates could be created.");
            }

            var bestCandidate = ChooseBestCandidate(
                candidates,
                request,
                effectiveTargetSizeBytes,
                file.FileSize);
            // A null choice together with a failed image or raster write is reported as an error
            // carrying that failure, rather than as a plain no-reduction result.
            if (bestCandidate == null && rasterFailure is not null)
            {
                throw new InvalidOperationException(
                    "The raster compression candidate could not be created safely.",
                    rasterFailure);
            }

            cancellationToken.ThrowIfCancellationRequested();
            // No candidate was meaningfully smaller: every candidate is deleted and the result
            // reports the original size with no output path.
            if (bestCandidate == null)
            {
                DeleteFiles(candidates.Select(candidate => candidate.Path));
                foreach (var candidate in candidates)
                {
                    temporaryFiles.Remove(candidate.Path);
                }

                results.Add(new PdfCompressFileResult(
                    file.Path,
                    null,
                    file.FileSize,
                    file.FileSize,
                    file.PageCount ?? 0,
                    false,
                    false,
                    analysis.HasDigitalSignature,
                    request.Mode != PdfCompressionMode.TargetSize,
                    GetNoReductionSummaryKey(analysis, rasterFailure),
                    request.Mode,
                    analysis.HasStructureThatRequiresPreservation && analysis.SupportedImageCount == 0
                        ? PdfCompressionOutcome.PreservationLimited
                        : PdfCompressionOutcome.NoMeaningfulReduction,
                    GetNoReductionReason(analysis, rasterFailure)));
                // The original file stands in for this one's output, so its full size is charged
                // against the remaining budget.
                remainingTargetBytes = Math.Max(0L, remainingTargetBytes - file.FileSize);
                remainingOriginalBytes = Math.Max(0L, remainingOriginalBytes - originalSize);
                continue;
            }

            // The overwrite flag is passed only when replacing an existing file was explicitly
            // confirmed.
            var outputPath = outputJournal.MoveToFinal(
                bestCandidate.Path,
                outputPlan.FinalPath,
                request.CollisionBehavior == OutputCollisionBehavior.ReplaceExistingConfirmed);
            // The winner leaves temporaryFiles before its path is reused, and the losing
            // candidates are deleted.
            temporaryFiles.Remove(bestCandidate.Path);
            DeleteFiles(candidates.Where(candidate => candidate != bestCandidate).Select(candidate => candidate.Path));
            foreach (var candidate in candidates.Where(candidate => candidate != bestCandidate))
            {
                temporaryFiles.Remove(candidate.Path);
            }

            // Recorded so a later failure or cancellation in the batch also deletes this committed
            // output.
            createdOutputs.Add(outputPath);
            var resultSize = new FileInfo(outputPath).Length;
            // Outside TargetSize mode targetMet is always true; in TargetSize mode the actual
            // committed size is checked against this file's share.
            var targetMet = request.Mode != PdfCompressionMode.TargetSize ||
                            !effectiveTargetSizeBytes.HasValue ||
                            IsWithinTargetWindow(resultSize, effectiveTargetSizeBytes.Value);
            var outcome = request.Mode == PdfCompressionMode.TargetSize
                ? targetMet ? PdfCompressionOutcome.TargetMet : PdfCompressionOutcome.TargetMissed
                : PdfCompressionOutcome.Compressed;
            results.Add(new PdfCompressFileResult(
                file.Path,
                outputPath,
                file.FileSize,
                resultSize,
                file.PageCount ?? 0,
                resultSize < file.FileSize,
                request.RemoveMetadata,
                analysis.HasDigitalSignature,
                targetMet,
                request.Mode == PdfCompressionMode.TargetSize && !targetMet
                    ? "Compress.Result.File.TargetMissed"
                    : "Compress.Result.File.Reduced",
                bestCandidate.Mode,
                outcome,
                CompressionNoReductionReason.None));
            // The actual output size is charged, so a file that ends under its share leaves more
            // budget for the files after it.
            remainingTargetBytes = Math.Max(0L, remainingTargetBytes - resultSize);
            remainingOriginalBytes = Math.Max(0L, remainingOriginalBytes - originalSize);
        }

        // The final verdict is per batch: the combined result size is checked against the full
        // target, and every file's TargetMet follows it. Files without a reduction keep their
        // outcome; reduced files get TargetMet or TargetMissed and the matching summary key.
        if (request.Mode == PdfCompressionMode.TargetSize &&
            request.TargetSizeBytes is > 0L)
        {
            var combinedResultBytes = results.Sum(file => file.EffectiveResultSize);
            var targetMet = IsWithinTargetWindow(combinedResultBytes, request.TargetSizeBytes.Value);
            for (var index = 0; index < results.Count; index++)
            {
                var file = results[index];
                results[index] = file.Outcome is PdfCompressionOutcome.NoMeaningfulReduction or
                    PdfCompressionOutcome.PreservationLimited
                    ? file with { TargetMet = targetMet }
                    : file with
                    {
                        TargetMet = targetMet,
                        Outcome = targetMet ? PdfCompressionOutcome.TargetMet : PdfCompressionOutcome.TargetMissed,
                        SummaryKey = targetMet ? "Compress.Result.File.Reduced" : "Compress.Result.File.TargetMissed"
                    };
            }
        }

        progress?.Report(new ProgressInfo(operationId, title, 99, string.Empty, false));
        return results;
    }

    /// <summary>
    /// Builds the ordered list of candidates to try for one file. SafeOptimize and Balanced files
    /// under 262,144 bytes get only a structural plan; otherwise a structural plan comes first,
    /// followed by mode-specific image and raster plans that are added only when the analysis makes
    /// them usable.
    /// </summary>
    private static IReadOnlyList<CompressionCandidatePlan> CreateCandidatePlans(
        PdfCompressionMode mode,
        CompressionAnalysisResult analysis,
        bool preserveTextWhenPossible,
        long originalSize,
        long? targetSizeBytes)
    {
        if (mode == PdfCompressionMode.SafeOptimize)
        {
            return [new CompressionCandidatePlan(PdfCompressionMode.SafeOptimize)];
        }

        if (originalSize < 262_144 &&
            mode is PdfCompressionMode.SafeOptimize or PdfCompressionMode.Balanced)
        {
            return [new CompressionCandidatePlan(mode)];
        }

        // Text is only preserved when the user asked for it and the analysis found meaningful
        // selectable text.
        var preservesText = preserveTextWhenPossible && analysis.HasMeaningfulSelectableText;
        var balancedJpegQuality = BalancedImageJpegQuality;
        var strongJpegQuality = StrongImageJpegQuality;
        var balancedRasterTarget = GetRasterTargetDpi(PdfCompressionMode.Balanced, 0.5);
        var strongRasterTarget = GetRasterTargetDpi(PdfCompressionMode.Strong, 0.5);
        // The target-to-original ratio, clamped to 0.05 to 0.95, picks both the JPEG quality and
        // the DPI for TargetSize rasters. Example: a 4,000,000-byte file with a 1,600,000 target
        // gives 0.4, so quality 90 and 240 DPI.
        var targetRatio = originalSize > 0 && targetSizeBytes.HasValue
            ? Math.Clamp(targetSizeBytes.Value / (double)originalSize, 0.05d, 0.95d)
            : 0.5d;
        var targetRaster = CompressionCandidatePlan.Raster(
            PdfCompressionMode.TargetSize,
            targetRatio switch
            {
                >= 0.8d => 96,
                >= 0.65d => 94,
                >= 0.5d => 92,
                >= 0.35d => 90,
                >= 0.2d => 86,
                _ => 78
            },
            GetRasterTargetDpi(PdfCompressionMode.TargetSize, targetRatio),
            preservesText);
        var plans = new List<CompressionCandidatePlan>
        {
            new(mode, CompressionCandidateKind.Structural)
        };

        var imageCandidatesAvailable = analysis.SupportedImageCount > 0;
        // Raster plans are withheld when the document has structure a raster would drop, and when
        // text must be kept but text analysis failed.
        var textCandidatesAvailable =
            !analysis.HasStructureThatRequiresPreservation &&
            (!preserveTextWhenPossible || analysis.TextAnalysisSucceeded);
        switch (mode)
        {
            case PdfCompressionMode.Balanced:
                // A3 requires an exact select/reject order: first the faithful/small image plan, then legacy raster only as fallback.
                if (imageCandidatesAvailable)
                {
                    plans.Add(CompressionCandidatePlan.Images(PdfCompressionMode.Balanced, BalancedImageJpegQuality, BalancedImageMaximumLongEdgePixels));
                }

                if (textCandidatesAvailable)
                {
                    plans.Add(CompressionCandidatePlan.Raster(
                        PdfCompressionMode.Balanced,
                        balancedJpegQuality,
                        balancedRasterTarget,
                        preservesText));
                }

                break;

            case PdfCompressionMode.Strong:
                if (imageCandidatesAvailable)
                {
                    // Strong tries the Balanced image settings first and then the stronger ones;
                    // both run unless one fails, because Strong has no early stop.
                    plans.Add(CompressionCandidatePlan.Images(PdfCompressionMode.Strong, BalancedImageJpegQuality, BalancedImageMaximumLongEdgePixels));
                    plans.Add(CompressionCandidatePlan.Images(PdfCompressionMode.Strong, StrongImageJpegQuality, StrongImageMaximumLongEdgePixels));
                }

                if (textCandidatesAvailable)
                {
                    plans.Add(CompressionCandidatePlan.Raster(
                        PdfCompressionMode.Strong,
                        strongJpegQuality,
                        strongRasterTarget,
                        preservesText));
                }

                break;

            case PdfCompressionMode.TargetSize:
            {
                if (imageCandidatesAvailable)
                {
                    // TargetSize image plans use a long-edge cap of at least 720 pixels and at
                    // least the largest supported image, so they do not downscale by cap alone;
                    // their size comes from the budget encoder, which does not use the quality 95.
                    var maximumLongEdge = Math.Max(720, analysis.MaximumSupportedImageLongEdgePixels);
                    // Factors 0.9 and 1.3 bracket the budget so CalculateTargetRefinementFactor
                    // has two points to interpolate between.
                    plans.Add(CompressionCandidatePlan.Images(PdfCompressionMode.TargetSize, 95, maximumLongEdge, 0.9));
                    plans.Add(CompressionCandidatePlan.Images(PdfCompressionMode.TargetSize, 95, maximumLongEdge, 1.3));
                }
                else if (textCandidatesAvailable)
                {
                    // Without image plans, two raster plans differing only in budget factor are
                    // used; they share DPI and render size, which is what lets the page render
                    // cache serve both.
                    plans.AddRange(new[] { 0.96d, 1.22d }.Select(factor => targetRaster with { TargetBudgetFactor = factor }));
                }

                break;
            }
        }

        return plans;
    }

    /// <summary>
    /// Re-saves the document with the compression options from ConfigureDocumentOptions; the page
    /// loop does no page work and only checks cancellation and reports progress before the single
    /// save.
    /// </summary>
    private static void WriteCompressedCandidate(
        PdfFileItem file,
        string tempPath,
        bool removeMetadata,
        int fileIndex,
        int fileCount,
        int candidateIndex,
        int candidateCount,
        Guid operationId,
        string title,
        IProgress<ProgressInfo>? progress,
        CancellationToken cancellationToken)
    {
        using var document = PdfReader.Open(file.Path, PdfDocumentOpenMode.Modify);
        ConfigureDocumentOptions(document, PdfCompressionMode.SafeOptimize);
        if (removeMetadata)
        {
            ClearDocumentInfo(document);
        }

        for (var pageIndex = 0; pageIndex < document.PageCount; pageIndex++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var pageProgress = (pageIndex + 1d) / Math.Max(1, document.PageCount);
            ReportCandidateProgress(
                progress,
                operationId,
                title,
                fileIndex,
                fileCount,
                candidateIndex,
                candidateCount,
                pageProgress);
        }

        document.Save(tempPath);
    }

    /// <summary>
    /// Rewrites supported image objects in place and saves the result. With a positive target, the
    /// image budget is what the target leaves after the non-image bytes, scaled by the plan's
    /// factor; without one, each image is encoded at the plan's fixed quality.
    /// </summary>
    private static void WriteImageObjectCandidate(
        PdfFileItem file,
        string tempPath,
        CompressionCandidatePlan plan,
        bool removeMetadata,
        long? targetSizeBytes,
        long totalSupportedImageBytes,
        int fileIndex,
        int fileCount,
        int candidateIndex,
        int candidateCount,
        Guid operationId,
        string title,
        IProgress<ProgressInfo>? progress,
        CancellationToken cancellationToken)
    {
        using var document = PdfReader.Open(file.Path, PdfDocumentOpenMode.Modify);
        ConfigureDocumentOptions(document, plan.Mode);
        // Set after ConfigureDocumentOptions on purpose, overriding the mode's choice so the new
        // JPEG streams are not also Flate-encoded.
        document.Options.UseFlateDecoderForJpegImages = PdfUseFlateDecoderForJpegImages.Never;
        if (removeMetadata)
        {
            ClearDocumentInfo(document);
        }

        // Non-image bytes are estimated as the file size minus supported image bytes, with a
        // 16,384 floor. Example: a 5,000,000-byte file with 4,000,000 image bytes, target
        // 2,000,000 and factor 0.9 gives floor((2,000,000 − 1,000,000) × 0.9) = 900,000 for
        // images; a target below the non-image estimate falls to the 512 floor.
        var nonImageBudget = Math.Max(16_384L, file.FileSize - Math.Max(0L, totalSupportedImageBytes));
        var targetImageBudgetBytes = targetSizeBytes is > 0L
            ? Math.Max(512L, (long)Math.Floor((targetSizeBytes.Value - nonImageBudget) * plan.TargetBudgetFactor))
            : 0L;
        // Reference identity makes an image shared by several pages or forms get re-encoded only
        // once.
        var visited = new HashSet<PdfObject>(ReferenceEqualityComparer.Instance);
        for (var pageIndex = 0; pageIndex < document.PageCount; pageIndex++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var page = (PdfDictionary)document.Pages[pageIndex];
            var resources = ResolveDictionary(page.Elements["/Resources"]);
            if (resources != null)
            {
                RecompressImageResources(
                    resources,
                    plan,
                    targetImageBudgetBytes,
                    totalSupportedImageBytes,
                    visited,
                    cancellationToken);
            }

            var pageProgress = (pageIndex + 1d) / Math.Max(1, document.PageCount);
            ReportCandidateProgress(progress, operationId, title, fileIndex, fileCount, candidateIndex, candidateCount, pageProgress);
        }

        document.Save(tempPath);
    }

    /// <summary>
    /// Walks an XObject dictionary, recursing into form XObjects and re-encoding each eligible
    /// image at most once. Each image gets a share of the budget proportional to its original
    /// encoded size; a 1,000,000-byte image out of 4,000,000 with a 900,000 budget gets 225,000.
    /// </summary>
    private static void RecompressImageResources(
        PdfDictionary resources,
        CompressionCandidatePlan plan,
        long targetImageBudgetBytes,
        long totalSupportedImageBytes,
        ISet<PdfObject> visitedObjects,
        CancellationToken cancellationToken)
    {
        var xObjects = ResolveDictionary(resources.Elements["/XObject"]);
        if (xObjects == null) return;

        foreach (var entry in xObjects.Elements.Values)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var xObject = ResolveDictionary(entry);
            // Objects already seen, including forms, are skipped, which also stops cycles between
            // forms.
            if (xObject == null || !visitedObjects.Add(xObject)) continue;

            if (ResolveName(xObject.Elements["/Subtype"]) == "/Form")
            {
                var nested = ResolveDictionary(xObject.Elements["/Resources"]);
                if (nested != null)
                {
                    RecompressImageResources(
                        nested,
                        plan,
                        targetImageBudgetBytes,
                        totalSupportedImageBytes,
                        visitedObjects,
                        cancellationToken);
                }

                continue;
            }

            if (!IsSafelyReencodableJpeg(xObject) || xObject.Stream == null) continue;
            try
            {
                var originalBytes = xObject.Stream.Value;
                var objectTargetBytes = targetImageBudgetBytes > 0 && totalSupportedImageBytes > 0
                    ? Math.Max(512L, (long)Math.Floor(targetImageBudgetBytes * originalBytes.Length / (double)totalSupportedImageBytes))
                    : 0L;
                var encoded = objectTargetBytes > 0
                    ? EncodePdfImageAsJpegToBudget(xObject, plan.MaximumImageLongEdgePixels, objectTargetBytes)
                    : EncodePdfImageAsJpeg(xObject, plan.JpegQuality, plan.MaximumImageLongEdgePixels);

                // An encoding no smaller than the original is discarded, so an image never grows.
                if (encoded.Bytes.Length >= originalBytes.Length) continue;

                // The new stream is always 8-bit RGB baseline JPEG at possibly new dimensions, so
                // the dictionary is rewritten to match; eligibility already excluded masks, decode
                // arrays and decode parameters that would conflict with it.
                xObject.Stream.Value = encoded.Bytes;
                xObject.Elements.SetInteger("/Length", encoded.Bytes.Length);
                xObject.Elements.SetName("/Filter", "/DCTDecode");
                xObject.Elements.SetInteger("/Width", encoded.Width);
                xObject.Elements.SetInteger("/Height", encoded.Height);
                xObject.Elements.SetInteger("/BitsPerComponent", 8);
                xObject.Elements.SetName("/ColorSpace", "/DeviceRGB");
            }
            catch (Exception exception) when (!(exception is OperationCanceledException))
            {
                // This object is simply skipped.
            }
        }
    }

    /// <summary>
    /// Builds a new PDF in which each page is a single JPEG of the rendered source page, sized to
    /// the page's rotated geometry, with an optional invisible text layer. With a positive target,
    /// a JPEG budget is spread over pages by area and carried forward: bytes a page actually used
    /// are subtracted before the next page's share is computed.
    /// </summary>
    private static async Task WriteRasterizedCandidateAsync(
        PdfFileItem file,
        string tempPath,
        ICompressionRenderSession renderSession,
        bool removeMetadata,
        int jpegQuality,
        double targetDpi,
        bool preserveSelectableText,
        long? targetSizeBytes,
        double targetBudgetFactor,
        IDictionary<int, byte[]>? preEncodedJpegPages,
        IDictionary<int, string>? renderedPageCache,
        ICollection<string> temporaryFiles,
        int fileIndex,
        int fileCount,
        int candidateIndex,
        int candidateCount,
        Guid operationId,
        string title,
        IProgress<ProgressInfo>? progress,
        CancellationToken cancellationToken)
    {
        using var inputDocument = PdfReader.Open(file.Path, PdfDocumentOpenMode.Import);
        using var outputDocument = new PdfDocument();
        ConfigureDocumentOptions(outputDocument, PdfCompressionMode.Strong);
        // The new document starts empty, so the descriptive fields are copied only when metadata
        // is kept.
        if (!removeMetadata) CopyDocumentInfo(inputDocument, outputDocument);

        using var textGeometry = preserveSelectableText
            ? ExistingSelectableTextGeometry.Open(file.Path)
            : ExistingSelectableTextGeometry.Empty;
        // A fully transparent brush keeps the redrawn text selectable and searchable without
        // showing over the image.
        var invisibleBrush = preserveSelectableText ? new XSolidBrush(XColor.FromArgb(0, 0, 0, 0)) : null;

        var pageAreas = Enumerable.Range(0, inputDocument.PageCount)
            .Select(index => inputDocument.Pages[index])
            .Select(page => Math.Max(1d, page.Width.Point * page.Height.Point))
            .ToArray();
        var totalPdfArea = pageAreas.Sum();
        // Reserves 16,384 bytes plus 6,144 per page with a text layer or 2,048 without. Example:
        // 10 pages with text, target 2,000,000 and factor 0.96 give floor((2,000,000 − 77,824) ×
        // 0.96) = 1,845,288 for JPEGs, never below 512 per page.
        var nonImageBudget = 16_384L + inputDocument.PageCount * (preserveSelectableText ? 6_144L : 2_048L);
        var remainingJpegBudget = targetSizeBytes is > 0L
            ? Math.Max(inputDocument.PageCount * 512L, (long)Math.Floor((targetSizeBytes.Value - nonImageBudget) * targetBudgetFactor))
            : 0L;
        var remainingPageArea = totalPdfArea;
        for (var pageIndex = 0; pageIndex < inputDocument.PageCount; pageIndex++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var inputPage = inputDocument.Pages[pageIndex];
            var pageGeometry = GetRasterPageGeometry(inputPage);
            var renderSize = CreateRasterRenderSize(inputPage, targetDpi);
            // Each page gets its area's share of what remains; if an earlier page overshoots,
            // later pages get less. A page's share is at least 512 bytes.
            var pageTargetBytes = Math.Max(512L, (long)Math.Floor(remainingJpegBudget * pageAreas[pageIndex] / Math.Max(1d, remainingPageArea)));
            byte[] pageJpeg;
            // Pre-encoded sample pages are used only without a target, and are removed when used
            // so each is consumed once.
            if (targetSizeBytes is null &&
                preEncodedJpegPages is not null &&
                preEncodedJpegPages.Remove(pageIndex, out var preEncoded))
            {
                pageJpeg = preEncoded;
            }
            else
            {
                byte[] renderedBytes;
                // The cache is keyed by page index alone; the TargetSize raster writes that use it
                // share the same render size, so a cached PNG fits any of them.
                if (renderedPageCache is not null &&
                    renderedPageCache.TryGetValue(pageIndex, out var cachedPath) &&
                    File.Exists(cachedPath))
                {
                    renderedBytes = await File.ReadAllBytesAsync(cachedPath, cancellationToken).ConfigureAwait(false);
                }
                else
                {
                    renderedBytes = (await renderSession.RenderPageAsync(pageIndex, renderSize, cancellationToken).ConfigureAwait(false))
                        .ImageBytes;
                    if (renderedPageCache is not null)
                    {
                        var cachePath = Path.Combine(
                            Path.GetTempPath(),
                            $"taldetix-compress-render-{Guid.NewGuid():N}.png");
                        // Cache files are registered in temporaryFiles so a cancellation deletes
                        // them too.
                        temporaryFiles.Add(cachePath);
                        await File.WriteAllBytesAsync(cachePath, renderedBytes, cancellationToken).ConfigureAwait(false);
                        renderedPageCache[pageIndex] = cachePath;
                    }
                }

                // Budget encoding caps the long edge at the render size, and the budget encoder
                // may shrink the image further down to 720 pixels.
                pageJpeg = targetSizeBytes is > 0L
                    ? EncodePngAsJpegToBudget(renderedBytes, Math.Max(renderSize.Width, renderSize.Height), pageTargetBytes)
                    : EncodePngAsJpeg(renderedBytes, jpegQuality);
            }
            if (targetSizeBytes is > 0L)
            {
                remainingJpegBudget = Math.Max(0L, remainingJpegBudget - pageJpeg.Length);
                remainingPageArea = Math.Max(0d, remainingPageArea - pageAreas[pageIndex]);
            }
            var outputPage = outputDocument.AddPage();
            outputPage.Width = XUnit.FromPoint(pageGeometry.WidthPoints);
            outputPage.Height = XUnit.FromPoint(pageGeometry.HeightPoints);
            using var graphics = XGraphics.FromPdfPage(outputPage);
            using var jpegStream = new MemoryStream(pageJpeg);
            using var image = XImage.FromStream(jpegStream);
            graphics.DrawImage(image, 0d, 0d, outputPage.Width.Point, outputPage.Height.Point);
            if (invisibleBrush != null)
            {
                DrawSelectableTextLayer(
                    graphics,
                    textGeometry.GetRuns(pageIndex + 1, outputPage.Width.Point, outputPage.Height.Point),
                    invisibleBrush,
                    outputPage.Height.Point);
            }

            var pageProgress = (pageIndex + 1d) / Math.Max(1, inputDocument.PageCount);
            ReportCandidateProgress(
                progress,
                operationId,
                title,
                fileIndex,
                fileCount,
                candidateIndex,
                candidateCount,
                pageProgress);
        }

        outputDocument.Save(tempPath);
    }

    /// <summary>
    /// Projects whether rasterizing at the plan's settings would save enough by encoding up to five
    /// sample pages and extrapolating bytes per unit of page area to the whole document. The
    /// projection plus a non-image allowance must stay at or under 92 percent of the file size;
    /// after the first three samples, a projection above 98 percent stops sampling early.
    /// </summary>
    private static async Task<BalancedRasterSample> MeasureBalancedRasterBenefitAsync(
        PdfFileItem file,
        ICompressionRenderSession renderSession,
        CompressionCandidatePlan plan,
        CancellationToken cancellationToken)
    {
        using var document = PdfReader.Open(file.Path, PdfDocumentOpenMode.Import);
        if (document.PageCount == 0)
        {
            return new BalancedRasterSample(false, new Dictionary<int, byte[]>());
        }

        const int maximumSampledPages = 5;

        var sampleCount = Math.Min(maximumSampledPages, document.PageCount);
        // Picks up to five pages spread evenly from first to last; with 9 pages the indices are 0,
        // 2, 4, 6 and 8.
        var candidateSampleIndices = Enumerable.Range(0, sampleCount)
            .Select(index => (int)Math.Round(index * (document.PageCount - 1d) / Math.Max(1, sampleCount - 1)))
            .Distinct()
            .ToArray();

        // Reorders samples to first page, middle page, last page, then the rest, so the early
        // check after three pages sees the ends and the middle. With 9 pages the order is 0, 4, 8,
        // 2, 6.
        var sampleIndices = candidateSampleIndices
            .OrderBy(index => index == 0 ? 0 : index == document.PageCount / 2 ? 1 : index == document.PageCount - 1 ? 2 : 3)
            .ToArray();
        var encodedPages = new Dictionary<int, byte[]>(sampleIndices.Length);
        var sampledArea = 0d;
        var sampledBytes = 0L;
        foreach (var pageIndex in sampleIndices)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var page = document.Pages[pageIndex];
            var renderSize = CreateRasterRenderSize(page, plan.TargetDpi);
            var rendered = await renderSession.RenderPageAsync(
                pageIndex,
                renderSize,
                cancellationToken).ConfigureAwait(false);
            var pageJpeg = EncodePngAsJpeg(rendered.ImageBytes, plan.JpegQuality);
            encodedPages[pageIndex] = pageJpeg;
            sampledBytes += pageJpeg.Length;
            sampledArea += Math.Max(1d, page.Width.Point * page.Height.Point);
            if (encodedPages.Count == Math.Min(3, sampleIndices.Length))
            {
                var earlyProjectedImageBytes = sampledBytes / Math.Max(1d, sampledArea) *
                    document.Pages.Cast<PdfPage>().Sum(item => Math.Max(1d, item.Width.Point * item.Height.Point));
                var earlyNonImageBudget = 16_384d + document.PageCount * 6d * 1024d;
                // Example: 10 pages give a 77,824-byte allowance; for a 2,000,000-byte file, a
                // projection of 1,000,000 continues, since 1,077,824 is under 1,960,000.
                if (earlyProjectedImageBytes + earlyNonImageBudget > file.FileSize * 0.98d)
                {
                    return new BalancedRasterSample(false, new Dictionary<int, byte[]>());
                }
            }
        }

        var totalArea = document.Pages.Cast<PdfPage>().Sum(page => Math.Max(1d, page.Width.Point * page.Height.Point));
        var projectedImageBytes = sampledBytes / Math.Max(1d, sampledArea) * totalArea;
        var nonImageBudget = 16_384d + document.PageCount * 6d * 1024d;
        var shouldRasterize = projectedImageBytes + nonImageBudget <= file.FileSize * 0.92d;
        // Encoded pages are returned only when rasterizing will go ahead, so a rejected sample
        // hands nothing to the writer.
        return new BalancedRasterSample(
            shouldRasterize,
            shouldRasterize ? encodedPages : new Dictionary<int, byte[]>());
    }

    /// <summary>
    /// Maps a page's position within a candidate within a file to 18 to 88 percent. Example: first
    /// of two files, second of two candidates, half its pages done: (1 + 0.5) / 2 = 0.75, (0 +
    /// 0.75) / 2 = 0.375, reported as 18 + 26.25 = 44.25.
    /// </summary>
    private static void ReportCandidateProgress(
        IProgress<ProgressInfo>? progress,
        Guid operationId,
        string title,
        int fileIndex,
        int fileCount,
        int candidateIndex,
        int candidateCount,
        double pageProgress)
    {
        var candidateProgress = (candidateIndex + pageProgress) / Math.Max(1, candidateCount);
        var overallProgress = (fileIndex + candidateProgress) / Math.Max(1, fileCount);
        progress?.Report(new ProgressInfo(
            operationId,
            title,
            18d + (overallProgress * 70d),
            string.Empty,
            false));
    }

    /// <summary>
    /// In TargetSize mode the largest candidate not above the target wins; if none fits, the
    /// smallest candidate overall is taken. In the other modes the smallest wins. Either way the
    /// choice is dropped, returning null, unless it is meaningfully smaller than the original; a
    /// fitting but insufficient candidate does not fall back to a smaller one.
    /// </summary>
    private static CompressedCandidate? ChooseBestCandidate(
        IReadOnlyList<CompressedCandidate> candidates,
        PdfCompressRequest request,
        long? effectiveTargetSizeBytes,
        long originalSize)
    {
        if (request.Mode == PdfCompressionMode.TargetSize && effectiveTargetSizeBytes.HasValue)
        {
            var target = effectiveTargetSizeBytes.Value;
            var targetCandidate = candidates
                .Where(candidate => candidate.Size <= target)
                .OrderByDescending(candidate => candidate.Size)
                .FirstOrDefault();
            if (targetCandidate != null)
            {
                return IsMeaningfullySmaller(targetCandidate, originalSize) ? targetCandidate : null;
            }
        }

        var candidate = candidates.OrderBy(candidate => candidate.Size).First();
        return IsMeaningfullySmaller(candidate, originalSize) ? candidate : null;
    }

    private static bool IsMeaningfullySmaller(CompressedCandidate candidate, long originalSize)
    {
        // The required saving is 0.5 percent of the original, at least 8,192 and at most 524,288
        // bytes. Example: 10,485,760 bytes need 52,429; 512,000 bytes need 8,192; 200 MiB need
        // 524,288.
        var minimumSavings = Math.Max(8_192L, Math.Min((long)Math.Ceiling(originalSize * 0.005d), 524_288L));
        return originalSize - candidate.Size >= minimumSavings;
    }

    private static bool IsWithinTargetWindow(long outputSize, long targetSize)
    {
        // The window is the top 5 percent below the target: for a 1,000,000 target, sizes from
        // 950,000 to 1,000,000 inclusive qualify.
        var lowerBound = targetSize * 0.95d;
        return outputSize <= targetSize && outputSize >= lowerBound;
    }

    /// <summary>
    /// Aims for 98.5 percent of the target by linear interpolation of budget factor against output
    /// size between the two candidates bracketing that size; when both lie on one side, the two
    /// nearest are used, which extrapolates. Example: target 1,000,000 aims at 985,000; factor 0.9
    /// at 800,000 and 1.3 at 1,100,000 give 0.9 + 0.6167 × 0.4 ≈ 1.147. The result is clamped to
    /// 0.4 to 2.5, and null means no refinement.
    /// </summary>
    private static double? CalculateTargetRefinementFactor(
        IReadOnlyList<CompressedCandidate> candidates,
        long targetSize)
    {
        if (candidates.Count < 2) return null;

        var desiredSize = targetSize * 0.985d;
        var orderedCandidates = candidates.OrderBy(candidate => candidate.Size).ToArray();
        var below = orderedCandidates.LastOrDefault(candidate => candidate.Size <= desiredSize);
        var above = orderedCandidates.FirstOrDefault(candidate => candidate.Size > desiredSize);
        if (below == null)
        {
            below = orderedCandidates[0];
            above = orderedCandidates[1];
        }
        else if (above == null)
        {
            below = orderedCandidates[^2];
            above = orderedCandidates[^1];
        }
        var sizeRange = above.Size - below.Size;
        if (sizeRange == 0) return null;

        var interpolation = (desiredSize - below.Size) / sizeRange;
        var interpolatedFactor = below.TargetBudgetFactor +
                                 interpolation * (above.TargetBudgetFactor - below.TargetBudgetFactor);
        return Math.Clamp(interpolatedFactor, 0.4d, 2.5d);
    }

    private static int? CalculateImageQualityRefinement(
        IReadOnlyList<CompressedCandidate> candidates,
        long targetSize)
    {
        if (candidates.Count < 2) return null;

        var desiredSize = targetSize * 0.985d;
        var orderedCandidates = candidates.OrderBy(candidate => candidate.Size).ToArray();
        var below = orderedCandidates.LastOrDefault(candidate => candidate.Size <= desiredSize) ?? orderedCandidates[0];
        var above = orderedCandidates.FirstOrDefault(candidate => candidate.Size > desiredSize) ?? orderedCandidates[^1];
        if (below.Size == above.Size) return null;

        var interpolation = (desiredSize - below.Size) / (above.Size - (double)below.Size);
        if (candidates.Count == 2 && above.JpegQuality - below.JpegQuality >= 30)
        {
            interpolation = Math.Pow(Math.Clamp(interpolation, 0d, 1d), 0.25d);
        }
        else if (above.JpegQuality > below.JpegQuality)
        {
            interpolation = Math.Sqrt(Math.Clamp(interpolation, 0d, 1d));
        }

        var refinedQuality = (int)Math.Floor(below.JpegQuality + interpolation * (above.JpegQuality - below.JpegQuality));
        return Math.Clamp(refinedQuality, 40, 95);
    }

    /// <summary>
    /// Checks run in priority order, so a failed image or raster write is reported before any
    /// analysis-based reason.
    /// </summary>
    private static CompressionNoReductionReason GetNoReductionReason(
        CompressionAnalysisResult analysis,
        Exception? rasterFailure)
    {
        if (rasterFailure is not null) return CompressionNoReductionReason.RasterCandidateFailed;
        if (analysis.ImageCount == 0) return CompressionNoReductionReason.NoCompressibleContent;
        if (analysis.SupportedImageCount == 0) return CompressionNoReductionReason.UnsupportedImages;
        if (!analysis.HasStructureThatRequiresPreservation) return CompressionNoReductionReason.QualityFloorReached;
        return CompressionNoReductionReason.PreservingCandidateWasNotSmaller;
    }

    private static string GetNoReductionSummaryKey(
        CompressionAnalysisResult analysis,
        Exception? rasterFailure)
    {
        return GetNoReductionReason(analysis, rasterFailure) switch
        {
            CompressionNoReductionReason.NoCompressibleContent => "Compress.Result.File.NoCompressibleContent",
            CompressionNoReductionReason.UnsupportedImages => "Compress.Result.File.UnsupportedImages",
            CompressionNoReductionReason.PreservingCandidateWasNotSmaller => "Compress.Result.File.PreservationLimited",
            CompressionNoReductionReason.RasterCandidateFailed => "Compress.Result.File.RasterFailed",
            _ => "Compress.Result.File.NoMeaningfulReduction"
        };
    }

    /// <summary>
    /// Applies the shared save options; only the Flate-over-JPEG setting varies by mode, and
    /// SafeOptimize never re-compresses JPEG streams.
    /// </summary>
    private static void ConfigureDocumentOptions(PdfDocument document, PdfCompressionMode mode)
    {
        document.Options.NoCompression = false;
        document.Options.CompressContentStreams = true;
        document.Options.EnableCcittCompressionForBilevelImages = true;
        document.Options.FlateEncodeMode = PdfFlateEncodeMode.BestCompression;
        document.Options.UseFlateDecoderForJpegImages = mode switch
        {
            PdfCompressionMode.Strong => PdfUseFlateDecoderForJpegImages.Always,
            PdfCompressionMode.TargetSize => PdfUseFlateDecoderForJpegImages.Automatic,
            PdfCompressionMode.Balanced => PdfUseFlateDecoderForJpegImages.Automatic,
            _ => PdfUseFlateDecoderForJpegImages.Never
        };
    }

    /// <summary>
    /// Only the five text fields are carried over; dates and the producer are not.
    /// </summary>
    private static void CopyDocumentInfo(PdfDocument source, PdfDocument target)
    {
        target.Info.Title = source.Info.Title;
        target.Info.Author = source.Info.Author;
        target.Info.Subject = source.Info.Subject;
        target.Info.Keywords = source.Info.Keywords;
        target.Info.Creator = source.Info.Creator;
    }

    /// <summary>
    /// Blanks the text fields and removes producer and date entries entirely.
    /// </summary>
    private static void ClearDocumentInfo(PdfDocument document)
    {
        document.Info.Title = string.Empty;
        document.Info.Author = string.Empty;
        document.Info.Subject = string.Empty;
        document.Info.Keywords = string.Empty;
        document.Info.Creator = string.Empty;
        document.Info.Elements.Remove("/Producer");
        document.Info.Elements.Remove("/CreationDate");
        document.Info.Elements.Remove("/ModDate");
    }

    internal readonly record struct CompressionDocumentFeatures(
        int PageCount,
        bool HasDigitalSignature,
        bool HasStructureThatRequiresPreservation,
        int ImageCount,
        int SupportedImageCount,
        int UnsupportedImageCount,
        long EncodedImageBytes,
        long SupportedEncodedImageBytes,
        int MaximumSupportedImageLongEdgePixels,
        long EstimatedBalancedSupportedImageBytes,
        long EstimatedStrongSupportedImageBytes);

    /// <summary>
    /// Scans the whole document once to collect the facts that drive plan choice: signatures,
    /// structure a raster would lose, image counts and bytes, the largest supported image edge, and
    /// size estimates for Balanced and Strong image re-encoding taken from up to five evenly spaced
    /// pages.
    /// </summary>
    internal static CompressionDocumentFeatures AnalyzeDocumentFeatures(
        string path,
        CancellationToken cancellationToken)
    {
        using var document = PdfReader.Open(path, PdfDocumentOpenMode.Import);
        var catalog = (PdfDictionary)document.Internals.Catalog;
        var acroForm = ResolveDictionary(catalog.Elements["/AcroForm"]);
        var acroFormFields = ResolveArray(acroForm?.Elements["/Fields"]);
        // The fields array is walked recursively with a reference-identity set so shared or cyclic
        // field trees end.
        var hasDigitalSignature = acroFormFields != null &&
                                  ContainsSignatureField(
                                      acroFormFields,
                                      new HashSet<PdfObject>(ReferenceEqualityComparer.Instance));
        var hasPageAnnotations = document.Pages.Cast<PdfPage>().Any(page => page.Annotations.Count > 0);
        var hasAcroForm = acroFormFields?.Elements.Count > 0;
        var outline = ResolveDictionary(catalog.Elements["/Outlines"]);
        // Outlines count if the library reports entries or the outline dictionary has a first
        // item.
        var hasOutlines = document.Outlines.Count > 0 || outline?.Elements.ContainsKey("/First") == true;
        var hasEmbeddedFiles = HasEmbeddedFileNames(catalog);
        var pageLabels = ResolveDictionary(catalog.Elements["/PageLabels"]);
        var structureTree = ResolveDictionary(catalog.Elements["/StructTreeRoot"]);
        var optionalContent = ResolveDictionary(catalog.Elements["/OCProperties"]);
        var hasStructureThatRequiresPreservation =
            HasNonEmptyArray(pageLabels, "/Nums") ||
            HasNonEmptyArray(pageLabels, "/Kids") ||
            structureTree?.Elements.ContainsKey("/K") == true ||
            HasNonEmptyArray(optionalContent, "/OCGs");

        var visited = new HashSet<PdfObject>(ReferenceEqualityComparer.Instance);
        var imageCount = 0;
        var supportedImageCount = 0;
        var encodedImageBytes = 0L;
        var supportedEncodedImageBytes = 0L;
        var maximumSupportedImageLongEdgePixels = 0;
        var sampledOriginalImageBytes = 0L;
        var sampledBalancedImageBytes = 0L;
        var sampledStrongImageBytes = 0L;

        // Only a small evenly-spaced page selection is encoded.
        var samplePageCount = Math.Min(5, document.PageCount);
        var sampledPageNumbers = Enumerable.Range(0, samplePageCount)
            .Select(index => (int)Math.Round(
                index * (document.PageCount - 1d) /
                Math.Max(1, samplePageCount - 1)))
            .ToHashSet();
        for (var pageIndex = 0; pageIndex < document.PageCount; pageIndex++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var page = (PdfDictionary)document.Pages[pageIndex];
            var resources = ResolveDictionary(page.Elements["/Resources"]);
            if (resources != null)
            {
                AnalyzeImageResources(
                    resources,
                    visited,
                    ref imageCount,
                    ref supportedImageCount,
                    ref encodedImageBytes,
                    ref supportedEncodedImageBytes,
                    ref maximumSupportedImageLongEdgePixels,
                    sampledPageNumbers.Contains(pageIndex),
                    ref sampledOriginalImageBytes,
                    ref sampledBalancedImageBytes,
                    ref sampledStrongImageBytes,
                    cancellationToken);
            }
        }

        // The Balanced and Strong estimates scale all supported image bytes by the ratio measured
        // on sampled pages. Example: 4,000,000 supported bytes with samples shrinking from 500,000
        // to 190,000 give 1,520,000; with no samples, fixed ratios of 0.38 and 0.14 are used.
        var estimatedBalancedSupportedImageBytes = sampledOriginalImageBytes > 0
            ? (long)Math.Ceiling(supportedEncodedImageBytes * sampledBalancedImageBytes / (double)sampledOriginalImageBytes)
            : (long)Math.Ceiling(supportedEncodedImageBytes * 0.38d);
        var estimatedStrongSupportedImageBytes = sampledOriginalImageBytes > 0
            ? (long)Math.Ceiling(supportedEncodedImageBytes * sampledStrongImageBytes / (double)sampledOriginalImageBytes)
            : (long)Math.Ceiling(supportedEncodedImageBytes * 0.14d);

        return new CompressionDocumentFeatures(
            document.PageCount,
            hasDigitalSignature,
            hasDigitalSignature || hasPageAnnotations || hasAcroForm || hasOutlines || hasEmbeddedFiles ||
            hasStructureThatRequiresPreservation,
            imageCount,
            supportedImageCount,
            imageCount - supportedImageCount,
            encodedImageBytes,
            supportedEncodedImageBytes,
            maximumSupportedImageLongEdgePixels,
            estimatedBalancedSupportedImageBytes,
            estimatedStrongSupportedImageBytes);
    }

    /// <summary>
    /// Counts images reachable from a resource dictionary, recursing into form XObjects, and on
    /// sampled pages test-encodes supported images at both fixed settings. Counters are passed by
    /// reference so one walk accumulates the document totals; an image already seen on an earlier
    /// page is skipped even if the current page is sampled.
    /// </summary>
    private static void AnalyzeImageResources(
        PdfDictionary resources,
        ISet<PdfObject> visited,
        ref int imageCount,
        ref int supportedImageCount,
        ref long encodedImageBytes,
        ref long supportedEncodedImageBytes,
        ref int maximumSupportedImageLongEdgePixels,
        bool sampleImageCompression,
        ref long sampledOriginalImageBytes,
        ref long sampledBalancedImageBytes,
        ref long sampledStrongImageBytes,
        CancellationToken cancellationToken)
    {
        var xObjects = ResolveDictionary(resources.Elements["/XObject"]);
        if (xObjects == null) return;

        foreach (var entry in xObjects.Elements.Values)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var xObject = ResolveDictionary(entry);
            if (xObject == null || !visited.Add(xObject)) continue;

            var subtype = ResolveName(xObject.Elements["/Subtype"]);
            if (subtype == "/Form")
            {
                var nested = ResolveDictionary(xObject.Elements["/Resources"]);
                if (nested != null)
                {
                    AnalyzeImageResources(
                        nested,
                        visited,
                        ref imageCount,
                        ref supportedImageCount,
                        ref encodedImageBytes,
                        ref supportedEncodedImageBytes,
                        ref maximumSupportedImageLongEdgePixels,
                        sampleImageCompression,
                        ref sampledOriginalImageBytes,
                        ref sampledBalancedImageBytes,
                        ref sampledStrongImageBytes,
                        cancellationToken);
                }

                continue;
            }

            if (subtype != "/Image") continue;
            imageCount++;
            // An image without a stream is counted with zero bytes.
            var streamLength = xObject.Stream?.Length ?? 0;
            encodedImageBytes += streamLength;
            if (IsSafelyReencodableJpeg(xObject))
            {
                supportedImageCount++;
                supportedEncodedImageBytes += streamLength;
                maximumSupportedImageLongEdgePixels = Math.Max(
                    maximumSupportedImageLongEdgePixels,
                    Math.Max(xObject.Elements.GetInteger("/Width"), xObject.Elements.GetInteger("/Height")));
                if (sampleImageCompression && streamLength > 0)
                {
                    try
                    {
                        var balanced = EncodePdfImageAsJpeg(
                            xObject,
                            BalancedImageJpegQuality,
                            BalancedImageMaximumLongEdgePixels);
                        var strong = EncodePdfImageAsJpeg(
                            xObject,
                            StrongImageJpegQuality,
                            StrongImageMaximumLongEdgePixels);
                        sampledOriginalImageBytes += streamLength;
                        // Each sampled size is capped at the original, matching
                        // RecompressImageResources, which keeps the original when re-encoding does
                        // not shrink it.
                        sampledBalancedImageBytes += Math.Min((long)streamLength, balanced.Bytes.Length);
                        sampledStrongImageBytes += Math.Min((long)streamLength, strong.Bytes.Length);
                    }
                    catch
                    {
                        // A corrupt or unsupported image still counts in the generic paths,
                        // but must not prevent render/structural comparison of valid pages.
                    }
                }
            }
        }
    }

    /// <summary>
    /// Accepts only DeviceRGB images without masks, decode arrays or decode parameters whose single
    /// filter is DCTDecode, or FlateDecode when the stream decodes to exactly width × height × 3
    /// bytes at 8 bits per component; a 100 × 50 image must unpack to 15,000 bytes.
    /// </summary>
    private static bool IsSafelyReencodableJpeg(PdfDictionary image)
    {
        if (ResolveName(image.Elements["/Subtype"]) != "/Image" ||
            image.Stream == null ||
            ResolveName(image.Elements["/ColorSpace"]) != "/DeviceRGB" ||
            image.Elements.ContainsKey("/SMask") ||
            image.Elements.ContainsKey("/Mask") ||
            image.Elements.ContainsKey("/ImageMask") ||
            image.Elements.ContainsKey("/Decode") ||
            image.Elements.ContainsKey("/DecodeParms")) return false;

        var filter = ResolveSingleFilterName(image.Elements["/Filter"]);
        if (filter == "/DCTDecode") return true;
        if (filter != "/FlateDecode" || image.Elements.GetInteger("/BitsPerComponent") != 8) return false;

        // Only accept a simple (no predictor/alpha/profile state), exact 8-bit RGB Flate bitmap.
        try
        {
            var width = image.Elements.GetInteger("/Width");
            var height = image.Elements.GetInteger("/Height");
            return width > 0 &&
                   height > 0 &&
                   image.Stream.UnfilteredValue.Length == (long)width * height * 3;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Decodes, shrinks to the long-edge limit when one is set, and encodes at the given quality,
    /// returning the actual pixel size for the rewritten dictionary.
    /// </summary>
    private static EncodedPdfImage EncodePdfImageAsJpeg(
        PdfDictionary image,
        int jpegQuality,
        int maximumLongEdgePixels)
    {
        var decoded = DecodePdfImage(image);
        var scaled = maximumLongEdgePixels > 0 ? ScaleBitmapToLongEdge(decoded, maximumLongEdgePixels) : decoded;
        return new EncodedPdfImage(EncodeBitmapAsJpeg(scaled, jpegQuality), scaled.PixelWidth, scaled.PixelHeight);
    }

    private static EncodedPdfImage EncodePdfImageAsJpegToBudget(
        PdfDictionary image,
        int maximumLongEdgePixels,
        long targetBytes)
    {
        var decoded = DecodePdfImage(image);
        // A zero limit means the image's own long edge is used as the ceiling.
        var longEdge = maximumLongEdgePixels > 0 ? maximumLongEdgePixels : Math.Max(decoded.PixelWidth, decoded.PixelHeight);
        var bytes = EncodeBitmapAsJpegToBudget(decoded, longEdge, targetBytes);
        return new EncodedPdfImage(bytes.Bytes, bytes.Width, bytes.Height);
    }

    /// <summary>
    /// DCT streams are decoded from their stored bytes; Flate streams are decompressed and wrapped
    /// as Rgb24 with a stride of width × 3. The length check repeats the eligibility rule so a
    /// mismatched buffer throws instead of being misread.
    /// </summary>
    private static BitmapSource DecodePdfImage(PdfDictionary image)
    {
        if (ResolveSingleFilterName(image.Elements["/Filter"]) == "/DCTDecode")
        {
            return DecodeBitmap(image.Stream!.Value);
        }

        var width = image.Elements.GetInteger("/Width");
        var height = image.Elements.GetInteger("/Height");
        var pixels = image.Stream!.UnfilteredValue;
        if (width <= 0 || height <= 0 || pixels.Length != (long)width * height * 3)
        {
            throw new InvalidDataException("The Flate image buffer does not match its declared RGB dimensions.");
        }

        var bitmap = BitmapSource.Create(
            width,
            height,
            96d,
            96d,
            PixelFormats.Rgb24,
            null,
            pixels,
            width * 3);
        // Freezing makes the bitmap usable from any thread, which matters because candidate
        // writing runs under Task.Run.
        if (bitmap.CanFreeze) bitmap.Freeze();
        return bitmap;
    }

    /// <summary>
    /// True only when the entry resolves to a non-empty dictionary or array.
    /// </summary>
    private static bool HasLiveDictionaryEntry(PdfDictionary owner, string key)
    {
        var value = ResolveObject(owner.Elements[key]);
        return value is PdfDictionary dictionary ? dictionary.Elements.Count > 0 :
            value is PdfArray array ? array.Elements.Count > 0 :
            false;
    }

    private static bool HasNonEmptyArray(PdfDictionary? owner, string key)
        => ResolveArray(owner?.Elements[key])?.Elements is { Count: > 0 };

    /// <summary>
    /// Embedded files count when the name tree has a non-empty name array or non-empty kids.
    /// </summary>
    private static bool HasEmbeddedFileNames(PdfDictionary catalog)
    {
        var names = ResolveDictionary(catalog.Elements["/Names"]);
        var tree = ResolveDictionary(names?.Elements["/EmbeddedFiles"]);
        if (tree == null) return false;
        var namedEntries = ResolveArray(tree.Elements["/Names"]);
        return namedEntries?.Elements is { Count: > 0 } || HasLiveDictionaryEntry(tree, "/Kids");
    }

    /// <summary>
    /// A field is a signature when its field type is /Sig or its value dictionary has type /Sig;
    /// child fields are searched depth first.
    /// </summary>
    private static bool ContainsSignatureField(PdfArray fields, ISet<PdfObject> visited)
    {
        foreach (var item in fields.Elements)
        {
            var field = ResolveDictionary(item);
            if (field == null || !visited.Add(field)) continue;
            if (ResolveName(field.Elements["/FT"]) == "/Sig" ||
                ResolveName(ResolveDictionary(field.Elements["/V"])?.Elements["/Type"]) == "/Sig")
            {
                return true;
            }

            var kids = ResolveArray(field.Elements["/Kids"]);
            if (kids != null && ContainsSignatureField(kids, visited)) return true;
        }

        return false;
    }

    private static PdfObject? ResolveObject(PdfItem? item) => item switch
    {
        PdfReference reference => reference.Value,
        PdfObject obj => obj,
        _ => null
    };

    private static PdfDictionary? ResolveDictionary(PdfItem? item) => ResolveObject(item) as PdfDictionary;
    private static PdfArray? ResolveArray(PdfItem? item) => ResolveObject(item) as PdfArray ?? item as PdfArray;

    private static string? ResolveName(PdfItem? item)
    {
        var current = item;
        // Follows up to eight reference hops before giving up and returning null.
        for (var depth = 0; depth < 8 && current is PdfReference reference; depth++)
        {
            current = reference.Value;
        }

        return current switch
        {
            PdfName name => name.Value,
            PdfNameObject nameObject => nameObject.Value,
            _ => null
        };
    }

    /// <summary>
    /// Returns a filter chain's only name; chains of two or more give null, so such images are
    /// never treated as supported.
    /// </summary>
    private static string? ResolveSingleFilterName(PdfItem? item)
    {
        var name = ResolveName(item);
        if (name != null) return name;
        var filters = ResolveArray(item);
        if (filters?.Elements is not { Count: 1 }) return null;
        return ResolveName(filters.Elements[0]);
    }

    /// <summary>
    /// These exception types indicate an unreadable PDF and map to the corrupt-file message;
    /// anything else gets no specific reason.
    /// </summary>
    private static string? GetFailureReasonKey(Exception exception) => exception is
        InvalidCastException or InvalidDataException or PdfReaderException
        ? "Validation.Pdf.Corrupt"
        : null;

    /// <summary>
    /// Reads up to five evenly spaced pages with PdfPig and reports text once 24 letters are found.
    /// The first value is false when the document could not be read, which makes
    /// TextAnalysisSucceeded false for plan building; cancellation still propagates.
    /// </summary>
    internal static (bool Analyzed, bool HasText) AnalyzeSelectableText(
        string path,
        CancellationToken cancellationToken)
    {
        try
        {
            using var document = UglyToad.PdfPig.PdfDocument.Open(path);
            var characters = 0;
            var pageCount = Math.Max(1, document.NumberOfPages);
            var sampledPages = Enumerable.Range(0, Math.Min(5, pageCount))
                .Select(index => 1 + (int)Math.Round(index * (pageCount - 1d) / Math.Max(1, Math.Min(5, pageCount) - 1)))
                .Distinct()
                .ToArray();
            foreach (var pageNumber in sampledPages)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var page = document.GetPage(pageNumber);
                characters += page.Letters.Count;
                if (characters >= 24) return (true, true);
            }

            return (true, false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            return (false, false);
        }
    }

    /// <summary>
    /// Accepts a candidate when the source has fewer than 24 non-whitespace characters on its
    /// sample pages, or when the candidate keeps at least 80 percent of that count and every
    /// distinct non-ASCII character of the source. Example: 1,000 source characters require 800.
    /// Read errors count as not equivalent.
    /// </summary>
    private static bool HasEquivalentSelectableText(
        string sourcePath,
        string candidatePath,
        CancellationToken cancellationToken)
    {
        try
        {
            var sourceText = ExtractComparableText(sourcePath, cancellationToken);
            if (sourceText.Length < 24) return true;
            var candidateText = ExtractComparableText(candidatePath, cancellationToken);
            if (candidateText.Length < sourceText.Length * 0.8d) return false;

            // Require the meaningful non-ASCII text already present in the source to survive.
            return sourceText.Where(character => character > 127)
                .Distinct()
                .All(candidateText.Contains);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            return false;
        }
    }

    private static string ExtractComparableText(string path, CancellationToken cancellationToken)
    {
        using var document = UglyToad.PdfPig.PdfDocument.Open(path);
        var pageCount = Math.Max(1, document.NumberOfPages);
        // Samples the same 1-based page numbers in source and candidate, since a raster candidate
        // has the same page count; with 9 pages they are 1, 3, 5, 7 and 9.
        var pageNumbers = Enumerable.Range(0, Math.Min(5, pageCount))
            .Select(index => 1 + (int)Math.Round(index * (pageCount - 1d) / Math.Max(1, Math.Min(5, pageCount) - 1)))
            .Distinct();
        var builder = new List<char>();
        foreach (var pageNumber in pageNumbers)
        {
            cancellationToken.ThrowIfCancellationRequested();
            builder.AddRange(document.GetPage(pageNumber).Text.Where(character => !char.IsWhiteSpace(character)));
        }

        return new string(builder.ToArray());
    }

    /// <summary>
    /// Only TargetSize uses the ratio; the fixed modes ignore it.
    /// </summary>
    internal static double GetRasterTargetDpi(PdfCompressionMode mode, double targetRatio = 0.5d)
    {
        return mode switch
        {
            PdfCompressionMode.SafeOptimize => 180d,
            PdfCompressionMode.Balanced => 128d,
            PdfCompressionMode.Strong => 96d,
            PdfCompressionMode.TargetSize => Math.Clamp(targetRatio, 0.05d, 0.95d) switch
            {
                >= 0.8d => 360d,
                >= 0.65d => 320d,
                >= 0.5d => 288d,
                >= 0.35d => 240d,
                >= 0.2d => 192d,
                _ => 144d
            },
            _ => 128d
        };
    }

    /// <summary>
    /// Converts the rotated page size from points to pixels at the given DPI, clamped to 72 to 360,
    /// then scales down uniformly to stay within 8,192 pixels per side and 16,000,000 pixels in
    /// total. Example: an A4 page of 595 × 842 points at 288 DPI is 2380 × 3368 and unchanged; a
    /// 2000 × 2000 point page gives 8000 × 8000, and the area limit halves it to 4000 × 4000.
    /// </summary>
    internal static PdfRenderSize CreateRasterRenderSize(PdfPage page, double targetDpi)
    {
        ArgumentNullException.ThrowIfNull(page);

        var geometry = GetRasterPageGeometry(page);
        var pageWidth = geometry.WidthPoints;
        var pageHeight = geometry.HeightPoints;
        var safeDpi = Math.Clamp(targetDpi, PointsPerInch, 360d);
        var unconstrainedWidth = pageWidth / PointsPerInch * safeDpi;
        var unconstrainedHeight = pageHeight / PointsPerInch * safeDpi;
        var dimensionScale = Math.Min(1d, MaximumRasterDimension / Math.Max(unconstrainedWidth, unconstrainedHeight));
        var areaScale = Math.Min(1d, Math.Sqrt(MaximumRasterPixelsPerPage / Math.Max(1d, unconstrainedWidth * unconstrainedHeight)));
        var scale = Math.Min(dimensionScale, areaScale);
        return new PdfRenderSize(
            Math.Max(1, (int)Math.Floor(unconstrainedWidth * scale)),
            Math.Max(1, (int)Math.Floor(unconstrainedHeight * scale)));
    }

    private static RasterPageGeometry GetRasterPageGeometry(PdfPage page)
    {
        var width = Math.Max(1d, page.Width.Point);
        var height = Math.Max(1d, page.Height.Point);
        // Normalizes any rotation, including negative values, into 0 to 359; −90 becomes 270, and
        // quarter turns swap width and height.
        var rotation = ((page.Rotate % 360) + 360) % 360;
        return rotation is 90 or 270
            ? new RasterPageGeometry(height, width)
            : new RasterPageGeometry(width, height);
    }

    private readonly record struct RasterPageGeometry(double WidthPoints, double HeightPoints);

    private static byte[] EncodePngAsJpeg(byte[] imageBytes, int jpegQuality)
        => EncodeBitmapAsJpeg(DecodeBitmap(imageBytes), jpegQuality);

    private static byte[] EncodePngAsJpegToBudget(byte[] imageBytes, int maximumLongEdgePixels, long targetBytes)
        => EncodeBitmapAsJpegToBudget(DecodeBitmap(imageBytes), maximumLongEdgePixels, targetBytes).Bytes;

    private readonly record struct EncodedPdfImage(byte[] Bytes, int Width, int Height);

    /// <summary>
    /// Picks the best JPEG under a byte budget with few encodes. It starts at the long-edge cap,
    /// never below 720 pixels unless the image is smaller. If quality 40 already exceeds the
    /// budget, the image is shrunk by the square root of the size ratio and retried, then shrunk
    /// once more; otherwise quality is interpolated between 40 and 95, with one step up or down.
    /// The result can still exceed the budget when quality 40 at 720 pixels is too large.
    /// </summary>
    private static EncodedPdfImage EncodeBitmapAsJpegToBudget(
        BitmapSource source,
        int maximumLongEdgePixels,
        long targetBytes)
    {
        var longEdge = Math.Min(Math.Max(source.PixelWidth, source.PixelHeight), Math.Max(720, maximumLongEdgePixels));
        var bitmap = ScaleBitmapToLongEdge(source, longEdge);
        var lowestQuality = EncodeBitmapAsJpeg(bitmap, 40);
        if (lowestQuality.Length > targetBytes)
        {
            // Size scales roughly with pixel area, so the edge shrinks by the square root of the
            // ratio with a 7 percent margin. Example: 400,000 bytes against 100,000 gives √0.25 ×
            // 0.93 = 0.465, turning a 2000-pixel edge into 930.
            var scaleFactor = Math.Sqrt(targetBytes / (double)Math.Max(1L, lowestQuality.Length)) * 0.93d;
            var constrainedLongEdge = Math.Max(720, (int)Math.Floor(longEdge * scaleFactor));
            var constrainedBitmap = ScaleBitmapToLongEdge(source, constrainedLongEdge);
            var constrainedLowest = EncodeBitmapAsJpeg(constrainedBitmap, 40);
            if (constrainedLowest.Length <= targetBytes)
            {
                var constrainedBest = EncodeBitmapAsJpeg(constrainedBitmap, 82);
                if (constrainedBest.Length <= targetBytes)
                {
                    return new EncodedPdfImage(constrainedBest, constrainedBitmap.PixelWidth, constrainedBitmap.PixelHeight);
                }
                // Linear interpolation between qualities 40 and 82 by where the budget lies
                // between their sizes, kept at 81 or below since 82 did not fit; if that also
                // overshoots, the quality-40 encoding is returned.
                var constrainedQuality = Math.Clamp(
                    40 + (int)Math.Floor(42d * (targetBytes - constrainedLowest.Length) /
                                         Math.Max(1d, constrainedBest.Length - (double)constrainedLowest.Length)),
                    40,
                    81);
                var constrainedCandidate = EncodeBitmapAsJpeg(constrainedBitmap, constrainedQuality);
                return new EncodedPdfImage(constrainedCandidate.Length <= targetBytes ? constrainedCandidate : constrainedLowest, constrainedBitmap.PixelWidth, constrainedBitmap.PixelHeight);
            }

            var furtherScaleFactor = Math.Sqrt(targetBytes / (double)Math.Max(1L, constrainedLowest.Length)) * 0.96d;
            var furtherLongEdge = Math.Max(720, (int)Math.Floor(constrainedLongEdge * furtherScaleFactor));
            var furtherBitmap = ScaleBitmapToLongEdge(source, furtherLongEdge);
            var furtherLowest = EncodeBitmapAsJpeg(furtherBitmap, 40);
            // The second shrink is kept only when it is actually smaller than the first.
            if (furtherLowest.Length >= constrainedLowest.Length) return new EncodedPdfImage(constrainedLowest, constrainedBitmap.PixelWidth, constrainedBitmap.PixelHeight);
            return new EncodedPdfImage(furtherLowest, furtherBitmap.PixelWidth, furtherBitmap.PixelHeight);
        }
        var highestQuality = EncodeBitmapAsJpeg(bitmap, 95);
        if (highestQuality.Length <= targetBytes) return new EncodedPdfImage(highestQuality, bitmap.PixelWidth, bitmap.PixelHeight);

        var interpolation = (targetBytes - lowestQuality.Length) /
                            (double)Math.Max(1L, highestQuality.Length - (long)lowestQuality.Length);
        // Example: quality 40 at 60,000, quality 95 at 160,000 and a 100,000 budget give 40 + 0.4
        // × 55 = 62.
        var chosenQuality = Math.Clamp((int)Math.Round(40d + interpolation * 55d), 41, 94);
        var candidate = EncodeBitmapAsJpeg(bitmap, chosenQuality);
        if (candidate.Length <= targetBytes)
        {
            // A fitting result below 96 percent of the budget gets one higher-quality attempt.
            // Continuing the example: 95,000 bytes at 62 gives 62 + round(33 × 5,000 / 65,000) =
            // 65, kept only if it still fits.
            if (candidate.Length < targetBytes * 0.96d && chosenQuality < 94)
            {
                var refinedQuality = Math.Clamp(
                    chosenQuality + (int)Math.Round((95d - chosenQuality) * (targetBytes - candidate.Length) /
                                                    Math.Max(1L, highestQuality.Length - (long)candidate.Length)),
                    chosenQuality + 1,
                    94);
                var refined = EncodeBitmapAsJpeg(bitmap, refinedQuality);
                return new EncodedPdfImage(refined.Length <= targetBytes ? refined : candidate, bitmap.PixelWidth, bitmap.PixelHeight);
            }
            return new EncodedPdfImage(candidate, bitmap.PixelWidth, bitmap.PixelHeight);
        }

        // After an overshoot, quality is interpolated downward between 40 and the failed quality,
        // and quality 40 is the last resort.
        var lowerQuality = Math.Clamp(
            40 + (int)Math.Floor((chosenQuality - 40d) * (targetBytes - lowestQuality.Length) /
                                 Math.Max(1L, candidate.Length - (long)lowestQuality.Length)),
            40,
            chosenQuality - 1);
        var fallback = EncodeBitmapAsJpeg(bitmap, lowerQuality);
        return new EncodedPdfImage(fallback.Length <= targetBytes ? fallback : lowestQuality, bitmap.PixelWidth, bitmap.PixelHeight);
    }

    private static BitmapSource DecodeBitmap(byte[] imageBytes)
    {
        using var stream = new MemoryStream(imageBytes);
        // Loading on create with OnLoad lets the stream be disposed right after; only the first
        // frame is used.
        var decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
        var frame = decoder.Frames[0];
        if (frame.CanFreeze)
        {
            frame.Freeze();
        }

        return frame;
    }

    private static BitmapSource ScaleBitmapToLongEdge(BitmapSource source, int maximumLongEdgePixels)
    {
        var currentLongEdge = Math.Max(source.PixelWidth, source.PixelHeight);
        // Never enlarges. Example: 3000 × 2000 capped at 1680 scales by 0.56 to 1680 × 1120.
        if (currentLongEdge <= maximumLongEdgePixels) return source;

        var scale = maximumLongEdgePixels / (double)currentLongEdge;
        var scaled = new TransformedBitmap(source, new ScaleTransform(scale, scale));
        if (scaled.CanFreeze) scaled.Freeze();
        return scaled;
    }

    private static byte[] EncodeBitmapAsJpeg(BitmapSource bitmap, int jpegQuality)
    {
        var encoder = new JpegBitmapEncoder
        {
            QualityLevel = Math.Clamp(jpegQuality, 1, 100)
        };

        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var output = new MemoryStream();
        encoder.Save(output);
        return output.ToArray();
    }

    private static void DeleteFiles(IEnumerable<string> paths)
    {
        // The paths are materialized first so lazy queries are enumerated once and missing files
        // are skipped.
        foreach (var path in paths.ToArray())
        {
            if (!File.Exists(path)) continue;
            try
            {
                TemporaryOutputFile.DeleteQuietly(path);
            }
            catch (IOException)
            {
                // Best-effort cleanup must not hide the original compression error.
            }
            catch (UnauthorizedAccessException)
            {
                // Best-effort cleanup must not hide the original compression error.
            }
        }
    }

    /// <summary>
    /// Draws each text run invisibly at its original position, with a font size of 82 percent of
    /// the run height clamped to 1.4 to 72 points, and stretches it horizontally so its measured
    /// width matches the run width within 0.2 to 8 times. Each run's transforms are saved and
    /// restored so they do not accumulate.
    /// </summary>
    private static void DrawSelectableTextLayer(
        XGraphics graphics,
        IReadOnlyList<SelectableTextRun> runs,
        XBrush brush,
        double pageHeight)
    {
        foreach (var run in runs)
        {
            if (string.IsNullOrWhiteSpace(run.Text) || run.Width <= 0 || run.Height <= 0) continue;
            var fontSize = Math.Clamp(run.Height * 0.82d, 1.4d, PointsPerInch);
            var font = new XFont("Arial", fontSize, XFontStyleEx.Regular);
            var measured = graphics.MeasureString(run.Text, font);
            if (measured.Width <= 0) continue;

            // The baseline sits 84 percent of the run height below its top, kept at least one font
            // size from the top and not below the page bottom.
            var measuredY = Math.Clamp(run.Top + run.Height * 0.84d, fontSize, pageHeight);
            var horizontalScale = Math.Clamp(run.Width / measured.Width, 0.2d, 8d);
            var state = graphics.Save();
            graphics.TranslateTransform(run.X, measuredY);
            graphics.ScaleTransform(horizontalScale, 1d);
            graphics.DrawString(run.Text, font, brush, new XPoint(0, 0));
            graphics.Restore(state);
        }
    }

    /// <summary>
    /// A candidate recipe; the defaults describe the structural plan. Raster plans keep text only
    /// when asked, and image plans always report kept text because they leave page content
    /// untouched, clamping quality to 40 to 95 and the long-edge cap to zero or more.
    /// </summary>
    private sealed record CompressionCandidatePlan(
        PdfCompressionMode Mode,
        CompressionCandidateKind Kind = CompressionCandidateKind.Structural,
        int JpegQuality = 0,
        double TargetDpi = 0,
        bool PreservesSelectableText = true,
        double TargetBudgetFactor = 1d,
        int MaximumImageLongEdgePixels = 0)
    {
        public static CompressionCandidatePlan Raster(
            PdfCompressionMode mode,
            int jpegQuality,
            double targetDpi,
            bool PreservesSelectableText = false)
            => new(mode, CompressionCandidateKind.Raster, jpegQuality, targetDpi, PreservesSelectableText);

        public static CompressionCandidatePlan Images(
            PdfCompressionMode mode,
            int jpegQuality,
            int maximumLongEdgePixels = 0,
            double targetBudgetFactor = 1d) => new(
            mode,
            CompressionCandidateKind.ImageObjects,
            Math.Clamp(jpegQuality, 40, 95),
            0,
            true,
            targetBudgetFactor,
            Math.Max(0, maximumLongEdgePixels));
    }

    private enum CompressionCandidateKind
    {
        Structural,
        ImageObjects,
        Raster
    }

    private sealed record SelectableTextRun(string Text, double X, double Top, double Width, double Height);

    /// <summary>
    /// Reads word boxes from the source with PdfPig and converts them into runs in output-page
    /// coordinates, caching each page's runs. Empty holds no document and returns no runs; read
    /// failures are rethrown with a fixed message so callers treat them as a failed candidate.
    /// </summary>
    private sealed class ExistingSelectableTextGeometry : IDisposable
    {
        public static ExistingSelectableTextGeometry Empty { get; } = new(null);

        private readonly UglyToad.PdfPig.PdfDocument? document;
        private readonly Dictionary<int, IReadOnlyList<SelectableTextRun>> cache = [];

        private ExistingSelectableTextGeometry(UglyToad.PdfPig.PdfDocument? document)
        {
            this.document = document;
        }

        public static ExistingSelectableTextGeometry Open(string sourcePath)
        {
            try
            {
                return new ExistingSelectableTextGeometry(
                    UglyToad.PdfPig.PdfDocument.Open(sourcePath));
            }
            catch (Exception exception)
            {
                throw new InvalidOperationException(
                    "Selectable text geometry could not be read.",
                    exception);
            }
        }

        public IReadOnlyList<SelectableTextRun> GetRuns(
            int pageNumber,
            double outputPageWidth,
            double outputPageHeight)
        {
            if (document == null) return [];
            if (cache.TryGetValue(pageNumber, out var cached)) return cached;
            try
            {
                var page = document.GetPage(pageNumber);
                var scaleX = outputPageWidth / Math.Max(1d, page.Width);
                var scaleY = outputPageHeight / Math.Max(1d, page.Height);
                // Word boxes are used first; pages where words cannot be built fall back to single
                // letters so some text still survives.
                var words = page.GetWords()
                    .Where(word => !string.IsNullOrWhiteSpace(word.Text))
                    .Select(word => ToRun(
                        word.Text,
                        word.BoundingBox.Left,
                        word.BoundingBox.Top,
                        word.BoundingBox.Width,
                        word.BoundingBox.Height,
                        scaleX,
                        outputPageHeight,
                        scaleY))
                    .Where(run => run.Width > 0 && run.Height > 0)
                    .ToArray();
                if (words.Length == 0)
                {
                    words = page.Letters
                        .Where(letter => !string.IsNullOrWhiteSpace(letter.Value))
                        .Select(letter => ToRun(
                            letter.Value,
                            letter.GlyphRectangle.Left,
                            letter.GlyphRectangle.Top,
                            letter.GlyphRectangle.Width,
                            letter.GlyphRectangle.Height,
                            scaleX,
                            outputPageHeight,
                            scaleY))
                        .Where(run => run.Width > 0 && run.Height > 0)
                        .ToArray();
                }

                cache[pageNumber] = words;
                return words;
            }
            catch (Exception exception)
            {
                throw new InvalidOperationException(
                    "Selectable text geometry could not be reconstructed.",
                    exception);
            }
        }

        /// <summary>
        /// PdfPig measures from the bottom of the page, so the top edge is flipped: on an 842-point
        /// page at scale 1, a top of 800 becomes 42 from the top. Values are clamped onto the page
        /// and negative sizes become 0.
        /// </summary>
        private static SelectableTextRun ToRun(
            string text,
            double left,
            double top,
            double width,
            double height,
            double scaleX,
            double outputPageHeight,
            double scaleY)
            => new(
                text,
                left * scaleX,
                Math.Clamp(outputPageHeight - (top * scaleY), 0d, outputPageHeight),
                Math.Max(0d, width * scaleX),
                Math.Max(0d, height * scaleY));

        public void Dispose()
        {
            // The shared Empty instance is skipped so disposing one reference does not affect
            // other users.
            if (!ReferenceEquals(this, Empty))
            {
                document?.Dispose();
            }
        }
    }

    private sealed record CompressedCandidate(
        string Path,
        long Size,
        PdfCompressionMode Mode,
        bool PreservesSelectableText,
        CompressionCandidateKind Kind,
        double TargetBudgetFactor,
        int JpegQuality);

    /// <summary>
    /// Whether the Balanced raster is projected to pay off, plus the sampled page JPEGs keyed by
    /// zero-based page index for reuse by the write.
    /// </summary>
    private sealed record BalancedRasterSample(
        bool ShouldRasterize,
        Dictionary<int, byte[]> EncodedPages);
}
