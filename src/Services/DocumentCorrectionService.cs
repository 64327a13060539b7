/*
 * Turns photographed or scanned pages, from image files or rendered PDF pages, into corrected page
 * images. For each source page it finds the page boundary, removes perspective, applies the
 * override's quarter turns, and may split facing pages into leaves. Each leaf then goes through a
 * model dewarp with classical rectifier fallbacks, an appearance pass, confidence scoring and
 * warning keys. Previews work on one downscaled page and can hand back an early model-free frame.
 * Batch processing validates and plans every input, holds an engine lease, encodes each output
 * page to PNG and passes them all to the PDF writer. Every helper that returns a Mat hands
 * ownership to its caller, which disposes it in a using or finally block.
 */
using System.Diagnostics.CodeAnalysis;
using OpenCvSharp;
using BraroFen.Models;

namespace BraroFen.Services;

/// <summary>
/// Besides the constructor-set collaborators in its readonly fields, the class keeps no state, so
/// each call works only with its own locals and the lease it acquires.
/// </summary>
public sealed class DocumentCorrectionService : IDocumentCorrectionService, IProgressiveDocumentCorrectionPreviewService
{
    /// <summary>
    /// Lower and upper bounds checked against DocumentCorrectionPreviewRequest.MaximumDimension.
    /// The upper bound is also the fit box LoadSinglePageAsync uses when rendering a PDF page for
    /// preview.
    /// </summary>
    private const int MaximumPreviewDimension = 4000;
    private const int MinimumPreviewDimension = 256;
    /// <summary>
    /// Pixel caps applied by LimitProcessingPixels before any page is processed in batch mode. PDF
    /// renders use the lower cap: a page filling the full 7000 by 7000 render box is 49,000,000
    /// pixels, just under it, while decoded image frames may reach 150,000,000.
    /// </summary>
    private const long MaximumPdfProcessingPixelCount = 50_000_000;
    private const long MaximumImageProcessingPixelCount = 150_000_000;
    private readonly IDocumentCorrectionEnginePackageService enginePackageService;
    private readonly IDocumentDewarpEngineFactory dewarpEngineFactory;
    private readonly IDocumentCorrectionPdfWriter outputWriter;
    private readonly IPdfFileValidationService pdfValidationService;
    private readonly IPdfRenderSessionFactory pdfRenderSessionFactory;
    private readonly IAppLogger logger;
    /// <summary>
    /// Optional gate; when null, no throttling happens. Only ProcessAsync enters it, so previews
    /// are never gated here.
    /// </summary>
    private readonly IProcessingConcurrencyGate? concurrencyGate;

    /// <summary>
    /// Only the engine package service is required and null throws ArgumentNullException. Every
    /// other collaborator falls back to a concrete default, and the logger falls back to a no-op
    /// instance.
    /// </summary>
    public DocumentCorrectionService(
        IDocumentCorrectionEnginePackageService enginePackageService,
        IDocumentDewarpEngineFactory? dewarpEngineFactory = null,
        IDocumentCorrectionPdfWriter? outputWriter = null,
        IPdfFileValidationService? pdfValidationService = null,
        IPdfRenderSessionFactory? pdfRenderSessionFactory = null,
        IAppLogger? logger = null,
        IProcessingConcurrencyGate? concurrencyGate = null)
    {
        this.enginePackageService = enginePackageService ?? throw new ArgumentNullException(nameof(enginePackageService));
        this.dewarpEngineFactory = dewarpEngineFactory ?? new OnnxUvDocEngineFactory();
        this.outputWriter = outputWriter ?? new DocumentCorrectionPdfWriter();
        this.pdfValidationService = pdfValidationService ?? new PdfFileValidationService();
        this.pdfRenderSessionFactory = pdfRenderSessionFactory ?? new WindowsPdfRenderSessionFactory();
        this.logger = logger ?? NullAppLogger.Instance;
        this.concurrencyGate = concurrencyGate;
    }

