/*
 * Reads a footnote list whose entries begin with small numbers in a left column. It whites out
 * that column and recognizes the body as one block, then reads each line's number from an enlarged
 * crop. The column width comes from digit words in an earlier unmasked pass, or from a scan of ink
 * columns. Numbers from both sources are reduced to one per line and accepted only if they form a
 * distinct, mostly increasing, mostly consecutive sequence. Accepted numbers are prepended to
 * their lines in a rebuilt result, and every temporary PNG is deleted in a finally block.
 */
using OpenCvSharp;
using BraroFen.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace BraroFen.Services;

public sealed partial class TesseractOcrService : IOcrService
{
    /// <summary>
    /// Returns null whenever the structured reading does not apply: the region is too small, no
    /// marker column is found, the masked body reads poorly, or the numbers fail the sequence
    /// check.
    /// </summary>
    private static async System.Threading.Tasks.Task<OcrRecognitionResult?> TryRecognizeStructuredFootnoteListAsync(
        IOcrEngineSession engineSession,
        Mat footnoteRegion,
        OcrRecognitionResult unmaskedDetail,
        int effectiveDpi,
        System.Threading.CancellationToken cancellationToken)
    {
        // The 120-pixel minimum width also keeps the clamp bounds in
        // TryEstimateFootnoteMarkerColumnWidth valid, because that clamp needs Width - 1 to be at
        // least 16.
        if (footnoteRegion.Width < 120 || footnoteRegion.Height < 80 ||
            !TryEstimateFootnoteMarkerColumnWidth(footnoteRegion, unmaskedDetail, out int markerColumnWidth))
        {
            return null;
        }

        string bodyPath = TemporaryOutputFile.CreateImagePath("ocr-footnote-body", ".png");
        var markerPaths = new List<string>();
        try
        {
            using (Mat masked = footnoteRegion.Clone())
            {
                // A thickness of -1 fills the rectangle, so the numbers are painted out and cannot
                // be read as the first word of a body line.
                Cv2.Rectangle(masked, new Rect(0, 0, markerColumnWidth, masked.Height), Scalar.White, -1);
                File.WriteAllBytes(bodyPath, DocumentImageDecoder.EncodePng(masked));
            }

            OcrRecognitionResult bodyRecognition = await engineSession.RecognizeAsync(
                bodyPath,
                new OcrRecognitionOptions(
                    OcrPageSegmentationMode.SingleBlock,
                    effectiveDpi,
                    "footnote-body-masked"),
                cancellationToken).ConfigureAwait(false);

            // Lines with a negative sequence index sort last, and ties fall back to vertical
            // position. The cap of 24 lines also caps how many per-marker recognition calls are
            // made.
            OcrRecognizedLine[] bodyLines = bodyRecognition.Lines
                .Where(line => line.Width > 0 && line.Height > 0)
                .OrderBy(line => line.SequenceIndex < 0 ? int.MaxValue : line.SequenceIndex)
                .ThenBy(line => line.Top)
                .Take(24)
                .ToArray();

            // The confidence floor follows the unmasked pass but never drops below 0.44. For
            // example, an unmasked mean of 0.80 requires 0.62, while an unmasked mean of 0.50
            // requires 0.44.
            if (bodyLines.Length < 3 ||
                bodyRecognition.Text.Count(char.IsLetterOrDigit) < 8 ||
                bodyRecognition.MeanConfidence < Math.Max(0.44, unmaskedDetail.MeanConfidence - 0.18))
            {
                return null;
            }

            // Numbers already read in the unmasked pass are collected first. The per-line crops
            // below add more candidates, and duplicates are settled after the loop.
            List<FootnoteMarkerRecognition> markers = CollectUnmaskedFootnoteMarkers(
                unmaskedDetail,
                bodyLines,
                footnoteRegion.Size()).ToList();
            foreach (OcrRecognizedLine line in bodyLines)
            {
                cancellationToken.ThrowIfCancellationRequested();
                Rect markerBounds = CreateMarkerBounds(line, markerColumnWidth, footnoteRegion.Size());
                // Crops that are too thin or nearly blank are skipped without an OCR call.
                if (markerBounds.Width < 3 || markerBounds.Height < 3 || !HasMeaningfulInk(footnoteRegion, markerBounds))
                {
                    continue;
                }

                using Mat markerRegion = new(footnoteRegion, markerBounds);
                // The scale aims for a crop about 96 pixels tall, clamped to between 2 and 5. A
                // 20-pixel crop scales by 4.8, a 60-pixel crop by 2, and a 10-pixel crop by 5.
                double scale = Math.Clamp(96.0 / Math.Max(1, markerRegion.Height), 2.0, 5.0);
                using Mat enlarged = new();
                Cv2.Resize(markerRegion, enlarged, new Size(), scale, scale, InterpolationFlags.Cubic);
                using Mat digitReady = new();
                // Otsu without the inverse flag keeps dark digits on a white background. OpenCV's
                // Otsu mode requires a single-channel 8-bit image, so the region must already be
                // grayscale.
                Cv2.Threshold(enlarged, digitReady, 0, 255, ThresholdTypes.Otsu);
                using Mat bordered = new();
                // The 8-pixel white margin is why the word coordinates below subtract 8 before
                // dividing by the scale.
                Cv2.CopyMakeBorder(digitReady, bordered, 8, 8, 8, 8, BorderTypes.Constant, Scalar.White);
                string markerPath = TemporaryOutputFile.CreateImagePath("ocr-footnote-marker", ".png");
                // The path is recorded before the write, so the finally block deletes it even if
                // writing or recognition throws.
                markerPaths.Add(markerPath);
                File.WriteAllBytes(markerPath, DocumentImageDecoder.EncodePng(bordered));

                OcrRecognitionResult marker = await engineSession.RecognizeAsync(
                    markerPath,
                    new OcrRecognitionOptions(
                        OcrPageSegmentationMode.SingleWord,
                        effectiveDpi,
                        "footnote-marker-digit"),
                    cancellationToken).ConfigureAwait(false);

                // Only digits are kept. A candidate is rejected if it has more than two digits,
                // falls outside 1 to 99, or has a known confidence below 0.5. A negative mean
                // confidence is treated as unknown and passes.
                string markerText = new string(marker.Text.Where(char.IsDigit).ToArray());
                if (markerText.Length == 0 ||
                    markerText.Length > 2 ||
                    !int.TryParse(markerText, out int markerValue) ||
                    markerValue is < 1 or > 99 ||
                    marker.MeanConfidence is >= 0.0 and < 0.5)
                {
                    continue;
                }

                OcrRecognizedWord? markerWord = marker.Words
                    .OrderByDescending(word => word.Confidence)
                    .FirstOrDefault();
                // The best word's box is mapped back into region coordinates. With scale 4, a word
                // at Left 28 and Width 40 becomes X offset (28 - 8) / 4 = 5 and width 10.
                Rect resolvedMarkerBounds = markerWord == null
                    ? markerBounds
                    : new Rect(
                        markerBounds.X + Math.Max(0, (int)Math.Round((markerWord.Left - 8) / scale)),
                        markerBounds.Y + Math.Max(0, (int)Math.Round((markerWord.Top - 8) / scale)),
                        Math.Max(1, (int)Math.Round(markerWord.Width / scale)),
                        Math.Max(1, (int)Math.Round(markerWord.Height / scale)));
                markers.Add(new FootnoteMarkerRecognition(
                    line,
                    markerText,
                    markerValue,
                    markerWord?.Confidence ?? marker.MeanConfidence,
                    resolvedMarkerBounds));
            }

            // Each line keeps one marker: the most confident one, with a larger box breaking ties.
            // This also makes the line keys unique for the dictionary in CombineFootnoteMarkers.
            markers = markers
                .GroupBy(marker => marker.Line)
                .Select(group => group
                    .OrderByDescending(marker => marker.Confidence)
                    .ThenByDescending(marker => marker.Bounds.Width * marker.Bounds.Height)
                    .First())
                .ToList();
            if (!IsConsistentFootnoteMarkerSequence(markers))
            {
                return null;
            }

            return CombineFootnoteMarkers(bodyRecognition, markers);
        }
        finally
        {
            // Cleanup runs on every exit path, including the early null returns and cancellation.
            TemporaryOutputFile.DeleteQuietly(bodyPath);
            foreach (string markerPath in markerPaths)
            {
                TemporaryOutputFile.DeleteQuietly(markerPath);
            }
        }
    }

