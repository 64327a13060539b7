/*
 * Bundles the source paths and options for one PDF compression run, including target size, output
 * folder, naming pattern and collision handling.
 */
namespace BraroFen.Models;

public sealed record PdfCompressRequest(
    IReadOnlyList<string> InputPaths,
    PdfCompressionMode Mode,
    long? TargetSizeBytes,
    bool PreserveTextWhenPossible,
    bool RemoveMetadata,
    string? OutputFolder,
    string? NamingPattern,
    OutputCollisionBehavior CollisionBehavior = OutputCollisionBehavior.AutoRename,
    DateTimeOffset? OperationTimestamp = null);
