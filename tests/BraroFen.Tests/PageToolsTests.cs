/*
 * Runs the split, merge and organize services on sources where page n is 100 + n points wide.
 * Widths reads the output back, so the widths show which pages landed in which file and in what
 * order. Refused requests are checked through ValidationMessageKey and by confirming that no
 * output file was written. The last test drives OrganizePageViewModel with a render service that
 * returns nothing, so only its file validation shows.
 */
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace BraroFen.Tests;

/// <summary>Split, merge and organize, checked by page widths: page n of a source is 100 + n points wide.</summary>
public sealed class PageToolsTests
{
    /// <summary>
    /// Files in the expected value are separated by '|' and widths within a file by spaces.
    /// EveryNPages 2 over 5 pages gives 1-2, 3-4 and 5. SelectedPages "4 2 4" yields pages 2 and 4,
    /// each alone, in ascending order, with the repeat dropped.
    /// </summary>
    [Theory]
    [InlineData(nameof(PdfSplitMode.ExtractRanges), "1-2, 4-end", 0, "", "101 102|104 105")]
    [InlineData(nameof(PdfSplitMode.EveryNPages), "", 2, "", "101 102|103 104|105")]
    [InlineData(nameof(PdfSplitMode.SinglePagePdfs), "", 0, "", "101|102|103|104|105")]
    [InlineData(nameof(PdfSplitMode.SelectedPages), "", 0, "4 2 4", "102|104")]
    public async Task SplitWritesOnePdfPerPlannedPart(string mode, string ranges, int everyN, string selected, string expected)
    {
        using var folder = new TestFolder();
        var source = MakePdf(folder.File("source.pdf"), 101, 102, 103, 104, 105);
        // The "out" folder does not exist beforehand, and each part is named from "{name} {part}".
        var request = new PdfSplitRequest(source, Enum.Parse<PdfSplitMode>(mode), ranges, everyN, selected.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToArray(), folder.File("out"), "{name} {part}");
        var service = new PdfSplitService();
        // The plan built from the validated source must list the same output paths that SplitAsync
        // then writes, in the same order.
        var plan = service.CreatePlan(request, await new PdfFileValidationService().ValidateAsync(source));

        var result = await service.SplitAsync(request);

        Assert.Equal(OperationResultStatus.Success, result.Status);
        Assert.Equal(plan.Parts.Select(part => part.OutputPath), result.OutputPaths);
        Assert.Equal(expected, string.Join("|", result.OutputPaths.Select(Widths)));
    }

    [Fact]
    public async Task MergeCopiesEveryPageInListOrder()
    {
        using var folder = new TestFolder();
        var first = MakePdf(folder.File("first.pdf"), 101, 102);
        var second = MakePdf(folder.File("second.pdf"), 103);

        // As MergePageViewModel builds it: the list's paths in order, bookmarks off.
        var result = await new PdfMergeService().MergeAsync(new PdfMergeRequest(
            [second, first], folder.File("out"), "Merged.pdf", false, OutputCollisionBehavior.ReplaceExistingConfirmed));

        // The widths show second.pdf's page ahead of first.pdf's two pages, so list order decides
        // page order; TotalPages counts all 3 pages.
        Assert.Equal(OperationResultStatus.Success, result.Status);
        Assert.Equal(3, result.TotalPages);
        Assert.Equal(Path.Combine(folder.File("out"), "Merged.pdf"), result.OutputPath);
        Assert.Equal("103 101 102", Widths(result.OutputPath!));
    }

    /// <summary>
    /// Each case is refused before writing: a single input, a request to keep bookmarks, or a path
    /// that does not exist; no Merged.pdf is left behind.
    /// </summary>
    [Theory]
    [InlineData(new[] { "a.pdf" }, false, "Validation.SelectAtLeastTwoPdfs")]
    [InlineData(new[] { "a.pdf", "b.pdf" }, true, "Merge.Validation.BookmarksUnsupported")]
    [InlineData(new[] { "a.pdf", "missing.pdf" }, false, "Validation.Pdf.Missing")]
    public async Task MergeRefusesRequestsItCannotHonour(string[] names, bool preserveBookmarks, string expectedKey)
    {
        using var folder = new TestFolder();
        MakePdf(folder.File("a.pdf"), 101);
        MakePdf(folder.File("b.pdf"), 102);

        var result = await new PdfMergeService().MergeAsync(new PdfMergeRequest(
            names.Select(folder.File).ToArray(), folder.Path, "Merged.pdf", preserveBookmarks));

        Assert.Equal(OperationResultStatus.ValidationFailure, result.Status);
        Assert.Equal(expectedKey, result.ValidationMessageKey);
        Assert.False(File.Exists(folder.File("Merged.pdf")));
    }

