/*
 * Tests the document-correction engine package and a full correction run, using a tiny generated
 * model that has the expected tensor shapes but only passes its data through. Each test builds an
 * engine service over a temporary folder and a package record whose size and SHA-256 come from the
 * bytes it is given. A test therefore chooses whether a download or an import matches by choosing
 * which bytes it hashes. Photos are drawn with OpenCV as a white page turned on a dark background,
 * and a recording writer catches the run's output instead of a PDF being written.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using BraroFen.ViewModels.Pages;
using OpenCvSharp;

namespace BraroFen.Tests;

public sealed class DocumentCorrectionTests
{
    /// <summary>
    /// Installs from the local server, then removes the engine while a lease is held. Removal
    /// reports NotInstalled at once, but the leased model file stays on disk until the lease is
    /// disposed, and after that no new lease can be taken.
    /// </summary>
    [Fact]
    public async Task EngineInstallsFromLocalSourceAndRemoveKeepsALeasedModelUntilTheRunEnds()
    {
        using var folder = new TestFolder();
        var model = CreateTinyUvDocModel();
        using var server = ServeModel(model);
        var engine = CreateEngineService(folder, CreatePackage(model, server));

        var installed = await engine.InstallAsync();

        Assert.Equal(DocumentCorrectionEngineState.Ready, installed.State);
        Assert.Equal(model, await File.ReadAllBytesAsync(installed.ModelPath!));
        Assert.True(File.Exists(folder.File("engine/active.json")));
        var lease = await engine.AcquireModelLeaseAsync();
        var removed = await engine.RemoveAsync();
        Assert.Equal(DocumentCorrectionEngineState.NotInstalled, removed.State);
        Assert.True(File.Exists(lease.ModelPath));
        await lease.DisposeAsync();
        Assert.False(File.Exists(lease.ModelPath));
        await Assert.ThrowsAsync<InvalidOperationException>(() => engine.AcquireModelLeaseAsync());
    }

    /// <summary>
    /// Every case must end with the engine Failed and no active model path. In the download case
    /// the server serves random bytes while the package hashes the real model. In the first import
    /// case the offline file is random and the hash is the model's. In the last case the package is
    /// built from the random bytes themselves, so size and hash match and the refusal cannot come
    /// from them.
    /// </summary>
    [Theory]
    [InlineData("download with a wrong hash")]
    [InlineData("import with a wrong hash")]
    [InlineData("import of a file that is no model")]
    public async Task RefusedModelNeverBecomesActiveAndARunAsksForTheEngine(string attempt)
    {
        using var folder = new TestFolder();
        var model = CreateTinyUvDocModel();
        var notAModel = RandomNumberGenerator.GetBytes(2048);
        using var server = ServeModel(notAModel);
        var engine = CreateEngineService(folder, CreatePackage(attempt.EndsWith("no model") ? notAModel : model, server));
        // The offline file is always the random bytes; the download case never imports it.
        await File.WriteAllBytesAsync(folder.File("offline.onnx"), notAModel);

        await Assert.ThrowsAnyAsync<Exception>(() => attempt.StartsWith("download")
            ? engine.InstallAsync()
            : engine.ImportOfflineAsync(folder.File("offline.onnx")));

        Assert.Equal(DocumentCorrectionEngineState.Failed, engine.State);
        Assert.Null(engine.ActiveModelPath);
        // A valid photo is still refused: the run must stop at validation with the engine-required
        // key rather than fail later while processing.
        DrawPhoto(folder.File("photo.png"), spread: false);
        var run = await new DocumentCorrectionService(engine).ProcessAsync(
            new DocumentCorrectionRequest([folder.File("photo.png")], folder.File("out"), "corrected"));
        Assert.Equal(OperationResultStatus.ValidationFailure, run.Status);
        Assert.Equal("DocumentCorrection.Validation.EngineRequired", run.ValidationMessageKey);
    }

    /// <summary>
    /// Drives the page view model as a user would: it drops in a photo, sets the split mode and
    /// runs the command. It then checks how many pages reach the writer and that each has a
    /// page-like height-to-width ratio rather than the photo's.
    /// </summary>
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task PhotoOfAPageOnADarkTableIsCorrectedThroughThePage(bool spreadSplitIntoFacingPages)
    {
        using var folder = new TestFolder();
        var model = CreateTinyUvDocModel();
        await File.WriteAllBytesAsync(folder.File("uvdoc.onnx"), model);
        // Passing no server keeps the package sources on a fixed loopback base; this test installs
        // only through the offline import.
        var engine = CreateEngineService(folder, CreatePackage(model, null));
        await engine.ImportOfflineAsync(folder.File("uvdoc.onnx"));
        var writer = new RecordingWriter();
        var page = new DocumentCorrectionPageViewModel(
            new JsonLocalizationService(localizationDirectory: folder.Path),
            engine,
            new DocumentCorrectionService(engine, outputWriter: writer),
            new NoDialogs());
        var drawnCorners = DrawPhoto(folder.File("photo.png"), spreadSplitIntoFacingPages);

        // The import must yield exactly one page item, which the single-item assertion below
        // requires.
        await page.ImportDroppedPathsAsync([folder.File("photo.png")]);
        page.OutputFolder = folder.File("out");
        var item = Assert.Single(page.Pages);
        if (spreadSplitIntoFacingPages)
        {
            // The spread's corners placed by hand, then split into its two pages.
            Assert.True(item.TryApplyManualCorners(drawnCorners, item.AdjustmentRevision));
            item.SplitMode = DocumentCorrectionSplitMode.FacingPages;
        }
        else
        {
            // The page's corners are found automatically; the user marked it as a single page.
            item.SplitMode = DocumentCorrectionSplitMode.SinglePage;
        }
        await page.RunCommand.ExecuteAsync(null);

        // The failure message shows the validation key, or the diagnostic log id when there is no
        // key.
        Assert.True(page.LastResult!.IsSuccess, page.LastResult.ValidationMessageKey ?? page.LastResult.DiagnosticLogEntryId);
        Assert.Equal(spreadSplitIntoFacingPages ? 2 : 1, writer.Request!.Pages.Count);
        Assert.Equal("photo-corrected", writer.Request.OutputFileName);
        // The drawn page has the A4 proportion, 1.414; the leaves of a split spread also get a margin
        // beside their text. The uncorrected photo would be 1.32, its halves 2.6.
        var (lowest, highest) = spreadSplitIntoFacingPages ? (1.30, 1.45) : (1.38, 1.45);
        foreach (var output in writer.Request.Pages)
        {
            // The cast to double keeps the division from truncating to a whole-number ratio such
            // as 1.
            Assert.InRange(output.PixelHeight / (double)output.PixelWidth, lowest, highest);
        }
    }

    /// <summary>
    /// Every engine service here uses the ONNX validator and keeps its components under engine in
    /// the test folder, which is where the first test looks for active.json.
    /// </summary>
    private static DocumentCorrectionEnginePackageService CreateEngineService(TestFolder folder, DocumentCorrectionEnginePackage package) =>
        new(new UvDocOnnxPackageValidator(), package: package, componentsDirectory: folder.File("engine"));

    /// <summary>Serves the file as the package's primary and fallback source.</summary>
    private static LocalFileServer ServeModel(byte[] file) =>
        new(new() { ["/a/test-uvdoc.onnx"] = file, ["/b/test-uvdoc.onnx"] = file });

    /// <summary>
    /// Starts from the pinned UVDoc package and overrides only what the test controls. Size and
    /// uppercase hex SHA-256 are computed from the given bytes, so only those exact bytes pass. The
    /// two URLs match the paths ServeModel registers.
    /// </summary>
    private static DocumentCorrectionEnginePackage CreatePackage(byte[] file, LocalFileServer? server) =>
        DocumentCorrectionEnginePackage.PinnedUvDoc with
        {
            Version = "test-r1",
            FileName = "test-uvdoc.onnx",
            ExpectedSize = file.Length,
            Sha256 = Convert.ToHexString(SHA256.HashData(file)),
            PrimarySource = new Uri((server?.BaseUrl ?? "http://127.0.0.1:9/") + "a/test-uvdoc.onnx"),
            FallbackSource = new Uri((server?.BaseUrl ?? "http://127.0.0.1:9/") + "b/test-uvdoc.onnx")
        };

    /// <summary>
    /// Draws a white A4-shaped page with lines of text (two pages side by side for a spread), turned
    /// a little, on a dark table, and returns the drawn corners normalised to the photo.
    /// </summary>
    private static IReadOnlyList<DocumentCorrectionPoint> DrawPhoto(string path, bool spread)
    {
        // Each page is 500 wide and 707 high, the A4 proportion. A spread puts two such pages side
        // by side, so the loop below runs once per page, at left 0 and left 500.
        string[] words = ["The quick brown fox jumps over", "a lazy dog near the river bank", "pack my box with five dozen"];
        var (width, height) = (spread ? 1000 : 500, 707);
        using var content = new Mat(height, width, MatType.CV_8UC3, Scalar.All(250));
        for (var left = 0; left < width; left += 500)
        {
            // Twenty-two lines, 26 pixels apart from a baseline of 80, end at 626, inside the
            // 707-pixel page; the three phrases repeat in turn.
            for (var line = 0; line < 22; line++)
            {
                Cv2.PutText(content, words[line % 3], new Point(left + 50, 80 + line * 26), HersheyFonts.HersheySimplex, 0.75, Scalar.All(25), 2, LineTypes.AntiAlias);
            }
        }
        if (spread)
        {
            // A grey line three pixels wide marks the fold between the two pages.
            Cv2.Line(content, new Point(500, 0), new Point(500, 706), Scalar.All(150), 3);
        }

        // The photo is the bounding box of the content turned by 6 degrees, enlarged by 8% to
        // leave table around it. For a single page this gives 616 by 815 pixels.
        var angle = 6 * Math.PI / 180;
        using var photo = new Mat(
            (int)((height * Math.Cos(angle) + width * Math.Sin(angle)) * 1.08),
            (int)((width * Math.Cos(angle) + height * Math.Sin(angle)) * 1.08),
            MatType.CV_8UC3,
            new Scalar(40, 45, 50));
        var center = new Point2f(photo.Width / 2f, photo.Height / 2f);
        // Place turns a content point about the content's centre by the angle and moves it to the
        // photo's centre. For example, the content centre (250, 353.5) lands exactly on the photo
        // centre.
        Point2f Place(float x, float y) => new(
            center.X + (float)((x - width / 2f) * Math.Cos(angle) - (y - height / 2f) * Math.Sin(angle)),
            center.Y + (float)((x - width / 2f) * Math.Sin(angle) + (y - height / 2f) * Math.Cos(angle)));
        // Four corner pairs define the turn as a perspective transform for WarpPerspective. The
        // Transparent border leaves pixels outside the page at the table colour.
        using var transform = Cv2.GetPerspectiveTransform(
            [new Point2f(0, 0), new Point2f(width, 0), new Point2f(width, height), new Point2f(0, height)],
            [Place(0, 0), Place(width, 0), Place(width, height), Place(0, height)]);
        Cv2.WarpPerspective(content, photo, transform, photo.Size(), InterpolationFlags.Linear, BorderTypes.Transparent);
        Cv2.ImWrite(path, photo);
        // Corners are returned in the order top-left, top-right, bottom-right, bottom-left of the
        // page. They are divided by width minus one and height minus one, so 0 and 1 are the first
        // and last pixel.
        return new[] { Place(0, 0), Place(width, 0), Place(width, height), Place(0, height) }
            .Select(point => new DocumentCorrectionPoint(point.X / (photo.Width - 1d), point.Y / (photo.Height - 1d)))
            .ToArray();
    }

    /// <summary>
    /// A model with UVDoc's tensor contract (inputs source 1x3x1600x1200 and resized 1x3x712x488,
    /// outputs unwarped like source and points2d 1x2x45x31) that returns the source unchanged and the
    /// identity sampling grid, written as ONNX protobuf bytes.
    /// </summary>
    internal static byte[] CreateTinyUvDocModel()
    {
        // The grid has two planes of 45 rows by 31 columns. The first holds x, from -1 at column 0
        // to 1 at column 30; the second holds y, from -1 at row 0 to 1 at row 44. Column 15 and
        // row 22 therefore both give 0, the centre of an identity grid.
        var grid = new float[2 * 45 * 31];
        for (var row = 0; row < 45; row++)
        {
            for (var column = 0; column < 31; column++)
            {
                grid[row * 31 + column] = -1f + 2f * column / 30;
                grid[45 * 31 + row * 31 + column] = -1f + 2f * row / 44;
            }
        }

        // The grid constant is shaped 1x2x45x31 and carries its floats as raw bytes in the
        // machine's byte order.
        byte[] gridTensor = [.. Number(1, 1), .. Number(1, 2), .. Number(1, 45), .. Number(1, 31), .. Number(2, 1), .. Text(8, "grid"), .. Field(9, MemoryMarshal.AsBytes(grid.AsSpan()).ToArray())];
        // Identity nodes wire source straight to unwarped and the grid constant to points2d, and
        // the graph declares the input and output shapes of the contract.
        byte[] graph =
        [
            .. Field(1, Node("source", "unwarped")),
            .. Field(1, Node("grid", "points2d")),
            .. Text(2, "tiny-uvdoc"),
            .. Field(5, gridTensor),
            .. Field(11, TensorInfo("source", 1, 3, 1600, 1200)),
            .. Field(11, TensorInfo("resized", 1, 3, 712, 488)),
            .. Field(12, TensorInfo("unwarped", 1, 3, 1600, 1200)),
            .. Field(12, TensorInfo("points2d", 1, 2, 45, 31))
        ];
        return [.. Number(1, 7), .. Field(8, [.. Text(1, string.Empty), .. Number(2, 13)]), .. Field(7, graph)];

        static byte[] Node(string input, string output) => [.. Text(1, input), .. Text(2, output), .. Text(4, "Identity")];
        static byte[] TensorInfo(string name, params int[] dims) =>
            [.. Text(1, name), .. Field(2, Field(1, [.. Number(1, 1), .. Field(2, dims.SelectMany(dim => Field(1, Number(1, dim))).ToArray())]))];
        static byte[] Text(int field, string text) => Field(field, Encoding.UTF8.GetBytes(text));
        // Field writes a length-delimited protobuf field. The tag is the field number shifted left
        // three bits with wire type 2 (field 11 gives 90), followed by the payload length and then
        // the payload.
        static byte[] Field(int field, byte[] payload) => [.. Varint((ulong)(field << 3 | 2)), .. Varint((ulong)payload.Length), .. payload];
        // Number writes a varint field with wire type 0, the tag being the field number shifted
        // left three bits.
        static byte[] Number(int field, long value) => [.. Varint((ulong)(field << 3)), .. Varint((ulong)value)];
        // Varint emits seven bits at a time, lowest first, and sets the high bit on every byte
        // except the last; 300 becomes 0xAC 0x02. The do-while writes a single zero byte for 0.
        static byte[] Varint(ulong value)
        {
            var bytes = new List<byte>();
            do
            {
                var low = (byte)(value & 0x7F);
                value >>= 7;
                bytes.Add(value == 0 ? low : (byte)(low | 0x80));
            }
            while (value != 0);
            return [.. bytes];
        }
    }

    /// <summary>Records what the run hands to the writer (the real writer decodes its PNGs with WPF).</summary>
    private sealed class RecordingWriter : IDocumentCorrectionPdfWriter
    {
        /// <summary>
        /// Holds the request from the last WriteAsync call; it stays null until the run writes.
        /// </summary>
        public DocumentCorrectionWriteRequest? Request { get; private set; }

        public Task<IReadOnlyList<string>> WriteAsync(DocumentCorrectionWriteRequest request, CancellationToken cancellationToken = default)
        {
            Request = request;
            // Returns the path a PDF would have, without creating the file.
            return Task.FromResult<IReadOnlyList<string>>([Path.Combine(request.OutputFolder, request.OutputFileName + ".pdf")]);
        }
    }
}
