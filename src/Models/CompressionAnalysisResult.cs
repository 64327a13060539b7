/*
 * Immutable result of analysing one source file for compression: its size, page and image counts,
 * findings on text, signatures and structure, estimated output sizes, and a confidence rating,
 * compared by value as a record.
 */
namespace BraroFen.Models;

public sealed record CompressionAnalysisResult(
    string SourcePath,
    long SourceSize,
    int PageCount,
    bool TextAnalysisSucceeded,
    bool HasMeaningfulSelectableText,
    bool HasDigitalSignature,
    bool HasStructureThatRequiresPreservation,
    int ImageCount,
    int SupportedImageCount,
    int UnsupportedImageCount,
    long EncodedImageBytes,
    long SupportedEncodedImageBytes,
    int MaximumSupportedImageLongEdgePixels,
    long EstimatedBalancedBytes,
    long EstimatedStrongBytes,
    long EstimatedMinimumBytes,
    long EstimatedMaximumBytes,
    CompressionAnalysisConfidence Confidence);
