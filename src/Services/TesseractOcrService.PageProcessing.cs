/*
 * Turns an OCR request into per-page work and output files. ValidateRequestAsync checks the
 * inputs, the output folder and the installed language packs, and CreatePageWork expands every
 * input into page items. ProcessValidatedInputsAsync walks those items grouped by source file: for
 * each page RecognizePageAsync calls PreparePageAsync to render or decode the image and preprocess
 * it, and WriteOutputAsync runs once per file. Temporary files are appended to the shared
 * tempFiles list, and committed paths go to createdOutputs and to the protected-path set. Page
 * failures that IsRecoverablePageFailure accepts are reported while the run continues, and
 * cancellation ends the run.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using OpenCvSharp;
using BraroFen.Models;

namespace BraroFen.Services;

public sealed partial class TesseractOcrService : IOcrService
{
    /// <summary>
    /// Shared placeholder for a PDF page that failed. The output step tells placeholders apart by
    /// reference identity, so a file whose results are all this instance gets no output.
    /// </summary>
    private static readonly OcrRecognitionResult EmptyRecognition = new(string.Empty, 0, 0, Array.Empty<OcrRecognizedWord>());

    /// <summary>Checks the request itself; returns a validation message key, or null when it can run.</summary>
    private async Task<string?> ValidateRequestAsync(OcrRequest request, CancellationToken cancellationToken)
    {
        // Checks run in this order and stop at the first problem, so an empty input list is
        // reported before a missing folder, and the language-pack lookup happens only once both
        // checks pass.
        if (request.InputPaths.Count == 0)
        {
            return "Ocr.Validation.SelectInput";
        }

        if (string.IsNullOrWhiteSpace(request.OutputFolder))
        {
            return "Validation.ChooseOutputFolder";
        }

        // Installed trained-data codes compare case-insensitively, so a request for "ENG" matches
        // an installed "eng" pack.
        var installedCodes = (await languagePackService.GetLanguagePacksAsync(cancellationToken).ConfigureAwait(false))
            .Where(pack => pack.IsInstalled)
            .Select(pack => pack.TrainedDataCode)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (request.LanguageSelectionMode == OcrLanguageSelectionMode.Automatic)
        {
            // Every normalized candidate must be installed and at least one must survive
            // normalization; for example ["eng", "osd", "ENG "] normalizes to just ["eng"], so
            // only that pack is needed.
            var candidates = NormalizeRealLanguageCodes(request.CandidateLanguageCodes);
            return candidates.Count == 0 || !candidates.All(installedCodes.Contains)
                ? "Ocr.Validation.AutomaticLanguagesMissing"
                : null;
        }

        if (!IsRealLanguageCode(request.LanguageCode))
        {
            return "Ocr.Validation.SelectLanguage";
        }

        // The code is trimmed before the lookup, so " deu " passes when a deu pack is installed.
        return installedCodes.Contains(request.LanguageCode.Trim()) ? null : "Ocr.Validation.MissingLanguage";
    }

    /// <summary>
    /// Lists the pages to recognize: the page range of every PDF, and every frame of every image.
    /// </summary>
    private static PageWorkResult CreatePageWork(IReadOnlyList<OcrInputFileItem> inputs, string pageRangeText)
    {
        var pages = new List<OcrPageWorkItem>();
        foreach (var input in inputs)
        {
            // A missing page count counts as zero: an image then contributes no frames, and a
            // PDF's range is parsed against zero pages.
            var pageCount = input.PageCount ?? 0;
            if (!input.IsPdf)
            {
                // Image frames are numbered from 1, so an image with PageCount 3 yields pages 1, 2
                // and 3; the page range text applies only to PDFs.
                for (var frame = 1; frame <= pageCount; frame++)
                {
                    pages.Add(new OcrPageWorkItem(input.Path, input.DisplayName, frame, false));
                }

                continue;
            }

            // The same range text is parsed against each PDF's own page count, and the first PDF
            // it fails on aborts the whole list with that message key.
            var range = PageRangeSpec.Parse(pageRangeText, pageCount);
            if (!range.IsSuccess || range.Spec is null)
            {
                return PageWorkResult.Failure(range.ValidationMessageKey ?? PdfValidationMessageKeys.PageRangeInvalid);
            }

            pages.AddRange(range.Spec.GetPageNumbers(pageCount)
                .Select(pageNumber => new OcrPageWorkItem(input.Path, input.DisplayName, pageNumber, true)));
        }

        // The caller gets either a message key or a success that carries at least one page.
        return pages.Count == 0
            ? PageWorkResult.Failure(PdfValidationMessageKeys.PageRangeEmpty)
            : PageWorkResult.Success(pages);
    }

    /// <summary>
    /// Renders or decodes, prepares and recognizes every page, then writes one output per input
    /// file. A page that fails is logged and reported; the other pages go on.
    /// </summary>
    private async Task<OcrProcessingBatchResult> ProcessValidatedInputsAsync(
        OcrRequest request,
        IReadOnlyList<OcrInputFileItem> inputs,
        IReadOnlyList<OcrPageWorkItem> pages,
        OutputCommitJournal outputJournal,
        List<string> tempFiles,
        List<string> createdOutputs,
        DateTimeOffset operationTimestamp,
        Guid operationId,
        string progressTitle,
        IProgress<ProgressInfo>? progress,
        CancellationToken cancellationToken)
    {
        var pageTexts = new List<OcrPageTextResult>(pages.Count);
        var pageFailures = new List<OcrPageFailure>();
        // Full paths of every input, compared case-insensitively. The set is passed to the
        // output-path builders and grows with each committed output, so naming for later files
        // sees the sources and every earlier output of this run.
        var protectedPaths = new HashSet<string>(
            inputs.Select(input => Path.GetFullPath(input.Path)),
            StringComparer.OrdinalIgnoreCase);
        // The output folder is created up front, before the recognizer is built or any page runs.
        Directory.CreateDirectory(request.OutputFolder);
        var completedPages = 0;

        // One recognizer serves every page of the run and is disposed when the method leaves,
        // including on cancellation or an exception.
        await using var recognizer = await CreatePageRecognizerAsync(request, cancellationToken).ConfigureAwait(false);
        // Pages are grouped by exact path, and groups keep the order in which their paths first
        // appear. CreatePageWork lists the pages of each input together, so each group is one
        // input file.
        foreach (var fileGroup in pages.GroupBy(page => page.Path, StringComparer.Ordinal))
        {
            var sourcePages = fileGroup.ToArray();
            // All pages of a group come from one input, so the first page decides whether the
            // group is a PDF.
            var isPdfSource = sourcePages[0].IsPdfPage;
            var pageResults = new List<OcrPageImageResult>(sourcePages.Length);
            IPdfRenderSession? renderSession = null;
            try
            {
                foreach (var page in sourcePages)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var pageLabel = FormatPageLabel(request.PageHeaderFormat, page.DisplayName, page.PageNumber);
                    // Captured before the counter moves, so the callback keeps reporting within
                    // this page's slice.
                    var pageStart = completedPages;
                    // Overall progress runs from 2 to 95, and each page owns an equal share of 93
                    // points. With 4 pages, halfway through the second page (pageStart 1, fraction
                    // 0.5) gives 2 + 93 × 1.5 / 4 = 36.875; fractions outside 0 to 1 are clamped.
                    var pageProgress = new InlineProgress<double>(fraction => progress?.Report(new ProgressInfo(
                        operationId,
                        progressTitle,
                        2 + 93 * (pageStart + Math.Clamp(fraction, 0, 1)) / pages.Count,
                        pageLabel,
                        false)));
                    try
                    {
                        // The render session opens on the file's first PDF page and is reused for
                        // its other pages. A null session becomes an InvalidDataException, which
                        // the recoverable-failure filter turns into a page failure.
                        if (isPdfSource && renderSession is null)
                        {
                            renderSession = await pdfRenderSessionFactory.OpenAsync(page.Path, cancellationToken).ConfigureAwait(false)
                                ?? throw new InvalidDataException("The PDF could not be opened for rendering.");
                        }

                        var result = await RecognizePageAsync(recognizer, renderSession, page, tempFiles, pageProgress, cancellationToken)
                            .ConfigureAwait(false);
                        pageResults.Add(result);
                        pageTexts.Add(CreatePageTextResult(page, result.Recognition));
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation ends the whole run and is never recorded as a page failure.
                        throw;
                    }
                    catch (Exception exception) when (IsRecoverablePageFailure(exception))
                    {
                        // Logging uses CancellationToken.None, so the failure record is still
                        // written while the run's token is being cancelled. The returned id links
                        // the failure entry to the page text.
                        var errorId = await logger.WriteAsync(
                                AppLogLevel.Warning,
                                "An OCR page could not be recognized.",
                                exception,
                                new Dictionary<string, string>
                                {
                                    ["PageNumber"] = page.PageNumber.ToString(CultureInfo.InvariantCulture),
                                    ["IsPdfPage"] = page.IsPdfPage.ToString()
                                },
                                CancellationToken.None)
                            .ConfigureAwait(false);
                        pageFailures.Add(new OcrPageFailure(page.Path, page.DisplayName, page.PageNumber, errorId));
                        pageTexts.Add(new OcrPageTextResult(page.Path, page.PageNumber, string.Empty)
                        {
                            RecognitionSucceeded = false,
                            FailureCode = errorId
                        });
                        // Image frames get no placeholder, so a failed frame is simply absent from
                        // its file's output.
                        if (isPdfSource)
                        {
                            // The page stays in the searchable PDF, without a text layer.
                            pageResults.Add(new OcrPageImageResult(page.Path, page.DisplayName, page.PageNumber, string.Empty, true, EmptyRecognition));
                        }
                    }

                    completedPages++;
                    pageProgress.Report(0);
                }
            }
            finally
            {
                // The session is disposed after the file's last page or on any exception, before
                // output writing begins.
                if (renderSession is not null)
                {
                    await renderSession.DisposeAsync().ConfigureAwait(false);
                }
            }

            // No output is written when every result is the failure placeholder, or when there are
            // no results at all. All is true on an empty list, which happens when every frame of
            // an image failed.
            if (pageResults.All(result => ReferenceEquals(result.Recognition, EmptyRecognition)))
            {
                continue;
            }

            // Cancellation is checked again before writing, so a run cancelled by now writes
            // nothing for this file.
            cancellationToken.ThrowIfCancellationRequested();
            var committedPath = await WriteOutputAsync(
                    request,
                    fileGroup.Key,
                    isPdfSource,
                    pageResults,
                    protectedPaths,
                    outputJournal,
                    tempFiles,
                    operationTimestamp,
                    cancellationToken)
                .ConfigureAwait(false);
            // The committed path joins the run's outputs and the protected set, so naming for
            // later files in the batch sees it.
            createdOutputs.Add(committedPath);
            protectedPaths.Add(committedPath);
            // After a file is written, progress jumps to the end of its last page: with 2 of 4
            // pages done, 2 + 93 × 2 / 4 = 48.5, labelled with the output's file name.
            progress?.Report(new ProgressInfo(
                operationId,
                progressTitle,
                2 + 93d * completedPages / pages.Count,
                Path.GetFileName(committedPath),
                false));
        }

        return new OcrProcessingBatchResult(pageTexts, pageFailures);
    }

    /// <summary>
    /// Recognizes one page at the standard resolution; a PDF page whose reading looks weak is
    /// rendered again at the high-detail resolution and the better reading is kept.
    /// </summary>
    private async Task<OcrPageImageResult> RecognizePageAsync(
        IPreparedPageRecognizer recognizer,
        IPdfRenderSession? renderSession,
        OcrPageWorkItem page,
        List<string> tempFiles,
        IProgress<double> pageProgress,
        CancellationToken cancellationToken)
    {
        // The first pass always uses StandardOcrDpi. For images renderSession is null and the page
        // is decoded from its own file.
        var prepared = await PreparePageAsync(renderSession, page, StandardOcrDpi, tempFiles, cancellationToken)
            .ConfigureAwait(false);
        // For PDF pages the first pass fills 0 to 0.6 of the page's progress and the high-detail
        // pass fills 0.6 to 1.0, so a detail value of 0.5 reports 0.8. Images have no second pass
        // and report unscaled.
        var detailProgress = renderSession is null ? pageProgress : new InlineProgress<double>(value => pageProgress.Report(value * 0.6));
        var recognition = await recognizer.RecognizeAsync(prepared, detailProgress, cancellationToken).ConfigureAwait(false);
        // Only PDF pages can be rendered again at HighDetailOcrDpi, and only when
        // ShouldTryHigherDpi flags the first reading.
        if (renderSession is not null && ShouldTryHigherDpi(recognition))
        {
            var detailPage = await PreparePageAsync(renderSession, page, HighDetailOcrDpi, tempFiles, cancellationToken)
                .ConfigureAwait(false);
            var detail = await recognizer.RecognizeHigherDetailAsync(
                    detailPage,
                    new InlineProgress<double>(value => pageProgress.Report(0.6 + value * 0.4)),
                    cancellationToken)
                .ConfigureAwait(false);
            // The detail reading must score strictly higher; on a tie the standard-resolution
            // reading and image are kept. Files from both passes stay in tempFiles either way.
            if (RecognitionScore(detail) > RecognitionScore(recognition))
            {
                prepared = detailPage;
                recognition = detail;
            }
        }

        // The image path of whichever pass won is returned together with its recognition.
        return new OcrPageImageResult(page.Path, page.DisplayName, page.PageNumber, prepared.SourceImagePath, page.IsPdfPage, recognition);
    }

    /// <summary>
    /// Produces a preprocessed page. A PDF page is rendered at effectiveDpi, with
    /// MaximumOcrRenderPixels as the pixel limit, into a temporary PNG, while an image file is used
    /// in place. OcrImagePreprocessor.Prepare then runs on a worker thread.
    /// </summary>
    private static async Task<OcrPreparedPage> PreparePageAsync(
        IPdfRenderSession? renderSession,
        OcrPageWorkItem page,
        int effectiveDpi,
        List<string> tempFiles,
        CancellationToken cancellationToken)
    {
        var imagePath = page.Path;
        // Image page numbers are 1-based frame numbers, so frame 3 is index 2.
        var frameIndex = page.PageNumber - 1;
        if (page.IsPdfPage)
        {
            // renderSession is non-null here for PDF pages, because ProcessValidatedInputsAsync
            // opens it before any PDF page is recognized.
            var rendered = await renderSession!.RenderPageForOcrAsync(
                    page.PageNumber - 1,
                    effectiveDpi,
                    MaximumOcrRenderPixels,
                    cancellationToken)
                .ConfigureAwait(false);
            imagePath = TemporaryOutputFile.CreateImagePath("ocr-render", ".png");
            // Registered before the write, so the file is tracked even if the write fails.
            tempFiles.Add(imagePath);
            await File.WriteAllBytesAsync(imagePath, rendered.ImageBytes, cancellationToken).ConfigureAwait(false);
            // The rendered PNG holds a single image, so it is read as frame 0.
            frameIndex = 0;
        }

        var temporaryFiles = new List<string>();
        try
        {
            return await Task.Run(
                    () => OcrImagePreprocessor.Prepare(imagePath, frameIndex, page.IsPdfPage, effectiveDpi, temporaryFiles, cancellationToken),
                    cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            // Files made during preprocessing are added in finally, so they are tracked even when
            // Prepare throws or is cancelled.
            tempFiles.AddRange(temporaryFiles);
        }
    }

    private static OcrPageTextResult CreatePageTextResult(OcrPageWorkItem page, OcrRecognitionResult recognition)
    {
        // Confidence is scaled to percent, and a negative value marks it as unknown: 0.87 becomes
        // 87, and any negative value becomes -1.
        return new OcrPageTextResult(page.Path, page.PageNumber, recognition.Text)
        {
            EngineId = recognition.EngineId,
            EngineVersion = recognition.EngineVersion,
            MeanConfidence = recognition.MeanConfidence < 0 ? -1 : recognition.MeanConfidence * 100,
            ProfileId = recognition.ProfileId,
            EffectiveDpi = recognition.EffectiveDpi,
            AppliedRotationDegrees = recognition.AppliedRotationDegrees,
            AppliedDeskewDegrees = recognition.AppliedDeskewDegrees,
            DetectedScript = recognition.DetectedScript,
            DetectedLanguageCodes = recognition.DetectedLanguageCodes,
            ReadingDirection = recognition.ReadingDirection,
            QualityWarningKeys = recognition.QualityWarningKeys,
            FailureCode = string.Empty
        };
    }

    /// <summary>Writes the plain-text file (a header per page) or the searchable PDF of one input and commits it.</summary>
    private static async Task<string> WriteOutputAsync(
        OcrRequest request,
        string sourcePath,
        bool isPdfSource,
        IReadOnlyList<OcrPageImageResult> pageResults,
        ISet<string> protectedPaths,
        OutputCommitJournal outputJournal,
        List<string> tempFiles,
        DateTimeOffset operationTimestamp,
        CancellationToken cancellationToken)
    {
        // In automatic mode the label joins the distinct real languages detected on any page, in
        // first-seen order, for example "eng+deu"; when none qualify it is "auto". Otherwise it is
        // the requested code, trimmed.
        var languageLabel = request.LanguageSelectionMode == OcrLanguageSelectionMode.Automatic
            ? string.Join('+', pageResults
                .SelectMany(result => result.Recognition.DetectedLanguageCodes)
                .Where(IsRealLanguageCode)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .DefaultIfEmpty("auto"))
            : request.LanguageCode.Trim();
        string temporaryPath;
        string finalPath;
        if (request.OutputType == OcrOutputType.PlainText)
        {
            temporaryPath = TemporaryOutputFile.CreateImagePath("ocr", ".txt");
            tempFiles.Add(temporaryPath);
            var text = new StringBuilder();
            // Pages are written in page-number order, each as a label line, the trimmed text and a
            // blank line.
            foreach (var result in pageResults.OrderBy(result => result.PageNumber))
            {
                text.Append(FormatPageLabel(request.PageHeaderFormat, result.DisplayName, result.PageNumber))
                    .Append(Environment.NewLine)
                    .Append(result.Recognition.Text.Trim())
                    .Append(Environment.NewLine)
                    .Append(Environment.NewLine);
            }

            // The text goes to a temporary file first; the final path receives it only through the
            // journal move below.
            await File.WriteAllTextAsync(temporaryPath, text.ToString(), Encoding.UTF8, cancellationToken).ConfigureAwait(false);
            finalPath = CreateSafeTextOutputPath(
                request.OutputFolder,
                request.NamingPattern,
                sourcePath,
                languageLabel,
                protectedPaths,
                operationTimestamp,
                request.CollisionBehavior);
        }
        else
        {
            temporaryPath = TemporaryOutputFile.CreatePdfPath("ocr");
            tempFiles.Add(temporaryPath);
            // The searchable PDF is built on a worker thread from every page result, placeholders
            // included.
            await Task.Run(
                    () => WriteSearchablePdf(
                        temporaryPath,
                        Path.GetFileNameWithoutExtension(sourcePath),
                        sourcePath,
                        isPdfSource,
                        pageResults,
                        cancellationToken),
                    cancellationToken)
                .ConfigureAwait(false);
            finalPath = CreateSafePdfOutputPath(
                request.OutputFolder,
                request.NamingPattern,
                sourcePath,
                languageLabel,
                protectedPaths,
                operationTimestamp,
                request.CollisionBehavior);
        }

        cancellationToken.ThrowIfCancellationRequested();
        // An existing file may be replaced only when the request carries ReplaceExistingConfirmed.
        // The returned path is the one actually committed.
        return outputJournal.MoveToFinal(
            temporaryPath,
            finalPath,
            request.CollisionBehavior == OutputCollisionBehavior.ReplaceExistingConfirmed);
    }

    /// <summary>Failures that end one page (or one measurement) rather than the whole run.</summary>
    private static bool IsRecoverablePageFailure(Exception exception)
    {
        // I/O, access, data-format, unsupported-format, OpenCV, native-interop and Tesseract CLI
        // validation errors count per page. Anything else, cancellation included, propagates and
        // ends the run.
        return exception is IOException
            or UnauthorizedAccessException
            or InvalidDataException
            or NotSupportedException
            or OpenCVException
            or ExternalException
            or TesseractCliRuntimeValidationException;
    }

    /// <summary>
    /// Accepts a single concrete trained-data code. "eng" and "chi_sim" pass, while empty values,
    /// "all", "auto", "osd", anything ending in "_vert", a combined "eng+deu" and codes with other
    /// characters fail. Surrounding spaces are tolerated, inner ones are not.
    /// </summary>
    private static bool IsRealLanguageCode([NotNullWhen(true)] string? value) =>
        !string.IsNullOrWhiteSpace(value) &&
        !value.Equals("all", StringComparison.OrdinalIgnoreCase) &&
        !value.Equals("auto", StringComparison.OrdinalIgnoreCase) &&
        !value.Equals("osd", StringComparison.OrdinalIgnoreCase) &&
        !value.EndsWith("_vert", StringComparison.OrdinalIgnoreCase) &&
        !value.Contains('+', StringComparison.Ordinal) &&
        value.Trim().All(character => char.IsAsciiLetterOrDigit(character) || character == '_');

    /// <summary>
    /// Keeps only real codes, trims them and drops duplicates that differ only in case, keeping the
    /// first spelling.
    /// </summary>
    private static IReadOnlyList<string> NormalizeRealLanguageCodes(IEnumerable<string> codes) =>
        codes
            .Where(IsRealLanguageCode)
            .Select(code => code.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

    private static void DeleteFile(string path) => TemporaryOutputFile.DeleteQuietly(path);
}
