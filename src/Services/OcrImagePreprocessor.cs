/*
 * Decodes one page image, shrinks it to a bounded size, converts it to grayscale, evens out uneven
 * lighting when the background varies, measures skew and text layout, and writes several PNG
 * variants as recognition candidates. Each candidate pairs a PNG with a segmentation mode, a
 * label, and the rotation and deskew it carries. Every written path goes into the caller's
 * temporary-file collection, and nothing here deletes those files. After recognition,
 * MapRecognitionToSource sends word, line, baseline and symbol geometry back through the inverse
 * right-angle rotation and then the inverse deskew, into the coordinates of the size-bounded page
 * that Prepare recorded.
 */
using OpenCvSharp;
using BraroFen.Models;

namespace BraroFen.Services;

/// <summary>
/// Prepares deterministic recognition candidates and restores recognized words, lines, baselines, and symbols into source-page coordinates.
/// </summary>
internal static class OcrImagePreprocessor
{
    /// <summary>
    /// Caps the pixel count of the working image; BoundImageSize also limits the longest side to
    /// 10,000 pixels, and whichever limit needs the smaller scale wins.
    /// </summary>
    private const long MaximumCandidatePixels = 50_000_000;

    /// <summary>
    /// Builds the candidates in a fixed order: clean automatic, bleed-through-safe, original
    /// grayscale (only when illumination was normalized), sparse or block mode on the same clean
    /// image, Sauvola, and one right-angle rotation. That gives five or six candidates, all sharing
    /// the single deskew angle measured on the normalized image.
    /// </summary>
    public static OcrPreparedPage Prepare(
        string path,
        int frameIndex,
        bool isRenderedPdfPage,
        int effectiveDpi,
        ICollection<string> temporaryFiles,
        CancellationToken cancellationToken)
    {
        // Checked before decoding, so a cancelled request does no file I/O.
        cancellationToken.ThrowIfCancellationRequested();
        using var decoded = Decode(path, frameIndex, isRenderedPdfPage, cancellationToken);
        // Every later image and the recorded page size come from this bounded copy, so mapped
        // coordinates refer to it rather than to the decoded original.
        using var bounded = BoundImageSize(decoded);
        // This PNG holds the bounded color image before grayscale or deskew; its path becomes the
        // page's source path, not a candidate.
        var sourcePath = WriteTemporaryPng(bounded, temporaryFiles);
        using var gray = new Mat();
        Cv2.CvtColor(bounded, gray, ColorConversionCodes.BGR2GRAY);
        // illuminationApplied stays false when the blurred background is flat enough, and
        // normalized is then a plain copy of gray.
        using var normalized = NormalizeIllumination(gray, out var illuminationApplied);
        // Layout is measured before deskew, so the skew angle and component heights describe the
        // unrotated page.
        var analysis = AnalyzeLayout(normalized);
        using var deskewed = ApplyDeskew(normalized, analysis.DeskewDegrees);
        // This one file feeds two candidates, the automatic one here and the sparse or block one
        // added later, so it is written only once.
        var binaryPath = WriteTemporaryPng(deskewed, temporaryFiles);
        var candidates = new List<OcrPreparedCandidate>
        {
            new(binaryPath, new OcrRecognitionOptions(OcrPageSegmentationMode.Automatic, effectiveDpi, $"clean-auto-{effectiveDpi}"), 0, analysis.DeskewDegrees)
        };

        // bleedSafe is disposed right after its PNG is written; only the path survives in the
        // candidate.
        using (var bleedSafe = CreateBleedThroughSafeCandidate(deskewed))
            candidates.Add(new(WriteTemporaryPng(bleedSafe, temporaryFiles), new(OcrPageSegmentationMode.Automatic, effectiveDpi, $"clean-bleed-safe-auto-{effectiveDpi}"), 0, analysis.DeskewDegrees));

        // The original lighting is kept as an extra candidate only when normalization changed the
        // image; otherwise it would match the clean image.
        if (illuminationApplied)
        {
            // Uses the same deskew angle as the other candidates, so its coordinates map back
            // identically.
            using var originalDeskewed = ApplyDeskew(gray, analysis.DeskewDegrees);
            candidates.Add(new(WriteTemporaryPng(originalDeskewed, temporaryFiles), new(OcrPageSegmentationMode.Automatic, effectiveDpi, $"original-auto-{effectiveDpi}"), 0, analysis.DeskewDegrees));
        }

        // Few components or little ink select sparse-text segmentation; denser pages get block
        // segmentation.
        var mode = analysis.IsSparse ? OcrPageSegmentationMode.SparseText : OcrPageSegmentationMode.Block;
        candidates.Add(new(binaryPath, new(mode, effectiveDpi, analysis.IsSparse ? $"clean-sparse-{effectiveDpi}" : $"clean-block-{effectiveDpi}"), 0, analysis.DeskewDegrees));

        using (var sauvola = CreateControlledSauvola(deskewed))
            candidates.Add(new(WriteTemporaryPng(sauvola, temporaryFiles), new(OcrPageSegmentationMode.Automatic, effectiveDpi, $"clean-sauvola-auto-{effectiveDpi}"), 0, analysis.DeskewDegrees));

        // Pages dominated by long vertical segments get a 90-degree clockwise candidate and all
        // others a 180-degree one; 270 is not produced here, although mapping handles it.
        var rotation = analysis.HasVerticalLineDominance ? 90 : 180;
        using var rotated = RotateRightAngles(deskewed, rotation);
        // Deskew is recorded alongside the rotation because the rotated image is built from the
        // deskewed one, and mapping must undo both.
        candidates.Add(new(WriteTemporaryPng(rotated, temporaryFiles), new(OcrPageSegmentationMode.Automatic, effectiveDpi, $"clean-rotate-{rotation}-{effectiveDpi}"), rotation, analysis.DeskewDegrees));
        // The boolean argument is true when the median component height is 1 to 21 pixels, at
        // least 16 percent of components are small, or heights span several scales; a median of 18
        // alone sets it. Width and height are the bounded image's, which all mapping clamps to.
        return new(sourcePath, candidates, analysis.MedianComponentHeight is > 0 and < 22 || analysis.SmallComponentFraction >= 0.16 || analysis.HasMultipleTextScales, bounded.Width, bounded.Height)
        {
            MedianComponentHeight = analysis.MedianComponentHeight,
            SmallComponentFraction = analysis.SmallComponentFraction,
            HasMultipleTextScales = analysis.HasMultipleTextScales,
            HasStrongVerticalLineGeometry = analysis.HasVerticalLineDominance
        };
    }

