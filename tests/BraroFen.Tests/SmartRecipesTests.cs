/*
 * Runs SmartRecipesPageViewModel end to end with real import, compression, OCR through the
 * Tesseract command line and document correction services. Each test checks the queue entry, the
 * written files and the result summary a recipe leaves. CreatePageAsync wires the page; with
 * engineReady, it imports and checks the correction model and installs the English pack before
 * building the page. ScanBoundary is both the render session and the correction writer, so once a
 * page is corrected, later renders, and therefore OCR, see the corrected image. LocalSource serves
 * downloads from local bytes and can stall until it is cancelled.
 */
using System.Security.Cryptography;
using System.Text;
using BraroFen.ViewModels.Pages;
using OpenCvSharp;
using PdfSharp.Drawing;
using PdfPig = UglyToad.PdfPig.PdfDocument;

namespace BraroFen.Tests;

/// <summary>
/// The smart recipes page built with the services MainWindowViewModel hands it: PDFsharp-drawn inputs,
/// Debian's Tesseract and the tiny UVDoc model of DocumentCorrectionTests. Only the Windows parts
/// (Windows.Data.Pdf rendering, the correction writer's WPF PNG decoding) are replaced by ScanBoundary.
/// </summary>
public sealed class SmartRecipesTests
{
    /// <summary>
    /// LocalSource copies .traineddata files from this folder, so these tests need Tesseract's
    /// language data installed at this path.
    /// </summary>
    private const string DebianTessdata = "/usr/share/tesseract-ocr/5/tessdata";
    /// <summary>
    /// One instance serves both the page and the assertions, so ResultSummary is compared with the
    /// same strings the page shows.
    /// </summary>
    private readonly JsonLocalizationService localization = new();

    [Fact]
    public async Task PrepareEmailWritesASmallerCopyWithoutMetadata()
    {
        using var folder = new TestFolder();
        var (page, queue, dialogs) = await CreatePageAsync(folder);
        // 8000 repeated keywords make the metadata bulky, so dropping it alone makes the copy
        // smaller.
        var source = DrawPdf(folder.File("report.pdf"), keywords: 8000);
        dialogs.PickedFiles = [source];

        // The command takes its files from Dialogs.PickedFiles, so no picker appears.
        await page.AddFilesCommand.ExecuteAsync(null);
        page.OutputFolder = folder.File("out");
        await page.RunRecipeCommand.ExecuteAsync(null);

        var output = Assert.Single(Assert.Single(queue.Items).OutputPaths);
        // The copy keeps the source name with " - Taldetix" added, inside the chosen output
        // folder.
        Assert.Equal(folder.File("out/report - Taldetix.pdf"), output);
        Assert.True(new FileInfo(output).Length < new FileInfo(source).Length);
        using var pdf = PdfPig.Open(output);
        // PdfPig reads the document information, and empty keywords show the metadata was removed.
        Assert.True(string.IsNullOrEmpty(pdf.Information.Keywords));
    }

