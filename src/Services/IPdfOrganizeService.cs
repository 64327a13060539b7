/*
 * Exports an organized PDF from a request; progress is optional and the operation can be cancelled
 * through the token.
 */
using System.Diagnostics.CodeAnalysis;
using BraroFen.Models;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace BraroFen.Services;

public interface IPdfOrganizeService
{
    Task<PdfOrganizeResult> ExportAsync(
        PdfOrganizeRequest request,
        IProgress<ProgressInfo>? progress = null,
        CancellationToken cancellationToken = default);
}
