/*
 * Reads a metadata privacy report for a source PDF, optionally given its current password, and
 * applies protect or clean requests with progress and cancellation.
 */
using BraroFen.Models;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace BraroFen.Services;

public interface IPdfProtectCleanService
{
    Task<PdfMetadataPrivacyReport> GetPrivacyReportAsync(
        string sourcePdfPath,
        string? currentPassword = null,
        CancellationToken cancellationToken = default);

    Task<PdfProtectCleanResult> ApplyAsync(
        PdfProtectCleanRequest request,
        IProgress<ProgressInfo>? progress = null,
        CancellationToken cancellationToken = default);
}
