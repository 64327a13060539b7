/*
 * Describes one file in an import list, with an outcome state and a validation message key. It can
 * be built from an inspected PDF or as a duplicate entry.
 */
namespace BraroFen.Models;

public sealed record ImportedFileItem(
    Guid Id,
    string Path,
    string DisplayName,
    long FileSize,
    int? PageCount,
    DateTimeOffset? LastModifiedUtc,
    ImportFileState State,
    string ValidationMessageKey)
{
    public bool IsValid => State == ImportFileState.Valid;

    /// <summary>
    /// Maps the PDF's validity onto Valid or Invalid, so this path never yields Duplicate. A fresh
    /// Guid on each call gives a file imported twice two distinct Ids.
    /// </summary>
    public static ImportedFileItem FromPdfFile(PdfFileItem pdfFile)
    {
        return new ImportedFileItem(
            Guid.NewGuid(),
            pdfFile.Path,
            pdfFile.DisplayName,
            pdfFile.FileSize,
            pdfFile.PageCount,
            pdfFile.LastModifiedUtc,
            pdfFile.IsValid ? ImportFileState.Valid : ImportFileState.Invalid,
            pdfFile.ValidationMessageKey);
    }

    /// <summary>
    /// Builds an entry that was never inspected, so size is zero and page count and modified time
    /// stay null.
    /// </summary>
    public static ImportedFileItem Duplicate(string path, string validationMessageKey)
    {
        // A blank or whitespace path gets an empty display name; otherwise "docs/a.pdf" becomes
        // "a.pdf".
        var displayName = string.IsNullOrWhiteSpace(path) ? string.Empty : System.IO.Path.GetFileName(path);
        return new ImportedFileItem(
            Guid.NewGuid(),
            path,
            displayName,
            0,
            null,
            null,
            ImportFileState.Duplicate,
            validationMessageKey);
    }
}