    public static OcrRecognitionResult MapRecognitionToSource(OcrRecognitionResult recognition, OcrPreparedCandidate candidate, OcrPreparedPage page)
    {
        // Below 0.01 degrees ApplyDeskew and UndoDeskew also treat the angle as no warp, so such
        // unrotated results are already in page coordinates and keep their own image size; only
        // the applied angles are stamped on.
        if (candidate.RotationDegrees == 0 && Math.Abs(candidate.DeskewDegrees) < 0.01)
        {
            return recognition with
            {
                AppliedRotationDegrees = candidate.RotationDegrees,
                AppliedDeskewDegrees = candidate.DeskewDegrees
            };
        }

        return recognition with
        {
            ImageWidth = page.ImageWidth,
            ImageHeight = page.ImageHeight,
            Words = recognition.Words.Select(item =>
            {
                // Items without a quadrilateral get one from their axis-aligned box, so every
                // mapped word carries four mapped corners.
                var quadrilateral = MapQuadrilateral(item.Quadrilateral ?? OcrTextQuadrilateral.FromBounds(item.Left, item.Top, item.Width, item.Height), candidate, page);
                // The new box encloses the mapped corners, so after a deskew it is larger than the
                // tilted text.
                var bounds = GetBounds(quadrilateral, page);
                // An absent endpoint stays null, and the angle then falls back to sampling the
                // recognizer's reported angle.
                var baselineStart = item.BaselineStart is { } s ? MapPoint(s, candidate, page) : (OcrImagePoint?)null;
                var baselineEnd = item.BaselineEnd is { } e ? MapPoint(e, candidate, page) : (OcrImagePoint?)null;
                return item with
                {
                    Left = bounds.X,
                    Top = bounds.Y,
                    Width = bounds.Width,
                    Height = bounds.Height,
                    Quadrilateral = quadrilateral,
                    BaselineAngleDegrees = CalculateMappedBaselineAngle(
                        baselineStart,
                        baselineEnd,
                        item.BaselineAngleDegrees,
                        item.Left,
                        item.Top,
                        item.Width,
                        item.Height,
                        candidate,
                        page),
                    BaselineStart = baselineStart,
                    BaselineEnd = baselineEnd
                };
            }).ToArray(),
            Lines = recognition.Lines.Select(item =>
            {
                // Lines follow the same mapping as words, including the fallback quadrilateral and
                // baseline handling.
                var quadrilateral = MapQuadrilateral(item.Quadrilateral ?? OcrTextQuadrilateral.FromBounds(item.Left, item.Top, item.Width, item.Height), candidate, page);
                var bounds = GetBounds(quadrilateral, page);
                var baselineStart = item.BaselineStart is { } s ? MapPoint(s, candidate, page) : (OcrImagePoint?)null;
                var baselineEnd = item.BaselineEnd is { } e ? MapPoint(e, candidate, page) : (OcrImagePoint?)null;
                return item with
                {
                    Left = bounds.X,
                    Top = bounds.Y,
                    Width = bounds.Width,
                    Height = bounds.Height,
                    Quadrilateral = quadrilateral,
                    BaselineAngleDegrees = CalculateMappedBaselineAngle(
                        baselineStart,
                        baselineEnd,
                        item.BaselineAngleDegrees,
                        item.Left,
                        item.Top,
                        item.Width,
                        item.Height,
                        candidate,
                        page),
                    BaselineStart = baselineStart,
                    BaselineEnd = baselineEnd
                };
            }).ToArray(),
            Symbols = recognition.Symbols.Select(item =>
            {
                // Symbols carry only a box, so its four corners are mapped and the enclosing box
                // kept; the symbol is rebuilt from its text and that box alone.
                var bounds = MapBounds(item.Left, item.Top, item.Width, item.Height, candidate, page);
                return new OcrRecognizedSymbol(item.Text, bounds.X, bounds.Y, bounds.Width, bounds.Height);
            }).ToArray(),
            AppliedRotationDegrees = candidate.RotationDegrees,
            AppliedDeskewDegrees = candidate.DeskewDegrees
        };
    }

