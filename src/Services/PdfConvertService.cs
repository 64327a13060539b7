/*
 * Both conversions follow the same path. They enter the optional concurrency gate, check the
 * request and return a validation-failure result at the first problem. Each output is then written
 * to a temporary file and moved to its final name through an OutputCommitJournal, whose Complete
 * is called only after every output has moved. Images-to-PDF builds the whole document on a
 * thread-pool thread and commits one file, while PDF-to-images renders, writes and commits page by
 * page inside its own loop. Cancellation returns UserCancelled and deletes temporary files not yet
 * moved; any other exception is logged and returned as UnexpectedError with the log's path.
 */
using System.Globalization;
using BraroFen.Models;
using OpenCvSharp;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace BraroFen.Services;

/// <summary>
/// Turns an ordered list of images into one PDF (one page per image, the image scaled into the
/// margin box) and writes selected PDF pages as PNG or JPG files. Images are decoded and
/// re-encoded as JPEG with OpenCV; PDF pages are rendered through the program's render sessions
/// (Windows.Data.Pdf by default).
/// </summary>
public sealed class PdfConvertService : IPdfConvertService
{
    /// <summary>
    /// Titles shown in progress reports; each call also tags its reports with its own operation id,
    /// so two runs with the same title stay apart.
    /// </summary>
    private const string ImagesTitle = "Images to PDF";
    private const string PdfTitle = "PDF to images";
    /// <summary>
    /// Image pixels become points at 96 per inch: a 1920 x 1080 pixel image is treated as 1440 x
    /// 810 points (20 x 11.25 inches).
    /// </summary>
    private const double AssumedImageDpi = 96d;
    /// <summary>
    /// About 1.333 pixels per point at 100 % scale, so an A4 page 595.28 points wide renders 793
    /// pixels wide after flooring.
    /// </summary>
    private const double RenderDipsPerPoint = 96d / 72d;
    /// <summary>
    /// Render caps applied in ReadRenderSizes: 10,000 pixels on the longer side and 100 million
    /// pixels in area; whichever is tighter wins.
    /// </summary>
    private const int MaximumRenderDimension = 10_000;
    private const long MaximumRenderPixelCount = 100_000_000;

