/*
 * Immutable records for a correction engine's installed and active receipts, plus per-page
 * correction settings keyed by source path and page index.
 */
namespace BraroFen.Models;

public sealed record DocumentCorrectionEngineReceipt(
    string ComponentId,
    string EngineId,
    string Version,
    string FileName,
    string UpstreamCommit,
    string License,
    long ExpectedSize,
    string Sha256,
    DateTimeOffset InstalledUtc,
    DateTimeOffset LastVerifiedUtc);

public sealed record DocumentCorrectionEngineActiveReceipt(
    string ComponentId,
    string Version,
    string Sha256,
    DateTimeOffset ActivatedUtc);

public sealed record DocumentCorrectionPoint(double X, double Y)
{
    /// <summary>
    /// Holds only when both coordinates are finite and within 0 to 1 inclusive, so NaN or infinity
    /// fail; (1, 0.5) passes, (1.2, 0) fails.
    /// </summary>
    public bool IsNormalized =>
        double.IsFinite(X) && double.IsFinite(Y) &&
        X >= 0 && X <= 1 &&
        Y >= 0 && Y <= 1;
}

/// <summary>
/// Record value equality lets two keys with the same path and index match.
/// </summary>
public sealed record DocumentCorrectionPageKey(string SourcePath, int PageIndex);

/// <summary>
/// With no arguments, this has zero rotation, Auto appearance and split, and null Corners.
/// </summary>
public sealed record DocumentCorrectionPageOverride(
    int RotationQuarterTurns = 0,
    DocumentCorrectionAppearance Appearance = DocumentCorrectionAppearance.Auto,
    IReadOnlyList<DocumentCorrectionPoint>? Corners = null,
    DocumentCorrectionSplitMode SplitMode = DocumentCorrectionSplitMode.Auto);