    /// <summary>
    /// Accepts one- or two-digit words from the left 22% of the width. Each is attached to the body
    /// line whose vertical centre is nearest, but is dropped if that distance exceeds 1.35 times
    /// the larger of the word and line heights. For a 14-pixel word and a 20-pixel line, the limit
    /// is 27 pixels.
    /// </summary>
    private static IReadOnlyList<FootnoteMarkerRecognition> CollectUnmaskedFootnoteMarkers(
        OcrRecognitionResult unmaskedDetail,
        IReadOnlyList<OcrRecognizedLine> bodyLines,
        Size imageSize)
    {
        if (bodyLines.Count == 0 || imageSize.Width <= 0 || imageSize.Height <= 0)
        {
            return [];
        }

        var results = new List<FootnoteMarkerRecognition>();
        foreach (OcrRecognizedWord word in unmaskedDetail.Words
                     .Where(word => word.Left >= 0 && word.Left < imageSize.Width * 0.22)
                     .Where(word => word.Width > 0 && word.Height > 0)
                     .Where(word => word.Text.Length is >= 1 and <= 2 && word.Text.All(char.IsDigit)))
        {
            if (!int.TryParse(word.Text, out int markerValue) || markerValue is < 1 or > 99)
            {
                continue;
            }

            double wordCenter = word.Top + word.Height / 2.0;
            (OcrRecognizedLine Line, double VerticalDistance) owner = bodyLines
                .Select(line => (Line: line, VerticalDistance: Math.Abs(line.Top + line.Height / 2.0 - wordCenter)))
                .OrderBy(entry => entry.VerticalDistance)
                .First();
            if (owner.VerticalDistance > Math.Max(word.Height, owner.Line.Height) * 1.35)
            {
                continue;
            }

            // Clamping keeps the rectangle inside the image with a width and height of at least 1.
            int left = Math.Clamp(word.Left, 0, Math.Max(0, imageSize.Width - 1));
            int top = Math.Clamp(word.Top, 0, Math.Max(0, imageSize.Height - 1));
            int right = Math.Clamp(word.Left + word.Width, left + 1, imageSize.Width);
            int bottom = Math.Clamp(word.Top + word.Height, top + 1, imageSize.Height);
            results.Add(new FootnoteMarkerRecognition(
                owner.Line,
                word.Text,
                markerValue,
                word.Confidence,
                new Rect(left, top, right - left, bottom - top)));
        }

        return results;
    }

