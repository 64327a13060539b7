namespace BraroFen.Models;

/// <summary>Clockwise page rotation; each value is its angle in degrees.</summary>
public enum PdfPageRotation
{
    None = 0,
    Rotate90 = 90,
    Rotate180 = 180,
    Rotate270 = 270
}

/// <summary>Loading state of a page thumbnail or preview image.</summary>
public enum PdfThumbnailState
{
    NotLoaded = 0,
    Loading,
    Ready,
    Failed
}

/// <summary>Result of checking whether a file is a usable PDF.</summary>
public enum PdfValidationState
{
    Valid = 0,
    Missing,
    NonPdf,
    Locked,
    ZeroByte,
    Encrypted,
    Unsupported,
    Corrupt
}

/// <summary>How a PDF is divided into output files by the split tool.</summary>
public enum PdfSplitMode
{
    ExtractRanges = 0,
    EveryNPages,
    SinglePagePdfs,
    SelectedPages
}

/// <summary>Compression strength chosen for the compress tool.</summary>
public enum PdfCompressionMode
{
    SafeOptimize = 0,
    Safe = SafeOptimize,
    Balanced,
    Strong,
    TargetSize
}

/// <summary>What happened to one file during compression.</summary>
public enum PdfCompressionOutcome
{
    Compressed = 0,
    Reduced = Compressed,
    NoMeaningfulReduction,
    PreservationLimited,
    SkippedLarger,
    TargetMet,
    TargetMissed,
    TargetNoGain
}

/// <summary>Why compression could not make a file meaningfully smaller.</summary>
public enum CompressionNoReductionReason
{
    None = 0,
    NoCompressibleContent,
    UnsupportedImages,
    QualityFloorReached,
    PreservingCandidateWasNotSmaller,
    RasterCandidateFailed
}

/// <summary>How reliable a pre-compression size estimate is.</summary>
public enum CompressionAnalysisConfidence
{
    Low = 0,
    Medium,
    High
}

/// <summary>Result of checking whether an image can be converted to PDF.</summary>
public enum ConvertImageValidationState
{
    Valid = 0,
    Missing,
    UnsupportedExtension,
    ZeroByte,
    MultipleFramesUnsupported,
    TooLarge,
    DecodeFailed,
    Duplicate
}

/// <summary>Page size used when converting images to PDF.</summary>
public enum ImageToPdfPageSizeOption
{
    Auto = 0,
    A4,
    Letter,
    FitToImage
}

/// <summary>Page orientation used when converting images to PDF.</summary>
public enum ConvertOrientationOption
{
    Auto = 0,
    Portrait,
    Landscape
}

/// <summary>Image file format written when converting PDF pages to images.</summary>
public enum PdfToImageOutputFormat
{
    Png = 0,
    Jpg
}

/// <summary>Which output the organize tool writes.</summary>
public enum PdfOrganizeOperationKind
{
    ExportOrganized = 0,
    ExtractSelected
}

/// <summary>Operation combination of the protect and clean tool.</summary>
public enum PdfProtectCleanAction
{
    Protect = 0,
    ProtectOnly = Protect,
    RemovePassword,
    CleanMetadata,
    CleanMetadataOnly = CleanMetadata,
    ProtectAndClean
}

/// <summary>Whether a visual mark is text or an image.</summary>
public enum PdfVisualMarkKind
{
    Text = 0,
    Image
}

/// <summary>Whether a visual mark is drawn over or under the page content.</summary>
public enum PdfVisualMarkLayer
{
    InFront = 0,
    Behind
}

/// <summary>Kind of visual mark operation: a visual signature stamp or a watermark.</summary>
public enum PdfVisualMarkOperation
{
    VisualSignature = 0,
    Watermark
}

/// <summary>Which pages receive a visual mark.</summary>
public enum PdfVisualMarkPageSelectionMode
{
    All = 0,
    AllPages = All,
    PageRange
}

/// <summary>Where a visual mark is placed on the page.</summary>
public enum PdfVisualMarkPlacement
{
    BottomRight = 0,
    TopLeft,
    TopRight,
    BottomLeft,
    Center,
    Custom,
    TilePage
}

/// <summary>Kind of PDF operation carried by a generic operation request.</summary>
public enum PdfOperationKind
{
}