    /// <summary>
    /// One-shot preview: passes a null callback, so no early frame is built and only the final
    /// result is returned.
    /// </summary>
    public async Task<DocumentCorrectionPreviewResult> CreatePreviewAsync(
        DocumentCorrectionPreviewRequest request,
        IProgress<ProgressInfo>? progress = null,
        CancellationToken cancellationToken = default)
    {
        return await CreatePreviewCoreAsync(request, previewAvailable: null, progress, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Same as CreatePreviewAsync, but the callback first receives a frame built without the dewarp
    /// model, before the engine is created. A null callback throws.
    /// </summary>
    public async Task<DocumentCorrectionPreviewResult> CreateProgressivePreviewAsync(
        DocumentCorrectionPreviewRequest request,
        Func<DocumentCorrectionProgressivePreviewFrame, CancellationToken, Task> previewAvailable,
        IProgress<ProgressInfo>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(previewAvailable);
        return await CreatePreviewCoreAsync(request, previewAvailable, progress, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Shared preview pipeline. Validation errors from loading or from the lease propagate to the
    /// caller as exceptions, unlike ProcessAsync, which turns them into result objects.
    /// </summary>
    private async Task<DocumentCorrectionPreviewResult> CreatePreviewCoreAsync(
        DocumentCorrectionPreviewRequest request,
        Func<DocumentCorrectionProgressivePreviewFrame, CancellationToken, Task>? previewAvailable,
        IProgress<ProgressInfo>? progress,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Accepted range is inclusive: 256 and 4000 pass, 255 or 4001 throw
        // ArgumentOutOfRangeException.
        if (request.MaximumDimension is < MinimumPreviewDimension or > MaximumPreviewDimension)
        {
            throw new ArgumentOutOfRangeException(
                nameof(request),
                $"Preview dimension must be between {MinimumPreviewDimension} and {MaximumPreviewDimension} pixels.");
        }

        // A fresh id groups every progress report of this one preview call.
        var operationId = Guid.NewGuid();
        progress?.Report(new ProgressInfo(operationId, "Document correction preview", 0, "DocumentCorrection.Progress.Validating"));
        // The lease is held for the whole preview by await using and released after the result is
        // built or an exception escapes.
        await using var modelLease = await AcquireEngineLeaseAsync(cancellationToken).ConfigureAwait(false);

        using var source = await LoadSinglePageAsync(request.SourcePath, request.PageIndex, cancellationToken).ConfigureAwait(false);
        progress?.Report(new ProgressInfo(operationId, "Document correction preview", 18, "DocumentCorrection.Progress.FindingPage"));
        // Everything after this point, including the model dewarp, runs on the downscaled copy, so
        // the corrected preview is computed at preview resolution rather than full size.
        using var previewSource = ResizeToMaximum(source, request.MaximumDimension);
        var originalPng = DocumentImageDecoder.EncodePng(previewSource);
        // Without an override the preview uses zero quarter turns, Auto appearance, no manual
        // corners and automatic split detection.
        var pageOverride = request.PageOverride
            ?? new DocumentCorrectionPageOverride(0, DocumentCorrectionAppearance.Auto, null, DocumentCorrectionSplitMode.Auto);
        if (previewAvailable is not null)
        {
            // Built synchronously from boundary detection, splitting and appearance only, so it is
            // available before the model is created and run.
            var frame = CreateProgressivePreviewFrame(originalPng, previewSource, pageOverride, request.MaximumDimension, cancellationToken);
            await previewAvailable(frame, cancellationToken).ConfigureAwait(false);
            // Checked after the callback returns, so cancellation requested while the caller
            // handles the frame stops the preview before the model runs.
            cancellationToken.ThrowIfCancellationRequested();
        }

        // A new engine instance is created per preview and disposed when the method exits.
        using var engine = dewarpEngineFactory.Create(modelLease.ModelPath, modelLease.Version);
        // Auto is passed as the default appearance, so an override's own appearance wins unless it
        // is Auto too.
        var pages = await ProcessSourcePageAsync(
            engine,
            previewSource,
            request.SourcePath,
            request.PageIndex,
            pageOverride,
            DocumentCorrectionAppearance.Auto,
            outputPageIndex: 0,
            cancellationToken).ConfigureAwait(false);
        // The finally block disposes every processed page Mat even when combining or encoding
        // fails.
        try
        {
            progress?.Report(new ProgressInfo(operationId, "Document correction preview", 90, "DocumentCorrection.Progress.Cleaning"));
            // When the page was split into leaves, the leaves are stitched side by side into one
            // image before encoding.
            using var combined = CombineForPreview(pages.Select(page => page.Image).ToArray(), request.MaximumDimension);
            var correctedPng = DocumentImageDecoder.EncodePng(combined);
            // Merges per-leaf results into one; an empty page list throws InvalidDataException
            // there.
            var result = CombinePreviewPageResults(pages.Select(page => page.Result).ToArray());
            progress?.Report(new ProgressInfo(operationId, "Document correction preview", 100, "DocumentCorrection.Progress.Ready"));
            return new DocumentCorrectionPreviewResult(
                originalPng,
                correctedPng,
                result,
                engine.ModelVersion);
        }
        finally
        {
            DisposeProcessedPages(pages);
        }
    }

    /// <summary>
    /// Batch entry point. Every outcome, including cancellation, validation errors and unexpected
    /// exceptions, is returned as a DocumentCorrectionResult with the elapsed time rather than
    /// thrown.
    /// </summary>
    public async Task<DocumentCorrectionResult> ProcessAsync(
        DocumentCorrectionRequest request,
        IProgress<ProgressInfo>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Started before the gate wait, so reported time includes any wait for the concurrency
        // gate.
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        var operationId = Guid.NewGuid();
        try
        {
            // The registration stays alive until the try block ends, covering planning, processing
            // and writing. Cancellation while waiting surfaces as OperationCanceledException and
            // becomes UserCancelled below.
            using var registration = concurrencyGate is null
                ? null
                : await concurrencyGate.EnterAsync(cancellationToken).ConfigureAwait(false);
            progress?.Report(new ProgressInfo(operationId, "Document correction", 0, "DocumentCorrection.Progress.Validating"));
            // Request-level checks return a message key instead of throwing, and fail before any
            // file is opened.
            var validationError = ValidateRequest(request);
            if (validationError is not null)
            {
                return DocumentCorrectionResult.ValidationFailure(validationError, stopwatch.Elapsed);
            }

            // Checks each input exists and has a supported type, and counts pages; any problem
            // throws the private validation exception handled below.
            var sourcePlans = await CreateSourcePlansAsync(request, cancellationToken).ConfigureAwait(false);
            // A PDF with selectable text would lose that text when rasterized, so processing
            // requires AllowRasterizeSelectableTextPdf. The refusal happens before the model lease
            // is taken. FirstOrDefault stops at the first PDF found with text.
            if (sourcePlans
                    .Where(plan => plan.IsPdf)
                    .Select(plan => plan.Path)
                    .FirstOrDefault(path => PdfHasMeaningfulSelectableText(path, cancellationToken)) is not null
                && !request.AllowRasterizeSelectableTextPdf)
            {
                return DocumentCorrectionResult.ValidationFailure(
                    "DocumentCorrection.Validation.RasterizationConfirmationRequired",
                    stopwatch.Elapsed);
            }

            // Acquired only after validation and planning, so bad inputs fail without loading the
            // model.
            await using var modelLease = await AcquireEngineLeaseAsync(cancellationToken).ConfigureAwait(false);
            using var engine = dewarpEngineFactory.Create(modelLease.ModelPath, modelLease.Version);
            var encodedPages = new List<DocumentCorrectionEncodedPage>();
            var pageResults = new List<DocumentCorrectionPageResult>();
            // Math.Max keeps the divisor at least 1 so a zero page total cannot divide by zero.
            var totalSourcePages = Math.Max(1, sourcePlans.Sum(plan => plan.PageCount));
            var processedSourcePages = 0;
            // Maps page completion onto the 10 to 88 percent band. For example, after 3 of 4
            // source pages: 10 + 3/4 * 78 = 68.5 percent.
            void NotifySourcePageCompleted()
            {
                processedSourcePages++;
                var percentage = 10 + processedSourcePages / (double)totalSourcePages * 78;
                progress?.Report(new ProgressInfo(
                    operationId,
                    "Document correction",
                    percentage,
                    "DocumentCorrection.Progress.Cleaning"));
            }

            // Sources are processed one after another, so output pages follow input order and then
            // page order within each source.
            foreach (var plan in sourcePlans)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (plan.IsPdf)
                {
                    await ProcessPdfPlanAsync(
                        plan,
                        request,
                        engine,
                        encodedPages,
                        pageResults,
                        NotifySourcePageCompleted,
                        cancellationToken).ConfigureAwait(false);
                    continue;
                }

                // All frames of an image file are decoded up front and released in the finally
                // block once this source is done.
                var frames = DecodeImageFramesOrThrowValidation(plan.Path, cancellationToken);
                try
                {
                    for (var pageIndex = 0; pageIndex < frames.Count; pageIndex++)
                    {
                        await ProcessAndEncodeSourcePageAsync(
                            engine,
                            frames[pageIndex],
                            plan.Path,
                            pageIndex,
                            request,
                            MaximumImageProcessingPixelCount,
                            encodedPages,
                            pageResults,
                            cancellationToken).ConfigureAwait(false);
                        NotifySourcePageCompleted();
                    }
                }
                finally
                {
                    foreach (var frame in frames)
                    {
                        frame.Dispose();
                    }
                }
            }

            // The writer receives every encoded page at once, so all PNG bytes stay in memory
            // until this point.
            progress?.Report(new ProgressInfo(operationId, "Document correction", 90, "DocumentCorrection.Progress.WritingOutput"));
            var outputPaths = await outputWriter.WriteAsync(
                new DocumentCorrectionWriteRequest(
                    encodedPages,
                    request.OutputFolder,
                    request.OutputFileName,
                    request.OutputFormat,
                    request.CollisionBehavior,
                    request.InputPaths),
                cancellationToken).ConfigureAwait(false);
            progress?.Report(new ProgressInfo(operationId, "Document correction", 100, "DocumentCorrection.Progress.Ready"));
            stopwatch.Stop();
            // Success reports the running engine's model version, whereas the failure paths below
            // read the package version, or an empty string when no package is present.
            return DocumentCorrectionResult.Success(outputPaths, pageResults, stopwatch.Elapsed, engine.ModelVersion);
        }
        catch (OperationCanceledException)
        {
            stopwatch.Stop();
            return DocumentCorrectionResult.UserCancelled(stopwatch.Elapsed, enginePackageService.Package?.Version ?? string.Empty);
        }
        catch (DocumentCorrectionValidationException exception)
        {
            stopwatch.Stop();
            return DocumentCorrectionResult.ValidationFailure(exception.MessageKey, stopwatch.Elapsed, enginePackageService.Package?.Version ?? string.Empty);
        }
        catch (Exception exception)
        {
            stopwatch.Stop();
            var log = await logger.WriteAsync(
                AppLogLevel.Error,
                "Document correction failed.",
                null,
                new Dictionary<string, string>
                {
                    ["InputCount"] = request.InputPaths.Count.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    ["OutputFormat"] = request.OutputFormat.ToString(),
                    ["EngineVersion"] = enginePackageService.Package?.Version ?? string.Empty,
                    ["ExceptionType"] = exception.GetType().FullName ?? exception.GetType().Name
                }).ConfigureAwait(false);
            return DocumentCorrectionResult.UnexpectedError(log, stopwatch.Elapsed, enginePackageService.Package?.Version ?? string.Empty);
        }
    }

    /// <summary>
    /// Opens one render session per PDF and walks pages using the session's own page count. Each
    /// page is rendered to fit a 7000 by 7000 box, decoded, processed under the PDF pixel cap, and
    /// reported as complete.
    /// </summary>
    private async Task ProcessPdfPlanAsync(
        DocumentCorrectionSourcePlan plan,
        DocumentCorrectionRequest request,
        IDocumentDewarpEngine engine,
        List<DocumentCorrectionEncodedPage> encodedPages,
        List<DocumentCorrectionPageResult> pageResults,
        Action pageCompleted,
        CancellationToken cancellationToken)
    {
        await using var session = await pdfRenderSessionFactory.OpenAsync(plan.Path, cancellationToken).ConfigureAwait(false);
        for (var pageIndex = 0; pageIndex < session.PageCount; pageIndex++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var rendered = await session.RenderPageToFitAsync(
                pageIndex,
                new PdfRenderSize(7000, 7000),
                cancellationToken).ConfigureAwait(false);
            // The decoded page is disposed at the end of each loop iteration, so only one rendered
            // page is held at a time.
            using var source = DocumentImageDecoder.DecodeEncodedImage(rendered.ImageBytes);

            await ProcessAndEncodeSourcePageAsync(
                engine,
                source,
                plan.Path,
                pageIndex,
                request,
                MaximumPdfProcessingPixelCount,
                encodedPages,
                pageResults,
                cancellationToken).ConfigureAwait(false);
            // Progress advances only after all leaves of this page are encoded and recorded.
            pageCompleted();
        }
    }

    /// <summary>
    /// Processes one decoded source page and appends one encoded page and one result per leaf it
    /// produces. A facing-pages split therefore adds two entries for one source page.
    /// </summary>
    private async Task ProcessAndEncodeSourcePageAsync(
        IDocumentDewarpEngine engine,
        Mat source,
        string sourcePath,
        int sourcePageIndex,
        DocumentCorrectionRequest request,
        long maximumProcessingPixelCount,
        List<DocumentCorrectionEncodedPage> encodedPages,
        List<DocumentCorrectionPageResult> pageResults,
        CancellationToken cancellationToken)
    {
        // Always yields a new Mat, either a clone or a downscaled copy, so the caller keeps
        // ownership of source.
        using var limitedSource = LimitProcessingPixels(source, maximumProcessingPixelCount);
        // Looks up the override by normalized path and page index; without one, the request's
        // appearance applies with no rotation.
        var pageOverride = FindOverride(request, sourcePath, sourcePageIndex);
        var pages = await ProcessSourcePageAsync(
            engine,
            limitedSource,
            sourcePath,
            sourcePageIndex,
            pageOverride,
            request.Appearance,
            pageResults.Count,
            cancellationToken).ConfigureAwait(false);
        try
        {
            foreach (var page in pages)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var encodedImage = DocumentImageDecoder.EncodePng(page.Image);
                encodedPages.Add(new DocumentCorrectionEncodedPage(
                    encodedImage,
                    page.Image.Width,
                    page.Image.Height,
                    page.Result.SelectedAppearance));
                // OutputPageIndex is reassigned from the list count at insertion time, matching
                // the position of the encoded page added just before it.
                pageResults.Add(page.Result with { OutputPageIndex = pageResults.Count });
            }
        }
        finally
        {
            // Page Mats are no longer needed once encoded to PNG, so they are disposed whether or
            // not encoding succeeded.
            DisposeProcessedPages(pages);
        }
    }

    /// <summary>
    /// Builds the early preview frame. It follows the same boundary, rotation and split decisions
    /// as ProcessSourcePageAsync but skips the dewarp engine, applying only the override's
    /// appearance to each region. The combined result is returned as PNG bytes.
    /// </summary>
    [SuppressMessage(
        "Reliability",
        "CA2000:Dispose objects before losing scope",
        Justification = "Method transfers ownership of the compatibility display image to the caller.")]
    private static DocumentCorrectionProgressivePreviewFrame CreateProgressivePreviewFrame(
        byte[] originalPng,
        Mat source,
        DocumentCorrectionPageOverride pageOverride,
        int maximumDimension,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Any non-empty corner list replaces automatic detection. Otherwise SinglePage mode uses
        // single-page detection, and all other modes use full detection, which may also pick one
        // leaf of a facing pair.
        var detection = pageOverride.Corners is { Count: > 0 }
            ? DocumentBoundaryDetector.FromNormalizedCorners(pageOverride.Corners, source.Width, source.Height)
            : pageOverride.SplitMode == DocumentCorrectionSplitMode.SinglePage
                ? DocumentBoundaryDetector.DetectSinglePage(source)
                : DocumentBoundaryDetector.Detect(source);
        using var perspective = DocumentBoundaryDetector.WarpPerspective(source, detection);
        using var rotated = RotateQuarterTurns(perspective, pageOverride.RotationQuarterTurns);
        // Only exactly four corners count as a manual crop. A non-empty list of another length
        // still feeds FromNormalizedCorners above but does not switch off automatic splitting.
        var hasManualCrop = pageOverride.Corners is { Count: 4 };
        var facing = DocumentBoundaryDetector.AnalyzeFacingPages(rotated);
        // True when the boundary detector itself already chose one half of a facing pair.
        var detectedFacing = detection.FacingSelection is FacingPageSelection.PairedLeft or FacingPageSelection.PairedRight;
        // Automatic splitting applies only in Auto mode without a manual crop, preferring the
        // detector's choice over the whole-image facing analysis.
        var effectiveFacing = !hasManualCrop && pageOverride.SplitMode == DocumentCorrectionSplitMode.Auto
            ? detectedFacing ? detection.FacingSelection : facing.Selection
            : FacingPageSelection.None;
        FacingPageSelection selection;
        IReadOnlyList<Rect> selectedRegions;
        if (pageOverride.SplitMode == DocumentCorrectionSplitMode.SinglePage)
        {
            selection = FacingPageSelection.None;
            selectedRegions = [new Rect(0, 0, rotated.Width, rotated.Height)];
        }
        else if (pageOverride.SplitMode == DocumentCorrectionSplitMode.FacingPages)
        {
            if (facing.HasSpine)
            {
                selectedRegions = [facing.Left.Region, facing.Right.Region];
            }
            else
            {
                // Seam for forced facing-page mode when no spine was found: half the width,
                // clamped to stay between one seventh and six sevenths of it. For width 1400 the
                // bounds are 200 and 1200, so the seam is 700 and both halves are 700 wide.
                var centeredSeam = Math.Clamp(rotated.Width / 2, Math.Max(1, rotated.Width / 7), Math.Min(rotated.Width - 1, rotated.Width * 6 / 7));
                selectedRegions =
                [
                    new Rect(0, 0, centeredSeam, rotated.Height),
                    new Rect(centeredSeam, 0, rotated.Width - centeredSeam, rotated.Height)
                ];
            }

            selection = FacingPageSelection.Both;
        }
        else
        {
            selection = effectiveFacing;
            // When the detector already chose a leaf, the perspective warp has isolated it, so the
            // whole rotated image is the single region.
            selectedRegions = detectedFacing
                ? new[] { new Rect(0, 0, rotated.Width, rotated.Height) }
                : selection is FacingPageSelection.PairedLeft or FacingPageSelection.PairedRight or FacingPageSelection.Both
                    ? facing.SelectedRegions
                    : new[] { new Rect(0, 0, rotated.Width, rotated.Height) };
        }

        var wasSplit = selection is FacingPageSelection.PairedLeft or FacingPageSelection.PairedRight or FacingPageSelection.Both;
        // Each leaf is re-detected on its own only for splits made from the whole-spread analysis
        // or the forced mode. A manual crop or a detector-chosen leaf keeps its region as given.
        var refineLeafBoundaries = !hasManualCrop
            && !detectedFacing
            && (selection is FacingPageSelection.PairedLeft or FacingPageSelection.PairedRight or FacingPageSelection.Both);
        var regions = PrepareDocumentRegions(
            rotated,
            perspective,
            detection,
            selectedRegions,
            pageOverride.RotationQuarterTurns,
            source.Width,
            source.Height,
            refineLeafBoundaries);
        var resultingImages = new List<Mat>(regions.Count);
        try
        {
            foreach (var region in regions)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Split leaves get a visible text-side margin of 2 percent. Unsplit regions are
                // cloned so that fit can be disposed by its using.
                using var fit = DocumentAppearanceProcessor.Process(region.Image, pageOverride.Appearance);
                var sourceFitted = wasSplit
                    ? DocumentBoundaryDetector.EnsureVisibleTextSideMargin(fit.Image, 2 / 100.0)
                    : fit.Image.Clone();
                resultingImages.Add(sourceFitted);
            }

            // Both the result images and the prepared region images are disposed in the finally
            // block after the combined PNG is encoded.
            using var combinedPreview = CombineForPreview(resultingImages, maximumDimension);
            return new DocumentCorrectionProgressivePreviewFrame(
                originalPng,
                DocumentImageDecoder.EncodePng(combinedPreview));
        }
        finally
        {
            foreach (var image in resultingImages)
            {
                image.Dispose();
            }

            foreach (var region in regions)
            {
                region.Image.Dispose();
            }
        }
    }

    /// <summary>
    /// Full per-page pipeline behind both preview and batch processing. It runs the same detection
    /// and split decisions as the preview frame, then dewarps and cleans each region, scores
    /// confidence and collects warning keys. It returns one processed page per region, whose Mats
    /// the caller must dispose.
    /// </summary>
    private static async Task<IReadOnlyList<ProcessedDocumentPage>> ProcessSourcePageAsync(
        IDocumentDewarpEngine engine,
        Mat source,
        string sourcePath,
        int sourcePageIndex,
        DocumentCorrectionPageOverride pageOverride,
        DocumentCorrectionAppearance defaultAppearance,
        int outputPageIndex,
        CancellationToken cancellationToken)
    {
        // Started per source page, so each region's reported elapsed time is cumulative from the
        // start of this page, and later leaves report larger times.
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        var detection = pageOverride.Corners is { Count: > 0 }
            ? DocumentBoundaryDetector.FromNormalizedCorners(pageOverride.Corners, source.Width, source.Height)
            : pageOverride.SplitMode == DocumentCorrectionSplitMode.SinglePage
                ? DocumentBoundaryDetector.DetectSinglePage(source)
                : DocumentBoundaryDetector.Detect(source);
        using var perspective = DocumentBoundaryDetector.WarpPerspective(source, detection);
        using var rotated = RotateQuarterTurns(perspective, pageOverride.RotationQuarterTurns);
        var hasManualCrop = pageOverride.Corners is { Count: 4 };
        var facing = DocumentBoundaryDetector.AnalyzeFacingPages(rotated);
        var detectedFacing = detection.FacingSelection is FacingPageSelection.PairedLeft or FacingPageSelection.PairedRight;
        var effectiveFacing = !hasManualCrop && pageOverride.SplitMode == DocumentCorrectionSplitMode.Auto
            ? detectedFacing ? detection.FacingSelection : facing.Selection
            : FacingPageSelection.None;
        // Stays 1.0 in the forced SinglePage and FacingPages modes, so the low-confidence split
        // warning can only fire for automatic splits.
        var splitConfidence = 1.0;
        FacingPageSelection selection;
        IReadOnlyList<Rect> selectedRegions;
        if (pageOverride.SplitMode == DocumentCorrectionSplitMode.SinglePage)
        {
            selection = FacingPageSelection.None;
            selectedRegions = [new Rect(0, 0, rotated.Width, rotated.Height)];
        }
        else if (pageOverride.SplitMode == DocumentCorrectionSplitMode.FacingPages)
        {
            if (facing.HasSpine)
            {
                selectedRegions = [facing.Left.Region, facing.Right.Region];
            }
            else
            {
                var centeredSeam = Math.Clamp(rotated.Width / 2, Math.Max(1, rotated.Width / 7), Math.Min(rotated.Width - 1, rotated.Width * 6 / 7));
                selectedRegions =
                [
                    new Rect(0, 0, centeredSeam, rotated.Height),
                    new Rect(centeredSeam, 0, rotated.Width - centeredSeam, rotated.Height)
                ];
            }

            selection = FacingPageSelection.Both;
        }
        else
        {
            // Confidence comes from the same source that chose the split: the detector when it
            // picked a leaf, otherwise the facing-page analysis.
            splitConfidence = detectedFacing ? detection.FacingConfidence : facing.Confidence;
            selection = effectiveFacing;
            selectedRegions = detectedFacing
                ? new[] { new Rect(0, 0, rotated.Width, rotated.Height) }
                : selection is FacingPageSelection.PairedLeft or FacingPageSelection.PairedRight or FacingPageSelection.Both
                    ? facing.SelectedRegions
                    : new[] { new Rect(0, 0, rotated.Width, rotated.Height) };
        }

        var wasSplit = selection is FacingPageSelection.PairedLeft or FacingPageSelection.PairedRight or FacingPageSelection.Both;
        var refineLeafBoundaries = !hasManualCrop
            && !detectedFacing
            && (selection is FacingPageSelection.PairedLeft or FacingPageSelection.PairedRight or FacingPageSelection.Both);
        var regions = PrepareDocumentRegions(
            rotated,
            perspective,
            detection,
            selectedRegions,
            pageOverride.RotationQuarterTurns,
            source.Width,
            source.Height,
            refineLeafBoundaries);
        var processed = new List<ProcessedDocumentPage>(regions.Count);
        try
        {
            for (var regionIndex = 0; regionIndex < regions.Count; regionIndex++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var region = regions[regionIndex];
                var dewarped = await DewarpAndCleanAsync(
                    engine,
                    region.Image,
                    pageOverride.Appearance == DocumentCorrectionAppearance.Auto ? defaultAppearance : pageOverride.Appearance,
                    allowNonLinearDewarp: selection is not FacingPageSelection.Ambiguous,
                    normalizePageEnvelope: !hasManualCrop,
                    cancellationToken).ConfigureAwait(false);
                if (wasSplit)
                {
                    // The unpadded image is disposed before the record is replaced, since the
                    // with-expression keeps every other field and only swaps the image.
                    var fittedWithPageMargin = DocumentBoundaryDetector.EnsureVisibleTextSideMargin(dewarped.Image, 2 / 100.0);
                    dewarped.Image.Dispose();
                    dewarped = dewarped with { Image = fittedWithPageMargin };
                }

                var warnings = new List<string>(dewarped.WarningKeys);
                // Boundary confidence below 0.55 asks the user to check page edges.
                if (region.BoundaryConfidence < 0.55)
                {
                    warnings.Add("DocumentCorrection.Warning.CheckPageEdges");
                }
                // Raised for an ambiguous split, or for any split whose confidence is below 0.61.
                // In forced modes splitConfidence stays 1.0, so only ambiguity could trigger it,
                // and ambiguity comes only from the Auto branch.
                if (selection == FacingPageSelection.Ambiguous || (wasSplit && splitConfidence < 0.61))
                {
                    warnings.Add("DocumentCorrection.Warning.CheckFacingPageSplit");
                }
                // Informational key: the detector kept one leaf of a facing pair and the other
                // leaf does not appear in the output.
                if (selection is FacingPageSelection.PairedLeft or FacingPageSelection.PairedRight)
                {
                    warnings.Add("DocumentCorrection.Info.PartialFacingPageIgnored");
                }

                // Weighted blend of boundary, appearance and geometry confidence, clamped to 0..1.
                // For example 0.8, 0.9 and 0.72 give 0.288 + 0.306 + 0.216 = 0.81.
                var confidence = Math.Clamp(
                    region.BoundaryConfidence * 0.36
                    + dewarped.AppearanceConfidence * 0.34
                    + dewarped.GeometryConfidence * 0.30,
                    0,
                    1);
                // Review is required for a blended confidence below 0.58, or when an unsafe dewarp
                // grid, unclear edges or an uncertain split was flagged.
                var requiresReview = confidence < 0.58
                    || warnings.Contains("DocumentCorrection.Warning.UnsafeDewarpGrid", StringComparer.Ordinal)
                    || warnings.Contains("DocumentCorrection.Warning.CheckPageEdges", StringComparer.Ordinal)
                    || warnings.Contains("DocumentCorrection.Warning.CheckFacingPageSplit", StringComparer.Ordinal);
                // The generic review key is added only when low confidence alone caused the review
                // and no other warning explains it.
                if (requiresReview && warnings.Count == 0)
                {
                    warnings.Add("DocumentCorrection.Review.Required");
                }

                processed.Add(new ProcessedDocumentPage(
                    dewarped.Image,
                    new DocumentCorrectionPageResult(
                        sourcePath,
                        sourcePageIndex,
                        outputPageIndex + regionIndex,
                        dewarped.Image.Width,
                        dewarped.Image.Height,
                        dewarped.Appearance,
                        confidence,
                        requiresReview,
                        region.WasPerspectiveCorrected,
                        dewarped.WasDewarped,
                        wasSplit,
                        region.SourceCorners,
                        warnings.Distinct(StringComparer.Ordinal).ToArray(),
                        stopwatch.Elapsed)));
            }

            return processed;
        }
        catch
        {
            DisposeProcessedPages(processed);
            throw;
        }
        finally
        {
            foreach (var region in regions)
            {
                region.Image.Dispose();
            }
        }
    }

    /// <summary>
    /// Chooses the best geometry for one region and then applies appearance. Candidates are the
    /// model dewarp (up to two passes), baseline mesh rectification, spatial and plain line
    /// flattening, and a deskew; each is accepted only when quality measurably improves. A final
    /// check can reject the whole correction in favour of the unwarped image.
    /// </summary>
    [SuppressMessage(
        "Reliability",
        "CA2000:Dispose objects before losing scope",
        Justification = "Method transfers ownership of the successful appearance/dewarp result to its caller.")]
    private static async Task<DewarpedPage> DewarpAndCleanAsync(
        IDocumentDewarpEngine engine,
        Mat source,
        DocumentCorrectionAppearance appearance,
        bool allowNonLinearDewarp,
        bool normalizePageEnvelope,
        CancellationToken cancellationToken)
    {
        // Landscape regions are turned to portrait for the geometry steps and turned back
        // counterclockwise before appearance processing.
        var normalizePortrait = allowNonLinearDewarp && source.Width > source.Height;
        using var perspectivePortrait = normalizePortrait ? Rotate(source, RotateFlags.Rotate90Clockwise) : source.Clone();
        // The envelope-rectified image becomes the reference, called portrait, for every later
        // candidate; the out value is not used.
        using var portrait = normalizePageEnvelope
            ? DocumentPageEnvelopeRectifier.TryApply(perspectivePortrait, out _, cancellationToken)
            : perspectivePortrait.Clone();
        DocumentDewarpResult? dewarp = null;
        var warningKeys = new List<string>();
        // Baseline quality is the yardstick each candidate must improve upon.
        var baselineQuality = DocumentGeometryQualityEvaluator.Analyze(portrait, cancellationToken);
        var selectedQuality = baselineQuality;
        // geometryCorrected is owned here. Each accepted candidate replaces it by disposing the
        // old Mat and cloning the candidate, because the candidate itself is disposed by its
        // using.
        var geometryCorrected = portrait.Clone();
        var wasGeometryCorrected = false;
        try
        {
            if (allowNonLinearDewarp)
            {
                var request = new DocumentDewarpRequest(
                    DocumentImageDecoder.CopyRgb24(portrait),
                    portrait.Width,
                    portrait.Height);
                // Warning keys from the first model pass are kept whether or not its grid is
                // applied.
                dewarp = await engine.DewarpAsync(request, cancellationToken).ConfigureAwait(false);
                warningKeys.AddRange(dewarp.WarningKeys);
                // A mesh that is unsafe or nearly identity is not applied, so portrait remains the
                // selection.
                if (CanApplyDewarp(dewarp))
                {
                    using var firstCandidate = ApplyDewarpGrid(portrait, dewarp, cancellationToken);
                    var firstQuality = DocumentGeometryQualityEvaluator.Analyze(firstCandidate, cancellationToken);
                    if (DocumentGeometryQualityEvaluator.IsMeasurableImprovement(baselineQuality, firstQuality))
                    {
                        geometryCorrected.Dispose();
                        geometryCorrected = firstCandidate.Clone();
                        selectedQuality = firstQuality;
                        wasGeometryCorrected = true;

                        // A page that is already flat must not pay for another model call merely to prove it once more.
                        if (!firstQuality.IsFlat)
                        {
                            // Second model pass over the first result. It is accepted only if it
                            // beats both the first pass and the baseline, and its warning keys are
                            // added only then.
                            var secondRequest = new DocumentDewarpRequest(
                                DocumentImageDecoder.CopyRgb24(firstCandidate),
                                firstCandidate.Width,
                                firstCandidate.Height);
                            var secondDewarp = await engine.DewarpAsync(secondRequest, cancellationToken).ConfigureAwait(false);
                            if (CanApplyDewarp(secondDewarp))
                            {
                                using var secondCandidate = ApplyDewarpGrid(firstCandidate, secondDewarp, cancellationToken);
                                var secondQuality = DocumentGeometryQualityEvaluator.Analyze(secondCandidate, cancellationToken);
                                if (DocumentGeometryQualityEvaluator.IsMeasurableImprovement(firstQuality, secondQuality)
                                    && DocumentGeometryQualityEvaluator.IsMeasurableImprovement(baselineQuality, secondQuality))
                                {
                                    geometryCorrected.Dispose();
                                    geometryCorrected = secondCandidate.Clone();
                                    selectedQuality = secondQuality;
                                    warningKeys.AddRange(secondDewarp.WarningKeys);
                                }
                            }
                        }
                    }
                }
            }

            // This and the two flatteners below each start again from portrait, not from the
            // current selection. Each must beat the baseline and also score more than 0.03 lower
            // than the current pick.
            if (allowNonLinearDewarp && !baselineQuality.IsFlat)
            {
                using var baselineFlattened = DocumentBaselineMeshRectifier.TryApply(
                    portrait,
                    baselineQuality,
                    out var baselineFlattenedQuality,
                    cancellationToken);
                if (IsBetterGeometryCandidate(baselineQuality, selectedQuality, baselineFlattenedQuality))
                {
                    geometryCorrected.Dispose();
                    geometryCorrected = baselineFlattened.Clone();
                    selectedQuality = baselineFlattenedQuality;
                    wasGeometryCorrected = true;
                }
            }

            if (allowNonLinearDewarp && !baselineQuality.IsFlat)
            {
                using var spatiallyFlattened = DocumentGeometryQualityEvaluator.TryApplySafeSpatialLineFlatten(
                    portrait,
                    baselineQuality,
                    out var spatialQuality,
                    cancellationToken);
                if (IsBetterGeometryCandidate(baselineQuality, selectedQuality, spatialQuality))
                {
                    geometryCorrected.Dispose();
                    geometryCorrected = spatiallyFlattened.Clone();
                    selectedQuality = spatialQuality;
                    wasGeometryCorrected = true;
                }
            }

            if (allowNonLinearDewarp && !baselineQuality.IsFlat)
            {
                using var flattened = DocumentGeometryQualityEvaluator.TryApplySafeLineFlatten(
                    portrait,
                    baselineQuality,
                    out var flattenedQuality,
                    cancellationToken);
                if (IsBetterGeometryCandidate(baselineQuality, selectedQuality, flattenedQuality))
                {
                    geometryCorrected.Dispose();
                    geometryCorrected = flattened.Clone();
                    selectedQuality = flattenedQuality;
                    wasGeometryCorrected = true;
                }
            }

            // Deskew runs on whatever is selected so far, possibly a dewarped image, and must
            // improve on that selection while keeping content relative to the baseline.
            using var deskewed = DocumentGeometryQualityEvaluator.TryApplySafeDeskew(
                geometryCorrected,
                selectedQuality,
                out var deskewedQuality,
                cancellationToken);
            if (IsSafeGeometryImprovement(baselineQuality, selectedQuality, deskewedQuality))
            {
                geometryCorrected.Dispose();
                geometryCorrected = deskewed.Clone();
                selectedQuality = deskewedQuality;
                wasGeometryCorrected = true;
            }

            // If something replaced the baseline but the result is still not flat, all non-linear
            // work is dropped and portrait with at most a safe deskew is used instead.
            if (RequiresFaithfulGeometryFallback(baselineQuality, selectedQuality))
            {
                using var faithfulCandidate = CreateFaithfulGeometryFallback(portrait, baselineQuality, cancellationToken);
                geometryCorrected.Dispose();
                geometryCorrected = faithfulCandidate.Image.Clone();
                selectedQuality = faithfulCandidate.Quality;
                wasGeometryCorrected = faithfulCandidate.WasCorrected;
            }
        }
        catch
        {
            geometryCorrected.Dispose();
            throw;
        }

        // Geometry confidence is 0.18 whenever the model ran and reported an unsafe mesh.
        // Otherwise it is 1 for a flat result, 0.82 when reliable text lines scored better than
        // the baseline, and 0.72 in the remaining cases.
        var geometryConfidence = !allowNonLinearDewarp || dewarp is null || dewarp.IsMeshSafe
            ? selectedQuality.IsFlat ? 1d : selectedQuality.HasReliableTextLines && selectedQuality.Score < baselineQuality.Score ? .82 : .72
            : .18;
        if (selectedQuality.HasReliableTextLines && !selectedQuality.IsFlat)
        {
            warningKeys.Add("DocumentCorrection.Warning.ResidualCurvature");
        }

        // The using block disposes geometryCorrected on both return paths below.
        using (geometryCorrected)
        {
            using var orientedImage = normalizePortrait ? Rotate(geometryCorrected, RotateFlags.Rotate90Counterclockwise) : geometryCorrected.Clone();
            using var appearanceResult = DocumentAppearanceProcessor.Process(orientedImage, appearance);
            // Final guard. The uncorrected image gets the same appearance mode chosen for the
            // corrected one, and both are measured. If the evaluator gives a rejection reason, the
            // unwarped version is returned with WasDewarped false.
            if (wasGeometryCorrected)
            {
                using var originalOriented = normalizePortrait ? Rotate(portrait, RotateFlags.Rotate90Counterclockwise) : portrait.Clone();
                using var originalAppearance = DocumentAppearanceProcessor.Process(originalOriented, appearanceResult.Appearance);
                var originalFinal = DocumentGeometryQualityEvaluator.Analyze(originalAppearance.Image, cancellationToken);
                var acceptedFinal = DocumentGeometryQualityEvaluator.Analyze(appearanceResult.Image, cancellationToken);
                if (DocumentGeometryQualityEvaluator.GetFinalOutputRejectionReason(originalFinal, acceptedFinal) is not null)
                {
                    if (baselineQuality.HasReliableTextLines && !baselineQuality.IsFlat)
                    {
                        warningKeys.Add("DocumentCorrection.Warning.ResidualCurvature");
                    }

                    // Fallback geometry confidence: 1 when the baseline was already flat, 0.72
                    // with reliable text lines, otherwise 0.66.
                    var fallbackConfidence = baselineQuality.IsFlat ? 1d : baselineQuality.HasReliableTextLines ? .72 : .66;
                    return new DewarpedPage(
                        originalAppearance.Image.Clone(),
                        originalAppearance.Appearance,
                        originalAppearance.Confidence,
                        fallbackConfidence,
                        WasDewarped: false,
                        warningKeys.Concat(originalAppearance.WarningKeys).Distinct(StringComparer.Ordinal).ToArray());
                }
            }

            return new DewarpedPage(
                appearanceResult.Image.Clone(),
                appearanceResult.Appearance,
                appearanceResult.Confidence,
                geometryConfidence,
                wasGeometryCorrected && selectedQuality.IsFlat,
                warningKeys.Concat(appearanceResult.WarningKeys).Distinct(StringComparer.Ordinal).ToArray());
        }
    }

    /// <summary>
    /// A grid must be marked mesh-safe and must differ meaningfully from identity; a near-identity
    /// grid would only resample the image without changing its geometry.
    /// </summary>
    private static bool CanApplyDewarp(DocumentDewarpResult dewarp)
    {
        return dewarp.IsMeshSafe
            && !UvDocSamplingGrid.IsNearlyIdentity(dewarp.Points2D, dewarp.GridHeight, dewarp.GridWidth);
    }

    /// <summary>
    /// Used for deskew steps: the candidate must improve on the current selection, not only on the
    /// baseline, and must keep content compared with the baseline.
    /// </summary>
    private static bool IsSafeGeometryImprovement(
        DocumentGeometryQuality baseline,
        DocumentGeometryQuality selected,
        DocumentGeometryQuality candidate)
    {
        return DocumentGeometryQualityEvaluator.IsMeasurableImprovement(selected, candidate)
            && DocumentGeometryQualityEvaluator.RetainsContent(baseline, candidate);
    }

    /// <summary>
    /// Lower scores are better here. For example, with the current selection at 0.40, a candidate
    /// at 0.36 passes (0.39 &lt; 0.40), but one at 0.38 fails (0.41 is not below 0.40), even if it
    /// improves on the baseline.
    /// </summary>
    private static bool IsBetterGeometryCandidate(
        DocumentGeometryQuality baseline,
        DocumentGeometryQuality selected,
        DocumentGeometryQuality candidate)
    {
        return DocumentGeometryQualityEvaluator.IsMeasurableImprovement(baseline, candidate)
            && candidate.Score + .03 < selected.Score;
    }

    /// <summary>
    /// The reference comparison works because selectedQuality starts as the very baseline instance
    /// and changes only when a candidate is accepted. An untouched, non-flat baseline therefore
    /// does not trigger the fallback.
    /// </summary>
    internal static bool RequiresFaithfulGeometryFallback(
        DocumentGeometryQuality faithful,
        DocumentGeometryQuality selected)
    {
        ArgumentNullException.ThrowIfNull(faithful);
        ArgumentNullException.ThrowIfNull(selected);

        return !ReferenceEquals(faithful, selected) && !selected.IsFlat;
    }

    /// <summary>
    /// Returns a clone of source, deskewed only when that is a safe improvement over the baseline.
    /// The returned record owns its image, and the caller disposes it through the record's Dispose
    /// after cloning what it keeps.
    /// </summary>
    [SuppressMessage(
        "Reliability",
        "CA2000:Dispose objects before losing scope",
        Justification = "Ownership of the successful selection-only geometry candidate transfers to the caller.")]
    private static FaithfulGeometryCandidate CreateFaithfulGeometryFallback(
        Mat source,
        DocumentGeometryQuality baseline,
        CancellationToken cancellationToken)
    {
        var candidate = source.Clone();
        var quality = baseline;
        var wasCorrected = false;

        try
        {
            using var deskewed = DocumentGeometryQualityEvaluator.TryApplySafeDeskew(
                candidate,
                quality,
                out var deskewedQuality,
                cancellationToken);
            if (IsSafeGeometryImprovement(baseline, quality, deskewedQuality))
            {
                candidate.Dispose();
                candidate = deskewed.Clone();
                quality = deskewedQuality;
                wasCorrected = true;
            }

            return new FaithfulGeometryCandidate(candidate, quality, wasCorrected);
        }
        catch
        {
            candidate.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Expands the model's coarse grid into full-resolution remap tables at the source size, so the
    /// output matches the input dimensions. Pixels sampled from outside the source are filled with
    /// white.
    /// </summary>
    [SuppressMessage(
        "Reliability",
        "CA2000:Dispose objects before losing scope",
        Justification = "Caller owns and disposes the returned geometry-corrected image.")]
    private static Mat ApplyDewarpGrid(Mat source, DocumentDewarpResult dewarp, CancellationToken cancellationToken)
    {
        using var map1 = new Mat();
        using var map2 = new Mat();
        UvDocSamplingGrid.CreateFullResolutionMaps(
            dewarp.Points2D,
            dewarp.GridHeight,
            dewarp.GridWidth,
            source.Width,
            source.Height,
            source.Width,
            source.Height,
            map1,
            map2,
            cancellationToken);
        var output = new Mat();
        Cv2.Remap(
            source,
            output,
            map1,
            map2,
            InterpolationFlags.Linear,
            BorderTypes.Constant,
            new Scalar(255, 255, 255));
        return output;
    }

    /// <summary>
    /// Loads exactly one page for preview. A PDF is validated and rendered to fit a 4000 by 4000
    /// box. An image file has all its frames decoded and every frame except the requested one
    /// disposed.
    /// </summary>
    private async Task<Mat> LoadSinglePageAsync(string? sourcePath, int pageIndex, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
        {
            throw new DocumentCorrectionValidationException("DocumentCorrection.Validation.MissingInput");
        }

        if (Path.GetExtension(sourcePath).Equals(".pdf", StringComparison.OrdinalIgnoreCase))
        {
            var pdf = await pdfValidationService.ValidateAsync(sourcePath, cancellationToken).ConfigureAwait(false);
            // PageCount is checked for null here, so the range test below always compares against
            // a known count.
            if (!pdf.IsValid || pdf.PageCount is null)
            {
                throw new DocumentCorrectionValidationException(pdf.ValidationMessageKey);
            }
            if (pageIndex < 0 || pageIndex >= pdf.PageCount)
            {
                throw new DocumentCorrectionValidationException("DocumentCorrection.Validation.PageOutOfRange");
            }
            await using var session = await pdfRenderSessionFactory.OpenAsync(sourcePath, cancellationToken).ConfigureAwait(false);
            var rendered = await session.RenderPageToFitAsync(
                pageIndex,
                new PdfRenderSize(MaximumPreviewDimension, MaximumPreviewDimension),
                cancellationToken).ConfigureAwait(false);
            return DocumentImageDecoder.DecodeEncodedImage(rendered.ImageBytes);
        }

        if (!DocumentImageDecoder.IsSupportedImagePath(sourcePath))
        {
            throw new DocumentCorrectionValidationException("DocumentCorrection.Validation.UnsupportedInput");
        }

        IReadOnlyList<Mat> frames;
        try
        {
            frames = DocumentImageDecoder.DecodeFrames(sourcePath, cancellationToken);
        }
        catch (Exception exception) when (exception is InvalidDataException or NotSupportedException or FormatException)
        {
            throw new DocumentCorrectionValidationException("DocumentCorrection.Validation.DecodeFailed", exception);
        }
        // An out-of-range index releases every decoded frame before throwing, so nothing leaks on
        // this path.
        if (pageIndex < 0 || pageIndex >= frames.Count)
        {
            foreach (var frame in frames)
            {
                frame.Dispose();
            }
            throw new DocumentCorrectionValidationException("DocumentCorrection.Validation.PageOutOfRange");
        }

        var selected = frames[pageIndex];
        for (var index = 0; index < frames.Count; index++)
        {
            if (index != pageIndex)
            {
                frames[index].Dispose();
            }
        }

        return selected;
    }

    /// <summary>
    /// Validates inputs in order and records each one's type and page count. A blank or missing
    /// path among other valid ones fails here as MissingInput, since ValidateRequest only rejects a
    /// list that is entirely blank.
    /// </summary>
    private async Task<IReadOnlyList<DocumentCorrectionSourcePlan>> CreateSourcePlansAsync(
        DocumentCorrectionRequest request,
        CancellationToken cancellationToken)
    {
        var plans = new List<DocumentCorrectionSourcePlan>(request.InputPaths.Count);
        foreach (var inputPath in request.InputPaths)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (string.IsNullOrWhiteSpace(inputPath) || !File.Exists(inputPath))
            {
                throw new DocumentCorrectionValidationException("DocumentCorrection.Validation.MissingInput");
            }

            if (Path.GetExtension(inputPath).Equals(".pdf", StringComparison.OrdinalIgnoreCase))
            {
                var pdf = await pdfValidationService.ValidateAsync(inputPath, cancellationToken).ConfigureAwait(false);
                if (!pdf.IsValid || pdf.PageCount is null)
                {
                    throw new DocumentCorrectionValidationException(pdf.ValidationMessageKey);
                }

                plans.Add(new DocumentCorrectionSourcePlan(inputPath, true, pdf.PageCount.Value));
                continue;
            }

            if (!DocumentImageDecoder.IsSupportedImagePath(inputPath))
            {
                throw new DocumentCorrectionValidationException("DocumentCorrection.Validation.UnsupportedInput");
            }

            // When overrides already describe pages 0..n-1 of this image, decoding is skipped. For
            // images the plan's count only feeds the progress total, since ProcessAsync iterates
            // the decoded frames themselves.
            if (TryGetContiguousOverridePageCount(request.PageOverrides, inputPath, out var overridePageCount))
            {
                plans.Add(new DocumentCorrectionSourcePlan(inputPath, false, overridePageCount));
                continue;
            }

            // Frames are decoded only to count them and are disposed straight away; ProcessAsync
            // decodes them again.
            var frames = DecodeImageFramesOrThrowValidation(inputPath, cancellationToken);
            try
            {
                plans.Add(new DocumentCorrectionSourcePlan(inputPath, false, frames.Count));
            }
            finally
            {
                foreach (var frame in frames)
                {
                    frame.Dispose();
                }
            }
        }

        return plans;
    }

    /// <summary>
    /// PageCount feeds the progress total; the processing loops take their counts from the render
    /// session or the decoded frames.
    /// </summary>
    private sealed record DocumentCorrectionSourcePlan(string Path, bool IsPdf, int PageCount);

    /// <summary>
    /// Returns the page count described by manual page overrides when they form a leading, contiguous
    /// source page run; otherwise returns false so the caller decodes the source to count its pages.
    /// </summary>
    internal static bool TryGetContiguousOverridePageCount(
        IReadOnlyDictionary<DocumentCorrectionPageKey, DocumentCorrectionPageOverride>? pageOverrides,
        string sourcePath,
        out int pageCount)
    {
        pageCount = 0;
        if (pageOverrides is null || pageOverrides.Count == 0 || string.IsNullOrWhiteSpace(sourcePath))
        {
            return false;
        }

        string normalizedSourcePath;
        try
        {
            // Paths are compared in full normalized form and case-insensitively. An unusable
            // source path gives false, while an unusable override path is skipped.
            normalizedSourcePath = System.IO.Path.GetFullPath(sourcePath);
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return false;
        }

        var pageIndexes = new HashSet<int>();
        foreach (var item in pageOverrides)
        {
            string overrideSourcePath;
            try
            {
                overrideSourcePath = System.IO.Path.GetFullPath(item.Key.SourcePath);
            }
            catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
            {
                continue;
            }
            if (!overrideSourcePath.Equals(normalizedSourcePath, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Reject negative or duplicate page indexes that map to the same normalized source.
            if (item.Key.PageIndex < 0 || !pageIndexes.Add(item.Key.PageIndex))
            {
                return false;
            }
        }

        if (pageIndexes.Count == 0 || !pageIndexes.Contains(0))
        {
            return false;
        }

        // For indexes {0, 1, 2} the count is 3. For {0, 2} the maximum is 2, and 2 + 1 is not 2,
        // so the result is false. A set such as {1, 2} was already rejected above for lacking 0.
        var maximumPageIndex = pageIndexes.Max();
        // Guarding int.MaxValue keeps maximumPageIndex + 1 from overflowing.
        if (maximumPageIndex == int.MaxValue || maximumPageIndex + 1 != pageIndexes.Count)
        {
            return false;
        }

        pageCount = pageIndexes.Count;
        return true;
    }

    /// <summary>
    /// Only decoder format errors become DecodeFailed validation failures; any other exception
    /// propagates unchanged.
    /// </summary>
    private static IReadOnlyList<Mat> DecodeImageFramesOrThrowValidation(
        string sourcePath,
        CancellationToken cancellationToken)
    {
        try
        {
            return DocumentImageDecoder.DecodeFrames(sourcePath, cancellationToken);
        }
        catch (Exception exception) when (exception is InvalidDataException or NotSupportedException or FormatException)
        {
            throw new DocumentCorrectionValidationException("DocumentCorrection.Validation.DecodeFailed", exception);
        }
    }

    /// <summary>
    /// An InvalidOperationException from the package service means no usable engine and is reported
    /// as EngineRequired; other exceptions propagate.
    /// </summary>
    private async Task<IDocumentCorrectionEngineLease> AcquireEngineLeaseAsync(CancellationToken cancellationToken)
    {
        try
        {
            return await enginePackageService.AcquireModelLeaseAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (InvalidOperationException exception)
        {
            throw new DocumentCorrectionValidationException("DocumentCorrection.Validation.EngineRequired", exception);
        }
    }

    /// <summary>
    /// Returns the first failing message key in order: inputs, output folder, then output file
    /// name; null means the request may proceed.
    /// </summary>
    private static string? ValidateRequest(DocumentCorrectionRequest request)
    {
        if (request.InputPaths.Count == 0 || request.InputPaths.All(string.IsNullOrWhiteSpace))
        {
            return "DocumentCorrection.Validation.SelectInput";
        }

        if (string.IsNullOrWhiteSpace(request.OutputFolder))
        {
            return "Validation.ChooseOutputFolder";
        }

        if (string.IsNullOrWhiteSpace(request.OutputFileName))
        {
            return "DocumentCorrection.Validation.OutputFileNameRequired";
        }

        return null;
    }

    /// <summary>
    /// If the analysis itself fails, the PDF counts as having no selectable text and does not
    /// trigger the rasterization confirmation.
    /// </summary>
    private static bool PdfHasMeaningfulSelectableText(string path, CancellationToken cancellationToken)
    {
        var (ok, hasText) = PdfCompressService.AnalyzeSelectableText(path, cancellationToken);
        return ok && hasText;
    }

    /// <summary>
    /// Returns the first override matching both page index and normalized path, compared
    /// case-insensitively. With no match, the default carries the request's appearance and zero
    /// quarter turns.
    /// </summary>
    private static DocumentCorrectionPageOverride FindOverride(
        DocumentCorrectionRequest request,
        string sourcePath,
        int pageIndex)
    {
        if (request.PageOverrides is null)
        {
            return new DocumentCorrectionPageOverride(0, request.Appearance);
        }

        var normalizedSourcePath = Path.GetFullPath(sourcePath);
        foreach (var item in request.PageOverrides)
        {
            if (item.Key.PageIndex == pageIndex
                && Path.GetFullPath(item.Key.SourcePath).Equals(normalizedSourcePath, StringComparison.OrdinalIgnoreCase))
            {
                return item.Value;
            }
        }

        return new DocumentCorrectionPageOverride(0, request.Appearance);
    }

    [SuppressMessage(
        "Reliability",
        "CA2000:Dispose objects before losing scope",
        Justification = "Method may transfer an unresized clone to its caller; callers own and dispose the returned Mat.")]
    private static Mat LimitProcessingPixels(Mat source, long maximumPixels)
    {
        var pixelCount = (long)source.Width * source.Height;
        if (pixelCount <= maximumPixels)
        {
            return source.Clone();
        }

        var scale = Math.Sqrt((double)maximumPixels / pixelCount);
        var resized = new Mat();
        Cv2.Resize(
            source,
            resized,
            new Size(Math.Max(1, (int)Math.Round(source.Width * scale)), Math.Max(1, (int)Math.Round(source.Height * scale))),
            0,
            0,
            InterpolationFlags.Area);
        return resized;
    }

    [SuppressMessage(
        "Reliability",
        "CA2000:Dispose objects before losing scope",
        Justification = "Method may transfer an unresized clone to its caller; callers own and dispose the returned Mat.")]
    private static Mat ResizeToMaximum(Mat source, int maximumDimension)
    {
        var currentMaximum = Math.Max(source.Width, source.Height);
        if (currentMaximum <= maximumDimension)
        {
            return source.Clone();
        }

        var scale = maximumDimension / (double)currentMaximum;
        var resized = new Mat();
        Cv2.Resize(
            source,
            resized,
            new Size(Math.Max(1, (int)Math.Round(source.Width * scale)), Math.Max(1, (int)Math.Round(source.Height * scale))),
            0,
            0,
            InterpolationFlags.Area);
        return resized;
    }

    /// <summary>
    /// Stitches pages left to right on a white canvas, top-aligned, then fits the canvas to the
    /// limit. Three-channel pages are copied as is, and other pages are converted from grayscale so
    /// the canvas can stay CV_8UC3.
    /// </summary>
    private static Mat CombineForPreview(IReadOnlyList<Mat> pages, int maximumDimension)
    {
        if (pages.Count == 1)
        {
            return ResizeToMaximum(pages[0], maximumDimension);
        }

        // Preview compatibility remains a single image for the existing viewer.  Batch PDF output is already written
        // as one page per selected page, so splitting here deliberately does not change that lossless contract.
        var normalized = new List<Mat>(pages.Count);
        try
        {
            foreach (var page in pages)
            {
                if (page.Channels() == 3)
                {
                    normalized.Add(page.Clone());
                    continue;
                }

                var bgr = new Mat();
                Cv2.CvtColor(page, bgr, ColorConversionCodes.GRAY2BGR);
                normalized.Add(bgr);
            }

            // The gap is one hundredth of the tallest page, at least 4 pixels. Two 1400 by 2000
            // pages give a gap of 20 and a 2820 by 2000 canvas.
            var gap = Math.Max(4, normalized.Max(page => page.Height) / 100);
            var combined = new Mat(
                normalized.Max(page => page.Height),
                normalized.Sum(page => page.Width) + (gap * (normalized.Count - 1)),
                MatType.CV_8UC3,
                new Scalar(255, 255, 255));
            var x = 0;
            foreach (var page in normalized)
            {
                using var target = new Mat(combined, new Rect(x, 0, page.Width, page.Height));
                page.CopyTo(target);
                x += page.Width + gap;
            }

            // ResizeToMaximum returns a new Mat, so the full-size canvas is disposed as soon as
            // the scaled copy exists.
            using (combined)
            {
                return ResizeToMaximum(combined, maximumDimension);
            }
        }
        finally
        {
            foreach (var page in normalized)
            {
                page.Dispose();
            }
        }
    }

    /// <summary>
    /// Keeps the first leaf's fields and takes the lowest confidence, sets review if any leaf needs
    /// it, and marks the result split when there are several leaves. Warning keys are merged,
    /// deduplicated, and given the facing-pages-split key when more than one leaf exists.
    /// </summary>
    internal static DocumentCorrectionPageResult CombinePreviewPageResults(
        IReadOnlyList<DocumentCorrectionPageResult> results)
    {
        if (results.Count == 0)
        {
            throw new InvalidDataException("Document correction produced no preview pages.");
        }

        var first = results[0];
        // Combining multiple pages reports the facing-page split to callers.
        var warningKeys = results.SelectMany(result => result.WarningKeys);
        if (results.Count > 1)
        {
            warningKeys = warningKeys.Append("DocumentCorrection.Info.FacingPagesSplit");
        }

        var mergedWarningKeys = warningKeys
            .Distinct(StringComparer.Ordinal)
            .ToArray();

        return first with
        {
            Confidence = results.Min(result => result.Confidence),
            RequiresReview = results.Any(result => result.RequiresReview),
            WasSplit = results.Count > 1 || results.Any(result => result.WasSplit),
            WarningKeys = mergedWarningKeys
        };
    }

    /// <summary>
    /// Negative or large counts are normalized first: -1 becomes 3 (counterclockwise) and 5 becomes
    /// 1 (clockwise); multiples of 4 return a clone.
    /// </summary>
    private static Mat RotateQuarterTurns(Mat source, int quarterTurns)
        => ((quarterTurns % 4 + 4) % 4) switch
        {
            1 => Rotate(source, RotateFlags.Rotate90Clockwise),
            2 => Rotate(source, RotateFlags.Rotate180),
            3 => Rotate(source, RotateFlags.Rotate90Counterclockwise),
            _ => source.Clone()
        };

    [SuppressMessage(
        "Reliability",
        "CA2000:Dispose objects before losing scope",
        Justification = "Method transfers ownership of the independent clone to its caller.")]
    private static Mat Rotate(Mat source, RotateFlags flags)
    {
        var output = new Mat();
        Cv2.Rotate(source, output, flags);
        return output;
    }

    /// <summary>
    /// The region header shares memory with source, so the clone gives the caller an image
    /// independent of the parent's lifetime.
    /// </summary>
    [SuppressMessage(
        "Reliability",
        "CA2000:Dispose objects before losing scope",
        Justification = "Method transfers ownership of the independent clone to its caller.")]
    private static Mat CropClone(Mat source, OpenCvSharp.Rect rectangle)
    {
        using var origin = new Mat(source, rectangle);
        return origin.Clone();
    }

    /// <summary>
    /// Turns each selected rectangle into a region image with source-space corners and a boundary
    /// confidence. For refined leaves, confidence blends leaf and source detection, e.g. 0.9 and
    /// 0.5 give 0.648 + 0.14 = 0.788. Perspective correction is flagged when either detection used
    /// less than the full frame.
    /// </summary>
    [SuppressMessage(
        "Reliability",
        "CA2000:Dispose objects before losing scope",
        Justification = "Method transfers ownership of every prepared image; partial failures are disposed before rethrowing.")]
    private static IReadOnlyList<PreparedDocumentRegion> PrepareDocumentRegions(
        Mat rotated,
        Mat perspective,
        DocumentBoundaryDetection sourceDetection,
        IReadOnlyList<OpenCvSharp.Rect> selectedRegions,
        int rotationQuarterTurns,
        int sourceWidth,
        int sourceHeight,
        bool refineLeafBoundaries)
    {
        var prepared = new List<PreparedDocumentRegion>(selectedRegions.Count);
        try
        {
            foreach (var selectedRegion in selectedRegions)
            {
                using var candidate = CropClone(rotated, selectedRegion);
                if (refineLeafBoundaries)
                {
                    var leafDetection = DocumentBoundaryDetector.DetectSinglePage(candidate);
                    var leafPerspective = DocumentBoundaryDetector.WarpPerspective(candidate, leafDetection);
                    // Leaf corners are detected inside the crop, so the crop's origin is added to
                    // express them in rotated-image coordinates before mapping back.
                    var leafCorners = leafDetection.Corners
                        .Select(point => new Point2f(point.X + selectedRegion.X, point.Y + selectedRegion.Y))
                        .ToArray();
                    prepared.Add(new PreparedDocumentRegion(
                        leafPerspective,
                        MapRotatedCornersToSource(leafCorners, perspective, sourceDetection, rotationQuarterTurns, sourceWidth, sourceHeight),
                        Math.Clamp(leafDetection.Confidence * .72 + sourceDetection.Confidence * .28, 0, 1),
                        !sourceDetection.UsedFullFrame || !leafDetection.UsedFullFrame));
                }
                else
                {
                    // Without refinement the rectangle's own corners are used, with right and
                    // bottom made inclusive by subtracting 1.
                    prepared.Add(new PreparedDocumentRegion(
                        candidate.Clone(),
                        MapRotatedCornersToSource(
                            [
                                new Point2f(selectedRegion.X, selectedRegion.Y),
                                new Point2f(selectedRegion.Right - 1, selectedRegion.Y),
                                new Point2f(selectedRegion.Right - 1, selectedRegion.Bottom - 1),
                                new Point2f(selectedRegion.X, selectedRegion.Bottom - 1)
                            ],
                            perspective,
                            sourceDetection,
                            rotationQuarterTurns,
                            sourceWidth,
                            sourceHeight),
                        sourceDetection.Confidence,
                        !sourceDetection.UsedFullFrame));
                }
            }

            return prepared;
        }
        catch
        {
            foreach (var region in prepared)
            {
                region.Image.Dispose();
            }
            throw;
        }
    }

    /// <summary>
    /// Maps corners from the rotated, perspective-corrected image back to normalized source
    /// coordinates. It first undoes the quarter turns, then applies the inverse of the perspective
    /// warp, then divides by the source size minus one and clamps to 0..1.
    /// </summary>
    private static IReadOnlyList<DocumentCorrectionPoint> MapRotatedCornersToSource(
        IReadOnlyList<Point2f> rotatedCorners,
        Mat perspective,
        DocumentBoundaryDetection sourceDetection,
        int rotationQuarterTurns,
        int sourceWidth,
        int sourceHeight)
    {
        var normalizedRotation = (rotationQuarterTurns % 4 + 4) % 4;
        var cornersInPerspective = rotatedCorners
            .Select(point => MapRotatedPointToPerspective(point, normalizedRotation, perspective.Width, perspective.Height))
            .ToArray();

        // The four rectangle points of the warped image are paired in order with
        // sourceDetection.Corners, giving the transform from warped space back to source pixels.
        using var inverse = Cv2.GetPerspectiveTransform(
            new Point2f[]
            {
                new(0, 0),
                new(perspective.Width - 1, 0),
                new(perspective.Width - 1, perspective.Height - 1),
                new(0, perspective.Height - 1)
            },
            sourceDetection.Corners);
        var sourcePoints = Cv2.PerspectiveTransform(cornersInPerspective, inverse);
        // Normalization divides by size minus one, so for a source 1001 pixels wide, x = 500 maps
        // to 0.5 and x = 1000 maps to 1.
        return OrderNormalizedCorners(sourcePoints.Select(point => new DocumentCorrectionPoint(
            Math.Clamp(point.X / Math.Max(1, sourceWidth - 1d), 0, 1),
            Math.Clamp(point.Y / Math.Max(1, sourceHeight - 1d), 0, 1))).ToArray());
    }

    /// <summary>
    /// Inverts the rotation applied by RotateQuarterTurns. For one clockwise turn of a 200 by 100
    /// perspective image, rotated point (0, 0) maps to (0, 99), the original bottom-left corner.
    /// </summary>
    private static Point2f MapRotatedPointToPerspective(
        Point2f point,
        int rotationQuarterTurns,
        int perspectiveWidth,
        int perspectiveHeight)
        => rotationQuarterTurns switch
        {
            1 => new Point2f(point.Y, perspectiveHeight - 1 - point.X),
            2 => new Point2f(perspectiveWidth - 1 - point.X, perspectiveHeight - 1 - point.Y),
            3 => new Point2f(perspectiveWidth - 1 - point.Y, point.X),
            _ => point
        };

    /// <summary>
    /// Expects four points. The two with the smallest Y, sorted by X, become top-left and
    /// top-right, and the two with the largest Y become bottom-left and bottom-right. They are
    /// returned clockwise from top-left.
    /// </summary>
    private static IReadOnlyList<DocumentCorrectionPoint> OrderNormalizedCorners(
        IReadOnlyList<DocumentCorrectionPoint> corners)
    {
        var topLeft = corners.OrderBy(point => point.Y).ThenBy(point => point.X).Take(2).OrderBy(point => point.X).ToArray();
        var bottomLeft = corners.OrderByDescending(point => point.Y).ThenBy(point => point.X).Take(2).OrderBy(point => point.X).ToArray();
        return [topLeft[0], topLeft[1], bottomLeft[1], bottomLeft[0]];
    }

    private static void DisposeProcessedPages(IEnumerable<ProcessedDocumentPage> pages)
    {
        foreach (var page in pages)
        {
            page.Image.Dispose();
        }
    }

    /// <summary>
    /// Carries a message key rather than display text. ProcessAsync converts it into a validation
    /// result, while in the preview path it propagates to the caller.
    /// </summary>
    [SuppressMessage(
        "Design",
        "CA1064:Exceptions should be public",
        Justification = "Private internal validation sentinel; no stable public programmatic contract.")]
    private sealed class DocumentCorrectionValidationException(string messageKey, Exception? innerException = null)
        : Exception(messageKey, innerException)
    {
        public string MessageKey { get; } = messageKey;
    }

    /// <summary>
    /// Pairs an output image with its page result; whoever holds the list disposes the image.
    /// </summary>
    private sealed record ProcessedDocumentPage(Mat Image, DocumentCorrectionPageResult Result);
    /// <summary>
    /// A cropped or warped region ready for dewarping, with its corners normalized to the source
    /// page and its boundary confidence.
    /// </summary>
    private sealed record PreparedDocumentRegion(
        Mat Image,
        IReadOnlyList<DocumentCorrectionPoint> SourceCorners,
        double BoundaryConfidence,
        bool WasPerspectiveCorrected);
    /// <summary>
    /// Outcome of DewarpAndCleanAsync: the final image, the appearance actually applied, and
    /// separate appearance and geometry confidences.
    /// </summary>
    private sealed record DewarpedPage(
        Mat Image,
        DocumentCorrectionAppearance Appearance,
        double AppearanceConfidence,
        double GeometryConfidence,
        bool WasDewarped,
        IReadOnlyList<string> WarningKeys);
    /// <summary>
    /// Disposable, so the using in DewarpAndCleanAsync releases its image once the caller has
    /// cloned what it keeps.
    /// </summary>
    private sealed record FaithfulGeometryCandidate(
        Mat Image,
        DocumentGeometryQuality Quality,
        bool WasCorrected) : IDisposable
    {
        public void Dispose() => Image.Dispose();
    }

}
