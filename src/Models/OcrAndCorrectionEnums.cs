namespace BraroFen.Models
{
    /// <summary>Reading direction detected for recognized OCR text.</summary>
    public enum OcrReadingDirection
    {
        Unknown = 0,
        LeftToRight = 1,
        RightToLeft = 2,
        TopToBottom = 3
    }

    /// <summary>Tesseract page segmentation mode; values are Tesseract's --psm numbers.</summary>
    public enum OcrPageSegmentationMode
    {
        Automatic = 3,
        SingleBlock = 6,
        Block = SingleBlock,
        SingleWord = 8,
        SparseText = 11
    }

    /// <summary>Kind of output produced by an OCR run.</summary>
    public enum OcrOutputType
    {
        SearchablePdf = 0,
        PlainText = 1
    }

    /// <summary>How the OCR language is chosen: one specific language or automatic detection.</summary>
    public enum OcrLanguageSelectionMode
    {
        Specific = 0,
        Automatic = 1
    }

    /// <summary>Local install state of an OCR language pack.</summary>
    public enum OcrLanguageInstallState
    {
        NotInstalled = 0,
        Installing = 1,
        Installed = 2,
        Failed = 3
    }

    /// <summary>Kind of an optional downloadable component in the component catalog.</summary>
    public enum OptionalComponentKind
    {
        DocumentCorrectionEngine = 0
    }

    /// <summary>Color treatment applied to corrected document pages.</summary>
    public enum DocumentCorrectionAppearance
    {
        Auto = 0,
        Automatic = Auto,
        Color = 1,
        Grayscale = 2,
        BlackAndWhite = 3
    }

    /// <summary>How a document-correction page is split into facing pages.</summary>
    public enum DocumentCorrectionSplitMode
    {
        Auto = 0,
        SinglePage = 1,
        FacingPages = 2
    }

    /// <summary>Output file format of document correction.</summary>
    public enum DocumentCorrectionOutputFormat
    {
        Pdf = 0,
        Png = 1
    }

    /// <summary>Install and readiness state of the document-correction engine package.</summary>
    public enum DocumentCorrectionEngineState
    {
        NotInstalled = 0,
        Downloading = 1,
        Verifying = 2,
        Ready = 3,
        UpdateAvailable = 4,
        Reserve = UpdateAvailable,
        Updating = 5,
        Removing = 6,
        RepairRequired = 7,
        Failed = 8
    }
}

namespace BraroFen.Services
{
    /// <summary>Which leaves of a facing-page spread are kept after split analysis.</summary>
    public enum FacingPageSelection
    {
        None = 0,
        Both = 1,
        LeftOnly = 2,
        PairedLeft = LeftOnly,
        RightOnly = 3,
        PairedRight = RightOnly,
        Ambiguous = 4
    }

    /// <summary>Axis of the seam that separates two facing pages.</summary>
    public enum FacingPageSplitAxis
    {
        Vertical = 0,
        Horizontal = 1
    }
}