    /// <summary>
    /// Only the extension is checked here, case-insensitively, so ".PNG" passes; a file with a
    /// listed extension that OpenCV cannot read still fails later with the decode key.
    /// </summary>
    private static readonly HashSet<string> SupportedImageExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".jpg",
        ".jpeg",
        ".png",
        ".bmp",
        ".tif",
        ".tiff",
        ".webp",
    };

    private readonly IPdfFileValidationService pdfValidationService;
    private readonly IOutputPlanningService outputPlanningService;
    private readonly IPdfRenderSessionFactory renderSessionFactory;
    private readonly IAppLogger logger;
    private readonly TimeProvider timeProvider;
    /// <summary>
    /// Null means calls are not limited; otherwise each conversion holds one slot of the gate while
    /// it runs.
    /// </summary>
    private readonly IProcessingConcurrencyGate? concurrencyGate;

    /// <summary>
    /// Every dependency is optional; a missing one is replaced by the default implementation, a
    /// logger that writes nothing, or the system clock.
    /// </summary>
    public PdfConvertService(
        IPdfFileValidationService? pdfValidationService = null,
        IOutputPlanningService? outputPlanningService = null,
        IPdfRenderSessionFactory? renderSessionFactory = null,
        IAppLogger? logger = null,
        TimeProvider? timeProvider = null,
        IProcessingConcurrencyGate? concurrencyGate = null)
    {
        this.pdfValidationService = pdfValidationService ?? new PdfFileValidationService();
        this.outputPlanningService = outputPlanningService ?? new OutputPlanningService();
        this.renderSessionFactory = renderSessionFactory ?? new WindowsPdfRenderSessionFactory();
        this.logger = logger ?? NullAppLogger.Instance;
        this.timeProvider = timeProvider ?? TimeProvider.System;
        this.concurrencyGate = concurrencyGate;
    }

    public async Task<PdfConvertResult> ImagesToPdfAsync(
        ImagesToPdfRequest request,
        IProgress<ProgressInfo>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);

        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        var operationId = Guid.NewGuid();
        string? tempPath = null;
        // Complete is called only on the success path; the journal is disposed when the method
        // returns, whatever the outcome.
        using var outputJournal = new OutputCommitJournal();

        try
        {
            // The slot is held for the rest of the try block and released before either catch
            // handler runs, so logging a failure happens outside the gate. Waiting for a slot can
            // itself be cancelled, which ends in UserCancelled.
            using var _ = concurrencyGate is null
                ? null
                : await concurrencyGate.EnterAsync(cancellationToken).ConfigureAwait(false);
            // Reported before validation, so a request that fails validation never gets past 0.
            progress?.Report(new ProgressInfo(operationId, ImagesTitle, 0, string.Empty, false));

            var validationKey = ValidateImagesRequest(request);
            if (validationKey is not null)
            {
                return PdfConvertResult.ValidationFailure(validationKey, stopwatch.Elapsed);
            }

            // The plan applies the requested collision behaviour and yields the final path the PDF
            // is later moved to.
            var outputPlan = outputPlanningService.CreatePlan(
                request.OutputFolder,
                request.OutputFileName,
                request.ImagePaths,
                request.CollisionBehavior);
            Directory.CreateDirectory(outputPlan.OutputFolder);
            // The PDF is saved here first, so a failure or cancellation before the move leaves any
            // file at the final path untouched.
            tempPath = TemporaryOutputFile.CreatePdfPath("images-to-pdf");
            progress?.Report(new ProgressInfo(operationId, ImagesTitle, 5, string.Empty, false));

            // The document is built synchronously, so it runs on the thread pool. If the token is
            // already cancelled when Task.Run starts, awaiting throws an
            // OperationCanceledException, which is handled below like any other cancellation.
            var execution = await Task
                .Run(
                    () => WriteImagesPdf(
                        request,
                        tempPath,
                        outputPlan.FinalPath,
                        outputJournal,
                        operationId,
                        progress,
                        cancellationToken),
                    cancellationToken)
                .ConfigureAwait(false);

            stopwatch.Stop();
            // A file OpenCV cannot decode ends the run before the PDF is saved or moved. It is
            // reported as a validation failure with that key and is not logged as an error.
            if (execution.DecodeFailureKey is not null)
            {
                TemporaryOutputFile.DeleteQuietly(tempPath);
                return PdfConvertResult.ValidationFailure(execution.DecodeFailureKey, stopwatch.Elapsed);
            }

            outputJournal.Complete();
            return PdfConvertResult.Success(
                [execution.OutputPath!],
                execution.OriginalTotalSize,
                execution.OutputSize,
                stopwatch.Elapsed);
        }
        catch (OperationCanceledException)
        {
            // tempPath is still null when cancellation came before the plan was made.
            TemporaryOutputFile.DeleteQuietly(tempPath);
            stopwatch.Stop();
            return PdfConvertResult.UserCancelled(stopwatch.Elapsed);
        }
        catch (Exception exception)
        {
            TemporaryOutputFile.DeleteQuietly(tempPath);
            stopwatch.Stop();
            // The log is written with CancellationToken.None so it is not cut short by the
            // operation's own token. The returned log path goes into the result for the user.
            var logPath = await logger.WriteAsync(
                AppLogLevel.Error,
                "Images to PDF conversion failed.",
                exception,
                new Dictionary<string, string>
                {
                    ["ImageCount"] = request.ImagePaths.Count.ToString(CultureInfo.InvariantCulture),
                    ["OutputFolder"] = request.OutputFolder,
                },
                CancellationToken.None).ConfigureAwait(false);
            return PdfConvertResult.UnexpectedError(logPath, stopwatch.Elapsed);
        }
    }

    /// <summary>
    /// The request is checked in a fixed order: source, folder, naming pattern, then the PDF
    /// itself, page range, scale and quality. The first failure ends the call with its key before
    /// any file is written.
    /// </summary>
    public async Task<PdfConvertResult> PdfToImagesAsync(
        PdfToImagesRequest request,
        IProgress<ProgressInfo>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);

        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        var operationId = Guid.NewGuid();
        // Holds only temporary images not yet moved to their final names; each is removed once
        // committed, so the catch handlers delete only leftovers.
        var temporaryFiles = new List<string>();
        using var outputJournal = new OutputCommitJournal();

        try
        {
            using var _ = concurrencyGate is null
                ? null
                : await concurrencyGate.EnterAsync(cancellationToken).ConfigureAwait(false);
            progress?.Report(new ProgressInfo(operationId, PdfTitle, 0, string.Empty, false));

            if (string.IsNullOrWhiteSpace(request.SourcePdfPath))
            {
                return PdfConvertResult.ValidationFailure("Convert.Pdf.Validation.NoSource", stopwatch.Elapsed);
            }

            if (string.IsNullOrWhiteSpace(request.OutputFolder))
            {
                return PdfConvertResult.ValidationFailure("Validation.ChooseOutputFolder", stopwatch.Elapsed);
            }

            if (string.IsNullOrWhiteSpace(request.NamingPattern))
            {
                return PdfConvertResult.ValidationFailure("Convert.Validation.NamingPatternRequired", stopwatch.Elapsed);
            }

            var sourceFile = await pdfValidationService
                .ValidateAsync(request.SourcePdfPath, cancellationToken)
                .ConfigureAwait(false);
            // An invalid file, or a valid one without a page count, fails with the validator's key
            // or falls back to the corrupt key.
            if (!sourceFile.IsValid || sourceFile.PageCount is not int pageCount)
            {
                return PdfConvertResult.ValidationFailure(
                    sourceFile.ValidationMessageKey ?? PdfValidationMessageKeys.Corrupt,
                    stopwatch.Elapsed);
            }

            // The range text is parsed against the real page count, so numbers beyond the last
            // page are handled by the parser, not here.
            var range = PageRangeSpec.Parse(request.PageRangeText, pageCount);
            if (!range.IsSuccess || range.Spec is null)
            {
                return PdfConvertResult.ValidationFailure(
                    range.ValidationMessageKey ?? PdfValidationMessageKeys.PageRangeInvalid,
                    stopwatch.Elapsed);
            }

            // Both limits are inclusive: 25 and 400 are accepted, 24 and 401 are not.
            if (request.ScalePercent is < 25 or > 400)
            {
                return PdfConvertResult.ValidationFailure("Convert.Validation.ScaleInvalid", stopwatch.Elapsed);
            }

            if (request.JpegQuality is < 1 or > 100)
            {
                return PdfConvertResult.ValidationFailure("Convert.Validation.QualityInvalid", stopwatch.Elapsed);
            }

            // Named exactly as ConvertPageViewModel predicts them for its confirmation guards.
            var pageNumbers = range.Spec.GetPageNumbers(pageCount);
            var sourceName = Path.GetFileNameWithoutExtension(request.SourcePdfPath);
            // Taken once, so every page of one run gets the same timestamp in its name.
            var timestamp = timeProvider.GetLocalNow();
            // Each formatted name is sanitized and combined with the output folder. GetFullPath
            // then turns a relative folder into an absolute path based on the current directory.
            // finalPaths[i] belongs to pageNumbers[i].
            var finalPaths = pageNumbers
                .Select(page => ConvertOutputNameFormatter.FormatPageImageName(
                    request.NamingPattern,
                    sourceName,
                    page,
                    request.OutputFormat,
                    timestamp))
                .Select(name => SafeFileNameSanitizer.Sanitize(name, "Taldetix Convert"))
                .Select(name => Path.GetFullPath(Path.Combine(request.OutputFolder, name)))
                .ToArray();
            // Sizes are read with PDFsharp before the render session opens; renderSizes[i] belongs
            // to pageNumbers[i], as the loop below relies on.
            var renderSizes = ReadRenderSizes(request.SourcePdfPath, pageNumbers, request.ScalePercent);
            Directory.CreateDirectory(request.OutputFolder);
            progress?.Report(new ProgressInfo(operationId, PdfTitle, 5, string.Empty, false));

            // A factory that returns null is treated as an unexpected failure and logged, not as a
            // validation failure.
            var session = await renderSessionFactory
                .OpenAsync(request.SourcePdfPath, cancellationToken)
                .ConfigureAwait(false)
                ?? throw new InvalidOperationException("The PDF could not be opened for rendering.");
            var outputPaths = new List<string>(pageNumbers.Count);
            long outputTotalSize = 0;
            // The session is disposed asynchronously when the loop ends, whether it finishes, is
            // cancelled or throws.
            await using (session.ConfigureAwait(false))
            {
                // Any format other than Jpg is written as PNG.
                var extension = request.OutputFormat == PdfToImageOutputFormat.Jpg ? ".jpg" : ".png";
                for (var index = 0; index < pageNumbers.Count; index++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Page numbers are 1-based, while the renderer takes a 0-based index, hence
                    // the minus one.
                    var rendered = await session
                        .RenderPageAsync(pageNumbers[index] - 1, renderSizes[index], cancellationToken)
                        .ConfigureAwait(false);
                    // For Jpg, the renderer's bytes are decoded and re-encoded at the requested
                    // quality; for PNG, they are written unchanged.
                    var imageBytes = request.OutputFormat == PdfToImageOutputFormat.Jpg
                        ? EncodeAsJpeg(rendered.ImageBytes, request.JpegQuality)
                        : rendered.ImageBytes;

                    var temporaryPath = TemporaryOutputFile.CreateImagePath("pdf-to-images", extension);
                    temporaryFiles.Add(temporaryPath);
                    await File.WriteAllBytesAsync(temporaryPath, imageBytes, cancellationToken).ConfigureAwait(false);
                    // Checked after the write but before the move, so a cancelled run does not
                    // commit the page it was working on.
                    cancellationToken.ThrowIfCancellationRequested();
                    // Overwriting is allowed only for ReplaceExistingConfirmed. The returned path,
                    // which is what gets reported and measured, is used from here on instead of
                    // finalPaths[index].
                    var committedPath = outputJournal.MoveToFinal(
                        temporaryPath,
                        finalPaths[index],
                        request.CollisionBehavior == OutputCollisionBehavior.ReplaceExistingConfirmed);
                    temporaryFiles.Remove(temporaryPath);
                    outputPaths.Add(committedPath);
                    outputTotalSize += new FileInfo(committedPath).Length;

                    // Progress runs from 10 to 100 in equal steps per page. With 4 pages the
                    // reports are 32.5, 55, 77.5 and 100; nothing is reported between the 5 from
                    // setup and the first page.
                    progress?.Report(new ProgressInfo(
                        operationId,
                        PdfTitle,
                        10 + (index + 1d) / pageNumbers.Count * 90,
                        string.Empty,
                        false));
                }
            }

            stopwatch.Stop();
            outputJournal.Complete();
            // The original size reported is the source PDF's size, and the output size is the sum
            // of all committed images.
            return PdfConvertResult.Success(outputPaths, sourceFile.FileSize, outputTotalSize, stopwatch.Elapsed);
        }
        catch (OperationCanceledException)
        {
            // Pages already moved were removed from the list, so only their uncommitted temporary
            // files are deleted here.
            temporaryFiles.ForEach(TemporaryOutputFile.DeleteQuietly);
            stopwatch.Stop();
            return PdfConvertResult.UserCancelled(stopwatch.Elapsed);
        }
        catch (Exception exception)
        {
            temporaryFiles.ForEach(TemporaryOutputFile.DeleteQuietly);
            stopwatch.Stop();
            var logPath = await logger.WriteAsync(
                AppLogLevel.Error,
                "PDF to images conversion failed.",
                exception,
                new Dictionary<string, string>
                {
                    ["SourcePath"] = request.SourcePdfPath,
                    ["OutputFolder"] = request.OutputFolder,
                    ["OutputFormat"] = request.OutputFormat.ToString(),
                },
                CancellationToken.None).ConfigureAwait(false);
            return PdfConvertResult.UnexpectedError(logPath, stopwatch.Elapsed);
        }
    }

    /// <summary>
    /// Same order as ConvertPageViewModel's validation message: images, folder, name, margin,
    /// quality. A listed image that is missing or not an image file fails with its own key.
    /// </summary>
    private static string? ValidateImagesRequest(ImagesToPdfRequest request)
    {
        // An empty list fails before any other field is checked.
        if (request.ImagePaths.Count == 0)
        {
            return "Convert.Images.Validation.NoImages";
        }

        foreach (var path in request.ImagePaths)
        {
            // A blank entry counts as a missing image. Every image is checked for existence before
            // its extension, and the whole list is checked before the folder and name.
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                return "Validation.Image.Missing";
            }

            if (!SupportedImageExtensions.Contains(Path.GetExtension(path)))
            {
                return "Validation.Image.UnsupportedExtension";
            }
        }

        if (string.IsNullOrWhiteSpace(request.OutputFolder))
        {
            return "Validation.ChooseOutputFolder";
        }

        if (string.IsNullOrWhiteSpace(request.OutputFileName))
        {
            return "Convert.Validation.OutputFileNameRequired";
        }

        // Both limits are inclusive: a margin from 0 to 144 points (two inches) is accepted.
        if (request.MarginPoints is < 0 or > 144)
        {
            return "Convert.Validation.MarginInvalid";
        }

        if (request.JpegQuality is < 1 or > 100)
        {
            return "Convert.Validation.QualityInvalid";
        }

        return null;
    }

    /// <summary>
    /// When DecodeFailureKey is set, OutputPath is null and both sizes are 0; otherwise OutputPath
    /// is the committed path.
    /// </summary>
    private sealed record ImagesExecutionResult(
        string? OutputPath,
        long OriginalTotalSize,
        long OutputSize,
        string? DecodeFailureKey = null);

    /// <summary>
    /// Builds the PDF in memory one image at a time in list order, saves it to tempPath, then
    /// commits it to finalPath. This runs on the thread pool, so it reads the token itself between
    /// steps.
    /// </summary>
    private static ImagesExecutionResult WriteImagesPdf(
        ImagesToPdfRequest request,
        string tempPath,
        string finalPath,
        OutputCommitJournal outputJournal,
        Guid operationId,
        IProgress<ProgressInfo>? progress,
        CancellationToken cancellationToken)
    {
        long originalTotalSize = 0;
        using (var document = new PdfDocument())
        {
            for (var index = 0; index < request.ImagePaths.Count; index++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var path = request.ImagePaths[index];
                // Sizes are summed from the files on disk, so they count every image up to and
                // including the one being decoded.
                originalTotalSize += new FileInfo(path).Length;
                // Disposed at the end of each iteration, so only one decoded image is held at a
                // time.
                using var image = DecodeImage(path);
                if (image is null)
                {
                    // Returning here disposes the unsaved document, so no temporary file is
                    // written for this run.
                    return new ImagesExecutionResult(null, 0, 0, "Validation.Image.DecodeFailed");
                }

                // Every image, PNG included, is embedded as JPEG at the requested quality.
                var jpegBytes = EncodeJpeg(image, request.JpegQuality);
                var imageWidth = image.Width * 72d / AssumedImageDpi;
                var imageHeight = image.Height * 72d / AssumedImageDpi;
                var (pageWidth, pageHeight) = GetPageSize(
                    request.PageSize,
                    request.Orientation,
                    imageWidth,
                    imageHeight,
                    request.MarginPoints);

                var page = document.AddPage();
                page.Width = XUnit.FromPoint(pageWidth);
                page.Height = XUnit.FromPoint(pageHeight);
                var boxWidth = pageWidth - 2d * request.MarginPoints;
                var boxHeight = pageHeight - 2d * request.MarginPoints;
                // The image is scaled to fit the box on both axes, so a small image is enlarged as
                // well. For example, a 1440 x 810 point image on portrait A4 with a 36-point
                // margin has a 523.28 x 769.89 box. The scale is min(0.363, 0.950) = 0.363, giving
                // 523.28 x 294.35. With FitToImage the box equals the image and the scale is 1.
                var scale = Math.Min(boxWidth / imageWidth, boxHeight / imageHeight);
                var drawWidth = imageWidth * scale;
                var drawHeight = imageHeight * scale;

                using var graphics = XGraphics.FromPdfPage(page);
                using var jpegStream = new MemoryStream(jpegBytes);
                using var pdfImage = XImage.FromStream(jpegStream);
                // The drawn image is centred in the box. In the A4 example the left edge is 36 +
                // (523.28 − 523.28) / 2 = 36, and the top is 36 + (769.89 − 294.35) / 2 ≈ 273.77.
                graphics.DrawImage(
                    pdfImage,
                    request.MarginPoints + (boxWidth - drawWidth) / 2d,
                    request.MarginPoints + (boxHeight - drawHeight) / 2d,
                    drawWidth,
                    drawHeight);

                // Image progress runs from 10 up to 95 after the last image; 100 is reported only
                // after the move.
                progress?.Report(new ProgressInfo(
                    operationId,
                    ImagesTitle,
                    10 + (index + 1d) / request.ImagePaths.Count * 85,
                    string.Empty,
                    false));
            }

            // Saved inside the using block, before the document is disposed.
            document.Save(tempPath);
        }

        // A cancel that arrives after saving but before the move leaves the saved temporary file
        // for the caller's catch handler to delete.
        cancellationToken.ThrowIfCancellationRequested();
        var committedPath = outputJournal.MoveToFinal(
            tempPath,
            finalPath,
            request.CollisionBehavior == OutputCollisionBehavior.ReplaceExistingConfirmed);
        progress?.Report(new ProgressInfo(operationId, ImagesTitle, 100, string.Empty, false));
        return new ImagesExecutionResult(committedPath, originalTotalSize, new FileInfo(committedPath).Length);
    }

    /// <summary>
    /// Decodes an image as 8-bit colour; JPEGs are read with their EXIF orientation applied, and
    /// transparent pixels of other formats are laid on white. Returns null when OpenCV cannot
    /// decode the file.
    /// </summary>
    private static Mat? DecodeImage(string path)
    {
        var extension = Path.GetExtension(path);
        var isJpeg = extension.Equals(".jpg", StringComparison.OrdinalIgnoreCase) ||
            extension.Equals(".jpeg", StringComparison.OrdinalIgnoreCase);
        // ImreadModes.Unchanged keeps an alpha channel and 16-bit depth, which the steps below
        // reduce; unlike Color, it does not apply EXIF orientation.
        var image = Cv2.ImDecode(File.ReadAllBytes(path), isJpeg ? ImreadModes.Color : ImreadModes.Unchanged);
        // ImDecode returns an empty Mat for data it cannot read.
        if (image.Empty())
        {
            image.Dispose();
            return null;
        }

        // Only 16-bit unsigned images are scaled down; dividing by 257 maps 65535 to 255 and 0 to
        // 0, with the channel count kept.
        if (image.Depth() == MatType.CV_16U)
        {
            var eightBit = new Mat();
            image.ConvertTo(eightBit, MatType.MakeType(MatType.CV_8U, image.Channels()), 1 / 257d);
            image.Dispose();
            image = eightBit;
        }

        // Images with one or three channels go straight to JPEG encoding; only four-channel images
        // are flattened.
        if (image.Channels() != 4)
        {
            return image;
        }

        // The original Mat and all intermediates are disposed here, while the flattened result is
        // returned. Each channel becomes colour × alpha / 255 + (255 − alpha). For example, a
        // value of 200 with alpha 128 becomes 100 + 127 = 227, alpha 0 gives white, and alpha 255
        // keeps the colour.
        using (image)
        using (var colour = new Mat())
        using (var alpha = new Mat())
        using (var alphaColour = new Mat())
        using (var background = new Mat())
        {
            Cv2.CvtColor(image, colour, ColorConversionCodes.BGRA2BGR);
            Cv2.ExtractChannel(image, alpha, 3);
            Cv2.CvtColor(alpha, alphaColour, ColorConversionCodes.GRAY2BGR);
            Cv2.BitwiseNot(alphaColour, background);
            var flattened = new Mat();
            Cv2.Multiply(colour, alphaColour, flattened, 1 / 255d);
            Cv2.Add(flattened, background, flattened);
            return flattened;
        }
    }

    /// <summary>
    /// FitToImage makes the page the image's size plus the margins; the paper sizes follow the
    /// orientation, where Auto turns the page the way the image is turned. Auto paper is A4 in
    /// metric regions and Letter elsewhere.
    /// </summary>
    private static (double Width, double Height) GetPageSize(
        ImageToPdfPageSizeOption pageSize,
        ConvertOrientationOption orientation,
        double imageWidth,
        double imageHeight,
        int marginPoints)
    {
        // FitToImage ignores the orientation option, since the page already has the image's shape.
        if (pageSize == ImageToPdfPageSizeOption.FitToImage)
        {
            return (imageWidth + 2d * marginPoints, imageHeight + 2d * marginPoints);
        }

        // Any other option that is neither A4 nor Auto in a metric region gets 612 x 792 points
        // (8.5 x 11 inches).
        var useA4 = pageSize == ImageToPdfPageSizeOption.A4 ||
            (pageSize == ImageToPdfPageSizeOption.Auto && RegionInfo.CurrentRegion.IsMetric);
        // A4 is 210 x 297 mm, about 595.28 x 841.89 points.
        var (width, height) = useA4
            ? (XUnit.FromMillimeter(210).Point, XUnit.FromMillimeter(297).Point)
            : (612d, 792d);
        // Auto turns the page to landscape only when the image is wider than it is tall; a square
        // image stays portrait.
        var landscape = orientation switch
        {
            ConvertOrientationOption.Landscape => true,
            ConvertOrientationOption.Portrait => false,
            _ => imageWidth > imageHeight,
        };
        return landscape ? (height, width) : (width, height);
    }

    /// <summary>
    /// Pixel sizes for the selected pages: 100 % renders at 96 pixels per inch, as the renderer
    /// measures pages, and a size past the renderer's safe limits is scaled down to fit them.
    /// </summary>
    private static IReadOnlyList<PdfRenderSize> ReadRenderSizes(
        string sourcePath,
        IReadOnlyList<int> pageNumbers,
        int scalePercent)
    {
        // Import mode is enough here, because only page sizes and rotations are read.
        using var document = PdfReader.Open(sourcePath, PdfDocumentOpenMode.Import);
        return pageNumbers.Select(pageNumber =>
        {
            var page = document.Pages[pageNumber - 1];
            // Normalises any rotation into 0 to 359, so −90 becomes 270 and 450 becomes 90.
            var rotation = ((page.Rotate % 360) + 360) % 360;
            // A width or height below one point is raised to one, which keeps the divisions below
            // away from zero.
            var widthPoints = Math.Max(1d, page.Width.Point);
            var heightPoints = Math.Max(1d, page.Height.Point);
            // Pages rotated a quarter turn are displayed with their sides swapped, so the pixel
            // size is swapped to match.
            if (rotation is 90 or 270)
            {
                (widthPoints, heightPoints) = (heightPoints, widthPoints);
            }

            // For example, a 612 x 792 point page at 150 % becomes 1224 x 1584 pixels.
            var width = widthPoints * RenderDipsPerPoint * scalePercent / 100d;
            var height = heightPoints * RenderDipsPerPoint * scalePercent / 100d;
            // Each factor is capped at 1, so pages are only ever shrunk. A 9000 x 12000 pixel size
            // gets min(10000 / 12000, √(1e8 / 1.08e8)) = min(0.833, 0.962) = 0.833, giving 7500 x
            // 10000.
            var limit = Math.Min(
                Math.Min(1d, MaximumRenderDimension / Math.Max(width, height)),
                Math.Min(1d, Math.Sqrt(MaximumRenderPixelCount / (width * height))));
            // Sizes are floored and kept at least one pixel on each side.
            return new PdfRenderSize(
                Math.Max(1, (int)Math.Floor(width * limit)),
                Math.Max(1, (int)Math.Floor(height * limit)));
        }).ToArray();
    }

    /// <summary>
    /// Decoding as Color drops any alpha channel of the rendered image before JPEG encoding. Bytes
    /// that cannot be decoded give an empty Mat, which EncodeJpeg rejects.
    /// </summary>
    private static byte[] EncodeAsJpeg(byte[] renderedBytes, int jpegQuality)
    {
        using var image = Cv2.ImDecode(renderedBytes, ImreadModes.Color);
        return EncodeJpeg(image, jpegQuality);
    }

    /// <summary>
    /// An empty Mat throws InvalidDataException, which the public methods log and report as an
    /// unexpected error. The quality has already been checked to lie between 1 and 100.
    /// </summary>
    private static byte[] EncodeJpeg(Mat image, int jpegQuality)
    {
        if (image.Empty())
        {
            throw new InvalidDataException("An image could not be encoded as JPEG.");
        }

        Cv2.ImEncode(".jpg", image, out var encoded, new ImageEncodingParam(ImwriteFlags.JpegQuality, jpegQuality));
        return encoded;
    }
}