    /// <summary>
    /// Undoes rotation before deskew because the rotated candidate was produced from the deskewed
    /// image, then returns the integer box enclosing the four mapped corners, clipped to the page.
    /// </summary>
    private static Rect MapBounds(int left, int top, int width, int height, OcrPreparedCandidate candidate, OcrPreparedPage page)
    {
        var points = new[]
        {
            new Point2d(left, top),
            new Point2d(left + width, top),
            new Point2d(left, top + height),
            new Point2d(left + width, top + height)
        };

        for (var index = 0; index < points.Length; index++)
        {
            points[index] = UndoRightAngleRotation(points[index], candidate.RotationDegrees, page.ImageWidth, page.ImageHeight);
            points[index] = UndoDeskew(points[index], candidate.DeskewDegrees, page.ImageWidth, page.ImageHeight);
        }

        // Minimums are clamped to the page and maximums to between the minimum and the page edge,
        // so the span is never negative.
        var minimumX = Math.Clamp(points.Min(point => point.X), 0, page.ImageWidth);
        var minimumY = Math.Clamp(points.Min(point => point.Y), 0, page.ImageHeight);
        var maximumX = Math.Clamp(points.Max(point => point.X), minimumX, page.ImageWidth);
        var maximumY = Math.Clamp(points.Max(point => point.Y), minimumY, page.ImageHeight);
        // Edges are floored and kept on the last pixel or before; Math.Max keeps the upper bound
        // at zero for an empty page.
        var outputLeft = Math.Clamp((int)Math.Floor(minimumX), 0, Math.Max(0, page.ImageWidth - 1));
        var outputTop = Math.Clamp((int)Math.Floor(minimumY), 0, Math.Max(0, page.ImageHeight - 1));
        // Sizes are the ceiling of the span, at least 1 and never past the page edge; a span from
        // 10.4 to 30.2 gives left 10 and width 20.
        return new(
            outputLeft,
            outputTop,
            Math.Max(1, Math.Min(page.ImageWidth - outputLeft, (int)Math.Ceiling(maximumX - minimumX))),
            Math.Max(1, Math.Min(page.ImageHeight - outputTop, (int)Math.Ceiling(maximumY - minimumY))));
    }

