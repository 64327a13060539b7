/*
 * Runs OCR end to end through the Tesseract command line on images drawn with OpenCV.
 * CreateServiceAsync installs the English pack by copying it from Debian's tessdata through a test
 * downloader. It also builds a runtime folder of symbolic links to the installed tesseract program
 * and its osd data, and passes both to the OCR service. The tests cover plain text and searchable
 * PDF output, automatic language choice, cleanup after cancellation, a PDF page that fails to
 * render, and a language that is not installed. They need tesseract on the PATH and its data at
 * DebianTessdata.
 */
using OpenCvSharp;
using UglyToad.PdfPig;

namespace BraroFen.Tests;

/// <summary>
/// OCR through TesseractOcrService with the Tesseract command line: Debian's tesseract-ocr stands in
/// for the shipped runtime folder (a folder holding the program and its osd data), and the English
/// pack is installed through the language pack service from Debian's tessdata.
/// </summary>
public sealed class OcrTests
{
    private const string DebianTessdata = "/usr/share/tesseract-ocr/5/tessdata";

    /// <summary>
    /// Checks both validation and the run: the text file must start with the file name and page
    /// header, and the per-page text must hold the second line.
    /// </summary>
    [Fact]
    public async Task SpecificLanguageRunWritesTextFileWithPageHeaders()
    {
        using var folder = new TestFolder();
        var service = await CreateServiceAsync(folder);
        var image = DrawTextImage(folder.File("letter.png"), "Quick brown foxes", "jump over lazy dogs");

        var inputs = await service.ValidateInputsAsync([image]);
        var result = await service.RunOcrAsync(Request([image], folder.File("out"), OcrOutputType.PlainText, "eng"));

        Assert.True(Assert.Single(inputs).IsValid);
        Assert.True(result.IsSuccess, result.ValidationMessageKey);
        var text = await File.ReadAllTextAsync(Assert.Single(result.OutputPaths));
        Assert.StartsWith("letter.png / Page 1", text);
        Assert.Contains("brown foxes", text);
        Assert.Contains("lazy dogs", Assert.Single(result.PageTexts).Text);
    }

    /// <summary>
    /// With automatic selection and eng as the only candidate, the run must report eng as detected.
    /// The PDF page keeps one image, and the words PdfPig extracts must include the drawn text.
    /// </summary>
    [Fact]
    public async Task AutomaticLanguageRunWritesSearchablePdfWithReadableText()
    {
        using var folder = new TestFolder();
        var service = await CreateServiceAsync(folder);
        var image = DrawTextImage(folder.File("scan.png"), "Searchable layer", "over the picture");

        var result = await service.RunOcrAsync(
            Request([image], folder.File("out"), OcrOutputType.SearchablePdf, string.Empty) with
            {
                LanguageSelectionMode = OcrLanguageSelectionMode.Automatic,
                CandidateLanguageCodes = ["eng"]
            });

        Assert.True(result.IsSuccess, result.ValidationMessageKey);
        Assert.Equal(["eng"], result.DetectedLanguageCodes);
        using var pdf = PdfDocument.Open(Assert.Single(result.OutputPaths));
        var page = Assert.Single(pdf.GetPages());
        Assert.Single(page.GetImages());
        var words = string.Join(' ', page.GetWords().Select(word => word.Text));
        Assert.Contains("Searchable", words);
        Assert.Contains("picture", words);
    }

    /// <summary>
    /// The progress callback cancels as soon as any file exists in the output folder. The run must
    /// then report UserCancelled and leave the folder empty, so any file it had already written
    /// must be deleted.
    /// </summary>
    [Fact]
    public async Task CancelledRunDeletesOutputsAlreadyWritten()
    {
        using var folder = new TestFolder();
        var service = await CreateServiceAsync(folder);
        var first = DrawTextImage(folder.File("first.png"), "First page of text", "for the run");
        var second = DrawTextImage(folder.File("second.png"), "Second page of text", "never written");
        var output = Directory.CreateDirectory(folder.File("out")).FullName;
        using var cancellation = new CancellationTokenSource();
        // SynchronousProgress calls back on the reporting thread, unlike Progress<T>, which posts
        // to a captured context. Cancellation is therefore requested before the run goes on.
        var progress = new SynchronousProgress(_ =>
        {
            if (Directory.EnumerateFiles(output).Any())
            {
                cancellation.Cancel();
            }
        });

        var result = await service.RunOcrAsync(
            Request([first, second], output, OcrOutputType.PlainText, "eng"),
            progress,
            cancellation.Token);

        Assert.True(cancellation.IsCancellationRequested);
        Assert.Equal(OperationResultStatus.UserCancelled, result.Status);
        Assert.Empty(Directory.EnumerateFiles(output));
    }

