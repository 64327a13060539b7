using System.Globalization;
using System.Runtime.InteropServices;
using OpenCvSharp;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using BraroFen.Models;
using WpfMedia = System.Windows.Media;

namespace BraroFen.Services;

/// <summary>
/// Draws a text or image mark onto PDF pages at the places VisualMarkLayoutEngine chooses, in front
/// of or behind the page content, with the requested colour, opacity, scale and rotation.
/// </summary>
internal static class VisualMarkPageRenderer
{
    private const string FontFamilyName = "Arial";
    private const double WatermarkFontSize = 44;
    private const double SignatureFontSize = 18;
    private const double WatermarkImageLongEdge = 260;
    private const double SignatureImageLongEdge = 150;
    private const double MinimumTileStep = 48;
    private const double TileGap = 24;
    private const string DefaultMarkColorHex = "#13598F";

    static VisualMarkPageRenderer()
    {
        OcrPdfFontBootstrap.Initialize();
    }

    /// <summary>
    /// Prepares the mark once for many pages. An image mark is decoded, given the requested opacity
    /// and written as a temporary PNG whose path is added to temporaryImagePaths for the caller to
    /// delete.
    /// </summary>
    public static Session CreateSession(PdfVisualMarkRequest request, ICollection<string> temporaryImagePaths)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(temporaryImagePaths);
        return new Session(request, temporaryImagePaths);
    }

    /// <summary>Draws the mark on one page.</summary>
    public static void Draw(PdfPage page, PdfVisualMarkRequest request, ICollection<string> temporaryImagePaths)
    {
        using var session = CreateSession(request, temporaryImagePaths);
        session.Draw(page);
    }

    /// <summary>Scales the alpha byte of each BGRA pixel by opacity (0 to 1).</summary>
    public static void ApplyOpacityToBgra32(Span<byte> pixels, double opacity)
    {
        double factor = Math.Clamp(opacity, 0, 1);
        for (int index = 3; index < pixels.Length; index += 4)
        {
            pixels[index] = (byte)Math.Round(pixels[index] * factor);
        }
    }

    internal sealed class Session : IDisposable
    {
        private readonly PdfVisualMarkRequest request;
        private readonly XFont? font;
        private readonly XBrush brush;
        private readonly XPen pen;
        private readonly XGraphicsPath? textOutline;
        private readonly XImage? image;

        public Session(PdfVisualMarkRequest request, ICollection<string> temporaryImagePaths)
        {
            this.request = request;
            double scale = request.ScalePercent / 100d;
            XColor color = ParseColor(request.MarkColorHex, request.OpacityPercent);
            brush = new XSolidBrush(color);
            pen = new XPen(color, Math.Max(0.75, 1.5 * scale));

            if (request.MarkKind == PdfVisualMarkKind.Image)
            {
                image = LoadImageWithOpacity(request.ImagePath, request.OpacityPercent / 100d, temporaryImagePaths);
                return;
            }

            double fontSize = (request.Operation == PdfVisualMarkOperation.Watermark ? WatermarkFontSize : SignatureFontSize) * scale;
            font = new XFont(
                FontFamilyName,
                fontSize,
                XFontStyleEx.Bold,
                new XPdfFontOptions(PdfFontEncoding.Unicode));
            if (!request.MakeTextSelectable)
            {
                textOutline = CreateTextOutline(request.Text, fontSize);
            }
        }

        public void Draw(PdfPage page)
        {
            ArgumentNullException.ThrowIfNull(page);
            using var graphics = XGraphics.FromPdfPage(
                page,
                request.Layer == PdfVisualMarkLayer.Behind ? XGraphicsPdfPageOptions.Prepend : XGraphicsPdfPageOptions.Append);
            double pageWidth = graphics.PageSize.Width;
            double pageHeight = graphics.PageSize.Height;
            VisualMarkSize markSize = MeasureMark(graphics);
            IReadOnlyList<VisualMarkPlacement> placements = request.Placement == PdfVisualMarkPlacement.TilePage
                ? VisualMarkLayoutEngine.CreateTiledPlacements(
                    pageWidth,
                    pageHeight,
                    markSize.Width,
                    markSize.Height,
                    request.RotationDegrees,
                    request.TileSpacingPercent,
                    MinimumTileStep,
                    MinimumTileStep,
                    TileGap,
                    TileGap)
                : [VisualMarkLayoutEngine.CreateSinglePlacement(
                    pageWidth,
                    pageHeight,
                    markSize.Width,
                    markSize.Height,
                    request.RotationDegrees,
                    request.Placement,
                    request.CustomXPercent,
                    request.CustomYPercent)];

            foreach (VisualMarkPlacement placement in placements)
            {
                graphics.Save();
                graphics.TranslateTransform(placement.CenterX, placement.CenterY);
                graphics.RotateTransform(placement.RotationDegrees);
                var box = new XRect(-placement.Width / 2, -placement.Height / 2, placement.Width, placement.Height);
                if (image is not null)
                {
                    graphics.DrawImage(image, box);
                }
                else
                {
                    DrawText(graphics, box);
                }

                graphics.Restore();
            }
        }

        public void Dispose()
        {
            image?.Dispose();
        }

        private VisualMarkSize MeasureMark(XGraphics graphics)
        {
            if (image is null)
            {
                return VisualMarkLayoutEngine.MeasureText(graphics, request.Text, font!);
            }

            double longEdge = (request.Operation == PdfVisualMarkOperation.Watermark ? WatermarkImageLongEdge : SignatureImageLongEdge)
                * request.ScalePercent / 100d;
            double pixelLongEdge = Math.Max(1, Math.Max(image.PixelWidth, image.PixelHeight));
            return new VisualMarkSize(
                Math.Max(1, image.PixelWidth / pixelLongEdge * longEdge),
                Math.Max(1, image.PixelHeight / pixelLongEdge * longEdge));
        }

        private void DrawText(XGraphics graphics, XRect box)
        {
            if (request.Operation == PdfVisualMarkOperation.VisualSignature)
            {
                double corner = Math.Min(box.Height, box.Width) * 0.2;
                graphics.DrawRoundedRectangle(pen, box, new XSize(corner, corner));
            }

            if (textOutline is not null)
            {
                graphics.DrawPath(brush, textOutline);
            }
            else
            {
                graphics.DrawString(request.Text, font!, brush, box, XStringFormats.Center);
            }
        }
    }

    private static XColor ParseColor(string? hex, int opacityPercent)
    {
        string digits = (hex ?? string.Empty).Trim().TrimStart('#');
        if (digits.Length != 6 ||
            !int.TryParse(digits, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int rgb))
        {
            rgb = int.Parse(DefaultMarkColorHex[1..], NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        }

        int alpha = (int)Math.Round(Math.Clamp(opacityPercent, 0, 100) * 255 / 100d);
        return XColor.FromArgb(alpha, (rgb >> 16) & 0xFF, (rgb >> 8) & 0xFF, rgb & 0xFF);
    }

    /// <summary>
    /// Builds glyph outlines centred on the origin so that the mark shows the text without
    /// carrying selectable or extractable text. PDFsharp's own path text is empty in its Core
    /// build, so the outlines come from WPF's text layout.
    /// </summary>
    private static XGraphicsPath CreateTextOutline(string text, double fontSize)
    {
        var formattedText = new WpfMedia.FormattedText(
            text,
            CultureInfo.CurrentUICulture,
            System.Windows.FlowDirection.LeftToRight,
            new WpfMedia.Typeface(
                new WpfMedia.FontFamily(FontFamilyName),
                System.Windows.FontStyles.Normal,
                System.Windows.FontWeights.Bold,
                System.Windows.FontStretches.Normal),
            fontSize,
            WpfMedia.Brushes.Black,
            1.0);
        WpfMedia.Geometry geometry = formattedText.BuildGeometry(new System.Windows.Point(
            -formattedText.WidthIncludingTrailingWhitespace / 2,
            -formattedText.Height / 2));
        WpfMedia.PathGeometry flattened = geometry.GetFlattenedPathGeometry(0.05, WpfMedia.ToleranceType.Absolute);
        var path = new XGraphicsPath
        {
            FillMode = flattened.FillRule == WpfMedia.FillRule.Nonzero ? XFillMode.Winding : XFillMode.Alternate
        };

        foreach (WpfMedia.PathFigure figure in flattened.Figures)
        {
            List<XPoint> points = [new XPoint(figure.StartPoint.X, figure.StartPoint.Y)];
            foreach (WpfMedia.PathSegment segment in figure.Segments)
            {
                if (segment is WpfMedia.LineSegment line)
                {
                    points.Add(new XPoint(line.Point.X, line.Point.Y));
                }
                else if (segment is WpfMedia.PolyLineSegment polyLine)
                {
                    points.AddRange(polyLine.Points.Select(point => new XPoint(point.X, point.Y)));
                }
            }

            if (points.Count > 2)
            {
                path.StartFigure();
                path.AddPolygon(points.ToArray());
                path.CloseFigure();
            }
        }

        return path;
    }

    private static XImage LoadImageWithOpacity(string imagePath, double opacity, ICollection<string> temporaryImagePaths)
    {
        string extension = Path.GetExtension(imagePath);
        bool isJpeg = extension.Equals(".jpg", StringComparison.OrdinalIgnoreCase) ||
            extension.Equals(".jpeg", StringComparison.OrdinalIgnoreCase);
        using Mat decoded = Cv2.ImDecode(File.ReadAllBytes(imagePath), isJpeg ? ImreadModes.Color : ImreadModes.Unchanged);
        if (decoded.Empty())
        {
            throw new InvalidDataException("The mark image could not be decoded.");
        }

        using Mat eightBit = new();
        if (decoded.Depth() == MatType.CV_16U)
        {
            decoded.ConvertTo(eightBit, MatType.MakeType(MatType.CV_8U, decoded.Channels()), 1 / 257d);
        }
        else
        {
            decoded.CopyTo(eightBit);
        }

        using Mat bgra = new();
        switch (eightBit.Channels())
        {
            case 1:
                Cv2.CvtColor(eightBit, bgra, ColorConversionCodes.GRAY2BGRA);
                break;
            case 3:
                Cv2.CvtColor(eightBit, bgra, ColorConversionCodes.BGR2BGRA);
                break;
            default:
                eightBit.CopyTo(bgra);
                break;
        }

        var pixels = new byte[checked((int)(bgra.Total() * bgra.ElemSize()))];
        Marshal.Copy(bgra.Data, pixels, 0, pixels.Length);
        ApplyOpacityToBgra32(pixels, opacity);
        Marshal.Copy(pixels, 0, bgra.Data, pixels.Length);

        if (!Cv2.ImEncode(".png", bgra, out byte[] png))
        {
            throw new InvalidDataException("The mark image could not be prepared.");
        }

        string temporaryPath = TemporaryOutputFile.CreateImagePath("visual-mark", ".png");
        temporaryImagePaths.Add(temporaryPath);
        File.WriteAllBytes(temporaryPath, png);
        return XImage.FromFile(temporaryPath);
    }
}