    /// <summary>
    /// Maps each corner separately and keeps corner order, so a tilted quadrilateral stays tilted.
    /// </summary>
    private static OcrTextQuadrilateral MapQuadrilateral(
        OcrTextQuadrilateral quadrilateral,
        OcrPreparedCandidate candidate,
        OcrPreparedPage page)
    {
        return new(
            MapPoint(quadrilateral.TopLeft, candidate, page),
            MapPoint(quadrilateral.TopRight, candidate, page),
            MapPoint(quadrilateral.BottomRight, candidate, page),
            MapPoint(quadrilateral.BottomLeft, candidate, page));
    }

    private static OcrImagePoint MapPoint(OcrImagePoint point, OcrPreparedCandidate candidate, OcrPreparedPage page)
    {
        // For a 90-degree candidate on a 1000 by 800 page, the rotated point (100, 50) becomes
        // (50, 700) before the deskew is undone.
        var mapped = UndoRightAngleRotation(
            new Point2d(point.X, point.Y),
            candidate.RotationDegrees,
            page.ImageWidth,
            page.ImageHeight);
        mapped = UndoDeskew(
            mapped,
            candidate.DeskewDegrees,
            page.ImageWidth,
            page.ImageHeight);

        // Clamping to the inclusive page range puts corners that fall off the page after undoing a
        // deskew onto its edge.
        return new OcrImagePoint(
            Math.Clamp(mapped.X, 0, page.ImageWidth),
            Math.Clamp(mapped.Y, 0, page.ImageHeight));
    }

    /// <summary>
    /// Same clipping rules as MapBounds, applied to corners that are already in page coordinates.
    /// </summary>
    private static Rect GetBounds(OcrTextQuadrilateral quadrilateral, OcrPreparedPage page)
    {
        var points = new[]
        {
            quadrilateral.TopLeft,
            quadrilateral.TopRight,
            quadrilateral.BottomRight,
            quadrilateral.BottomLeft
        };
        var minimumX = Math.Clamp(points.Min(point => point.X), 0, page.ImageWidth);
        var minimumY = Math.Clamp(points.Min(point => point.Y), 0, page.ImageHeight);
        var maximumX = Math.Clamp(points.Max(point => point.X), minimumX, page.ImageWidth);
        var maximumY = Math.Clamp(points.Max(point => point.Y), minimumY, page.ImageHeight);
        var outputLeft = Math.Clamp((int)Math.Floor(minimumX), 0, Math.Max(0, page.ImageWidth - 1));
        var outputTop = Math.Clamp((int)Math.Floor(minimumY), 0, Math.Max(0, page.ImageHeight - 1));
        return new(
            outputLeft,
            outputTop,
            Math.Max(1, Math.Min(page.ImageWidth - outputLeft, (int)Math.Ceiling(maximumX - minimumX))),
            Math.Max(1, Math.Min(page.ImageHeight - outputTop, (int)Math.Ceiling(maximumY - minimumY))));
    }