    /// <summary>
    /// The input is a blank two-page PDF made with PdfSharp. The test renderer supplies the drawn
    /// image for the first page and throws for the second. The run must still succeed, report page
    /// 2 as failed (page numbers are one-based while the render index is zero-based), and write
    /// both pages, with words only on the first.
    /// </summary>
    [Fact]
    public async Task PdfPageThatFailsIsReportedWhileTheOtherPageGetsItsTextLayer()
    {
        using var folder = new TestFolder();
        var image = DrawTextImage(folder.File("render.png"), "Rendered page text", "from the scanner");
        var pdfPath = folder.File("scan.pdf");
        using (var document = new PdfSharp.Pdf.PdfDocument())
        {
            document.AddPage();
            document.AddPage();
            document.Save(pdfPath);
        }

        var service = await CreateServiceAsync(folder, new FirstPageRenderer(await File.ReadAllBytesAsync(image)));
        var result = await service.RunOcrAsync(Request([pdfPath], folder.File("out"), OcrOutputType.SearchablePdf, "eng"));

        Assert.True(result.IsSuccess, result.ValidationMessageKey);
        Assert.Equal(2, Assert.Single(result.PageFailures).PageNumber);
        using var pdf = PdfDocument.Open(Assert.Single(result.OutputPaths));
        Assert.Equal(2, pdf.NumberOfPages);
        Assert.Contains("scanner", string.Join(' ', pdf.GetPage(1).GetWords().Select(word => word.Text)));
        Assert.Empty(pdf.GetPage(2).GetWords());
    }

    /// <summary>
    /// deu has no installed pack, so validation rejects the request and the output folder is never
    /// created.
    /// </summary>
    [Fact]
    public async Task MissingLanguagePackIsRefusedBeforeAnyWork()
    {
        using var folder = new TestFolder();
        var service = await CreateServiceAsync(folder);
        var image = DrawTextImage(folder.File("page.png"), "Some text", "here");

        var result = await service.RunOcrAsync(Request([image], folder.File("out"), OcrOutputType.PlainText, "deu"));

        Assert.Equal(OperationResultStatus.ValidationFailure, result.Status);
        Assert.Equal("Ocr.Validation.MissingLanguage", result.ValidationMessageKey);
        Assert.False(Directory.Exists(folder.File("out")));
    }

    private static OcrRequest Request(string[] inputs, string outputFolder, OcrOutputType outputType, string languageCode) =>
        new(inputs, languageCode, outputType, "1-end", outputFolder, string.Empty);

    /// <summary>A runtime folder as the program ships it: the tesseract program and its osd data.</summary>
    internal static string CreateRuntime(TestFolder folder)
    {
        // Finds tesseract by looking for a file of exactly that name in each PATH directory; the
        // first one found wins.
        var tesseract = (Environment.GetEnvironmentVariable("PATH") ?? string.Empty)
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
            .Select(directory => Path.Combine(directory, "tesseract"))
            .FirstOrDefault(File.Exists);
        // Fails the test with a clear message when the program is absent, rather than letting a
        // later OCR error surface.
        Assert.True(tesseract is not null, "The tesseract command line (Debian package tesseract-ocr) is not installed.");
        var runtime = Directory.CreateDirectory(folder.File("runtime")).FullName;
        // Links instead of copies place the program and the osd data in the layout of a runtime
        // folder.
        File.CreateSymbolicLink(Path.Combine(runtime, "tesseract"), tesseract);
        Directory.CreateDirectory(Path.Combine(runtime, "tessdata"));
        File.CreateSymbolicLink(Path.Combine(runtime, "tessdata", "osd.traineddata"), Path.Combine(DebianTessdata, "osd.traineddata"));
        return runtime;
    }

