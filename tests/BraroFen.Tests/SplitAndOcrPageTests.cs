/*
 * Drives the split and OCR page view models end to end against real files. Helpers build PDFs
 * whose page widths stand for their page numbers, draw a two-line text image with OpenCV, and
 * assemble a tesseract runtime folder from the system install. The split tests set ranges or ticks
 * on the view model, then read the widths back from the written PDFs to tell which source page
 * each output holds. The OCR test gives the language pack service a downloader that copies from
 * the system tessdata, so installing English needs no network; it then runs recognition and checks
 * the text, the output file and the queue.
 */
using BraroFen.ViewModels;
using BraroFen.ViewModels.Pages;
using OpenCvSharp;
using PdfSharp.Drawing;
using PdfSharp.Pdf.IO;

namespace BraroFen.Tests;

/// <summary>
/// The split and OCR pages through their view models, as the composition root wires them (with
/// the shipped English texts). The OCR page runs Debian's tesseract-ocr, set up as in OcrTests.
/// </summary>
public sealed class SplitAndOcrPageTests
{
    /// <summary>
    /// System tessdata folder, used both as the source the fake downloader copies packs from and
    /// for the osd data linked into the runtime folder.
    /// </summary>
    private const string DebianTessdata = "/usr/share/tesseract-ocr/5/tessdata";

    /// <summary>
    /// Shared by all tests; it loads the English texts copied beside the test assembly, so expected
    /// messages are looked up by key rather than written out.
    /// </summary>
    private static readonly JsonLocalizationService English =
        new(localizationDirectory: Path.Combine(AppContext.BaseDirectory, "Localization"));

    [Fact]
    public async Task SplitPagePlansRangesThenWritesTheTickedPages()
    {
        using var folder = new TestFolder();
        var queue = new BatchQueueService();
        var page = new SplitPageViewModel(English, new NoDialogs(), batchQueueService: queue);
        // Each page is 100 plus its number points wide (page 2 is 102), and PageWidth later reads
        // this back to identify a page.
        await page.ImportSharedPathsAsync([MakePdf(folder.File("report.pdf"), 5)]);
        page.OutputFolder = folder.File("out");

        // Titles are read here, before the mode changes, because the plan shows in OutputParts as
        // soon as RangeText is set; "end" stays as written in the titles.
        page.RangeText = "1-2, 4-end";
        var rangeParts = page.OutputParts.Select(part => part.Title).ToArray();
        page.SelectedModeOption = page.ModeOptions.Single(option => option.Mode == PdfSplitMode.SelectedPages);
        // Ticks go on index 3 and then index 1, yet part-001 must be 102 wide (page 2) and
        // part-002 104 wide (page 4). Output therefore follows page order, not tick order, and
        // each ticked page becomes its own one-page file.
        page.PreviewPages[3].IsSelected = true;
        page.PreviewPages[1].IsSelected = true;
        await page.SplitCommand.ExecuteAsync(null);

        Assert.Equal(["Part 1: pages 1-2", "Part 2: pages 4-end"], rangeParts);
        Assert.Equal(WorkflowPresentationState.Success, page.WorkflowResult.State);
        // Sorted by name so part-001 comes first whatever order the file system lists them in.
        var outputs = Directory.GetFiles(folder.File("out")).Order().ToArray();
        Assert.Equal(["report-part-001.pdf", "report-part-002.pdf"], outputs.Select(Path.GetFileName));
        Assert.Equal([102, 104], outputs.Select(PageWidth));
        // One queue item for the whole split run, even though it wrote two files.
        Assert.Equal(BatchQueueItemState.Completed, Assert.Single(queue.Items).State);
    }

    [Fact]
    public async Task SplitPageShowsTheRangeMessageAndPlansNothing()
    {
        using var folder = new TestFolder();
        var page = new SplitPageViewModel(English, new NoDialogs());
        // Uses the drop import rather than the shared-path import used above.
        await page.ImportDroppedPathsAsync([MakePdf(folder.File("report.pdf"), 3)]);

        // A reversed range must show the reversed-range message, clear the plan and disable Split.
        page.RangeText = "3-1";

        Assert.Equal(English.GetString("Validation.PageRange.Reversed"), page.ValidationMessage);
        Assert.Empty(page.OutputParts);
        Assert.False(page.SplitCommand.CanExecute(null));
    }

