/*
 * Immutable records hold the inputs for a correction job over several files, the inputs for a
 * single-page preview, and the result reported for each output page. Defaults let callers pass
 * only paths and output naming.
 */
using System;
using System.Collections.Generic;

namespace BraroFen.Models;

/// <summary>
/// PageOverrides stays null when no page gets an override. Rasterizing PDFs with selectable text is
/// off unless requested.
/// </summary>
public sealed record DocumentCorrectionRequest(
    IReadOnlyList<string> InputPaths,
    string OutputFolder,
    string OutputFileName,
    DocumentCorrectionOutputFormat OutputFormat = DocumentCorrectionOutputFormat.Pdf,
    DocumentCorrectionAppearance Appearance = DocumentCorrectionAppearance.Auto,
    IReadOnlyDictionary<DocumentCorrectionPageKey, DocumentCorrectionPageOverride>? PageOverrides = null,
    OutputCollisionBehavior CollisionBehavior = OutputCollisionBehavior.AutoRename,
    bool AllowRasterizeSelectableTextPdf = false);

public sealed record DocumentCorrectionPreviewRequest(
    string SourcePath,
    int PageIndex = 0,
    DocumentCorrectionPageOverride? PageOverride = null,
    int MaximumDimension = 1600);

/// <summary>
/// Record equality compares Corners and WarningKeys by reference, so results with equal but
/// separate lists are unequal.
/// </summary>
public sealed record DocumentCorrectionPageResult(
    string SourcePath,
    int SourcePageIndex,
    int OutputPageIndex,
    int OutputPixelWidth,
    int OutputPixelHeight,
    DocumentCorrectionAppearance SelectedAppearance,
    double Confidence,
    bool RequiresReview,
    bool WasPerspectiveCorrected,
    bool WasDewarped,
    bool WasSplit,
    IReadOnlyList<DocumentCorrectionPoint> Corners,
    IReadOnlyList<string> WarningKeys,
    TimeSpan Elapsed);
