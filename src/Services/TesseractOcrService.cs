/*
 * Checks mixed PDF and image paths and then runs OCR over them. ValidateInputsAsync sends each
 * path to one of three checks by its extension: PDFs go to the PDF validation service, image
 * extensions go to a trial decode, and anything else is marked unsupported. RunOcrAsync first
 * enters the optional concurrency gate, then checks the request, the inputs and the page range,
 * and passes the page work to ProcessValidatedInputsAsync. That call fills shared lists of temp
 * files and created outputs. If the run is cancelled or fails, the outputs created so far are
 * deleted, and temp files are deleted on every exit path.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using OpenCvSharp;
using BraroFen.Models;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace BraroFen.Services;

/// <summary>Runs local OCR against selected PDFs and common document images.</summary>
public sealed partial class TesseractOcrService : IOcrService
{
    private const int MaxAutomaticLanguageWorkers = 3;
    private const int MaxAutomaticLanguageProbeWorkers = 4;
    private const int MaxConsecutiveAutomaticShortlistReuses = 5;
    private const int AutomaticLanguageProbeMaximumLongSide = 1800;
    private const long AutomaticLanguageProbeMaximumPixels = 2_400_000L;
    private const int StandardOcrDpi = 300;
    private const int HighDetailOcrDpi = 400;
    private const long MaximumOcrRenderPixels = 50_000_000L;
    private const double PointsPerInch = 72;
    private const double MillimetersPerInch = 25.4;
    /// <summary>
    /// Converts the A4 paper size from millimetres to PDF points: 210 / 25.4 * 72 ≈ 595.28 for the
    /// short side, and 297 / 25.4 * 72 ≈ 841.89 for the long side.
    /// </summary>
    private const double A4ShortSidePoints = 210 / MillimetersPerInch * PointsPerInch;
    private const double A4LongSidePoints = 297 / MillimetersPerInch * PointsPerInch;
    private static readonly XPdfFontOptions EmbeddedUnicodeFontOptions = new(PdfFontEncoding.Unicode, PdfFontEmbedding.EmbedCompleteFontFile);
    /// <summary>
    /// Black with an alpha of 1 out of 255, so text drawn with this brush is almost fully
    /// transparent.
    /// </summary>
    private static readonly XSolidBrush SearchablePdfTextBrush = new XSolidBrush(XColor.FromArgb(1, 0, 0, 0));

    /// <summary>
    /// Uses a case-insensitive comparer, so ".PDF" and ".Pdf" take the PDF path too.
    /// </summary>
    private static readonly HashSet<string> PdfExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".pdf"
    };

    /// <summary>
    /// Matching one of these extensions only sends the file to the image check; the trial decode in
    /// ValidateOcrImageAsync decides whether it is valid.
    /// </summary>
    private static readonly HashSet<string> CandidateImageExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".jpg",
        ".jpeg",
        ".png",
        ".bmp",
        ".tif",
        ".tiff",
        ".webp",
        ".heic",
        ".heif"
    };

    /// <summary>
    /// ASCII byte patterns for the PDF content-stream text-showing operators Tj, TJ, ' and ", each
    /// with the space or T* that surrounds it here.
    /// </summary>
    private static readonly byte[][] PdfTextOperators =
    [
        Encoding.ASCII.GetBytes(" Tj"),
        Encoding.ASCII.GetBytes(" TJ"),
        Encoding.ASCII.GetBytes("' T*"),
        Encoding.ASCII.GetBytes("\" T*")
    ];

    /// <summary>
    /// Runs the font bootstrap once, before the type is first used.
    /// </summary>
    static TesseractOcrService()
    {
        OcrPdfFontBootstrap.Initialize();
    }

    private readonly IOcrLanguagePackService languagePackService;
    private readonly IOcrEngineSessionFactory ocrEngineSessionFactory;
    private readonly IPdfFileValidationService pdfValidationService;
    private readonly IPdfRenderSessionFactory pdfRenderSessionFactory;
    private readonly IAppLogger logger;
    private readonly TimeProvider timeProvider;
    private readonly IProcessingConcurrencyGate? concurrencyGate;

    /// <summary>Creates the OCR service with optional test seams.</summary>
    public TesseractOcrService(
        IOcrLanguagePackService? languagePackService = null,
        IOcrEngineAdapter? ocrEngine = null,
        IPdfFileValidationService? pdfValidationService = null,
        IImageFileValidationService? imageValidationService = null,
        IPdfRenderService? pdfRenderService = null,
        IAppLogger? logger = null,
        TimeProvider? timeProvider = null,
        IProcessingConcurrencyGate? concurrencyGate = null,
        IOcrEngineSessionFactory? ocrEngineSessionFactory = null,
        IPdfRenderSessionFactory? pdfRenderSessionFactory = null)
    {
        this.languagePackService = languagePackService ?? new OcrLanguagePackService();
        // An explicit session factory takes priority; a bare engine adapter is wrapped in a
        // factory, and with neither, the default CLI factory is used.
        this.ocrEngineSessionFactory = ocrEngineSessionFactory
            ?? (ocrEngine is null
                ? TesseractCliOcrEngineSessionFactory.CreateDefault()
                : new OcrEngineAdapterSessionFactory(ocrEngine));
        this.pdfValidationService = pdfValidationService ?? new PdfFileValidationService();
        // Uses the same priority rule as the OCR engine: an explicit render session factory, then
        // a wrapped render service, then the Windows default.
        this.pdfRenderSessionFactory = pdfRenderSessionFactory
            ?? (pdfRenderService is null
                ? new WindowsPdfRenderSessionFactory()
                : new PdfRenderServiceSessionFactory(pdfRenderService));
        this.logger = logger ?? NullAppLogger.Instance;
        this.timeProvider = timeProvider ?? TimeProvider.System;
        this.concurrencyGate = concurrencyGate;
    }

    /// <summary>Validates mixed PDF and supported image input paths.</summary>
    public async Task<IReadOnlyList<OcrInputFileItem>> ValidateInputsAsync(
        IEnumerable<string> paths,
        CancellationToken cancellationToken = default)
    {
        // A null sequence throws, but null or whitespace entries inside it are skipped without
        // creating an item.
        ArgumentNullException.ThrowIfNull(paths);

        var items = new List<OcrInputFileItem>();
        foreach (var path in paths.Where(path => !string.IsNullOrWhiteSpace(path)))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var extension = Path.GetExtension(path);

            // Path.GetExtension returns an empty string for a path with no extension, so such
            // paths match neither set and end up as unsupported.
            if (PdfExtensions.Contains(extension))
            {
                var pdfValidation = await pdfValidationService.ValidateAsync(path, cancellationToken).ConfigureAwait(false);
                // The flag pair true,false here, false,true for images and false,false for
                // unsupported input tells the three kinds of item apart.
                items.Add(new OcrInputFileItem(
                    Guid.NewGuid(),
                    pdfValidation.Path,
                    pdfValidation.DisplayName,
                    pdfValidation.FileSize,
                    true,
                    false,
                    pdfValidation.PageCount,
                    pdfValidation.IsValid,
                    pdfValidation.ValidationMessageKey));
                continue;
            }

            if (CandidateImageExtensions.Contains(extension))
            {
                items.Add(await ValidateOcrImageAsync(path, cancellationToken).ConfigureAwait(false));
                continue;
            }

            // The file may not exist, so the name falls back to the path and the size to 0; the
            // item is always invalid.
            var fileInfo = File.Exists(path) ? new FileInfo(path) : null;
            items.Add(new OcrInputFileItem(
                Guid.NewGuid(),
                path,
                fileInfo?.Name ?? Path.GetFileName(path),
                fileInfo?.Length ?? 0,
                false,
                false,
                null,
                false,
                "Ocr.Validation.UnsupportedInput"));
        }

        return items;
    }

    private static async Task<OcrInputFileItem> ValidateOcrImageAsync(string path, CancellationToken cancellationToken)
    {
        // Decoding is CPU- and IO-bound, so it runs on the thread pool. Passing the token lets a
        // cancellation before the task starts cancel it.
        return await Task.Run(() =>
        {
            var fileInfo = new FileInfo(path);
            // A missing file and an empty file each get their own message key without any decode
            // attempt.
            if (!fileInfo.Exists || fileInfo.Length == 0)
            {
                return new OcrInputFileItem(
                    Guid.NewGuid(),
                    path,
                    fileInfo.Name,
                    fileInfo.Exists ? fileInfo.Length : 0,
                    false,
                    true,
                    null,
                    false,
                    fileInfo.Exists ? "Validation.Image.ZeroByte" : "Validation.Image.Missing");
            }

            try
            {
                var frames = BraroFen.Services.DocumentImageDecoder.DecodeFrames(path, cancellationToken);
                // Only the frame count is kept, as the page count; the decoded frames are disposed
                // right away in the finally block.
                try
                {
                    return new OcrInputFileItem(
                        Guid.NewGuid(),
                        path,
                        fileInfo.Name,
                        fileInfo.Length,
                        false,
                        true,
                        frames.Count,
                        frames.Count > 0,
                        frames.Count > 0
                            ? "Validation.Image.Valid"
                            : "Validation.Image.DecodeFailed");
                }
                finally
                {
                    foreach (var frame in frames)
                    {
                        frame.Dispose();
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown, so it is never reported as a decode failure.
                throw;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException or InvalidDataException or OpenCVException)
            {
                return new OcrInputFileItem(
                    Guid.NewGuid(),
                    path,
                    fileInfo.Name,
                    fileInfo.Length,
                    false,
                    true,
                    null,
                    false,
                    "Validation.Image.DecodeFailed");
            }
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Runs OCR and optional searchable PDF creation.</summary>
    public async Task<OcrResult> RunOcrAsync(
        OcrRequest request,
        IProgress<ProgressInfo>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);

        var stopwatch = Stopwatch.StartNew();
        var operationId = Guid.NewGuid();
        // The timestamp is taken once and passed down, so every output of one run shares the same
        // time.
        var operationTimestamp = timeProvider.GetLocalNow();
        var tempFiles = new List<string>();
        var createdOutputs = new List<string>();
        // The journal is disposed when the method exits, and Complete is called only on the
        // success path.
        using var outputJournal = new OutputCommitJournal();

        try
        {
        // The gate is entered inside the try, so a cancellation while waiting returns
        // UserCancelled. It is released when the try block exits.
        using var gate = concurrencyGate is null
            ? null
            : await concurrencyGate.EnterAsync(cancellationToken).ConfigureAwait(false);
        progress?.Report(new ProgressInfo(operationId, "OCR", 0, string.Empty, false));

        // The checks run in order: request, input list, each input, then the page range. The first
        // failure ends the run with that message key, before any OCR work.
        var requestValidationMessageKey = await ValidateRequestAsync(request, cancellationToken).ConfigureAwait(false);
        if (requestValidationMessageKey is not null)
        {
            return OcrResult.ValidationFailure(requestValidationMessageKey, stopwatch.Elapsed);
        }

        var inputs = await ValidateInputsAsync(request.InputPaths, cancellationToken).ConfigureAwait(false);
        // For example, if every path is blank, ValidateInputsAsync returns no items and the user
        // is asked to select an input.
        if (inputs.Count == 0)
        {
            return OcrResult.ValidationFailure("Ocr.Validation.SelectInput", stopwatch.Elapsed);
        }

        // Only the first invalid input is reported, even if several fail.
        var invalidInput = inputs.FirstOrDefault(input => !input.IsValid);
        if (invalidInput is not null)
        {
            return OcrResult.ValidationFailure(invalidInput.ValidationMessageKey, stopwatch.Elapsed);
        }

        // One page-range text applies across all validated inputs; a failure without a key falls
        // back to the generic invalid-range key.
        var pageWork = CreatePageWork(inputs, request.PageRangeText);
        if (!pageWork.IsSuccess)
        {
            return OcrResult.ValidationFailure(pageWork.ValidationMessageKey ?? "Validation.PageRange.Invalid", stopwatch.Elapsed);
        }

        // tempFiles and createdOutputs are filled during processing, so the catch and finally
        // blocks can clean up whatever exists at the moment of failure.
        var batch = await ProcessValidatedInputsAsync(
                request,
                inputs,
                pageWork.Pages,
                outputJournal,
                tempFiles,
                createdOutputs,
                operationTimestamp,
                operationId,
                "OCR",
                progress,
                cancellationToken)
            .ConfigureAwait(false);

        // The journal is marked complete before the 100% report, and only after all processing has
        // succeeded.
        outputJournal.Complete();
        progress?.Report(new ProgressInfo(operationId, "OCR", 100, string.Empty, false));
        stopwatch.Stop();
        return OcrResult.Success(createdOutputs, batch.PageTexts, stopwatch.Elapsed, batch.PageFailures);
        }
        catch (OperationCanceledException)
        {
            // On cancellation, the outputs written so far are removed and nothing is logged.
            foreach (var output in createdOutputs)
            {
                DeleteFile(output);
            }

            stopwatch.Stop();
            return OcrResult.UserCancelled(stopwatch.Elapsed);
        }
        catch (Exception ex)
        {
            stopwatch.Stop();
            foreach (var output in createdOutputs)
            {
                DeleteFile(output);
            }

            // CancellationToken.None is used so the error is still logged when the caller's token
            // is cancelled. The returned error id goes into the result.
            var errorId = await logger.WriteAsync(
                    AppLogLevel.Error,
                    "OCR operation failed.",
                    ex,
                    new Dictionary<string, string>
                    {
                        ["InputCount"] = request.InputPaths.Count.ToString(CultureInfo.InvariantCulture),
                        ["CreatesOutputFiles"] = (request.OutputType is OcrOutputType.PlainText or OcrOutputType.SearchablePdf).ToString(),
                        ["LanguageCode"] = request.LanguageCode
                    },
                    CancellationToken.None)
                .ConfigureAwait(false);
            return OcrResult.UnexpectedError(errorId, stopwatch.Elapsed);
        }
        finally
        {
            // Runs on every exit path, including early validation returns, when the list is still
            // empty.
            foreach (var tempFile in tempFiles)
            {
                DeleteFile(tempFile);
            }
        }
    }

}
