/*
 * Applies a tiled text watermark to a blank three-page PDF through the visual mark service, then
 * reads the output with PdfPig to see which pages carry the text. One case marks all pages and the
 * other a single-page range. The result's marked count and the per-page text must both agree with
 * the expected flags.
 */
using PdfSharp.Pdf;
using PigDocument = UglyToad.PdfPig.PdfDocument;

namespace BraroFen.Tests;

public sealed class VisualMarkTests
{
    [Theory]
    [InlineData("AllPages", "1-end", new[] { true, true, true })]
    [InlineData("PageRange", "2", new[] { false, true, false })]
    public async Task ATiledTextWatermarkLandsOnExactlyTheSelectedPages(
        string mode,
        string range,
        bool[] expectedMarked)
    {
        using var folder = new TestFolder();
        var source = folder.File("report.pdf");
        using (var document = new PdfDocument())
        {
            for (var page = 0; page < 3; page++)
            {
                document.AddPage();
            }

            document.Save(source);
        }

        // The request as the page builds it for a tiled watermark with selectable text.
        var request = new PdfVisualMarkRequest(
            source,
            PdfVisualMarkOperation.Watermark,
            PdfVisualMarkKind.Text,
            "CONFIDENTIAL",
            string.Empty,
            PdfVisualMarkPlacement.TilePage,
            50,
            50,
            55,
            100,
            -35,
            Enum.Parse<PdfVisualMarkPageSelectionMode>(mode),
            range,
            PdfVisualMarkLayer.InFront,
            folder.File("out"),
            "report - watermarked.pdf",
            MakeTextSelectable: true);

        var result = await new PdfVisualMarkService().ApplyAsync(request, new Progress<ProgressInfo>(), CancellationToken.None);

        // The validation key serves as the failure message, so a failed run shows why.
        Assert.True(result.IsSuccess, result.ValidationMessageKey);
        Assert.Equal(folder.File("out/report - watermarked.pdf"), result.OutputPath);
        // The count of true flags gives the expected number: 3 for all pages, 1 for range "2".
        Assert.Equal(expectedMarked.Count(marked => marked), result.MarkedPageCount);
        using var output = PigDocument.Open(result.OutputPath!);
        Assert.Equal(expectedMarked, output.GetPages().Select(page => page.Text.Contains("CONFIDENTIAL")).ToArray());
    }
}
