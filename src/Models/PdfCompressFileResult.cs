/*
 * Reports the outcome of compressing one PDF: sizes, page count, what changed, and which mode and
 * outcome applied.
 */
namespace BraroFen.Models;

public sealed record PdfCompressFileResult(
    string SourcePath,
    string OutputPath,
    long OriginalSize,
    long OutputSize,
    int PageCount,
    bool SizeReduced,
    bool MetadataRemoved,
    bool MayInvalidateDigitalSignature,
    bool TargetMet,
    string SummaryKey,
    PdfCompressionMode AppliedMode = PdfCompressionMode.SafeOptimize,
    PdfCompressionOutcome Outcome = PdfCompressionOutcome.Reduced,
    CompressionNoReductionReason NoReductionReason = CompressionNoReductionReason.None)
{
    /// <summary>
    /// Null when OutputPath is empty or whitespace, which is treated as no created output;
    /// otherwise OutputSize.
    /// </summary>
    public long? CreatedOutputSize => string.IsNullOrWhiteSpace(OutputPath) ? null : OutputSize;

    /// <summary>
    /// Falls back to the original size when there is no created output, so an OriginalSize of
    /// 500000 with an empty OutputPath yields 500000.
    /// </summary>
    public long EffectiveResultSize => CreatedOutputSize ?? OriginalSize;
}
