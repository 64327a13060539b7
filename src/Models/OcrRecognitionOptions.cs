namespace BraroFen.Models;

/// <summary>
/// OCR 認識オプションを表します。
/// </summary>
/// <param name="SegmentationMode">ページセグメンテーションモード。</param>
/// <param name="EffectiveDpi">実効 DPI。</param>
/// <param name="ProfileId">選択プロファイル ID。</param>
public sealed record OcrRecognitionOptions(OcrPageSegmentationMode SegmentationMode, int EffectiveDpi, string ProfileId)
{
    /// <summary>既定（自動 + 300 dpi）。</summary>
    public static OcrRecognitionOptions Default { get; } = new(OcrPageSegmentationMode.Automatic, 300, "auto-300");
}
