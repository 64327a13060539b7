/*
 * Describes one page of a source file, with its rotation, selection and thumbnail state.
 */
namespace BraroFen.Models;

public sealed record PdfPageItem(
    PdfFileItem SourceFile,
    int PageIndex,
    int DisplayPageNumber,
    PdfPageRotation Rotation,
    bool IsSelected,
    PdfThumbnailState ThumbnailState);