    [Fact]
    public async Task OcrPageInstallsTheMissingPackAndRecognizesADrawnImage()
    {
        using var folder = new TestFolder();
        // Packs install into the test folder's own tessdata with their own manifest, so English
        // starts out missing for the page.
        var packs = new OcrLanguagePackService(new TessdataCopyDownloader(), tessdataDirectory: folder.File("tessdata"), manifestPath: folder.File("languages.json"));
        var queue = new BatchQueueService();
        // The CLI engine factory gets the folder from CreateRuntime, which holds links to the
        // system tesseract and its osd data but no language pack.
        var page = new OcrPageViewModel(English, new NoDialogs(), new TesseractOcrService(packs, ocrEngineSessionFactory: new TesseractCliOcrEngineSessionFactory(CreateRuntime(folder))), packs, queue);
        // Awaited so that Languages is filled before one is picked from it.
        await page.InitialLanguageLoadTask;
        await page.ImportDroppedPathsAsync([DrawTextImage(folder.File("letter.png"))]);
        page.OutputFolder = folder.File("out");
        page.SelectedOutputType = page.OutputTypeOptions.Single(option => option.Value == OcrOutputType.PlainText);

        page.SelectedLanguage = page.Languages.Single(language => language.TrainedDataCode == "eng");
        // Captured before installing: with eng selected but absent, the page must show the
        // missing-language message and refuse to run.
        var messageBeforeInstall = page.ValidationMessage;
        var couldRunBeforeInstall = page.RunOcrCommand.CanExecute(null);
        // Goes through TessdataCopyDownloader, which copies the requested pack from the system
        // tessdata into the test folder.
        await page.InstallSelectedLanguageCommand.ExecuteAsync(null);
        await page.RunOcrCommand.ExecuteAsync(null);

        Assert.Equal(English.GetString("Ocr.Validation.MissingLanguage"), messageBeforeInstall);
        Assert.False(couldRunBeforeInstall);
        Assert.True(page.SelectedLanguage?.IsInstalled);
        Assert.Equal(WorkflowPresentationState.Success, page.WorkflowResult.State);
        // The text is headed by the file name and a page label, and the phrases checked come from
        // the two lines DrawTextImage renders.
        Assert.StartsWith("letter.png / Page 1", page.RecognizedText);
        Assert.Contains("brown foxes", page.RecognizedText);
        // With plain-text output, exactly one file lands in the output folder and holds the second
        // drawn line.
        Assert.Contains("lazy dogs", await File.ReadAllTextAsync(Assert.Single(Directory.GetFiles(folder.File("out")))));
        Assert.Equal(BatchQueueItemState.Completed, Assert.Single(queue.Items).State);
    }

    private static string MakePdf(string path, int pageCount)
    {
        using var document = new PdfSharp.Pdf.PdfDocument();
        for (var number = 1; number <= pageCount; number++)
        {
            var pdfPage = document.AddPage();
            // Width 100 + number points, so page 4 is 104; the pages differ without any drawn
            // content.
            pdfPage.Width = XUnit.FromPoint(100 + number);
        }

        document.Save(path);
        return path;
    }

    private static int PageWidth(string path)
    {
        // Import mode is enough to read page sizes, and each split output must hold exactly one
        // page.
        using var document = PdfReader.Open(path, PdfDocumentOpenMode.Import);
        Assert.Equal(1, document.PageCount);
        // Rounded, since the width comes back as a double in points.
        return (int)Math.Round(document.Pages[0].Width.Point);
    }

    private static string DrawTextImage(string path)
    {
        // Large black anti-aliased text on a white 1500 by 420 three-channel image, one line at y
        // 160 and one at y 320.
        using var image = new Mat(new Size(1500, 420), MatType.CV_8UC3, Scalar.White);
        Cv2.PutText(image, "Quick brown foxes", new Point(60, 160), HersheyFonts.HersheySimplex, 2.6, Scalar.Black, 6, LineTypes.AntiAlias);
        Cv2.PutText(image, "jump over lazy dogs", new Point(60, 320), HersheyFonts.HersheySimplex, 2.6, Scalar.Black, 6, LineTypes.AntiAlias);
        Cv2.ImWrite(path, image);
        return path;
    }

    /// <summary>A runtime folder as the program ships it: the tesseract program and its osd data.</summary>
    private static string CreateRuntime(TestFolder folder)
    {
        // Checks each PATH entry in order for a file named tesseract and takes the first one that
        // exists.
        var tesseract = (Environment.GetEnvironmentVariable("PATH") ?? string.Empty)
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
            .Select(directory => Path.Combine(directory, "tesseract"))
            .FirstOrDefault(File.Exists);
        // Fails with an install hint when no such file was found.
        Assert.True(tesseract is not null, "The tesseract command line (Debian package tesseract-ocr) is not installed.");
        var runtime = Directory.CreateDirectory(folder.File("runtime")).FullName;
        // Links to the system binary and osd data give the runtime folder the shipped layout
        // without copying the files.
        File.CreateSymbolicLink(Path.Combine(runtime, "tesseract"), tesseract);
        Directory.CreateDirectory(Path.Combine(runtime, "tessdata"));
        File.CreateSymbolicLink(Path.Combine(runtime, "tessdata", "osd.traineddata"), Path.Combine(DebianTessdata, "osd.traineddata"));
        return runtime;
    }

    /// <summary>Serves a pack from Debian's tessdata (the pinned English file is the same file).</summary>
    private sealed class TessdataCopyDownloader : IOcrLanguagePackDownloader
    {
        public Task DownloadFileAsync(Uri source, string destinationPath, IProgress<ProgressInfo>? progress = null, CancellationToken cancellationToken = default)
        {
            // Ignores the host, takes only the file name from the source address, and copies that
            // file from the system tessdata. File.Copy throws if the destination already exists,
            // and no progress is reported.
            File.Copy(Path.Combine(DebianTessdata, Path.GetFileName(source.AbsolutePath)), destinationPath);
            return Task.CompletedTask;
        }
    }
}
