/*
 * Carries every setting for one images-to-PDF conversion in a single immutable value.
 * CollisionBehavior falls back to AutoRename when a caller leaves it out.
 */
namespace BraroFen.Models;

public sealed record ImagesToPdfRequest(
    IReadOnlyList<string> ImagePaths,
    ImageToPdfPageSizeOption PageSize,
    ConvertOrientationOption Orientation,
    int MarginPoints,
    int JpegQuality,
    string OutputFolder,
    string OutputFileName,
    OutputCollisionBehavior CollisionBehavior = OutputCollisionBehavior.AutoRename);
