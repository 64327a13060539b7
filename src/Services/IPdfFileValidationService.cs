/*
 * Validates one path asynchronously into a PdfFileItem for that file.
 */
using BraroFen.Models;

namespace BraroFen.Services;

public interface IPdfFileValidationService
{
    Task<PdfFileItem> ValidateAsync(string path, CancellationToken cancellationToken = default);
}
