/*
 * CreatePlan builds a split plan synchronously from a request and a source PdfFileItem without
 * running the split, while SplitAsync performs it with optional progress and cancellation.
 */
using System.IO.Compression;
using System.Diagnostics.CodeAnalysis;
using BraroFen.Models;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;

namespace BraroFen.Services;

public interface IPdfSplitService
{
    PdfSplitPlan CreatePlan(PdfSplitRequest request, PdfFileItem sourceFile);

    Task<PdfSplitResult> SplitAsync(
        PdfSplitRequest request,
        IProgress<ProgressInfo>? progress = null,
        CancellationToken cancellationToken = default);
}