    private static double MapBaselineAngle(
        double baselineAngleDegrees,
        int left,
        int top,
        int width,
        int height,
        OcrPreparedCandidate candidate,
        OcrPreparedPage page)
    {
        // Map a horizontal sample rather than the whole-line rectangle center.
        var radians = baselineAngleDegrees * Math.PI / 180d;
        var localWidth = Math.Max(1d, width);
        // The sample starts at the box's left edge, 84 percent of the way down, and runs one box
        // width along the reported angle.
        var start = new OcrImagePoint(left, top + (height * 0.84d));
        var end = new OcrImagePoint(start.X + (Math.Cos(radians) * localWidth), start.Y + (Math.Sin(radians) * localWidth));
        var mappedStart = MapPoint(start, candidate, page);
        var mappedEnd = MapPoint(end, candidate, page);
        // For a 180-degree candidate a reported angle of 0 maps to 180, because the sampled end
        // lands left of the start.
        return Math.Atan2(mappedEnd.Y - mappedStart.Y, mappedEnd.X - mappedStart.X) * 180d / Math.PI;
    }

    private static double CalculateMappedBaselineAngle(
        OcrImagePoint? baselineStart,
        OcrImagePoint? baselineEnd,
        double fallbackAngleDegrees,
        int left,
        int top,
        int width,
        int height,
        OcrPreparedCandidate candidate,
        OcrPreparedPage page)
    {
        // Mapped endpoints win when both exist, are finite and lie more than 0.0001 apart in
        // summed axis distance; coincident or non-finite endpoints fall through to sampling.
        if (baselineStart is { } start && baselineEnd is { } end)
        {
            var deltaX = end.X - start.X;
            var deltaY = end.Y - start.Y;
            if (double.IsFinite(deltaX) && double.IsFinite(deltaY) && Math.Abs(deltaX) + Math.Abs(deltaY) > 0.0001d)
                return Math.Atan2(deltaY, deltaX) * 180d / Math.PI;
        }

        // The fallback receives the unmapped box and angle because MapBaselineAngle maps its own
        // sample points.
        return MapBaselineAngle(fallbackAngleDegrees, left, top, width, height, candidate, page);
    }

    /// <summary>
    /// Inverts Cv2.Rotate using the unrotated page's width and height; angles other than 90, 180
    /// and 270 leave the point unchanged.
    /// </summary>
    private static Point2d UndoRightAngleRotation(Point2d point, int rotation, int width, int height) => rotation switch
    {
        90 => new Point2d(point.Y, height - point.X),
        180 => new Point2d(width - point.X, height - point.Y),
        270 => new Point2d(width - point.Y, point.X),
        _ => point
    };

    /// <summary>
    /// Rotates opposite to ApplyDeskew about the same center, which holds because ApplyDeskew keeps
    /// the image size; the center point never moves.
    /// </summary>
    private static Point2d UndoDeskew(Point2d point, double angle, int width, int height)
    {
        if (Math.Abs(angle) < 0.01)
            return point;
        // Negating the angle turns the forward matrix built by GetRotationMatrix2D into its
        // inverse.
        var radians = -angle * Math.PI / 180d;
        var cos = Math.Cos(radians);
        var sin = Math.Sin(radians);
        var centerX = width / 2d;
        var centerY = height / 2d;
        var x = point.X - centerX;
        var y = point.Y - centerY;
        return new Point2d(
            centerX + (cos * x) + (sin * y),
            centerY - (sin * x) + (cos * y));
    }

