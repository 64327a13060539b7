/*
 * Applies visual marks to a PDF from a request, returning a result, with optional progress
 * reporting and cancellation.
 */
using BraroFen.Models;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using UglyToad.PdfPig;

namespace BraroFen.Services;

public interface IPdfVisualMarkService
{
    Task<PdfVisualMarkResult> ApplyAsync(
        PdfVisualMarkRequest request,
        IProgress<ProgressInfo>? progress = null,
        CancellationToken cancellationToken = default);
}
