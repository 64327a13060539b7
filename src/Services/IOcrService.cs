/*
 * Contract for OCR: callers validate candidate input paths into per-file items, then run OCR on a
 * request with optional progress and cancellation.
 */
using BraroFen.Models;

namespace BraroFen.Services;

public interface IOcrService
{
    Task<IReadOnlyList<OcrInputFileItem>> ValidateInputsAsync(IEnumerable<string> paths, CancellationToken cancellationToken = default);

    Task<OcrResult> RunOcrAsync(
        OcrRequest request,
        IProgress<ProgressInfo>? progress = null,
        CancellationToken cancellationToken = default);
}