    /// <summary>
    /// With three or more short digit words in the left 18%, the width is the rightmost word edge
    /// plus max(4, W/120), clamped to the range [max(12, W/40), max(13, W/5)]. For W = 1200 and a
    /// right edge at 40, this gives 40 + 10 = 50, which lies inside the range [30, 240].
    /// </summary>
    private static bool TryEstimateFootnoteMarkerColumnWidth(
        Mat region,
        OcrRecognitionResult unmaskedDetail,
        out int markerColumnWidth)
    {
        markerColumnWidth = 0;
        OcrRecognizedWord[] leadingMarkers = unmaskedDetail.Words
            .Where(word => word.Left >= 0 && word.Left < region.Width * 0.18)
            .Where(word => word.Text.Length is >= 1 and <= 2 && word.Text.All(char.IsDigit))
            .OrderBy(word => word.Left + word.Width)
            .ToArray();
        if (leadingMarkers.Length >= 3)
        {
            markerColumnWidth = Math.Clamp(
                leadingMarkers.Max(word => word.Left + word.Width) + Math.Max(4, region.Width / 120),
                Math.Max(12, region.Width / 40),
                Math.Max(13, region.Width / 5));
            return true;
        }

        // The fallback scans columns of the inverted binary image from the left. The first inked
        // column starts the marker run, and enough empty columns after it end the run.
        using var binary = new Mat();
        Cv2.Threshold(region, binary, 0, 255, ThresholdTypes.BinaryInv | ThresholdTypes.Otsu);
        int edgeLimit = Math.Clamp(region.Width / 5, 16, region.Width - 1);
        int firstInkColumn = -1;
        int lastInkColumn = -1;
        // A column counts as inked from max(2, H/100) pixels, for example 3 pixels for a height of
        // 300.
        int minimumInk = Math.Max(2, region.Height / 100);
        int gap = 0;
        for (int column = 0; column < edgeLimit; column++)
        {
            int ink = 0;
            for (int row = 0; row < binary.Height; row++)
            {
                if (binary.At<byte>(row, column) != 0)
                {
                    ink++;
                }
            }

            if (ink >= minimumInk)
            {
                firstInkColumn = firstInkColumn < 0 ? column : firstInkColumn;
                lastInkColumn = column;
                gap = 0;
                continue;
            }

            if (firstInkColumn < 0)
            {
                continue;
            }

            gap++;
            // The gap must span max(3, W/160) columns, and the marker ink must end within 14% of
            // the width. For W = 1200, that is 7 empty columns, with the last ink at or before
            // column 168.
            if (gap >= Math.Max(3, region.Width / 160) && lastInkColumn <= region.Width * 0.14)
            {
                markerColumnWidth = Math.Clamp(column + 1, Math.Max(12, region.Width / 40), Math.Max(13, region.Width / 5));
                return true;
            }
        }

        // Reached when there is no ink at all, when the ink never pauses before the scan limit, or
        // when the ink reaches past 14% of the width.
        return false;
    }

