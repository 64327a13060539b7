/*
 * Checks how output planning picks a final file name, how the commit journal undoes a commit that
 * was never completed, and how import sorts files and scans folders. Each test works in a
 * throwaway TestFolder. It writes its files with File.WriteAllText, or with MakePdf when import
 * must see a real page. It then calls the service and compares the resulting paths, states or file
 * contents.
 */
namespace BraroFen.Tests;

/// <summary>Output planning, the output commit journal and PDF import.</summary>
public sealed class OutputAndImportTests
{
    /// <summary>
    /// Existing files and inputs are '|'-separated names. "Report" and "Report.pdf" both end in
    /// ".pdf". "Report (3)" continues at "(4)". A confirmed replace keeps the name unless that name
    /// is also an input. "a:b.docx" becomes "a_b.pdf".
    /// </summary>
    [Theory]
    [InlineData("Report.pdf", "", "Report", false, "Report (1).pdf")]
    [InlineData("Report.pdf|Report (1).pdf", "", "Report.pdf", false, "Report (2).pdf")]
    [InlineData("Report (3).pdf", "", "Report (3)", false, "Report (4).pdf")]
    [InlineData("Report.pdf", "", "Report", true, "Report.pdf")]
    [InlineData("Report.pdf", "Report.pdf", "Report", true, "Report (1).pdf")]
    [InlineData("", "", "a:b.docx", false, "a_b.pdf")]
    public void PlanAvoidsInputsAndRenamesCollisions(
        string existing, string inputs, string requested, bool replace, string expected)
    {
        using var folder = new TestFolder();
        foreach (var name in existing.Split('|', StringSplitOptions.RemoveEmptyEntries))
        {
            File.WriteAllText(folder.File(name), "x");
        }

        // Inputs are mapped into the same folder, so in the fifth case the file that would be
        // replaced is itself a source, and the plan is expected to rename instead.
        var plan = new OutputPlanningService().CreatePlan(
            folder.Path,
            requested,
            inputs.Split('|', StringSplitOptions.RemoveEmptyEntries).Select(folder.File),
            replace ? OutputCollisionBehavior.ReplaceExistingConfirmed : OutputCollisionBehavior.AutoRename);

        Assert.Equal(folder.File(expected), plan.FinalPath);
        Assert.Equal(expected, plan.OutputFileName);
    }

    [Fact]
    public void DefaultNamingPatternKeepsTheDotsOfTheSourceName()
    {
        // The expectation only substitutes {name}, so it holds only while the default pattern has
        // no other token; the "2024.03" part must not be cut off as an extension.
        var name = SettingsOutputNameFormatter.FormatPdfName(AppSettings.DefaultNamingPattern, "Invoice 2024.03", DateTimeOffset.Now);

        Assert.Equal(AppSettings.DefaultNamingPattern.Replace("{name}", "Invoice 2024.03") + ".pdf", name);
    }

    [Fact]
    public void UncompletedJournalRemovesNewOutputAndRestoresReplacedFile()
    {
        using var folder = new TestFolder();
        File.WriteAllText(folder.File("existing.pdf"), "old");
        File.WriteAllText(folder.File("temp1"), "new");
        File.WriteAllText(folder.File("temp2"), "new");

        // The journal is disposed without being completed, which is expected to roll both moves
        // back: existing.pdf gets "old" again and fresh.pdf disappears.
        using (var journal = new OutputCommitJournal())
        {
            journal.MoveToFinal(folder.File("temp1"), folder.File("existing.pdf"), overwriteExisting: true);
            journal.MoveToFinal(folder.File("temp2"), folder.File("fresh.pdf"));
            Assert.Equal("new", File.ReadAllText(folder.File("existing.pdf")));
        }

        Assert.Equal("old", File.ReadAllText(folder.File("existing.pdf")));
        // Exactly one file remains, so temp1 and temp2 were moved rather than copied, and the
        // rolled-back fresh.pdf was deleted.
        Assert.Equal([folder.File("existing.pdf")], Directory.GetFiles(folder.Path));
    }

    [Theory]
    [InlineData(false, "Valid Duplicate Invalid")]
    [InlineData(true, "Valid Valid Invalid")]
    public async Task ImportMarksDuplicatesAndNonPdfs(bool allowDuplicates, string expectedStates)
    {
        using var folder = new TestFolder();
        var pdf = MakePdf(folder.File("a.pdf"));
        File.WriteAllText(folder.File("notes.txt"), "not a pdf");

        // The same path is given twice. The second entry is Duplicate unless duplicates are
        // allowed. The text file is Invalid with the NonPdfExtension key. The empty list means
        // nothing is listed yet.
        var result = await new FileImportService().ImportPathsAsync(
            [pdf, pdf, folder.File("notes.txt")],
            [],
            allowDuplicates: allowDuplicates);

        Assert.Equal(expectedStates, string.Join(" ", result.Items.Select(item => item.State)));
        Assert.Equal(1, result.Items[0].PageCount);
        Assert.Equal(PdfValidationMessageKeys.NonPdfExtension, result.Items[2].ValidationMessageKey);
    }

    [Fact]
    public async Task ImportMarksAPathAlreadyListedAsDuplicate()
    {
        using var folder = new TestFolder();
        var pdf = MakePdf(folder.File("a.pdf"));
        var service = new FileImportService();
        var first = await service.ImportPathsAsync([pdf], []);

        // Passing the first call's items as the already-listed set makes the same path count as a
        // duplicate across calls.
        var second = await service.ImportPathsAsync([pdf], first.Items, allowDuplicates: false);

        Assert.Equal(1, second.DuplicateCount);
    }

    [Theory]
    [InlineData(false, "a.pdf")]
    [InlineData(true, "a.pdf|sub/b.PDF")]
    public void FolderListsItsPdfs(bool includeSubfolders, string expected)
    {
        using var folder = new TestFolder();
        Directory.CreateDirectory(folder.File("sub"));
        foreach (var name in new[] { "a.pdf", "notes.txt", "sub/b.PDF" })
        {
            File.WriteAllText(folder.File(name), "x");
        }

        // The match is expected to ignore extension case (b.PDF), to skip notes.txt, and to look
        // into "sub" only when subfolders are included, returning a.pdf first.
        var files = new FileImportService().GetPdfFilesFromFolder(folder.Path, includeSubfolders);

        Assert.Equal(expected.Split('|').Select(folder.File), files);
    }

    /// <summary>
    /// A single blank page, so import reports a PageCount of 1.
    /// </summary>
    private static string MakePdf(string path)
    {
        using var document = new PdfSharp.Pdf.PdfDocument();
        document.AddPage();
        document.Save(path);
        return path;
    }
}