    private static async Task<TesseractOcrService> CreateServiceAsync(TestFolder folder, IPdfRenderSessionFactory? pdfRenderer = null)
    {
        var languagePacks = new OcrLanguagePackService(
            new TessdataCopyDownloader(),
            tessdataDirectory: folder.File("tessdata"),
            manifestPath: folder.File("languages.json"));
        // English is the only pack installed; deu stays missing for the validation test.
        await languagePacks.InstallAsync("eng");
        return new TesseractOcrService(
            languagePacks,
            ocrEngineSessionFactory: new TesseractCliOcrEngineSessionFactory(CreateRuntime(folder)),
            pdfRenderSessionFactory: pdfRenderer);
    }

    private static string DrawTextImage(string path, string firstLine, string secondLine)
    {
        // The 1500 by 420 size matches the page size FirstPageRenderer reports for its rendered
        // page.
        using var image = new Mat(new Size(1500, 420), MatType.CV_8UC3, Scalar.White);
        Cv2.PutText(image, firstLine, new Point(60, 160), HersheyFonts.HersheySimplex, 2.6, Scalar.Black, 6, LineTypes.AntiAlias);
        Cv2.PutText(image, secondLine, new Point(60, 320), HersheyFonts.HersheySimplex, 2.6, Scalar.Black, 6, LineTypes.AntiAlias);
        Cv2.ImWrite(path, image);
        return path;
    }

    /// <summary>Serves a pack from Debian's tessdata (the pinned English file is the same file).</summary>
    private sealed class TessdataCopyDownloader : IOcrLanguagePackDownloader
    {
        public Task DownloadFileAsync(Uri source, string destinationPath, IProgress<ProgressInfo>? progress = null, CancellationToken cancellationToken = default)
        {
            // Only the file name of the source URL is used, so any source for eng.traineddata maps
            // to Debian's copy; a name absent there throws IOException.
            var local = Path.Combine(DebianTessdata, Path.GetFileName(source.AbsolutePath));
            if (!File.Exists(local))
            {
                throw new IOException("No local copy of " + source);
            }

            // File.Copy without overwrite throws if the destination already exists.
            File.Copy(local, destinationPath);
            return Task.CompletedTask;
        }
    }

    /// <summary>Renders the first page as the given image; every other page fails to render.</summary>
    private sealed class FirstPageRenderer(byte[] png) : IPdfRenderSessionFactory, IPdfRenderSession
    {
        /// <summary>
        /// Fixed at two to match the blank test PDF.
        /// </summary>
        public int PageCount => 2;

        /// <summary>
        /// Returns itself for any path, so the opened file is never read.
        /// </summary>
        public Task<IPdfRenderSession?> OpenAsync(string path, CancellationToken cancellationToken = default) =>
            Task.FromResult<IPdfRenderSession?>(this);

        /// <summary>
        /// Index 0 gets the given PNG at 1500 by 420; any other index throws.
        /// </summary>
        public Task<PdfRenderedPage> RenderPageAsync(int pageIndex, PdfRenderSize size, CancellationToken cancellationToken = default) =>
            pageIndex == 0
                ? Task.FromResult(new PdfRenderedPage(string.Empty, pageIndex, size, 1500, 420, png, "image/png", false))
                : throw new IOException("The page could not be rendered.");

        /// <summary>
        /// Ignores fitting and renders at the bounding size through the same method.
        /// </summary>
        public Task<PdfRenderedPage> RenderPageToFitAsync(int pageIndex, PdfRenderSize boundingSize, CancellationToken cancellationToken = default) =>
            RenderPageAsync(pageIndex, boundingSize, cancellationToken);

        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }

    private sealed class SynchronousProgress(Action<ProgressInfo> report) : IProgress<ProgressInfo>
    {
        public void Report(ProgressInfo value) => report(value);
    }
}
