/*
 * Renders one page either with visual marks from a request or as the plain source, each for a page
 * index and bounding size and returning a nullable page; Invalidate takes no arguments and returns
 * nothing.
 */
using BraroFen.Models;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using UglyToad.PdfPig;

namespace BraroFen.Services;

public interface IPdfVisualMarkPreviewService
{
    Task<PdfRenderedPage?> RenderMarkedPageAsync(
        PdfVisualMarkRequest request,
        int pageIndex,
        PdfRenderSize boundingSize,
        CancellationToken cancellationToken = default);

    Task<PdfRenderedPage?> RenderSourcePageAsync(
        string sourcePdfPath,
        int pageIndex,
        PdfRenderSize boundingSize,
        CancellationToken cancellationToken = default);

    void Invalidate();
}
