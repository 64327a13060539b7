/*
 * Defines a small immutable record that holds two line counts and the smallest side-margin
 * fraction from one measurement.
 */
using System.Windows.Threading;
using BraroFen.Models;
using OpenCvSharp;
using PdfPigDocument = UglyToad.PdfPig.PdfDocument;
using PdfSharpReader = PdfSharp.Pdf.IO.PdfReader;
using System.Drawing;
using Size = OpenCvSharp.Size;
using Point = OpenCvSharp.Point;

namespace BraroFen.Services;

/// <summary>
/// As a positional record, it compares instances by all three values.
/// </summary>
internal sealed record ReliableTextSideMarginMeasurement(
    int ReliableLineCount,
    int LinesInsideSafetyMargin,
    double MinimumSideMarginFraction);
