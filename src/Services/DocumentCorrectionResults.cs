/*
 * Decodes every frame of an image, downsizes each one and scores three measures: perspective skew
 * from the detected document corners, lighting unevenness from the spread of a heavily blurred
 * grayscale copy, and sharpness from Laplacian variance. A frame recommends correction when any
 * measure crosses its threshold. Across frames, the first flagged frame is kept unless a later one
 * has more reasons. Decoded frames are owned by the analysis and disposed at the end, even on
 * cancellation.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using OpenCvSharp;
using BraroFen.Models;

namespace BraroFen.Services;

public sealed record DocumentCorrectionWriteRequest(
    IReadOnlyList<DocumentCorrectionEncodedPage> Pages,
    string OutputFolder,
    string OutputFileName,
    DocumentCorrectionOutputFormat OutputFormat,
    OutputCollisionBehavior CollisionBehavior,
    IReadOnlyList<string>? ProtectedSourcePaths = null);

public sealed record DocumentPhotoQualityAssessment(
    bool RecommendCorrection,
    double PerspectiveDistortion,
    double IlluminationVariation,
    double Sharpness,
    IReadOnlyList<string> ReasonKeys);

public sealed class DocumentPhotoQualityAnalyzer : IDocumentPhotoQualityAnalyzer
{
    public Task<DocumentPhotoQualityAssessment> AnalyzeAsync(string imagePath, CancellationToken cancellationToken = default)
    {
        // The token cancels the work before it starts and is also checked once per frame inside
        // the loop.
        return Task.Run(() => AnalyzeCore(imagePath, cancellationToken), cancellationToken);
    }

    private static DocumentPhotoQualityAssessment AnalyzeCore(string imagePath, CancellationToken cancellationToken)
    {
        // An unsupported path yields a neutral assessment instead of an exception.
        if (!DocumentImageDecoder.IsSupportedImagePath(imagePath))
        {
            return new DocumentPhotoQualityAssessment(false, 0, 0, 0, Array.Empty<string>());
        }

        var frames = DocumentImageDecoder.DecodeFrames(imagePath, cancellationToken);
        try
        {
            // The seed's Sharpness of double.MaxValue is never returned, because an unflagged
            // result is replaced by zeros below.
            var selected = new DocumentPhotoQualityAssessment(false, 0, 0, double.MaxValue, Array.Empty<string>());
            foreach (var frame in frames)
            {
                cancellationToken.ThrowIfCancellationRequested();
                using var workingImage = ResizeForAnalysis(frame);
                var boundary = DocumentBoundaryDetector.Detect(workingImage);
                // A full-frame fallback means no document corners were found, so there is no skew
                // to measure.
                var perspective = boundary.UsedFullFrame ? 0 : CalculatePerspectiveDistortion(boundary.Corners);

                using var gray = new Mat();
                using var background = new Mat();
                using var laplacian = new Mat();
                Cv2.CvtColor(workingImage, gray, ColorConversionCodes.BGR2GRAY);
                // Division binds before the OR, so the size is (shorter side / 12) forced odd,
                // with a floor of 31 and a cap of 151. For example, a 1200x900 image gives 900/12
                // = 75, and 75|1 stays 75.
                var kernel = Math.Max(31, Math.Min(gray.Width, gray.Height) / 12 | 1);
                kernel = Math.Min(151, kernel);
                if (kernel % 2 == 0)
                {
                    kernel--;
                }

                Cv2.GaussianBlur(gray, background, new Size(kernel, kernel), 0, 0, BorderTypes.Reflect101);
                // The wide blur removes text and keeps only large-scale brightness, so its
                // standard deviation measures uneven lighting.
                Cv2.MeanStdDev(background, out _, out var backgroundStdDev);
                Cv2.Laplacian(gray, laplacian, MatType.CV_64F, ksize: 1, borderType: BorderTypes.Reflect101);
                Cv2.MeanStdDev(laplacian, out _, out var laplacianStdDev);

                var illumination = backgroundStdDev.Val0;
                // Variance of the Laplacian: few strong edges give a low value, which the check
                // below treats as blur.
                var sharpness = laplacianStdDev.Val0 * laplacianStdDev.Val0;
                var reasons = new List<string>(3);
                if (perspective >= 0.055)
                {
                    reasons.Add("Ocr.DocumentCorrectionSuggestion.Reason.Perspective");
                }
                if (illumination >= 15.5)
                {
                    reasons.Add("Ocr.DocumentCorrectionSuggestion.Reason.Lighting");
                }
                if (sharpness < 55)
                {
                    reasons.Add("Ocr.DocumentCorrectionSuggestion.Reason.Blur");
                }

                var candidate = new DocumentPhotoQualityAssessment(reasons.Count > 0, perspective, illumination, sharpness, reasons);
                // A flagged frame replaces the current pick when nothing is flagged yet or when it
                // has strictly more reasons, so ties keep the earlier frame.
                if (candidate.RecommendCorrection && (!selected.RecommendCorrection || candidate.ReasonKeys.Count > selected.ReasonKeys.Count))
                {
                    selected = candidate;
                }
            }

            return selected.RecommendCorrection
                ? selected
                : new DocumentPhotoQualityAssessment(false, 0, 0, 0, Array.Empty<string>());
        }
        finally
        {
            // Runs on success, on exception and on cancellation.
            foreach (var frame in frames)
            {
                frame.Dispose();
            }
        }
    }

    /// <summary>
    /// Caps the longest side at 1200 px using area interpolation. For example, 2400x1800 becomes
    /// 1200x900. Smaller images are cloned so the caller can always dispose the result separately
    /// from the source frame.
    /// </summary>
    private static Mat ResizeForAnalysis(Mat source)
    {
        var maxSide = Math.Max(source.Width, source.Height);
        if (maxSide <= 1200)
        {
            return source.Clone();
        }

        var scale = 1200d / maxSide;
        var resized = new Mat();
        Cv2.Resize(source, resized, new Size(Math.Max(1, (int)Math.Round(source.Width * scale)), Math.Max(1, (int)Math.Round(source.Height * scale))), interpolation: InterpolationFlags.Area);
        return resized;
    }

    /// <summary>
    /// Assumes the corners are in order around the quadrilateral. It compares opposite sides and
    /// the two diagonals, with diagonal asymmetry weighted by 0.7. Top 100 and bottom 90 give
    /// (100-90)/100 = 0.1, which is above the 0.055 threshold.
    /// </summary>
    private static double CalculatePerspectiveDistortion(IReadOnlyList<Point2f> corners)
    {
        if (corners.Count != 4)
        {
            return 0;
        }

        var top = Distance(corners[0], corners[1]);
        var right = Distance(corners[1], corners[2]);
        var bottom = Distance(corners[2], corners[3]);
        var left = Distance(corners[3], corners[0]);
        var widthAsymmetry = RatioDifference(top, bottom);
        var heightAsymmetry = RatioDifference(left, right);
        var diagonalAsymmetry = RatioDifference(Distance(corners[0], corners[2]), Distance(corners[1], corners[3]));
        return Math.Clamp(Math.Max(widthAsymmetry, Math.Max(heightAsymmetry, diagonalAsymmetry * 0.7)), 0, 1);
    }

    private static double Distance(Point2f first, Point2f second) =>
        Math.Sqrt(Math.Pow(first.X - second.X, 2) + Math.Pow(first.Y - second.Y, 2));

    private static double RatioDifference(double first, double second)
    {
        // The floor of 1 prevents division by zero when both lengths are zero.
        var max = Math.Max(1d, Math.Max(first, second));
        return Math.Abs(first - second) / max;
    }
}