    [Fact]
    public async Task OrganizeWritesThePlannedOrderRotationsAndLeavesDeletedPagesOut()
    {
        using var folder = new TestFolder();
        var source = MakePdf(folder.File("source.pdf"), 101, 102, 103);
        // The first page starts at Rotate 270, so the plan's Rotate90 takes it to 360, which is
        // expected to come out as 0.
        using (var document = PdfReader.Open(source, PdfDocumentOpenMode.Modify))
        {
            document.Pages[0].Rotate = 270;
            document.Save(source);
        }

        // Page 2 deleted, page 3 moved first and turned right, page 1 turned right back to upright.
        OrganizePagePlanItem[] pages =
        [
            new(source, 2, 3, PdfPageRotation.Rotate90),
            new(source, 0, 1, PdfPageRotation.Rotate90),
        ];
        // The requested name "source.pdf" is the source itself, so the result is expected at
        // "source (1).pdf" instead.
        var result = await new PdfOrganizeService().ExportAsync(new PdfOrganizeRequest(
            source, pages, folder.Path, "source.pdf", PdfOrganizeOperationKind.ExportOrganized));

        Assert.Equal(OperationResultStatus.Success, result.Status);
        Assert.Equal(folder.File("source (1).pdf"), result.OutputPath);
        Assert.Equal("103 101", Widths(result.OutputPath!));
        using var output = PdfReader.Open(result.OutputPath!, PdfDocumentOpenMode.Import);
        // Page 3 goes from 0 to 90, and page 1 goes from 270 to 0, in the planned order.
        Assert.Equal([90, 0], output.Pages.Cast<PdfPage>().Select(page => page.Rotate));
    }

    [Fact]
    public async Task OrganizeRefusesAPlanThatPointsPastTheLastPage()
    {
        using var folder = new TestFolder();
        var source = MakePdf(folder.File("source.pdf"), 101, 102);

        // The source has two pages, and the plan item refers to index 2 and page 3, past the end,
        // so the export is refused.
        var result = await new PdfOrganizeService().ExportAsync(new PdfOrganizeRequest(
            source, [new(source, 2, 3, PdfPageRotation.None)], folder.Path, "out.pdf", PdfOrganizeOperationKind.ExtractSelected));

        Assert.Equal("Organize.Validation.InvalidPagePlan", result.ValidationMessageKey);
    }

    [Fact]
    public async Task OrganizePageShowsWhyTheOpenedFileWasRefused()
    {
        using var folder = new TestFolder();
        var damaged = folder.File("damaged.pdf");
        // Only a header line with no body, which validation is expected to report as corrupt.
        File.WriteAllText(damaged, "%PDF-1.7 cut short");
        // English strings load from the Localization folder beside the test assembly, and the
        // expected message is looked up through the same service.
        var english = new JsonLocalizationService(localizationDirectory: Path.Combine(AppContext.BaseDirectory, "Localization"));
        var page = new BraroFen.ViewModels.Pages.OrganizePageViewModel(english, new NoDialogs(), renderService: new NoRendering());

        await page.OpenPdfPathForTestingAsync(damaged);

        Assert.Equal(english.GetString("Validation.Pdf.Corrupt"), page.ValidationMessage);
    }

    /// <summary>
    /// Pages are added in argument order, each one the given number of points wide and 200 points
    /// tall.
    /// </summary>
    private static string MakePdf(string path, params double[] widths)
    {
        using var document = new PdfDocument();
        foreach (var width in widths)
        {
            var page = document.AddPage();
            page.Width = XUnit.FromPoint(width);
            page.Height = XUnit.FromPoint(200);
        }

        document.Save(path);
        return path;
    }

    private static string Widths(string path)
    {
        using var document = PdfReader.Open(path, PdfDocumentOpenMode.Import);
        // The "0" format rounds each MediaBox width to a whole number, so the text compares
        // directly with the expected string.
        return string.Join(" ", document.Pages.Cast<PdfPage>().Select(page => page.MediaBox.Width.ToString("0")));
    }

    /// <summary>The page renders through Windows.Data.Pdf, which is not here; opening a file renders nothing.</summary>
    private sealed class NoRendering : IPdfRenderService
    {
        public Task<PdfRenderDocumentInfo?> LoadDocumentInfoAsync(string documentPath, CancellationToken cancellationToken = default) => Task.FromResult<PdfRenderDocumentInfo?>(null);

        public Task<PdfRenderedPage?> RenderThumbnailAsync(string documentPath, int pageIndex, PdfRenderSize requestedSize, CancellationToken cancellationToken = default) => Task.FromResult<PdfRenderedPage?>(null);

        public Task<PdfRenderedPage?> RenderPreviewAsync(string documentPath, int pageIndex, PdfRenderSize requestedSize, CancellationToken cancellationToken = default) => Task.FromResult<PdfRenderedPage?>(null);

        public void CancelDocumentRendering(string documentPath) { }

        public void CancelAllRendering() { }

        public void ClearDocument(string documentPath) { }

        public PdfRenderCacheStats GetCacheStats() => new(0, 0, 0, 0);
    }
}
