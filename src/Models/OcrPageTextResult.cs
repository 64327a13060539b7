using System;
using System.Collections.Generic;

namespace BraroFen.Models;

/// <summary>
/// 単一ページの OCR 処理結果を表します。
/// </summary>
public sealed record OcrPageTextResult(string SourcePath, int PageNumber, string Text)
{
    /// <summary>エンジン識別子（例: tesseract）。</summary>
    public string EngineId { get; init; } = "tesseract";

    /// <summary>エンジンの実行時バージョン文字列。</summary>
    public string EngineVersion { get; init; } = string.Empty;

    /// <summary>平均 confidence（0..100）。測定不能時は -1。</summary>
    public double MeanConfidence { get; init; } = -1;

    /// <summary>品質プロファイル ID。</summary>
    public string ProfileId { get; init; } = "legacy";

    /// <summary>実際に適用された DPI。</summary>
    public int EffectiveDpi { get; init; }

    /// <summary>前処理で適用した回転角度。</summary>
    public int AppliedRotationDegrees { get; init; }

    /// <summary>前処理で適用した deskew 角度。</summary>
    public double AppliedDeskewDegrees { get; init; }

    /// <summary>検出スクリプトバケット（例: Latin）。</summary>
    public string DetectedScript { get; init; } = string.Empty;

    /// <summary>検出された ISO 639-1 言語コード群。</summary>
    public IReadOnlyList<string> DetectedLanguageCodes { get; init; } = Array.Empty<string>();

    /// <summary>推定された読取方向。</summary>
    public OcrReadingDirection ReadingDirection { get; init; }

    /// <summary>品質警告キー群（ローカライズは UI 側）。</summary>
    public IReadOnlyList<string> QualityWarningKeys { get; init; } = Array.Empty<string>();

    /// <summary>認識自体が成功したか。</summary>
    public bool RecognitionSucceeded { get; init; } = true;

    /// <summary>非表示の診断コード（ユーザーへは汎用文言）。</summary>
    public string FailureCode { get; init; }
}
