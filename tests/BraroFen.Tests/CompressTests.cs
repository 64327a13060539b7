/*
 * Tests for PdfCompressService using the settings the compress page applies by default. Each test
 * draws a small PDF with PdfSharp into a temporary folder and runs it through CompressAsPageDoes.
 * It then checks the reported outcome, the summary key, the output path and size, and what the
 * written file contains.
 */
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace BraroFen.Tests;

public sealed class CompressTests
{
    [Fact]
    public async Task SafeOptimizeWritesASmallerCopyAndReportsItCompressed()
    {
        // The safe rewrite keeps streams as they are; what it drops here is the bulky metadata the page removes by default.
        using var folder = new TestFolder();
        // Eight thousand copies of "draft" joined by spaces make a keyword entry of 47,999
        // characters, large enough that removing metadata shrinks the file.
        var source = DrawPdf(folder.File("big.pdf"), keywords: 8000, outline: false);

        var result = await CompressAsPageDoes(source, folder.File("out"));

        Assert.True(result.IsSuccess);
        var file = Assert.Single(result.Files);
        Assert.Equal(PdfCompressionOutcome.Compressed, file.Outcome);
        Assert.Equal("Compress.Result.File.Reduced", file.SummaryKey);
        Assert.True(file.SizeReduced);
        // The name template "{name} - compressed.pdf" with source name "big" gives "big -
        // compressed.pdf" inside the out folder.
        Assert.Equal(folder.File("out/big - compressed.pdf"), file.OutputPath);
        Assert.Equal(new FileInfo(file.OutputPath).Length, file.OutputSize);
        Assert.True(file.OutputSize < new FileInfo(source).Length);
        // Only one file was written, so the total for created output equals that one file's size.
        Assert.Equal(file.OutputSize, result.CreatedOutputTotalSize);
    }

    [Theory]
    [InlineData(false, "NoMeaningfulReduction")]
    [InlineData(true, "PreservationLimited")]
    public async Task AnImagelessCompressedPdfWritesNothingAndSaysWhy(bool outline, string expected)
    {
        using var folder = new TestFolder();
        // With no keywords and only a drawn rectangle, the file has no images or bulky metadata to
        // remove. Adding an outline changes the reported outcome from NoMeaningfulReduction to
        // PreservationLimited, while the reason and summary key stay the same.
        var source = DrawPdf(folder.File("small.pdf"), keywords: 0, outline);

        var result = await CompressAsPageDoes(source, folder.File("out"));

        var file = Assert.Single(result.Files);
        Assert.Equal(Enum.Parse<PdfCompressionOutcome>(expected), file.Outcome);
        Assert.Equal(CompressionNoReductionReason.NoCompressibleContent, file.NoReductionReason);
        Assert.Equal("Compress.Result.File.NoCompressibleContent", file.SummaryKey);
        Assert.Null(file.OutputPath);
        // Directory.GetFiles throws if the folder does not exist, so this also needs the out
        // folder to be there while staying empty.
        Assert.Empty(Directory.GetFiles(folder.File("out")));
    }

    [Fact]
    public async Task RemovingMetadataAlsoDropsTheDocumentDates()
    {
        using var folder = new TestFolder();
        var source = DrawPdf(folder.File("dated.pdf"), keywords: 8000, outline: false);
        // Opens the source in Modify mode and saves it back to the same path, so the compressed
        // input carries a creation date.
        using (var document = PdfReader.Open(source, PdfDocumentOpenMode.Modify))
        {
            document.Info.CreationDate = new DateTime(2001, 2, 3);
            document.Save(source);
        }

        var result = await CompressAsPageDoes(source, folder.File("out"));

        using var written = PdfReader.Open(Assert.Single(result.Files).OutputPath!, PdfDocumentOpenMode.Import);
        // Checks the raw Info dictionary, so an entry that is present but empty would still fail
        // the test.
        Assert.False(written.Info.Elements.ContainsKey("/CreationDate"));
    }

    /// <summary>Builds the request the way CompressPageViewModel.CreateRequest does for its default settings.</summary>
    private static Task<PdfCompressResult> CompressAsPageDoes(string source, string outputFolder)
    {
        // The analysis service is passed in explicitly, and its results drive the no-reduction
        // outcomes checked above.
        var service = new PdfCompressService(analysisService: new CompressionAnalysisService());
        return service.CompressAsync(new PdfCompressRequest(
            [source],
            PdfCompressionMode.SafeOptimize,
            null,
            PreserveTextWhenPossible: true,
            RemoveMetadata: true,
            outputFolder,
            "{name} - compressed.pdf",
            OperationTimestamp: DateTimeOffset.Now));
    }

    private static string DrawPdf(string path, int keywords, bool outline)
    {
        using var document = new PdfDocument();
        // The keyword count only sets the metadata size. It has no effect on page content.
        document.Info.Keywords = string.Join(' ', Enumerable.Repeat("draft", keywords));
        var page = document.AddPage();
        // The graphics object is disposed before the outline is added and the document saved, so
        // the rectangle is written to the page first.
        using (var graphics = XGraphics.FromPdfPage(page))
        {
            graphics.DrawRectangle(XPens.Black, 40, 40, 200, 100);
        }

        if (outline) document.Outlines.Add("Start", page);
        document.Save(path);
        return path;
    }
}
