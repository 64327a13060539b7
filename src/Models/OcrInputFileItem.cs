/*
 * Describes one OCR input file: its size, PDF or image flags, page count and validity.
 */
namespace BraroFen.Models;

public sealed record OcrInputFileItem(
    Guid Id,
    string Path,
    string DisplayName,
    long FileSize,
    bool IsPdf,
    bool IsImage,
    int? PageCount,
    bool IsValid,
    string? ValidationMessageKey);
