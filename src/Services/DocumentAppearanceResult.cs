/*
 * Pairs an OpenCV image with its detected appearance, a confidence value and warning keys. The
 * result owns the image: disposing it releases the image, so callers must not keep using Image
 * afterwards.
 */
using BraroFen.Models;
using OpenCvSharp;
using OpenCvSharp.Dnn;
using System.Collections.Concurrent;

namespace BraroFen.Services;

internal sealed class DocumentAppearanceResult : IDisposable
{
    public DocumentAppearanceResult(
        Mat image,
        DocumentCorrectionAppearance appearance,
        double confidence,
        IReadOnlyList<string> warningKeys)
    {
        Image = image;
        Appearance = appearance;
        Confidence = confidence;
        WarningKeys = warningKeys;
    }

    public Mat Image { get; }
    public DocumentCorrectionAppearance Appearance { get; }
    public double Confidence { get; }
    public IReadOnlyList<string> WarningKeys { get; }

    public void Dispose()
    {
        Image.Dispose();
    }
}
