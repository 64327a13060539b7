/*
 * Declares the small records that carry intermediate results between the page loop and the
 * automatic language choice: family probes with their scores, the selected family groups, evidence
 * from the previous page, footnote markers, line regions tagged with a language, sparse lines, and
 * the page texts and failures of a processing batch.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using OpenCvSharp;
using BraroFen.Models;
using UglyToad.PdfPig;

namespace BraroFen.Services;

public sealed partial class TesseractOcrService : IOcrService
{
    private sealed partial record AutomaticLanguageProbe
    {
        public OcrRecognitionResult Recognition { get; init; }

        public double Score { get; init; }

        /// <summary>
        /// Lets a probe be taken apart positionally, in the order family, representative code,
        /// recognition, score.
        /// </summary>
        public void Deconstruct(
            out string Family,
            out string RepresentativeCode,
            out OcrRecognitionResult Recognition,
            out double Score)
        {
            Family = this.Family;
            RepresentativeCode = this.RepresentativeCode;
            Recognition = this.Recognition;
            Score = this.Score;
        }
    }

    private sealed record AutomaticFamilySelection(
        IReadOnlyList<IGrouping<string, string>> Families,
        bool IsGuided);

    /// <summary>
    /// ConfirmsShortlist makes the recognizer reuse the previous page's language codes;
    /// Recognitions holds readings that are already available for reuse.
    /// </summary>
    private sealed record PriorPageLanguageEvidence(
        IReadOnlyDictionary<string, OcrRecognitionResult> Recognitions,
        bool ConfirmsShortlist);

    private sealed record FootnoteMarkerRecognition(
        OcrRecognizedLine Line,
        string Text,
        int Value,
        double Confidence,
        Rect Bounds);

    private sealed record AutomaticLineRegion(
        OcrRecognizedLine Line,
        IReadOnlyList<OcrRecognizedWord> Words,
        string LanguageCode,
        double SourceMeanConfidence,
        int PrimaryOrder);

    private sealed record SparseLineRegion(
        OcrRecognizedLine Line,
        IReadOnlyList<OcrRecognizedWord> Words);

    private sealed record OcrProcessingBatchResult(
        IReadOnlyList<OcrPageTextResult> PageTexts,
        IReadOnlyList<OcrPageFailure> PageFailures);
}