    private static Mat Decode(string path, int frameIndex, bool isRenderedPdfPage, CancellationToken cancellationToken)
    {
        // Rendered PDF pages are decoded as one encoded image, so frameIndex is not consulted.
        if (isRenderedPdfPage)
            return DocumentImageDecoder.DecodeEncodedImage(File.ReadAllBytes(path));
        var frames = DocumentImageDecoder.DecodeFrames(path, cancellationToken);
        try
        {
            // The unsigned cast makes a negative index fail the same check as one past the end.
            if ((uint)frameIndex >= (uint)frames.Count)
                throw new InvalidDataException("The requested image frame is not available.");
            // Cloned because the finally block disposes every decoded frame, including this one.
            return frames[frameIndex].Clone();
        }
        finally
        {
            foreach (var frame in frames) frame.Dispose();
        }
    }

    private static Mat BoundImageSize(Mat source)
    {
        // Multiplied as long so large dimensions cannot overflow int.
        var pixels = (long)source.Width * source.Height;
        var dimensionScale = Math.Min(1d, 10_000d / Math.Max(source.Width, source.Height));
        var areaScale = pixels <= MaximumCandidatePixels ? 1d : Math.Sqrt(MaximumCandidatePixels / (double)pixels);
        // For 12000 by 9000 pixels the side limit gives 0.833 and the area limit about 0.680, so
        // the image becomes 8165 by 6124.
        var scale = Math.Min(dimensionScale, areaScale);
        // Near-1 scales skip resizing; the clone still gives the caller a separate Mat to dispose.
        if (scale >= 0.999)
            return source.Clone();

        var resized = new Mat();
        Cv2.Resize(
            source,
            resized,
            new Size(Math.Max(1, (int)Math.Round(source.Width * scale)), Math.Max(1, (int)Math.Round(source.Height * scale))),
            interpolation: InterpolationFlags.Area);
        return resized;
    }

    private static Mat NormalizeIllumination(Mat gray, out bool applied)
    {
        using var background = new Mat();
        // The kernel is a twenty-fourth of the longer side, clamped to 31..151 and made odd; a
        // 2400-pixel side gives 101.
        var kernel = Odd(Math.Clamp(Math.Max(gray.Width, gray.Height) / 24, 31, 151));
        Cv2.GaussianBlur(gray, background, new Size(kernel, kernel), 0, 0, BorderTypes.Reflect101);
        Cv2.MeanStdDev(background, out _, out var standardDeviation);
        // A background deviation of at least 9.5 gray levels counts as uneven lighting.
        applied = standardDeviation.Val0 >= 9.5;
        if (!applied)
            return gray.Clone();
        var normalized = new Mat();
        // Each pixel becomes 245 times its ratio to the local background, so a pixel equal to its
        // background becomes 245 and ink stays proportionally darker; results saturate at 255.
        Cv2.Divide(gray, background, normalized, scale: 245);
        return normalized;
    }

    private static Mat CreateControlledSauvola(Mat gray)
    {
        // The window is a twenty-eighth of the shorter side, clamped to 31..101 and made odd; a
        // 1700-pixel side gives 61.
        var window = Odd(Math.Clamp(Math.Min(gray.Width, gray.Height) / 28, 31, 101));
        var binary = new Mat();
        // Sauvola thresholding with k 0.18 and dynamic range 128 writes 255 above each local
        // threshold and 0 below.
        OpenCvSharp.XImgProc.CvXImgProc.NiblackThreshold(gray, binary, 255, ThresholdTypes.Binary, window, 0.18, OpenCvSharp.XImgProc.LocalBinarizationMethods.Sauvola, 128);
        return binary;
    }