    /// <summary>
    /// The crop covers columns 0 to the marker width and pads the line vertically by a third of its
    /// height. A line at Top 100 with Height 30 gives rows 90 to 140.
    /// </summary>
    private static Rect CreateMarkerBounds(OcrRecognizedLine line, int markerColumnWidth, Size imageSize)
    {
        int padding = Math.Max(2, line.Height / 3);
        int top = Math.Clamp(line.Top - padding, 0, Math.Max(0, imageSize.Height - 1));
        int bottom = Math.Clamp(line.Top + line.Height + padding, top + 1, imageSize.Height);
        return new Rect(0, top, Math.Min(markerColumnWidth, imageSize.Width), bottom - top);
    }

    private static bool HasMeaningfulInk(Mat image, Rect bounds)
    {
        using Mat region = new(image, bounds);
        using Mat binary = new();
        Cv2.Threshold(region, binary, 0, 255, ThresholdTypes.BinaryInv | ThresholdTypes.Otsu);
        // The crop needs at least max(3, H/5) ink pixels, for example 10 pixels for a crop 50
        // pixels tall.
        return Cv2.CountNonZero(binary) >= Math.Max(3, bounds.Height / 5);
    }

    /// <summary>
    /// Markers are ordered by line position, and adjacent pairs are counted. The check needs at
    /// least 75% increasing pairs, at least 50% exact +1 steps, and no repeated value. The sequence
    /// 1, 2, 3, 5 passes with 3/3 increasing and 2/3 consecutive. The sequence 1, 3, 5, 7 fails
    /// because none of its steps are consecutive.
    /// </summary>
    private static bool IsConsistentFootnoteMarkerSequence(IReadOnlyList<FootnoteMarkerRecognition> markers)
    {
        if (markers.Count < 3)
        {
            return false;
        }

        FootnoteMarkerRecognition[] ordered = markers
            .OrderBy(marker => marker.Line.Top)
            .ToArray();
        int increasing = 0;
        int consecutive = 0;
        for (int index = 1; index < ordered.Length; index++)
        {
            if (ordered[index].Value > ordered[index - 1].Value)
            {
                increasing++;
            }

            if (ordered[index].Value == ordered[index - 1].Value + 1)
            {
                consecutive++;
            }
        }

        double denominator = ordered.Length - 1.0;
        return increasing / denominator >= 0.75 &&
               consecutive / denominator >= 0.50 &&
               ordered.Select(marker => marker.Value).Distinct().Count() == ordered.Length;
    }