    [Theory]
    [InlineData("")]
    [InlineData("0.01 MB")]
    public async Task UploadFriendlyReportsStrongOrTargetSizeCompression(string target)
    {
        // Image recompression and rasterizing decode with WPF, so here only the structural rewrite runs,
        // which cannot shrink this page: the result says so against the target when one is set.
        using var folder = new TestFolder();
        var (page, queue, _) = await CreatePageAsync(folder);
        page.SelectedRecipe = page.Recipes.Single(recipe => recipe.Key == "upload-friendly");

        // With no keywords there is no metadata bulk left to remove.
        await page.ImportSharedPathsAsync([DrawPdf(folder.File("form.pdf"), keywords: 0)]);
        page.OutputFolder = folder.File("out");
        page.CustomTargetSizeText = target;
        await page.RunRecipeCommand.ExecuteAsync(null);

        // The queue entry lists no output, because nothing was written when the size could not be
        // reduced.
        Assert.Empty(Assert.Single(queue.Items).OutputPaths);
        Assert.StartsWith(localization.GetString("Compress.Result.NoMeaningfulReduction"), page.ResultSummary);
        // The summary names "0.01 MB" only when a target was entered.
        Assert.Equal(target.Length > 0, page.ResultSummary.Contains("0.01 MB", StringComparison.Ordinal));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task CleanScannedShowsTheBetaNoticeThenCorrectsReadsAndCommitsOneSearchablePdf(bool cancelOnFirstProgress)
    {
        using var folder = new TestFolder();
        var (page, queue, dialogs) = await CreatePageAsync(folder, engineReady: true);
        page.SelectedRecipe = page.Recipes.Single(recipe => recipe.Key == "clean-scanned");
        // The page loads its OCR languages in the background; "eng" can only be selected after
        // that load finishes.
        await page.InitialOcrLanguageLoadTask;
        page.OcrOption = true;
        page.SelectedOcrLanguage = page.OcrLanguages.Single(language => language.TrainedDataCode == "eng");
        // With no lines the PDF page is blank; the text that OCR reads comes from the scan image
        // that ScanBoundary renders.
        await page.ImportSharedPathsAsync([DrawPdf(folder.File("scan.pdf"), keywords: 0, lines: 0)]);
        page.OutputFolder = folder.File("out");
        if (cancelOnFirstProgress)
        {
            // Cancels as soon as any queue entry reports progress above zero; the handler runs on
            // every queue change.
            queue.ItemsChanged += (_, _) =>
            {
                if (queue.Items.Any(item => item.PercentComplete > 0)) page.CancelRecipeCommand.Execute(null);
            };
        }

        await page.RunRecipeCommand.ExecuteAsync(null);

        // The beta notice counts once in both runs, including the one that was cancelled.
        Assert.Equal(1, dialogs.BetaNotices);
        if (cancelOnFirstProgress)
        {
            Assert.Equal(localization.GetString("SmartRecipes.Result.Cancelled"), page.ResultSummary);
            // Either the output folder was never created or it holds no files, so a cancelled run
            // commits nothing.
            Assert.False(Directory.Exists(folder.File("out")) && Directory.EnumerateFiles(folder.File("out")).Any());
            return;
        }

        var output = Assert.Single(Directory.GetFiles(folder.File("out")));
        Assert.Equal([output], Assert.Single(queue.Items).OutputPaths);
        using var pdf = PdfPig.Open(output);
        // "receipt" comes from the text DrawScan drew, read from the corrected image into the
        // output's text layer.
        Assert.Contains("receipt", string.Join(' ', pdf.GetPage(1).GetWords().Select(word => word.Text)));
    }

    [Fact]
    public async Task CleanScannedCommitsTheCompressedResultUnderThePlannedName()
    {
        using var folder = new TestFolder();
        var (page, queue, _) = await CreatePageAsync(folder, engineReady: true);
        page.SelectedRecipe = page.Recipes.Single(recipe => recipe.Key == "clean-scanned");
        page.CompressOption = true;
        await page.ImportSharedPathsAsync([DrawPdf(folder.File("scan.pdf"), keywords: 0, lines: 0)]);
        page.OutputFolder = folder.File("out");
        // The path is read before running, and the run must commit to exactly this path.
        var planned = page.PlannedOutputPath;

        await page.RunRecipeCommand.ExecuteAsync(null);

        // The corrected page carries 20 KB of leftover bytes that compression's rewrite drops.
        Assert.Equal([planned], Assert.Single(queue.Items).OutputPaths);
        // ScanBoundary pads each corrected file with 20,000 bytes, so a file under 20,000 bytes
        // shows that compression's rewrite dropped the padding.
        Assert.True(new FileInfo(planned).Length < 20_000);
    }

    [Theory]
    [InlineData("prepare-email", "SmartRecipes.Validation.SelectInput")]
    [InlineData("clean-scanned", "SmartRecipes.Validation.DocumentCorrectionComponentRequired")]
    public async Task RunWithoutWhatTheRecipeNeedsSaysWhyAndQueuesNothing(string recipeKey, string expectedKey)
    {
        using var folder = new TestFolder();
        // No engineReady here, so the correction engine is not installed, and the clean-scanned
        // recipe lacks its component.
        var (page, queue, _) = await CreatePageAsync(folder);
        page.SelectedRecipe = page.Recipes.Single(recipe => recipe.Key == recipeKey);
        if (recipeKey == "clean-scanned")
        {
            await page.ImportSharedPathsAsync([DrawPdf(folder.File("scan.pdf"), keywords: 0, lines: 0)]);
        }

        page.OutputFolder = folder.File("out");

        // The command reports that it cannot run; executing it anyway still sets the reason as the
        // summary and enqueues nothing.
        Assert.False(page.RunRecipeCommand.CanExecute(null));
        await page.RunRecipeCommand.ExecuteAsync(null);
        Assert.Equal(localization.GetString(expectedKey), page.ResultSummary);
        Assert.Empty(queue.Items);
    }

    [Theory]
    [InlineData("document-correction engine")]
    [InlineData("OCR language")]
    public async Task CancelledInstallLeavesNothingInstalled(string component)
    {
        // The page's install commands raise the services' change events into handlers that ask WPF's
        // Application for its dispatcher, so this goes through the services the way the page calls them.
        using var folder = new TestFolder();
        // With stall set, every download waits until it is cancelled; the engine and the language
        // packs share the same source.
        var source = new LocalSource(DocumentCorrectionTests.CreateTinyUvDocModel(), stall: true);
        var engine = CreateEngine(folder, source);
        var packs = CreatePacks(folder, source);
        using var cancellation = new CancellationTokenSource();
        var progress = new Progress<ProgressInfo>();

        Task install = component == "OCR language"
            ? packs.InstallAsync("eng", progress, cancellation.Token)
            : engine.InstallAsync(progress, cancellation.Token);
        // Cancels right after starting, while the download is still waiting in Task.Delay.
        cancellation.Cancel();

        // ThrowsAnyAsync also accepts TaskCanceledException, which derives from
        // OperationCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => install);
        // Neither install may leave anything behind: the engine is not Ready, and no language pack
        // reports as installed.
        Assert.NotEqual(DocumentCorrectionEngineState.Ready, engine.State);
        Assert.DoesNotContain(await packs.GetLanguagePacksAsync(), pack => pack.IsInstalled);
    }

    /// <summary>Builds the page with the constructor arguments MainWindowViewModel passes.</summary>
    private async Task<(SmartRecipesPageViewModel Page, BatchQueueService Queue, Dialogs Dialogs)> CreatePageAsync(
        TestFolder folder,
        bool engineReady = false)
    {
        // Both services get the same tiny model and do not stall, so installs finish at once.
        var model = DocumentCorrectionTests.CreateTinyUvDocModel();
        var engine = CreateEngine(folder, new LocalSource(model, stall: false));
        var packs = CreatePacks(folder, new LocalSource(model, stall: false));
        if (engineReady)
        {
            // Imported and verified before the page listens: the page's StateChanged handler reaches WPF.
            await File.WriteAllBytesAsync(folder.File("uvdoc.onnx"), model);
            // Imports the model from a local file instead of downloading it; the lease after it is
            // taken and released at once.
            await engine.ImportOfflineAsync(folder.File("uvdoc.onnx"));
            await (await engine.AcquireModelLeaseAsync()).DisposeAsync();
            // LocalSource copies the English pack from Tesseract's data folder.
            await packs.InstallAsync("eng");
        }

        // Debian's tesseract stands in for the shipped runtime folder, as in OcrTests.
        var runtime = OcrTests.CreateRuntime(folder);

        // A single ScanBoundary instance goes to OCR as its render factory and to correction as
        // both renderer and writer, so all of them share its current image.
        var scan = new ScanBoundary(DrawScan());
        var dialogs = new Dialogs();
        var queue = new BatchQueueService();
        var outputPlanning = new OutputPlanningService();
        var validation = new PdfFileValidationService();
        // Arguments given as null are passed as null on purpose.
        var page = new SmartRecipesPageViewModel(
            localization,
            new FileImportService(validation),
            dialogs,
            queue,
            outputPlanning,
            new PdfCompressService(validation, outputPlanning, analysisService: new CompressionAnalysisService()),
            new TesseractOcrService(packs, ocrEngineSessionFactory: new TesseractCliOcrEngineSessionFactory(runtime), pdfRenderSessionFactory: scan),
            null,
            packs,
            null,
            engine,
            new DocumentCorrectionService(engine, outputWriter: scan, pdfRenderSessionFactory: scan),
            new FeaturePreviewNoticeCoordinator(localization, dialogs));
        return (page, queue, dialogs);
    }

    /// <summary>
    /// The pinned package is changed to the test model's size and SHA-256 hex digest, so the
    /// validator accepts what LocalSource hands out under a test version and file name.
    /// </summary>
    private static DocumentCorrectionEnginePackageService CreateEngine(TestFolder folder, LocalSource source) =>
        new(
            new UvDocOnnxPackageValidator(),
            package: DocumentCorrectionEnginePackage.PinnedUvDoc with
            {
                Version = "test-r1",
                FileName = "test-uvdoc.onnx",
                ExpectedSize = source.Model.Length,
                Sha256 = Convert.ToHexString(SHA256.HashData(source.Model))
            },
            downloader: source,
            componentsDirectory: folder.File("engine"));

    /// <summary>
    /// The tessdata folder and the manifest sit in the temporary folder, so installs and the
    /// installed-state checks stay in that folder.
    /// </summary>
    private static OcrLanguagePackService CreatePacks(TestFolder folder, LocalSource source) =>
        new(source, tessdataDirectory: folder.File("tessdata"), manifestPath: folder.File("languages.json"));

    /// <summary>A page of lines (content streams left uncompressed), with an outline and optional bulky keywords.</summary>
    private static string DrawPdf(string path, int keywords, int lines = 600)
    {
        using var document = new PdfSharp.Pdf.PdfDocument();
        // With compression off, the drawn lines take raw, uncompressed space in the file.
        document.Options.CompressContentStreams = false;
        // A keyword count of 0 joins nothing and gives an empty Keywords value.
        document.Info.Keywords = string.Join(' ', Enumerable.Repeat("draft", keywords));
        var page = document.AddPage();
        using (var graphics = XGraphics.FromPdfPage(page))
        {
            for (var line = 0; line < lines; line++)
            {
                // Each line sits one point below the last, so 600 lines cover y from 40 to 639.
                graphics.DrawLine(XPens.Black, 40, 40 + line, 500, 40 + line);
            }
        }

        // The outline entry gives the document a bookmark that points to its page.
        document.Outlines.Add("Start", page);
        document.Save(path);
        return path;
    }

    /// <summary>A photographed page: white paper with two lines of text on a dark table.</summary>
    private static byte[] DrawScan()
    {
        // 1100 x 1400 pixels in a dark colour; the filled rectangle (thickness -1) inside it is
        // the light paper.
        using var photo = new Mat(new Size(1100, 1400), MatType.CV_8UC3, new Scalar(40, 45, 50));
        Cv2.Rectangle(photo, new Rect(100, 100, 900, 1200), Scalar.All(250), -1);
        Cv2.PutText(photo, "Scanned receipt", new Point(160, 400), HersheyFonts.HersheySimplex, 2, Scalar.All(20), 5, LineTypes.AntiAlias);
        Cv2.PutText(photo, "total paid today", new Point(160, 560), HersheyFonts.HersheySimplex, 2, Scalar.All(20), 5, LineTypes.AntiAlias);
        return photo.ImEncode(".png");
    }

    /// <summary>
    /// Renders every PDF page as the current image (first the scan), and writes corrected pages as a
    /// blank one-page PDF whose rendering from then on is the corrected page; like an edited file, it
    /// carries leftover bytes before its last end marker.
    /// </summary>
    private sealed class ScanBoundary(byte[] scan) : IPdfRenderSessionFactory, IPdfRenderSession, IDocumentCorrectionPdfWriter
    {
        /// <summary>
        /// Starts as the scan; WriteAsync replaces it with the first corrected page.
        /// </summary>
        private byte[] image = scan;

        public int PageCount => 1;

        /// <summary>
        /// Returns itself for any path, so every PDF opened this way has one page that renders as
        /// the current image.
        /// </summary>
        public Task<IPdfRenderSession?> OpenAsync(string path, CancellationToken cancellationToken = default) =>
            Task.FromResult<IPdfRenderSession?>(this);

        public Task<PdfRenderedPage> RenderPageAsync(int pageIndex, PdfRenderSize size, CancellationToken cancellationToken = default)
        {
            // Decodes only to report the width and height; the requested size is ignored, and the
            // PNG bytes are returned as they are.
            using var decoded = Cv2.ImDecode(image, ImreadModes.Color);
            return Task.FromResult(new PdfRenderedPage(string.Empty, pageIndex, size, decoded.Width, decoded.Height, image, "image/png", false));
        }

        public Task<PdfRenderedPage> RenderPageToFitAsync(int pageIndex, PdfRenderSize boundingSize, CancellationToken cancellationToken = default) =>
            RenderPageAsync(pageIndex, boundingSize, cancellationToken);

        public Task<IReadOnlyList<string>> WriteAsync(DocumentCorrectionWriteRequest request, CancellationToken cancellationToken = default)
        {
            // Only the first page's PNG is kept, so later renders show that corrected page.
            image = request.Pages[0].PngBytes;
            Directory.CreateDirectory(request.OutputFolder);
            // Writes a blank one-page PDF, with no keywords and no lines, under the requested name
            // with a .pdf extension.
            var path = DrawPdf(Path.Combine(request.OutputFolder, Path.ChangeExtension(request.OutputFileName, ".pdf")), 0, 0);
            var text = File.ReadAllText(path, Encoding.Latin1);
            // Latin-1 maps each byte to one character, so the text round-trips unchanged. A
            // comment line of 20,000 'x' is appended, followed by a copy of everything from the
            // last "startxref" onward, so the file again ends with a readable trailer.
            File.AppendAllText(path, "%" + new string('x', 20_000) + "\n" + text[text.LastIndexOf("startxref", StringComparison.Ordinal)..], Encoding.Latin1);
            return Task.FromResult<IReadOnlyList<string>>([path]);
        }

        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }

    /// <summary>
    /// Hands out the model or Debian's copy of a language pack (the pinned English file is the same
    /// file); a stalled source waits until the download is cancelled.
    /// </summary>
    private sealed class LocalSource(byte[] model, bool stall) : IVerifiedAssetDownloader, IOcrLanguagePackDownloader
    {
        public byte[] Model => model;

        public async Task<VerifiedAssetDownloadResult> DownloadAsync(VerifiedAssetDownloadRequest request, IProgress<ProgressInfo>? progress = null, CancellationToken cancellationToken = default)
        {
            await DownloadFileAsync(request.PrimarySource, request.DestinationPath, progress, cancellationToken);
            // Reports the primary source, the destination path and the model's length, and echoes
            // the request's own hash back.
            return new VerifiedAssetDownloadResult(request.PrimarySource, 0, request.DestinationPath, model.Length, request.Sha256);
        }

        public async Task DownloadFileAsync(Uri source, string destinationPath, IProgress<ProgressInfo>? progress = null, CancellationToken cancellationToken = default)
        {
            // With stall set, the infinite delay ends only through cancellation; a token that is
            // already cancelled also ends the zero delay with a cancellation.
            await Task.Delay(stall ? Timeout.Infinite : 0, cancellationToken);
            // The file name at the end of the URL path is looked up in the Tesseract data folder.
            // A .traineddata name gets that file's bytes, and any other name gets the model.
            var pack = Path.Combine(DebianTessdata, Path.GetFileName(source.AbsolutePath));
            await File.WriteAllBytesAsync(destinationPath, pack.EndsWith(".traineddata") ? await File.ReadAllBytesAsync(pack, cancellationToken) : model, cancellationToken);
        }
    }

    private sealed class Dialogs : IDialogService
    {
        public int BetaNotices { get; private set; }

        public string[] PickedFiles { get; set; } = [];

        /// <summary>
        /// Returns PickedFiles whatever the request asks for.
        /// </summary>
        public Task<IReadOnlyList<string>> PickFilesAsync(FilePickerRequest request, CancellationToken cancellationToken = default) => Task.FromResult<IReadOnlyList<string>>(PickedFiles);

        public Task<string?> PickSaveFileAsync(FilePickerRequest request, CancellationToken cancellationToken = default) => Task.FromResult<string?>(null);

        public Task<string?> PickFolderAsync(FolderPickerRequest request, CancellationToken cancellationToken = default) => Task.FromResult<string?>(null);

        /// <summary>
        /// Every confirmation is accepted, so no run stops at a prompt.
        /// </summary>
        public Task<bool> ConfirmAsync(ConfirmationRequest request, CancellationToken cancellationToken = default) => Task.FromResult(true);

        public Task ShowErrorAsync(string title, string message, CancellationToken cancellationToken = default) => Task.CompletedTask;

        public Task<FeatureBetaNoticeDecision> ShowFeatureBetaNoticeAsync(FeatureBetaNoticeRequest request, CancellationToken cancellationToken = default)
        {
            // Counts each notice shown and answers Closed.
            BetaNotices++;
            return Task.FromResult(FeatureBetaNoticeDecision.Closed);
        }
    }
}