    private static Mat CreateBleedThroughSafeCandidate(Mat gray)
    {
        using var background = new Mat();
        using var strongDifference = new Mat();
        using var foregroundMask = new Mat();
        // A ninetieth of the longer side, clamped to 19..61 and made odd; a 3500-pixel side gives
        // 39.
        var brushWindow = Odd(Math.Clamp(Math.Max(gray.Width, gray.Height) / 90, 19, 61));
        Cv2.GaussianBlur(gray, background, new Size(brushWindow, brushWindow), 0, 0, BorderTypes.Reflect101);
        // Leaves how much darker each pixel is than its surroundings; lighter pixels saturate to
        // 0.
        Cv2.Subtract(background, gray, strongDifference);
        // Otsu splits faint from strong darkening, so only pixels well below their local
        // background enter the mask.
        Cv2.Threshold(strongDifference, foregroundMask, 0, 255, ThresholdTypes.Otsu);
        using (var small = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(2, 2)))
            Cv2.MorphologyEx(foregroundMask, foregroundMask, MorphTypes.Open, small);

        // Pixels outside the mask stay white; those inside keep their gray value.
        var safe = new Mat(gray.Size(), MatType.CV_8UC1, Scalar.White);
        // Copy only measured foreground; all other pixels remain pure background.
        gray.CopyTo(safe, foregroundMask);
        return safe;
    }

    private static LayoutAnalysis AnalyzeLayout(Mat gray)
    {
        using var binary = new Mat();
        using var edges = new Mat();
        // Inverted so ink is nonzero, which the contour search and the ink-fraction count both
        // rely on.
        Cv2.Threshold(gray, binary, 0, 255, ThresholdTypes.Otsu | ThresholdTypes.BinaryInv);
        Cv2.Canny(gray, edges, 48, 144);
        // Segments must be at least a tenth of the page width long (minimum 30) and may bridge
        // gaps up to a 120th of the width (minimum 8).
        var segments = Cv2.HoughLinesP(edges, 1, Math.PI / 180d, 55, Math.Max(30d, gray.Width / 10d), Math.Max(8d, gray.Width / 120d));
        var horizontalAngles = new List<double>();
        var horizontalLength = 0d;
        var verticalLength = 0d;
        foreach (var segment in segments)
        {
            var deltaX = segment.P2.X - segment.P1.X;
            var deltaY = segment.P2.Y - segment.P1.Y;
            var length = Math.Sqrt((double)deltaX * deltaX + (double)deltaY * deltaY);
            // Folding into -90..90 makes a segment count the same whichever endpoint comes first.
            var angle = Math.Atan2(deltaY, deltaX) * 180d / Math.PI;
            while (angle > 90) angle -= 180;
            while (angle < -90) angle += 180;
            // Diagonal segments between 15 and 75 degrees count toward neither direction.
            if (Math.Abs(angle) <= 15)
            {
                horizontalAngles.Add(angle);
                horizontalLength += length;
            }
            else if (Math.Abs(angle) >= 75)
            {
                verticalLength += length;
            }
        }

        // Needs at least four near-horizontal segments; medians under 0.25 or over 12 degrees are
        // treated as no skew.
        var deskew = horizontalAngles.Count >= 4 ? Median(horizontalAngles) : 0d;
        if (Math.Abs(deskew) < 0.25 || Math.Abs(deskew) > 12)
            deskew = 0;

        // External retrieval keeps holes inside letters from adding heights.
        Cv2.FindContours(binary, out var contours, out _, RetrievalModes.External, ContourApproximationModes.ApproxSimple);
        var heights = new List<int>();
        foreach (var contour in contours)
        {
            var bounds = Cv2.BoundingRect(contour);
            // Only components 3 pixels tall up to 18 percent of page height, and at most 65
            // percent of page width, count as text-like.
            if (bounds.Height >= 3 && bounds.Height <= gray.Height * 0.18 && bounds.Width >= 1 && bounds.Width <= gray.Width * 0.65)
                heights.Add(bounds.Height);
        }

        heights.Sort();
        // With an even count this takes the upper middle height rather than averaging.
        var medianHeight = heights.Count == 0 ? 0 : heights[heights.Count / 2];
        var percentile25 = heights.Count == 0 ? 0 : heights[(int)Math.Floor((heights.Count - 1) * 0.25)];
        var percentile90 = heights.Count == 0 ? 0 : heights[(int)Math.Floor((heights.Count - 1) * 0.90)];
        // Small means at most 62 percent of the median; with median 20, heights up to 12 count.
        var smallFraction = medianHeight <= 0 ? 0 : heights.Count(height => height <= medianHeight * 0.62d) / (double)Math.Max(1, heights.Count);
        // A 25th percentile of 10 and a 90th of 24 give a ratio of 2.4, which marks multiple
        // scales.
        var multipleScales = percentile25 > 0 && percentile90 / (double)percentile25 >= 2.35;
        var foreground = Cv2.CountNonZero(binary) / (double)Math.Max(1d, (double)binary.Width * binary.Height);
        // Fewer than 35 text-like components or ink under 0.75 percent of the page marks it
        // sparse.
        var sparse = heights.Count < 35 || foreground < 0.0075;
        // Vertical dominance needs vertical length over 1.35 times horizontal length and over 80
        // percent of page height.
        return new(deskew, verticalLength > horizontalLength * 1.35d && verticalLength > gray.Height * 0.8, sparse, medianHeight, smallFraction, multipleScales);
    }

    /// <summary>
    /// Rotates about the center on a same-size canvas with white corners, cropping content pushed
    /// past the edges; near-zero angles return a copy so callers always own a separate Mat.
    /// </summary>
    private static Mat ApplyDeskew(Mat source, double angle)
    {
        if (Math.Abs(angle) < 0.01)
            return source.Clone();
        using var matrix = Cv2.GetRotationMatrix2D(new Point2f(source.Width / 2f, source.Height / 2f), angle, 1);
        var output = new Mat();
        Cv2.WarpAffine(source, output, matrix, source.Size(), InterpolationFlags.Cubic, BorderTypes.Constant, Scalar.White);
        return output;
    }

    /// <summary>
    /// Only 90, 180 and 270 are accepted; any other value throws.
    /// </summary>
    private static Mat RotateRightAngles(Mat source, int degrees)
    {
        var rotated = new Mat();
        Cv2.Rotate(source, rotated, degrees switch
        {
            90 => RotateFlags.Rotate90Clockwise,
            180 => RotateFlags.Rotate180,
            270 => RotateFlags.Rotate90Counterclockwise,
            _ => throw new ArgumentOutOfRangeException(nameof(degrees))
        });
        return rotated;
    }

    private static string WriteTemporaryPng(Mat image, ICollection<string> temporaryFiles)
    {
        var path = TemporaryOutputFile.CreateImagePath("ocr-page", ".png");
        File.WriteAllBytes(path, DocumentImageDecoder.EncodePng(image));
        // Recorded only after the write succeeds, so a failed write adds no entry.
        temporaryFiles.Add(path);
        return path;
    }

    /// <summary>
    /// Sorts the caller's list in place and averages the two middle values for even counts; an
    /// empty list would throw on the index.
    /// </summary>
    private static double Median(List<double> values)
    {
        values.Sort();
        var mid = values.Count / 2;
        return values.Count % 2 == 0 ? (values[mid - 1] + values[mid]) / 2d : values[mid];
    }

    /// <summary>
    /// The clamp bounds used with this are odd, so adding one to an even value never exceeds them.
    /// </summary>
    private static int Odd(int value) => value % 2 == 0 ? value + 1 : value;

    /// <summary>
    /// Prepare copies the height statistics onto the page and uses the rest to choose candidates.
    /// </summary>
    private sealed record LayoutAnalysis(
        double DeskewDegrees,
        bool HasVerticalLineDominance,
        bool IsSparse,
        int MedianComponentHeight,
        double SmallComponentFraction,
        bool HasMultipleTextScales);
}
