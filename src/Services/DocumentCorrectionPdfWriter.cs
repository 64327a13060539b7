/*
 * Writes a batch of corrected page images either as one A4 PDF or as a group of numbered PNG
 * files, and returns the committed paths. WriteAsync validates the request on the calling thread,
 * then runs WriteCore on the thread pool. WriteCore sends every format other than Pdf to the PNG
 * path. Both paths choose output names that avoid the caller's protected source paths, and avoid
 * existing files unless replacement was confirmed. Each output is written to a temporary file,
 * re-read and checked, and only then moved through an OutputCommitJournal, which is marked
 * complete once every move has succeeded.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using BraroFen.Models;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace BraroFen.Services;

public sealed class DocumentCorrectionPdfWriter : IDocumentCorrectionPdfWriter
{
    /// <summary>
    /// Resolution tag given to the 1-bit images built in PreparePdfImageBytes; it does not affect
    /// the PDF page size.
    /// </summary>
    private const double OutputDpi = 300;
    private const double PointsPerInch = 72.0;
    private const double MillimetersPerInch = 25.4;
    /// <summary>
    /// 210 / 25.4 × 72 ≈ 595.28 points, and the long side 297 mm gives ≈ 841.89 points.
    /// </summary>
    private const double A4ShortSidePoints = 210.0 / MillimetersPerInch * PointsPerInch;
    private const double A4LongSidePoints = 297.0 / MillimetersPerInch * PointsPerInch;
    /// <summary>
    /// Allowed drift when comparing re-read page and crop-box sizes against the computed A4 sizes.
    /// </summary>
    private const double PageSizeValidationTolerancePoints = 0.01;
    private readonly IOutputPlanningService outputPlanningService;

    public DocumentCorrectionPdfWriter(IOutputPlanningService? outputPlanningService = null)
    {
        this.outputPlanningService = outputPlanningService ?? new OutputPlanningService();
    }

    public Task<IReadOnlyList<string>> WriteAsync(
        DocumentCorrectionWriteRequest request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Validation runs before Task.Run, so argument errors throw straight from WriteAsync
        // instead of surfacing through the returned task.
        ValidateRequest(request);
        // The token is also passed to Task.Run, so a token cancelled before the work starts yields
        // a cancelled task without running WriteCore.
        return Task.Run(() => WriteCore(request, cancellationToken), cancellationToken);
    }

    private IReadOnlyList<string> WriteCore(
        DocumentCorrectionWriteRequest request,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        Directory.CreateDirectory(request.OutputFolder);
        if (request.OutputFormat != DocumentCorrectionOutputFormat.Pdf)
        {
            return WritePngPages(request, cancellationToken);
        }

        return WritePdf(request, cancellationToken);
    }

    private IReadOnlyList<string> WritePdf(
        DocumentCorrectionWriteRequest request,
        CancellationToken cancellationToken)
    {
        // The plan's FinalPath serves only as the requested path. The caller's collision behavior
        // and protected paths are applied afterwards by ResolveSingleOutputPath.
        OutputPlan singlePlan = this.outputPlanningService.CreatePlan(
            request.OutputFolder,
            request.OutputFileName,
            [],
            OutputCollisionBehavior.ReplaceExistingConfirmed);
        HashSet<string> protectedSourcePaths = CreateProtectedPathSet(request.ProtectedSourcePaths);
        string finalPath = ResolveSingleOutputPath(
            singlePlan.FinalPath,
            request.CollisionBehavior,
            protectedSourcePaths);
        // Overwriting is allowed only when replacement was confirmed, the resolver kept the
        // planned path and that path is not protected. A renamed path like "Report (2).pdf" is
        // never overwritten.
        bool overwriteExisting = request.CollisionBehavior == OutputCollisionBehavior.ReplaceExistingConfirmed
            && finalPath.Equals(singlePlan.FinalPath, StringComparison.OrdinalIgnoreCase)
            && !protectedSourcePaths.Contains(finalPath);
        // Rendering goes to a temporary file so that a failed or cancelled write does not touch
        // the destination; the finally block deletes it whether or not the move happened.
        string temporaryPath = TemporaryOutputFile.CreatePdfPath("document-correction");
        using var outputJournal = new OutputCommitJournal();
        try
        {
            using (var document = new PdfDocument())
            {
                document.Options.FlateEncodeMode = PdfFlateEncodeMode.BestCompression;
                // Bilevel images produced by PreparePdfImageBytes for black-and-white pages are
                // the ones this CCITT option can apply to.
                document.Options.EnableCcittCompressionForBilevelImages = true;
                document.Options.UseFlateDecoderForJpegImages = PdfUseFlateDecoderForJpegImages.Always;
                foreach (DocumentCorrectionEncodedPage page in request.Pages)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    byte[] imageBytes = PreparePdfImageBytes(page);
                    using var imageStream = new MemoryStream(imageBytes, writable: false);
                    using XImage image = XImage.FromStream(imageStream);
                    PdfPage pdfPage = document.AddPage();
                    (double pageWidth, double pageHeight) = GetA4PageSize(page);
                    pdfPage.Width = XUnit.FromPoint(pageWidth);
                    pdfPage.Height = XUnit.FromPoint(pageHeight);
                    // The crop box is set explicitly so the integrity pass below can require it on
                    // every saved page.
                    pdfPage.CropBox = new PdfRectangle(new XRect(0, 0, pageWidth, pageHeight));
                    XRect drawBounds = GetAspectFitBounds(
                        page.PixelWidth,
                        page.PixelHeight,
                        pageWidth,
                        pageHeight);
                    using XGraphics graphics = XGraphics.FromPdfPage(pdfPage);
                    graphics.DrawImage(
                        image,
                        drawBounds.X,
                        drawBounds.Y,
                        drawBounds.Width,
                        drawBounds.Height);
                }

                // The document must be saved and closed before it is reopened for verification.
                document.Save(temporaryPath);
            }

            cancellationToken.ThrowIfCancellationRequested();
            // Reopening the saved file checks what was actually written, not the in-memory
            // document.
            using (PdfDocument savedDocument = PdfReader.Open(
                temporaryPath,
                PdfDocumentOpenMode.Import))
            {
                if (savedDocument.PageCount != request.Pages.Count)
                {
                    throw new InvalidDataException("The corrected PDF failed its page-count integrity check.");
                }

                for (int pageIndex = 0; pageIndex < request.Pages.Count; pageIndex++)
                {
                    PdfPage savedPage = savedDocument.Pages[pageIndex];
                    (double expectedWidth, double expectedHeight) = GetA4PageSize(request.Pages[pageIndex]);
                    if (!double.IsFinite(savedPage.Width.Point)
                        || !double.IsFinite(savedPage.Height.Point)
                        || Math.Abs(savedPage.Width.Point - expectedWidth) > PageSizeValidationTolerancePoints
                        || Math.Abs(savedPage.Height.Point - expectedHeight) > PageSizeValidationTolerancePoints)
                    {
                        throw new InvalidDataException("The corrected PDF failed its physical page-size integrity check.");
                    }

                    PdfRectangle cropBox = savedPage.CropBoxReadOnly;
                    // A missing crop box fails, as does one not anchored at the origin or not
                    // matching the page size within tolerance.
                    if (!savedPage.HasCropBox
                        || Math.Abs(cropBox.X1) > PageSizeValidationTolerancePoints
                        || Math.Abs(cropBox.Y1) > PageSizeValidationTolerancePoints
                        || Math.Abs(cropBox.Width - expectedWidth) > PageSizeValidationTolerancePoints
                        || Math.Abs(cropBox.Height - expectedHeight) > PageSizeValidationTolerancePoints)
                    {
                        throw new InvalidDataException("The corrected PDF failed its crop-box integrity check.");
                    }
                }
            }

            // The move happens only after every page has passed its checks.
            string finalFile = outputJournal.MoveToFinal(temporaryPath, finalPath, overwriteExisting);
            // Complete is reached only after a successful move. Any exception earlier leaves the
            // journal uncompleted when it is disposed.
            outputJournal.Complete();
            return [finalFile];
        }
        finally
        {
            TemporaryOutputFile.DeleteQuietly(temporaryPath);
        }
    }

    /// <summary>
    /// Decodes the page's PNG to check its dimensions. It returns the original PNG bytes unless the
    /// page is black-and-white and every pixel is pure black or pure white, in which case it
    /// returns a 1-bit BMP.
    /// </summary>
    private static byte[] PreparePdfImageBytes(DocumentCorrectionEncodedPage page)
    {
        using var sourceStream = new MemoryStream(page.PngBytes, writable: false);
        var decoder = new PngBitmapDecoder(
            sourceStream,
            BitmapCreateOptions.PreservePixelFormat,
            BitmapCacheOption.OnLoad);
        // The decoded image must be a single frame whose size matches the page's declared
        // PixelWidth and PixelHeight.
        if (decoder.Frames.Count != 1
            || decoder.Frames[0].PixelWidth != page.PixelWidth
            || decoder.Frames[0].PixelHeight != page.PixelHeight)
        {
            throw new InvalidDataException("A corrected page failed its image-dimension integrity check.");
        }

        if (page.Appearance != DocumentCorrectionAppearance.BlackAndWhite)
        {
            return page.PngBytes;
        }

        // Any non-Gray8 source is converted so that each pixel becomes exactly one byte.
        BitmapSource source = decoder.Frames[0].Format == PixelFormats.Gray8
            ? decoder.Frames[0]
            : new FormatConvertedBitmap(decoder.Frames[0], PixelFormats.Gray8, null, 0);
        // The Gray8 stride equals the width. The checked multiplication throws OverflowException
        // rather than allocating a wrapped size for huge pages.
        int sourceStride = page.PixelWidth;
        var pixels = new byte[checked(sourceStride * page.PixelHeight)];
        source.CopyPixels(pixels, sourceStride, 0);
        // A single intermediate gray value keeps the original PNG, so packing to one bit never
        // discards tone.
        if (pixels.Any(value => value != 0 && value != 255))
        {
            return page.PngBytes;
        }

        // Rows are padded to whole bytes: width 10 gives (10 + 7) / 8 = 2 bytes per row. Only the
        // addition is checked here.
        int packedStride = checked(page.PixelWidth + 7) / 8;
        var packedPixels = new byte[checked(packedStride * page.PixelHeight)];
        for (int y = 0; y < page.PixelHeight; y++)
        {
            int sourceOffset = y * sourceStride;
            int destinationOffset = y * packedStride;
            for (int x = 0; x < page.PixelWidth; x++)
            {
                if (pixels[sourceOffset + x] == 255)
                {
                    // Bits are packed most-significant first. For x = 10 the bit goes into byte 1
                    // with mask 0x80 >> 2 = 0x20. White pixels set bit 1 and black pixels leave
                    // bit 0.
                    packedPixels[destinationOffset + (x >> 3)] |= (byte)(0x80 >> (x & 7));
                }
            }
        }

        // Palette order must match the packing: index 0 is black and index 1 is white.
        var palette = new BitmapPalette([Colors.Black, Colors.White]);
        var indexedImage = BitmapSource.Create(
            page.PixelWidth,
            page.PixelHeight,
            OutputDpi,
            OutputDpi,
            PixelFormats.Indexed1,
            palette,
            packedPixels,
            packedStride);
        indexedImage.Freeze();

        // The 1-bit image is returned as BMP bytes, which XImage.FromStream loads in place of the
        // PNG.
        var encoder = new BmpBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(indexedImage));
        using var buffer = new MemoryStream();
        encoder.Save(buffer);
        return buffer.ToArray();
    }

    /// <summary>
    /// Square or portrait images get portrait A4. For example, 2480×3508 gives 595.28×841.89
    /// points, while 3508×2480 gives the swapped size.
    /// </summary>
    private static (double width, double height) GetA4PageSize(DocumentCorrectionEncodedPage page)
    {
        if (page.PixelWidth <= page.PixelHeight)
        {
            return (A4ShortSidePoints, A4LongSidePoints);
        }

        return (A4LongSidePoints, A4ShortSidePoints);
    }

    internal static XRect GetAspectFitBounds(
        int imageWidth,
        int imageHeight,
        double pageWidth,
        double pageHeight)
    {
        if (imageWidth <= 0
            || imageHeight <= 0
            || !double.IsFinite(pageWidth)
            || !double.IsFinite(pageHeight)
            || pageWidth <= 0
            || pageHeight <= 0)
        {
            // Every invalid argument is reported under the imageWidth parameter name.
            throw new ArgumentOutOfRangeException(nameof(imageWidth));
        }

        // The smaller ratio fits the whole image and centres it on the other axis. For 2480×3508
        // on 595.28×841.89, the ratios are ≈0.24003 and ≈0.23999, so the image is drawn
        // ≈595.18×841.89 at an x offset of ≈0.05.
        double scale = Math.Min(
            pageWidth / imageWidth,
            pageHeight / imageHeight);
        double width = imageWidth * scale;
        double height = imageHeight * scale;
        return new XRect(
            (pageWidth - width) / 2.0,
            (pageHeight - height) / 2.0,
            width,
            height);
    }

    private static IReadOnlyList<string> WritePngPages(
        DocumentCorrectionWriteRequest request,
        CancellationToken cancellationToken)
    {
        // The sanitized name loses its extension here, because ".png" and page suffixes are added
        // during resolution.
        string baseName = Path.GetFileNameWithoutExtension(
            SafeFileNameSanitizer.Sanitize(request.OutputFileName, "Corrected document.png"));
        if (string.IsNullOrWhiteSpace(baseName))
        {
            baseName = "Corrected document";
        }
        // Names are resolved for all pages together, so the pages of one document keep a shared
        // base name.
        IReadOnlyList<string> finalPaths = ResolvePngOutputGroup(
            request.OutputFolder,
            baseName,
            request.Pages.Count,
            request.CollisionBehavior,
            CreateProtectedPathSet(request.ProtectedSourcePaths),
            out bool overwriteExisting);
        // temporaryPaths holds only files not yet moved, and each entry is removed after its move.
        // The finally block therefore deletes leftovers only.
        var temporaryPaths = new List<string>();
        var committedPaths = new List<string>();
        using var outputJournal = new OutputCommitJournal();
        try
        {
            for (int index = 0; index < request.Pages.Count; index++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                string temporaryPath = TemporaryOutputFile.CreateImagePath(
                    "document-correction",
                    ".png");
                temporaryPaths.Add(temporaryPath);
                // The page's PNG bytes are written unchanged. The black-and-white repacking
                // applies only to PDF output.
                File.WriteAllBytes(temporaryPath, request.Pages[index].PngBytes);
                ValidatePng(
                    temporaryPath,
                    request.Pages[index].PixelWidth,
                    request.Pages[index].PixelHeight);
                // Pages are moved one at a time. A failure on a later page leaves earlier pages
                // moved but the journal uncompleted.
                string finalPath = outputJournal.MoveToFinal(
                    temporaryPath,
                    finalPaths[index],
                    overwriteExisting);
                temporaryPaths.Remove(temporaryPath);
                committedPaths.Add(finalPath);
            }

            outputJournal.Complete();
            return committedPaths;
        }
        finally
        {
            foreach (string path in temporaryPaths)
            {
                TemporaryOutputFile.DeleteQuietly(path);
            }
        }
    }

    /// <summary>
    /// Chooses one base name for the whole group. For "Scan" with 3 pages it tries Scan-001.png to
    /// Scan-003.png, then "Scan (2)-001.png" and so on. A single page has no numeric suffix.
    /// </summary>
    private static IReadOnlyList<string> ResolvePngOutputGroup(
        string folder,
        string baseName,
        int pageCount,
        OutputCollisionBehavior collisionBehavior,
        ISet<string> protectedSourcePaths,
        out bool overwriteExisting)
    {
        overwriteExisting = false;
        for (int disambiguationAttempt = 0; disambiguationAttempt < int.MaxValue; disambiguationAttempt++)
        {
            string candidateBaseName = disambiguationAttempt == 0
                ? baseName
                : $"{baseName} ({disambiguationAttempt + 1})";
            string[] candidatePaths = Enumerable.Range(0, pageCount)
                .Select(index => Path.Combine(
                    folder,
                    pageCount == 1
                        ? candidateBaseName + ".png"
                        : $"{candidateBaseName}-{index + 1:D3}.png"))
                .Select(Path.GetFullPath)
                .ToArray();
            // A clash with any protected source rejects the whole candidate group, even when
            // replacement was confirmed.
            if (candidatePaths.Any(protectedSourcePaths.Contains))
            {
                continue;
            }
            // Existing files are ignored only on the first attempt with replacement confirmed.
            // Renamed groups must not collide with any file.
            if (collisionBehavior != OutputCollisionBehavior.ReplaceExistingConfirmed
                || disambiguationAttempt != 0)
            {
                if (candidatePaths.Any(File.Exists))
                {
                    continue;
                }
            }

            overwriteExisting = collisionBehavior == OutputCollisionBehavior.ReplaceExistingConfirmed
                && disambiguationAttempt == 0;
            return candidatePaths;
        }

        throw new IOException("A safe non-overwriting PNG output group could not be created.");
    }

    /// <summary>
    /// Returns the full requested path when it is not protected and either replacement was
    /// confirmed or the file is absent. Otherwise it tries "name (2).ext", "name (3).ext" and so on
    /// until one is neither protected nor present.
    /// </summary>
    private static string ResolveSingleOutputPath(
        string requestedPath,
        OutputCollisionBehavior collisionBehavior,
        ISet<string> protectedSourcePaths)
    {
        string fullRequestedPath = Path.GetFullPath(requestedPath);
        if (!protectedSourcePaths.Contains(fullRequestedPath)
            && (collisionBehavior == OutputCollisionBehavior.ReplaceExistingConfirmed
                || !File.Exists(fullRequestedPath)))
        {
            return fullRequestedPath;
        }

        // A root path has no directory name, so the empty folder makes candidates resolve against
        // the current directory.
        string folder = Path.GetDirectoryName(fullRequestedPath) ?? string.Empty;
        string name = Path.GetFileNameWithoutExtension(fullRequestedPath);
        string extension = Path.GetExtension(fullRequestedPath);
        for (int attempt = 2; attempt < int.MaxValue; attempt++)
        {
            string candidate = Path.GetFullPath(Path.Combine(folder, $"{name} ({attempt}){extension}"));
            if (!protectedSourcePaths.Contains(candidate) && !File.Exists(candidate))
            {
                return candidate;
            }
        }

        throw new IOException("A safe non-overwriting corrected PDF path could not be created.");
    }

    /// <summary>
    /// Paths are normalised to full form and compared case-insensitively. A null list counts as
    /// empty, and blank entries are skipped.
    /// </summary>
    private static HashSet<string> CreateProtectedPathSet(IReadOnlyList<string> sourcePaths)
    {
        var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (string sourcePath in sourcePaths ?? [])
        {
            if (!string.IsNullOrWhiteSpace(sourcePath))
            {
                result.Add(Path.GetFullPath(sourcePath));
            }
        }

        return result;
    }

    private static void ValidatePng(string path, int expectedWidth, int expectedHeight)
    {
        // The first eight bytes are compared with the PNG signature before full decoding is
        // attempted.
        Span<byte> signature = stackalloc byte[8];
        using var sourceStream = File.OpenRead(path);
        if (sourceStream.Read(signature) != signature.Length
            || !signature.SequenceEqual<byte>([137, 80, 78, 71, 13, 10, 26, 10]))
        {
            throw new InvalidDataException("A corrected page was not encoded as a valid PNG.");
        }

        // The stream is rewound so that the decoder sees the file from its start.
        sourceStream.Position = 0;
        var decoder = new PngBitmapDecoder(
            sourceStream,
            BitmapCreateOptions.PreservePixelFormat,
            BitmapCacheOption.OnLoad);
        if (decoder.Frames.Count != 1
            || decoder.Frames[0].PixelWidth != expectedWidth
            || decoder.Frames[0].PixelHeight != expectedHeight)
        {
            throw new InvalidDataException("A corrected PNG failed its image-dimension integrity check.");
        }
    }

    /// <summary>
    /// These checks are shallow: counts, blank names and byte lengths. The image contents are
    /// checked later, during writing.
    /// </summary>
    private static void ValidateRequest(DocumentCorrectionWriteRequest request)
    {
        if (request.Pages.Count == 0)
        {
            throw new ArgumentException("At least one corrected page is required.", nameof(request));
        }
        if (string.IsNullOrWhiteSpace(request.OutputFolder))
        {
            throw new ArgumentException("An output folder is required.", nameof(request));
        }
        if (string.IsNullOrWhiteSpace(request.OutputFileName))
        {
            throw new ArgumentException("An output file name is required.", nameof(request));
        }

        foreach (DocumentCorrectionEncodedPage page in request.Pages)
        {
            // Fewer than eight bytes cannot even hold a PNG signature.
            if (page.PixelWidth <= 0
                || page.PixelHeight <= 0
                || page.PngBytes.Length < 8)
            {
                throw new ArgumentException(
                    "Every corrected page must contain a valid raster image.",
                    nameof(request));
            }
        }
    }
}
