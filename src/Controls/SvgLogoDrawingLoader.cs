/*
 * Turns an embedded SVG resource into a frozen WPF DrawingGroup together with its viewBox. Only a
 * small subset is supported: g groups, path and rect shapes, solid and linear-gradient fills and
 * strokes, and translate transforms. Load caches results by path string. LoadCore opens the pack
 * resource, collects every linearGradient with an id anywhere in the document, then walks the
 * root's children other than defs and title, recursing into groups. A fill or stroke written as
 * url(#id) picks up the gradient stored under that id. Unknown element names are skipped, while a
 * bad viewBox, a non-translate transform or an unparseable number throws.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Xml.Linq;

namespace BraroFen.Controls;

/// <summary>
/// ViewBox holds the SVG's own coordinate rectangle, which callers can use to scale Drawing.
/// </summary>
internal sealed record SvgDrawing(DrawingGroup Drawing, Rect ViewBox);

internal static class SvgLogoDrawingLoader
{
    /// <summary>
    /// Keys are compared ordinally before any normalisation, so "logo.svg" and "/logo.svg" get
    /// separate entries even though both resolve to the same resource.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SvgDrawing> Cache =
        new(StringComparer.Ordinal);

    public static SvgDrawing Load(string resourcePath)
    {
        // Under concurrent first calls, GetOrAdd may run LoadCore more than once for a key, but
        // only one result is kept. Results are frozen, so the shared instance can be read from any
        // thread.
        return Cache.GetOrAdd(resourcePath, LoadCore);
    }

    private static SvgDrawing LoadCore(string resourcePath)
    {
        var assemblyName = Uri.EscapeDataString(
            typeof(SvgLogoDrawingLoader).Assembly.GetName().Name ?? "BraroFen");
        var normalizedPath = resourcePath.Replace('\\', '/').TrimStart('/');
        var resource = Application.GetResourceStream(
            new Uri($"pack://application:,,,/{assemblyName};component/{normalizedPath}", UriKind.Absolute))
            ?? throw new InvalidOperationException($"Brand SVG resource was not found: {normalizedPath}");

        using var stream = resource.Stream;
        var document = XDocument.Load(stream, LoadOptions.None);
        var root = document.Root
            ?? throw new InvalidOperationException("Brand SVG has no root element.");
        var viewBox = ParseViewBox(root.Attribute("viewBox")?.Value);
        var gradients = ParseGradients(root);
        var drawing = new DrawingGroup();
        // Only direct children are filtered here. A defs element nested inside a g reaches
        // AddElement, which ignores it as an unknown name.
        foreach (var child in root.Elements()
            .Where(element => element.Name.LocalName is not "defs" and not "title"))
        {
            AddElement(drawing, child, gradients);
        }

        // Freezing makes the drawing read-only and usable across threads, which the shared cache
        // entry needs.
        drawing.Freeze();
        return new SvgDrawing(drawing, viewBox);
    }

    private static Dictionary<string, Brush> ParseGradients(XElement root)
    {
        var gradients = new Dictionary<string, Brush>(StringComparer.Ordinal);
        foreach (var element in root.Descendants()
            .Where(element => element.Name.LocalName == "linearGradient"))
        {
            var id = (string?)element.Attribute("id");
            if (string.IsNullOrWhiteSpace(id))
            {
                continue;
            }

            var stops = new GradientStopCollection();
            foreach (var stop in element.Elements().Where(child => child.Name.LocalName == "stop"))
            {
                var color = ParseColor((string?)stop.Attribute("stop-color") ?? "#000000");
                var opacity = ParseNumber((string?)stop.Attribute("stop-opacity"), 1);
                // Stop opacity scales the colour's alpha. Example: #FF8800 with stop-opacity 0.5
                // gives 255 × 0.5 = 127.5, which rounds to an alpha of 128.
                color.A = (byte)Math.Round(color.A * Math.Clamp(opacity, 0, 1));
                stops.Add(new GradientStop(color, ParseNumber((string?)stop.Attribute("offset"), 0)));
            }

            // Absolute mapping puts x1, y1, x2 and y2 in the SVG's user coordinates rather than
            // the 0..1 box of each shape. Missing values give a line from (0,0) to (1,0).
            var gradient = new LinearGradientBrush(stops)
            {
                MappingMode = BrushMappingMode.Absolute,
                StartPoint = new Point(
                    ParseNumber((string?)element.Attribute("x1"), 0),
                    ParseNumber((string?)element.Attribute("y1"), 0)),
                EndPoint = new Point(
                    ParseNumber((string?)element.Attribute("x2"), 1),
                    ParseNumber((string?)element.Attribute("y2"), 0))
            };
            gradient.Freeze();
            // Dictionary.Add throws ArgumentException if two gradients share an id.
            gradients.Add(id, gradient);
        }

        return gradients;
    }

    private static void AddElement(
        DrawingGroup parent,
        XElement element,
        IReadOnlyDictionary<string, Brush> gradients)
    {
        // Any other element, such as circle or text, is ignored along with its children.
        switch (element.Name.LocalName)
        {
            case "g":
                {
                    var group = new DrawingGroup
                    {
                        Transform = ParseTransform((string?)element.Attribute("transform"))
                    };
                    foreach (var child in element.Elements())
                    {
                        AddElement(group, child, gradients);
                    }

                    parent.Children.Add(group);
                    return;
                }
            case "path":
                {
                    var data = (string?)element.Attribute("d");
                    if (string.IsNullOrWhiteSpace(data))
                    {
                        return;
                    }

                    // Clone gives a modifiable copy so its Transform can be assigned.
                    var geometry = Geometry.Parse(data).Clone();
                    geometry.Transform = ParseTransform((string?)element.Attribute("transform"));
                    // A path without a fill attribute gets a null brush and is drawn unfilled; a
                    // null pen likewise draws no outline.
                    var drawing = new GeometryDrawing(
                        ParseBrush((string?)element.Attribute("fill"), gradients),
                        ParsePen(element, gradients),
                        geometry);
                    parent.Children.Add(drawing);
                    return;
                }
            case "rect":
                {
                    var x = ParseNumber((string?)element.Attribute("x"), 0);
                    var y = ParseNumber((string?)element.Attribute("y"), 0);
                    var width = ParseNumber((string?)element.Attribute("width"), 0);
                    var height = ParseNumber((string?)element.Attribute("height"), 0);
                    // rx is used for both corner radii, and ry is not read.
                    var radius = ParseNumber((string?)element.Attribute("rx"), 0);
                    var geometry = new RectangleGeometry(new Rect(x, y, width, height), radius, radius)
                    {
                        Transform = ParseTransform((string?)element.Attribute("transform"))
                    };
                    var drawing = new GeometryDrawing(
                        ParseBrush((string?)element.Attribute("fill"), gradients),
                        ParsePen(element, gradients),
                        geometry);
                    parent.Children.Add(drawing);
                    return;
                }
        }
    }

    private static Pen? ParsePen(XElement element, IReadOnlyDictionary<string, Brush> gradients)
    {
        var stroke = (string?)element.Attribute("stroke");
        if (string.IsNullOrWhiteSpace(stroke) || stroke.Equals("none", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        var brush = ParseBrush(stroke, gradients);
        if (brush is null)
        {
            return null;
        }

        // The brush is cloned before setting Opacity because brushes from ParseBrush are frozen
        // and may be shared through the gradient table.
        var opacity = element.Attribute("stroke-opacity")?.Value;
        if (opacity is not null)
        {
            brush = brush.Clone();
            brush.Opacity = Math.Clamp(ParseNumber(opacity, 1), 0, 1);
        }

        // Stroke width defaults to 1, and stroke-linecap sets both line ends.
        return new Pen(brush, ParseNumber((string?)element.Attribute("stroke-width"), 1))
        {
            LineJoin = ParseLineJoin((string?)element.Attribute("stroke-linejoin")),
            StartLineCap = ParseLineCap((string?)element.Attribute("stroke-linecap")),
            EndLineCap = ParseLineCap((string?)element.Attribute("stroke-linecap"))
        };
    }

    private static Brush? ParseBrush(string? value, IReadOnlyDictionary<string, Brush> gradients)
    {
        if (string.IsNullOrWhiteSpace(value) || value.Equals("none", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // Example: "url(#g1)" gives the id "g1". An unknown id returns null, so that shape gets no
        // fill or stroke.
        if (value.StartsWith("url(#", StringComparison.Ordinal) && value.EndsWith(')'))
        {
            var id = value[5..^1];
            return gradients.TryGetValue(id, out var gradient) ? gradient : null;
        }

        // ColorConverter accepts hex forms and named colours; any other text makes it throw.
        var brush = new SolidColorBrush(ParseColor(value));
        brush.Freeze();
        return brush;
    }

    private static Transform ParseTransform(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return Transform.Identity;
        }

        // Only translate is accepted. "translate(10)" gives (10, 0), and "translate(10, 20)" gives
        // (10, 20).
        if (!value.StartsWith("translate(", StringComparison.Ordinal) || !value.EndsWith(')'))
        {
            throw new NotSupportedException($"Unsupported brand SVG transform: {value}");
        }

        var numbers = value["translate(".Length..^1]
            .Split([' ', ','], StringSplitOptions.RemoveEmptyEntries)
            .Select(part => double.Parse(part, NumberStyles.Float, CultureInfo.InvariantCulture))
            .ToArray();
        return new TranslateTransform(numbers[0], numbers.Length > 1 ? numbers[1] : 0);
    }

    private static Rect ParseViewBox(string? value)
    {
        // A missing viewBox defaults to 0 0 1024 1024.
        var numbers = (value ?? "0 0 1024 1024")
            .Split([' ', ','], StringSplitOptions.RemoveEmptyEntries)
            .Select(part => double.Parse(part, NumberStyles.Float, CultureInfo.InvariantCulture))
            .ToArray();
        // A viewBox needs exactly four numbers with positive width and height.
        if (numbers.Length != 4 || numbers[2] <= 0 || numbers[3] <= 0)
        {
            throw new InvalidOperationException("Brand SVG has an invalid viewBox.");
        }

        return new Rect(numbers[0], numbers[1], numbers[2], numbers[3]);
    }

    private static double ParseNumber(string? value, double fallback)
    {
        // The invariant culture makes "1.5" parse the same on every system locale. Unit suffixes
        // such as "px" make double.Parse throw.
        return string.IsNullOrWhiteSpace(value)
            ? fallback
            : double.Parse(value, NumberStyles.Float, CultureInfo.InvariantCulture);
    }

    private static Color ParseColor(string value)
    {
        return (Color)ColorConverter.ConvertFromString(value);
    }

    private static PenLineCap ParseLineCap(string? value)
    {
        // Null or unrecognised values fall back to Flat, which matches SVG's default butt cap.
        return value switch
        {
            "round" => PenLineCap.Round,
            "square" => PenLineCap.Square,
            _ => PenLineCap.Flat
        };
    }

    private static PenLineJoin ParseLineJoin(string? value)
    {
        // Null or unrecognised values fall back to Miter, which is also SVG's default join.
        return value switch
        {
            "round" => PenLineJoin.Round,
            "bevel" => PenLineJoin.Bevel,
            _ => PenLineJoin.Miter
        };
    }
}
