/*
 * Tests for image-to-PDF and PDF-to-image conversion and for password protection and metadata
 * cleaning. Sources are made on the fly: OpenCvSharp writes solid-color images, and PdfSharp
 * writes a three-page PDF carrying a title, an author and a custom Info entry. PDF-to-image goes
 * through WhitePageRenderer, so those results do not depend on the platform renderer. Each test
 * then checks result keys and flags, and reopens written files with PdfSharp or OpenCvSharp to
 * verify them.
 */
using OpenCvSharp;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace BraroFen.Tests;

public sealed class ConvertAndProtectTests
{
    [Fact]
    public async Task ImagesToPdfWritesOnePagePerImageInListOrder()
    {
        using var folder = new TestFolder();
        // A 200×100 PNG and a 100×300 JPG, so with Auto orientation the first page should be
        // landscape and the second portrait.
        var wide = DrawImage(folder.File("wide.png"), 200, 100);
        var tall = DrawImage(folder.File("tall.jpg"), 100, 300);

        var result = await new PdfConvertService().ImagesToPdfAsync(new ImagesToPdfRequest(
            [wide, tall], ImageToPdfPageSizeOption.A4, ConvertOrientationOption.Auto, 24, 80, folder.Path, "album.pdf"));

        Assert.True(result.IsSuccess, result.ToString());
        using var document = PdfReader.Open(result.OutputPaths[0], PdfDocumentOpenMode.Import);
        Assert.Equal(2, document.PageCount);
        // Page order follows the input list: index 0 is the wide image and index 1 is the tall
        // one.
        Assert.True(document.Pages[0].Width.Point > document.Pages[0].Height.Point);
        Assert.True(document.Pages[1].Width.Point < document.Pages[1].Height.Point);
    }

    [Theory]
    [InlineData("none", 24, 90, "out", "a.pdf", "Convert.Images.Validation.NoImages")]
    [InlineData("missing", 24, 90, "out", "a.pdf", "Validation.Image.Missing")]
    [InlineData("corrupt", 24, 90, "out", "a.pdf", "Validation.Image.DecodeFailed")]
    [InlineData("ok", 24, 90, "", "a.pdf", "Validation.ChooseOutputFolder")]
    [InlineData("ok", 24, 90, "out", " ", "Convert.Validation.OutputFileNameRequired")]
    [InlineData("ok", 145, 90, "out", "a.pdf", "Convert.Validation.MarginInvalid")]
    [InlineData("ok", 24, 0, "out", "a.pdf", "Convert.Validation.QualityInvalid")]
    public async Task ImagesToPdfRejectsInvalidRequestsWithTheirKey(
        string image, int margin, int quality, string outputFolder, string fileName, string expectedKey)
    {
        using var folder = new TestFolder();
        // "missing" names a file that is never written. "corrupt" names broken.png, which is
        // filled with text below, before the service runs.
        string[] images = image switch
        {
            "none" => [],
            "missing" => [folder.File("gone.png")],
            "corrupt" => [folder.File("broken.png")],
            _ => [DrawImage(folder.File("ok.png"), 20, 20)],
        };
        File.WriteAllText(folder.File("broken.png"), "not an image");
        // An empty folder string is passed through as empty to trigger the choose-output-folder
        // check. Any other value becomes a path under the test folder.
        var output = outputFolder.Length == 0 ? string.Empty : folder.File(outputFolder);

        var result = await new PdfConvertService().ImagesToPdfAsync(new ImagesToPdfRequest(
            images, ImageToPdfPageSizeOption.FitToImage, ConvertOrientationOption.Auto, margin, quality, output, fileName));

        Assert.Equal(OperationResultStatus.ValidationFailure, result.Status);
        Assert.Equal(expectedKey, result.ValidationMessageKey);
        // Searches subfolders as well, so a partly written PDF in the output folder would also
        // fail the test.
        Assert.Empty(Directory.GetFiles(folder.Path, "*.pdf", SearchOption.AllDirectories));
    }

    [Fact]
    public async Task PdfToImagesWritesTheSelectedPagesUnderThePredictedNames()
    {
        using var folder = new TestFolder();
        var source = DrawPdf(folder.File("report.pdf"));
        var service = new PdfConvertService(renderSessionFactory: new WhitePageRenderer());
        PdfToImagesRequest Request(string range) =>
            new(source, range, PdfToImageOutputFormat.Jpg, 50, 80, folder.Path, "{name} p{page}.{format}");

        // The fake renderer reports three pages, so the range "2-4" runs past the end and should
        // fail validation, while "2-3" is in bounds.
        var outOfRange = await service.PdfToImagesAsync(Request("2-4"));
        var result = await service.PdfToImagesAsync(Request("2-3"));

        Assert.Equal("Validation.PageRange.OutOfBounds", outOfRange.ValidationMessageKey);
        Assert.True(result.IsSuccess, result.ToString());
        // Pages are numbered from 1 and padded to three digits in {page}, and {format} becomes
        // "jpg".
        Assert.Equal([folder.File("report p002.jpg"), folder.File("report p003.jpg")], result.OutputPaths);
        using var page = Cv2.ImRead(result.OutputPaths[0]);
        // WhitePageRenderer returns an image of exactly the size it is asked for, so these
        // dimensions are the size the service requested for page 2.
        Assert.Equal((396, 561), (page.Width, page.Height));
    }

