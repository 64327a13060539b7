/*
 * Converts between images and PDF in both directions; both methods take a request, optional
 * progress and a cancellation token, and return the same PdfConvertResult type.
 */
using BraroFen.Models;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace BraroFen.Services;

public interface IPdfConvertService
{
    Task<PdfConvertResult> ImagesToPdfAsync(
        ImagesToPdfRequest request,
        IProgress<ProgressInfo>? progress = null,
        CancellationToken cancellationToken = default);

    Task<PdfConvertResult> PdfToImagesAsync(
        PdfToImagesRequest request,
        IProgress<ProgressInfo>? progress = null,
        CancellationToken cancellationToken = default);
}
