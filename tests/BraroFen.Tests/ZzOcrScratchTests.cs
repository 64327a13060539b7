namespace BraroFen.Tests;
public sealed class ZzOcrScratchTests
{
    [Fact]
    public async Task Scratch()
    {
        using var folder = new TestFolder();
        var runtime = Directory.CreateDirectory(folder.File("runtime")).FullName;
        File.CreateSymbolicLink(Path.Combine(runtime, "tesseract"), "/usr/bin/tesseract");
        Directory.CreateDirectory(Path.Combine(runtime, "tessdata"));
        File.CreateSymbolicLink(Path.Combine(runtime, "tessdata", "osd.traineddata"), "/usr/share/tesseract-ocr/5/tessdata/osd.traineddata");
        Directory.CreateDirectory(folder.File("tessdata"));
        var packs = new OcrLanguagePackService(new D(), tessdataDirectory: folder.File("tessdata"), manifestPath: folder.File("m.json"));
        await packs.InstallAsync("eng");
        var svc = new TesseractOcrService(packs, ocrEngineSessionFactory: new TesseractCliOcrEngineSessionFactory(runtime));
        var log = new System.Text.StringBuilder();
        foreach (var mode in new[] { OcrLanguageSelectionMode.Specific, OcrLanguageSelectionMode.Automatic })
        foreach (var img in new[] { "/tmp/tt/c.png", "/tmp/tt/d.jpg" })
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var r = await svc.RunOcrAsync(new OcrRequest([img], "eng", OcrOutputType.SearchablePdf, "1-end", folder.File("out"), "") { LanguageSelectionMode = mode, CandidateLanguageCodes = ["eng"] });
            log.AppendLine($"{mode} {img} {r.Status} {r.ValidationMessageKey} {sw.ElapsedMilliseconds}ms langs={string.Join(",", r.DetectedLanguageCodes)} warn={string.Join(",", r.QualityWarningKeys)}");
            foreach (var p in r.PageTexts) log.AppendLine($"  [{p.ProfileId} conf={p.MeanConfidence:F1}] {p.Text.Replace("\n", " | ")}");
            foreach (var o in r.OutputPaths) { using var d = UglyToad.PdfPig.PdfDocument.Open(o); log.AppendLine("  PDF: " + string.Join(" ", d.GetPages().SelectMany(pg => pg.GetWords()).Select(w => w.Text))); }
        }
        File.WriteAllText("/tmp/ocrb/scratch.txt", log.ToString());
    }
    private sealed class D : IOcrLanguagePackDownloader
    {
        public Task DownloadFileAsync(Uri source, string destinationPath, IProgress<ProgressInfo>? progress = null, CancellationToken cancellationToken = default)
        { File.Copy("/usr/share/tesseract-ocr/5/tessdata/" + Path.GetFileName(source.AbsolutePath), destinationPath); return Task.CompletedTask; }
    }
}