    [Fact]
    public async Task ProtectThenUnlockRoundTripsThroughThePasswords()
    {
        using var folder = new TestFolder();
        var source = DrawPdf(folder.File("letter.pdf"));
        var service = new PdfProtectCleanService();

        // Uses separate user and owner passwords. The empty current password is not needed,
        // because the source is not encrypted.
        var locked = await service.ApplyAsync(new PdfProtectCleanRequest(
            source, PdfProtectCleanAction.Protect, "", "user", "owner", folder.Path, "locked.pdf"));
        Assert.True(locked.PasswordProtected, locked.ToString());
        // Opening without any password must fail, which shows the output is really encrypted.
        Assert.Throws<PdfReaderException>(() => PdfReader.Open(locked.OutputPath!, PdfDocumentOpenMode.Import).Dispose());
        using (var opened = PdfReader.Open(locked.OutputPath!, "user", PdfDocumentOpenMode.Import))
        {
            Assert.Equal(3, opened.PageCount);
        }

        // Reading the privacy report of an encrypted file with no password gives a validation key,
        // not an exception.
        var noPassword = await service.GetPrivacyReportAsync(locked.OutputPath!);
        var wrong = await service.ApplyAsync(new PdfProtectCleanRequest(
            locked.OutputPath!, PdfProtectCleanAction.RemovePassword, "nope", "", "", folder.Path, "open.pdf"));
        var unlocked = await service.ApplyAsync(new PdfProtectCleanRequest(
            locked.OutputPath!, PdfProtectCleanAction.RemovePassword, "user", "", "", folder.Path, "open.pdf"));

        Assert.Equal("ProtectClean.Validation.CurrentPasswordRequired", noPassword.ValidationMessageKey);
        Assert.Equal("ProtectClean.Validation.WrongPassword", wrong.ValidationMessageKey);
        Assert.True(unlocked.PasswordRemoved, unlocked.ToString());
        using var reopened = PdfReader.Open(unlocked.OutputPath!, PdfDocumentOpenMode.Import);
        Assert.Equal(3, reopened.PageCount);
        // The title is still there after both protecting and unlocking, so neither step clears
        // metadata.
        Assert.Equal("Quarterly", reopened.Info.Title);
    }

    [Fact]
    public async Task CleaningRemovesTheMetadataTheReportFound()
    {
        using var folder = new TestFolder();
        var source = DrawPdf(folder.File("cv.pdf"));
        var service = new PdfProtectCleanService();

        var before = await service.GetPrivacyReportAsync(source);
        var cleaned = await service.ApplyAsync(new PdfProtectCleanRequest(
            source, PdfProtectCleanAction.CleanMetadata, "", "", "", folder.Path, "cv - clean.pdf"));
        var after = await service.GetPrivacyReportAsync(cleaned.OutputPath!);

        // DrawPdf sets a title, an author and the custom /Department entry, so the report must
        // flag all three before cleaning.
        Assert.True(before.HasTitle && before.HasAuthor && before.HasCustomMetadata, before.ToString());
        Assert.True(cleaned.MetadataCleaned, cleaned.ToString());
        Assert.True(after.IsReadable);
        Assert.False(after.HasAnyMetadata, after.ToString());
    }

    private static string DrawImage(string path, int width, int height)
    {
        // Mat takes rows and then columns, so height comes before width here.
        using var image = new Mat(height, width, MatType.CV_8UC3, Scalar.SteelBlue);
        // ImWrite picks the encoder from the file extension, so .png and .jpg paths give different
        // formats.
        Cv2.ImWrite(path, image);
        return path;
    }

    private static string DrawPdf(string path)
    {
        using var document = new PdfDocument();
        // Three blank pages at PdfSharp's default size. The page-count and page-range checks rely
        // on this count.
        for (var page = 0; page < 3; page++)
        {
            document.AddPage();
        }

        document.Info.Title = "Quarterly";
        document.Info.Author = "Ann Example";
        document.Info.Elements.SetString("/Department", "Finance");
        document.Save(path);
        return path;
    }

    /// <summary>Stands in for Windows.Data.Pdf: every page renders as a white PNG of the asked size.</summary>
    private sealed class WhitePageRenderer : IPdfRenderSessionFactory, IPdfRenderSession
    {
        /// <summary>
        /// Fixed at three to match DrawPdf, whatever file is opened.
        /// </summary>
        public int PageCount => 3;

        /// <summary>
        /// The same object acts as both factory and session and ignores the path, so any source
        /// "opens".
        /// </summary>
        public Task<IPdfRenderSession?> OpenAsync(string path, CancellationToken cancellationToken = default) =>
            Task.FromResult<IPdfRenderSession?>(this);

        public Task<PdfRenderedPage> RenderPageAsync(int pageIndex, PdfRenderSize size, CancellationToken cancellationToken = default)
        {
            using var page = new Mat(size.Height, size.Width, MatType.CV_8UC3, Scalar.White);
            Cv2.ImEncode(".png", page, out var png);
            // The encoded bytes are PNG, matching the declared content type. The service's JPG
            // output therefore comes from its own re-encoding.
            return Task.FromResult(new PdfRenderedPage(string.Empty, pageIndex, size, size.Width, size.Height, png, "image/png", false));
        }

        public Task<PdfRenderedPage> RenderPageToFitAsync(int pageIndex, PdfRenderSize boundingSize, CancellationToken cancellationToken = default) =>
            RenderPageAsync(pageIndex, boundingSize, cancellationToken);

        /// <summary>
        /// Nothing is held open, so disposal has nothing to release.
        /// </summary>
        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }
}
