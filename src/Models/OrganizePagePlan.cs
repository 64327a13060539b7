/*
 * Keeps an editable, ordered list of pages built from one source document, with one item per page.
 * Move, Rotate and Delete each copy the whole list onto an undo stack before changing it, and Undo
 * restores the latest copy. Calls that change nothing, such as out-of-range or equal indexes, push
 * no snapshot.
 */
namespace BraroFen.Models;

public sealed class OrganizePagePlan
{
    private readonly List<OrganizePagePlanItem> pages;
    /// <summary>
    /// Each entry is a full copy of the page list taken before an edit, so undo replaces the list
    /// rather than reversing the edit.
    /// </summary>
    private readonly Stack<IReadOnlyList<OrganizePagePlanItem>> undoStack = new();

    private OrganizePagePlan(IEnumerable<OrganizePagePlanItem> pages) => this.pages = pages.ToList();

    public IReadOnlyList<OrganizePagePlanItem> Pages => pages;

    public bool CanUndo => undoStack.Count > 0;

    public static OrganizePagePlan Create(string sourcePath, int pageCount)
    {
        if (string.IsNullOrWhiteSpace(sourcePath))
            throw new ArgumentException("A source path is required.", nameof(sourcePath));
        if (pageCount < 0)
            throw new ArgumentOutOfRangeException(nameof(pageCount), "Page count cannot be negative.");

        // Items are numbered from one: a page count of 3 yields source indexes 0, 1, 2 with
        // original numbers 1, 2, 3, all unrotated.
        return new OrganizePagePlan(Enumerable.Range(0, pageCount)
            .Select(index => new OrganizePagePlanItem(sourcePath, index, index + 1, PdfPageRotation.None)));
    }

    public void Move(int oldIndex, int newIndex)
    {
        if (oldIndex < 0 || oldIndex >= pages.Count || newIndex < 0 || newIndex >= pages.Count ||
            oldIndex == newIndex)
            return;

        PushUndo();
        var item = pages[oldIndex];
        pages.RemoveAt(oldIndex);
        pages.Insert(newIndex, item);
    }

    public void Rotate(IEnumerable<int> pageIndexes, int degrees)
    {
        var indexes = NormalizeIndexes(pageIndexes).ToArray();
        if (indexes.Length == 0)
            return;

        PushUndo();
        foreach (var index in indexes)
            pages[index] = pages[index].RotateBy(degrees);
    }

    public void Delete(IEnumerable<int> pageIndexes)
    {
        // Removing from the highest index down keeps the lower indexes valid: deleting {1, 3}
        // removes 3, then 1.
        var indexes = NormalizeIndexes(pageIndexes).OrderByDescending(index => index).ToArray();
        if (indexes.Length == 0)
            return;

        PushUndo();
        foreach (var index in indexes)
            pages.RemoveAt(index);
    }

    public bool Undo()
    {
        if (undoStack.Count == 0)
            return false;

        pages.Clear();
        pages.AddRange(undoStack.Pop());
        return true;
    }

    public string? GetExportValidationMessageKey() =>
        pages.Count == 0 ? "Organize.Validation.NoPagesToExport" : null;

    /// <summary>
    /// Drops duplicates and out-of-range indexes, so a bad selection is ignored instead of
    /// throwing.
    /// </summary>
    private IEnumerable<int> NormalizeIndexes(IEnumerable<int> pageIndexes) =>
        pageIndexes.Distinct().Where(index => index >= 0 && index < pages.Count);

    private void PushUndo() => undoStack.Push(pages.ToArray());
}

public sealed record OrganizePagePlanItem(string SourcePath, int SourcePageIndex, int OriginalPageNumber, PdfPageRotation Rotation)
{
    /// <summary>
    /// Adds the degrees to the integer value of the current rotation, then normalizes the sum.
    /// </summary>
    public OrganizePagePlanItem RotateBy(int degrees) => this with
    {
        Rotation = NormalizeRotation((int)Rotation + degrees)
    };

    public static PdfPageRotation NormalizeRotation(int degrees)
    {
        // The C# remainder keeps the sign, so -90 stays -90 and is shifted to 270, while 450 gives
        // 90. Any value that is not a multiple of 90 reaches the throwing arm.
        var normalized = degrees % 360;
        if (normalized < 0)
            normalized += 360;

        return normalized switch
        {
            0 => PdfPageRotation.None,
            90 => PdfPageRotation.Rotate90,
            180 => PdfPageRotation.Rotate180,
            270 => PdfPageRotation.Rotate270,
            _ => throw new ArgumentOutOfRangeException(nameof(degrees),
                "PDF page rotation must resolve to 0, 90, 180, or 270 degrees.")
        };
    }
}
