/*
 * Wraps the items from one import and counts them by state on every read. Each count rescans the
 * list, so a counter is not cached and follows the list as given.
 */
namespace BraroFen.Models;

public sealed record FileImportResult(
    IReadOnlyList<ImportedFileItem> Items)
{
    public int ValidCount => Items.Count(item => item.IsValid);

    public int InvalidCount => Items.Count(item => item.State == ImportFileState.Invalid);

    public int DuplicateCount => Items.Count(item => item.State == ImportFileState.Duplicate);
}