    private static OcrRecognitionResult CombineFootnoteMarkers(
        OcrRecognitionResult body,
        IReadOnlyList<FootnoteMarkerRecognition> markers)
    {
        // ToDictionary throws on duplicate keys, so it relies on the earlier grouping to leave one
        // marker per line.
        var markerByLine = markers.ToDictionary(marker => marker.Line);
        var words = new List<OcrRecognizedWord>();
        var lines = new List<OcrRecognizedLine>(body.Lines.Count);
        foreach (OcrRecognizedLine sourceLine in OcrLogicalTextComposer.StableOrder(body.Lines))
        {
            OcrRecognizedLine line = sourceLine;
            int wordOffset = 0;
            if (markerByLine.TryGetValue(sourceLine, out FootnoteMarkerRecognition? marker))
            {
                // The marker takes word number 1, so the line's positive word numbers shift up by
                // one. Zero or negative numbers are left unchanged.
                wordOffset = 1;
                line = sourceLine with { Text = (marker.Text + " " + sourceLine.Text).Trim() };
                words.Add(new OcrRecognizedWord(
                    marker.Text,
                    marker.Bounds.X,
                    marker.Bounds.Y,
                    marker.Bounds.Width,
                    marker.Bounds.Height)
                {
                    SequenceIndex = words.Count,
                    PageNumber = sourceLine.PageNumber,
                    BlockNumber = sourceLine.BlockNumber,
                    ParagraphNumber = sourceLine.ParagraphNumber,
                    LineNumber = sourceLine.LineNumber,
                    WordNumber = 1,
                    Confidence = marker.Confidence,
                    Quadrilateral = OcrTextQuadrilateral.FromBounds(
                        marker.Bounds.X,
                        marker.Bounds.Y,
                        marker.Bounds.Width,
                        marker.Bounds.Height)
                });
            }

            // Words are matched to their line by reference, so body.Words must point at the same
            // line instances that appear in body.Lines.
            foreach (OcrRecognizedWord word in body.Words
                         .Where(word => ReferenceEquals(word.Line, sourceLine))
                         .OrderBy(word => word.SequenceIndex < 0 ? int.MaxValue : word.SequenceIndex)
                         .ThenBy(word => word.Left))
            {
                words.Add(word with
                {
                    SequenceIndex = words.Count,
                    WordNumber = word.WordNumber > 0 ? word.WordNumber + wordOffset : word.WordNumber
                });
            }

            lines.Add(line with { SequenceIndex = lines.Count });
        }

        // Negative marker confidences count as unknown. If none remain, the body mean stands in.
        // The result blends 90% body with 10% marker confidence, so 0.80 and 0.60 give 0.78. A
        // negative body mean is replaced by the marker average.
        double markerConfidence = markers
            .Where(marker => marker.Confidence >= 0)
            .Select(marker => marker.Confidence)
            .DefaultIfEmpty(body.MeanConfidence)
            .Average();
        return body with
        {
            Text = OcrLogicalTextComposer.Compose(lines),
            Words = words,
            Lines = lines,
            MeanConfidence = body.MeanConfidence < 0
                ? markerConfidence
                : body.MeanConfidence * 0.90 + markerConfidence * 0.10,
            ProfileId = "footnote-list-detail"
        };
    }
}
