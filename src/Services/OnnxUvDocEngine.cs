/*
 * Runs an ONNX document-unwarping model on a caller's RGB24 image and checks the sampling grid it
 * returns. OnnxUvDocEngine checks the model's four tensor names, element types and fixed shapes
 * once at construction. For each request it validates the buffer, resizes the image to two fixed
 * sizes and packs both as planar float tensors in [0,1]. It runs the session one call at a time
 * under a semaphore and turns the unwarped output back into interleaved bytes. UvDocSamplingGrid
 * holds the geometric checks on the grid, a near-identity test, and the expansion of a grid into
 * full-resolution remap tables.
 */
using System.Runtime.InteropServices;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using OpenCvSharp;
using BraroFen.Models;

namespace BraroFen.Services;
public sealed class OnnxUvDocEngine : IDocumentDewarpEngine
{
    /// <summary>
    /// Reported when the constructor gets a blank version.
    /// </summary>
    public const string ProductionModelVersion = "4c9b82b-r1";
    /// <summary>
    /// Height of the "source" input and the "unwarped" output; with SourceWidth this fixes the
    /// model-resolution image at 1200 wide by 1600 high.
    /// </summary>
    private const int SourceHeight = 1600;
    private const int SourceWidth = 1200;
    /// <summary>
    /// Size of the second "resized" input, 488 wide by 712 high, checked against the model at
    /// construction.
    /// </summary>
    private const int ResizedHeight = 712;
    private const int ResizedWidth = 488;
    /// <summary>
    /// The points2d output is one x plane and one y plane, each 45 rows by 31 columns.
    /// </summary>
    private const int GridHeight = 45;
    private const int GridWidth = 31;
    /// <summary>
    /// One session is shared by all calls; the semaphore lets only one run at a time and lets
    /// Dispose wait for a run in progress.
    /// </summary>
    private readonly InferenceSession session;
    private readonly SemaphoreSlim inferenceLock = new(1, 1);
    /// <summary>
    /// 0 while live, 1 once Dispose has started; written with Interlocked and read with Volatile.
    /// </summary>
    private int disposed;

    public OnnxUvDocEngine(string modelPath, string modelVersion = ProductionModelVersion)
    {
        if (string.IsNullOrWhiteSpace(modelPath))
            throw new ArgumentException("A UVDoc model path is required.", nameof(modelPath));
        if (!File.Exists(modelPath))
            throw new FileNotFoundException("The installed UVDoc model could not be found.", modelPath);
        // Blank or whitespace falls back to the production constant; anything else is trimmed.
        ModelVersion = string.IsNullOrWhiteSpace(modelVersion) ? ProductionModelVersion : modelVersion.Trim();
        using var options = new SessionOptions();
        options.GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL;
#pragma warning disable CA1416
        options.ExecutionMode = ExecutionMode.ORT_SEQUENTIAL;
#pragma warning restore CA1416
        options.InterOpNumThreads = 1;
        // Intra-op threads are limited to 1 through 4, so 16 cores give 4 and a single core gives
        // 1.
        options.IntraOpNumThreads = Math.Max(1, Math.Min(4, Environment.ProcessorCount));
        // Inference runs on the CPU execution provider.
        session = new InferenceSession(Path.GetFullPath(modelPath), options);
        // A failed contract check disposes the native session before rethrowing, because the
        // half-built engine is never returned and its Dispose can never be called.
        try
        {
            ValidateModelContract(session);
        }
        catch
        {
            session.Dispose();
            throw;
        }
    }

    public string ModelVersion { get; }

    public async Task<DocumentDewarpResult> DewarpAsync(
        DocumentDewarpRequest request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        ObjectDisposedException.ThrowIf(Volatile.Read(ref disposed) != 0, this);
        ValidateRequest(request);
        // The wait sits outside the try, so a cancelled wait throws without releasing a slot it
        // never took.
        await inferenceLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Checked again after the lock is taken, because Dispose may have started while this
            // call was waiting.
            ObjectDisposedException.ThrowIf(Volatile.Read(ref disposed) != 0, this);
            // Task.Run keeps the CPU-bound resizing and inference off the caller's thread; RunCore
            // sees the token only before and after session.Run.
            return await Task.Run(() => RunCore(request, cancellationToken), cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            inferenceLock.Release();
        }
    }

    public void Dispose()
    {
        // Only the first call goes on; it blocks until any running inference releases the lock,
        // then disposes the session and the semaphore.
        if (Interlocked.Exchange(ref disposed, 1) != 0)
            return;
        inferenceLock.Wait();
        try
        {
            session.Dispose();
        }
        finally
        {
            inferenceLock.Release();
            inferenceLock.Dispose();
        }
    }

    private DocumentDewarpResult RunCore(
        DocumentDewarpRequest request,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        using var source = CreateRgbMat(request);
        using var model = new Mat();
        using var resized = new Mat();
        // Both inputs come from the same source and ignore its aspect ratio, so a 3000x2000
        // landscape page is squeezed to 1200x1600 and to 488x712.
        Cv2.Resize(
            source,
            model,
            new Size(SourceWidth, SourceHeight),
            0,
            0,
            InterpolationFlags.Area);
        Cv2.Resize(
            source,
            resized,
            new Size(ResizedWidth, ResizedHeight),
            0,
            0,
            InterpolationFlags.Area);
        // The input names must match those checked in ValidateModelContract.
        var sourceTensor = CreateNchwTensor(model);
        var resizedTensor = CreateNchwTensor(resized);
        var inputs = new[]
        {
            NamedOnnxValue.CreateFromTensor("source", sourceTensor),
            NamedOnnxValue.CreateFromTensor("resized", resizedTensor)
        };
        // The outputs are disposed when RunCore returns, so the image and the points are copied
        // into managed arrays before the result is built.
        using var outputs = session.Run(inputs);
        cancellationToken.ThrowIfCancellationRequested();
        // Outputs are found by name, not by position; a missing one is an InvalidDataException.
        var unwarped = outputs.FirstOrDefault(value => value.Name == "unwarped")?.AsTensor<float>();
        if (unwarped is null)
            throw new InvalidDataException("The UVDoc model did not return the required unwarped output.");
        var points = outputs.FirstOrDefault(value => value.Name == "points2d")?.AsTensor<float>();
        if (points is null)
            throw new InvalidDataException("The UVDoc model did not return the required points2d output.");
        // The real tensors are checked again before the fixed-size indexing below relies on their
        // layout.
        ValidateOutputShape(unwarped, [1, 3, SourceHeight, SourceWidth], "unwarped");
        ValidateOutputShape(points, [1, 2, GridHeight, GridWidth], "points2d");
        var modelRgb = TensorToRgb24(unwarped, SourceWidth, SourceHeight);
        var normalizedPoints = points.ToArray();
        var warnings = new List<string>();
        // A grid that fails IsSafe does not throw; the result still comes back with its flag false
        // and a warning key.
        var safe = UvDocSamplingGrid.IsSafe(normalizedPoints, GridHeight, GridWidth);
        if (!safe)
            warnings.Add("DocumentCorrection.Warning.UnsafeDewarpGrid");
        return new DocumentDewarpResult(
            modelRgb,
            SourceWidth,
            SourceHeight,
            normalizedPoints,
            GridHeight,
            GridWidth,
            safe,
            ModelVersion,
            warnings);
    }

    private static Mat CreateRgbMat(DocumentDewarpRequest request)
    {
        // Rows are the height and columns the width, with three byte channels copied in the order
        // given, with no conversion to BGR.
        var mat = new Mat(request.Height, request.Width, MatType.CV_8UC3);
        Marshal.Copy(request.Rgb24Pixels, 0, mat.Data, request.Rgb24Pixels.Length);
        return mat;
    }

    /// <summary>
    /// Turns interleaved HWC bytes into a planar NCHW tensor scaled by 1/255. For 488x712 the plane
    /// holds 347456 values, so pixel 5 puts R at 5, G at 347461 and B at 694917.
    /// </summary>
    private static DenseTensor<float> CreateNchwTensor(Mat rgb)
    {
        // The single bulk copy needs rows with no padding between them.
        if (rgb.Type() != MatType.CV_8UC3 || !rgb.IsContinuous())
            throw new InvalidDataException("UVDoc input must be a continuous RGB24 image.");
        var width = rgb.Cols;
        var height = rgb.Rows;
        var pixels = new byte[checked(width * height * 3)];
        Marshal.Copy(rgb.Data, pixels, 0, pixels.Length);
        var tensor = new DenseTensor<float>([1, 3, height, width]);
        var plane = checked(width * height);
        for (var pixel = 0; pixel < plane; pixel++)
        {
            var source = pixel * 3;
            tensor.Buffer.Span[pixel] = pixels[source] / 255f;
            tensor.Buffer.Span[plane + pixel] = pixels[source + 1] / 255f;
            tensor.Buffer.Span[plane * 2 + pixel] = pixels[source + 2] / 255f;
        }
        return tensor;
    }

    /// <summary>
    /// Reverses CreateNchwTensor, reading the R, G and B planes in turn into interleaved bytes.
    /// </summary>
    private static byte[] TensorToRgb24(Tensor<float> tensor, int width, int height)
    {
        var values = tensor.ToArray();
        var plane = checked(width * height);
        var pixels = new byte[checked(plane * 3)];
        for (var pixel = 0; pixel < plane; pixel++)
        {
            pixels[pixel * 3] = ToByte(values[pixel]);
            pixels[pixel * 3 + 1] = ToByte(values[plane + pixel]);
            pixels[pixel * 3 + 2] = ToByte(values[plane * 2 + pixel]);
        }
        return pixels;
    }

    private static byte ToByte(float value)
    {
        if (!float.IsFinite(value))
            throw new InvalidDataException("The UVDoc model returned a non-finite image value.");
        // Math.Round uses banker's rounding, so 0.5 gives 127.5 and then 128; -0.1 clamps to 0 and
        // 1.2 (306) clamps to 255.
        return (byte)Math.Clamp((int)Math.Round(value * 255f), 0, 255);
    }

    private static void ValidateRequest(DocumentDewarpRequest request)
    {
        if (request.Width <= 0 || request.Height <= 0)
            throw new ArgumentOutOfRangeException(nameof(request), "Image dimensions must be positive.");
        // Multiplied as long before any int arithmetic: 12000x12000 (144 million) passes,
        // 15000x10001 fails.
        if ((long)request.Width * request.Height > 150_000_000L)
            throw new ArgumentOutOfRangeException(nameof(request), "The image exceeds the safe pixel limit.");
        // Below the pixel limit, three bytes per pixel still fit in an int.
        var expected = checked(request.Width * request.Height * 3);
        if (request.Rgb24Pixels.Length != expected)
            throw new ArgumentException("RGB24 buffer length does not match its dimensions.", nameof(request));
    }

    /// <summary>
    /// Exact dimensions are required, so a model reporting any dynamic dimension fails the
    /// comparison.
    /// </summary>
    private static void ValidateModelContract(InferenceSession modelSession)
    {
        ValidateNode(
            modelSession.InputMetadata,
            "source",
            [1, 3, SourceHeight, SourceWidth]);
        ValidateNode(
            modelSession.InputMetadata,
            "resized",
            [1, 3, ResizedHeight, ResizedWidth]);
        ValidateNode(
            modelSession.OutputMetadata,
            "unwarped",
            [1, 3, SourceHeight, SourceWidth]);
        ValidateNode(
            modelSession.OutputMetadata,
            "points2d",
            [1, 2, GridHeight, GridWidth]);
    }

    private static void ValidateNode(
        IReadOnlyDictionary<string, NodeMetadata> metadata,
        string name,
        IReadOnlyList<int> expectedDimensions)
    {
        // A missing node, a non-float type or a shape difference all give the same error naming
        // the node.
        if (!metadata.TryGetValue(name, out var node) ||
            node.ElementDataType != TensorElementType.Float ||
            !node.Dimensions.SequenceEqual(expectedDimensions))
        {
            throw new InvalidDataException(
                "The installed UVDoc model has an incompatible " + name + " tensor contract.");
        }
    }

    private static void ValidateOutputShape(
        Tensor<float> tensor,
        IReadOnlyList<int> expected,
        string name)
    {
        if (!tensor.Dimensions.ToArray().SequenceEqual(expected))
            throw new InvalidDataException("The UVDoc model returned an incompatible " + name + " tensor.");
    }
}
/// <summary>
/// points holds the x plane and then the y plane, each row-major, in normalized coordinates where
/// -1 and +1 are the source's left/top and right/bottom edges, as CreateFullResolutionMaps converts
/// them.
/// </summary>
internal static class UvDocSamplingGrid
{
    /// <summary>
    /// No coordinate may go beyond 1.25; on each axis the identity grid spans 2.0 and the grid must
    /// span at least 1.72; edge rows and columns must mostly lie beyond ±0.86.
    /// </summary>
    private const float MaximumCoordinateMagnitude = 1.25f;
    private const float MinimumNormalizedFootprintSpan = 1.72f;
    private const float MaximumLowEdgePercentile = -0.86f;
    private const float MinimumHighEdgePercentile = 0.86f;
    private const float NearIdentityRootMeanSquareLimit = 0.008f;
    private const float NearIdentityMaximumDisplacementLimit = 0.03f;

    public static bool IsSafe(float[] points, int gridHeight, int gridWidth)
    {
        // A wrong length returns false instead of throwing.
        if (points.Length != checked(2 * gridHeight * gridWidth)) return false;
        var planeLength = gridHeight * gridWidth;
        var outsideMapSupport = 0;
        foreach (var value in points)
        {
            // Any non-finite value or one beyond 1.25 rejects the grid at once; values between
            // 1.05 and 1.25 are only counted.
            if (!float.IsFinite(value) || Math.Abs(value) > MaximumCoordinateMagnitude) return false;
            if (Math.Abs(value) > 1.05f) outsideMapSupport++;
        }
        // For 45x31 there are 2790 values, so 83 past 1.05 pass and 84 fail.
        if (outsideMapSupport > points.Length * 0.03) return false;
        if (gridHeight < 2 || gridWidth < 2) return false;
        // Area of an identity cell, (2/(W-1))*(2/(H-1)); for 45x31 about 0.00303, giving a band of
        // about 0.00036 to 0.0121.
        var normalCellWidth = 4f / ((gridHeight - 1f) * (gridWidth - 1f));
        var minimumCellJacobian = normalCellWidth * 0.12f;
        var maximumCellJacobian = normalCellWidth * 4f;
        // Edge lengths may be 0.18 to 3.5 times the identity step; for 31 columns the step is
        // 2/30, so about 0.012 to 0.233.
        var minimumStepX = (2f / (gridWidth - 1f)) * 0.18f;
        var minimumStepY = (2f / (gridHeight - 1f)) * 0.18f;
        var maximumStepX = (2f / (gridWidth - 1f)) * 3.5f;
        var maximumStepY = (2f / (gridHeight - 1f)) * 3.5f;
        for (var row = 0; row < gridHeight - 1; row++)
        {
            for (var column = 0; column < gridWidth - 1; column++)
            {
                // Corner indices within one plane; Vector adds planeLength for the y parts.
                var topLeft = row * gridWidth + column;
                var topRight = topLeft + 1;
                var bottomLeft = topLeft + gridWidth;
                var bottomRight = bottomLeft + 1;
                var topHorizontal = Vector(points, planeLength, topLeft, topRight);
                var bottomHorizontal = Vector(points, planeLength, bottomLeft, bottomRight);
                var leftVertical = Vector(points, planeLength, topLeft, bottomLeft);
                var rightVertical = Vector(points, planeLength, topRight, bottomRight);
                var horizontalLength = Length(topHorizontal);
                var bottomHorizontalLength = Length(bottomHorizontal);
                var verticalLength = Length(leftVertical);
                var rightVerticalLength = Length(rightVertical);
                // Averages opposite edges and divides by the identity step, so 1.0 means identity
                // spacing; their ratio must stay between 0.28 and 3.6.
                var normalizedHorizontal = (horizontalLength + bottomHorizontalLength) * 0.5
                                           / (2f / (gridWidth - 1f));
                var normalizedVertical = (verticalLength + rightVerticalLength) * 0.5
                                         / (2f / (gridHeight - 1f));
                var normalizedAspect = normalizedHorizontal / Math.Max(1e-4, normalizedVertical);
                // In the identity grid each cross product of adjacent edges equals the positive
                // cell area, so a mirrored or folded cell goes negative and leaves the band.
                var cellValues = new[]
                {
                    Cross(topHorizontal, leftVertical),
                    Cross(topHorizontal, rightVertical),
                    Cross(bottomHorizontal, leftVertical),
                    Cross(bottomHorizontal, rightVertical)
                };
                var foldedOrTooSmall = horizontalLength < minimumStepX ||
                                       horizontalLength > maximumStepX ||
                                       bottomHorizontalLength < minimumStepX ||
                                       bottomHorizontalLength > maximumStepX ||
                                       verticalLength < minimumStepY ||
                                       verticalLength > maximumStepY ||
                                       rightVerticalLength < minimumStepY ||
                                       rightVerticalLength > maximumStepY ||
                                       normalizedAspect < 0.28 ||
                                       normalizedAspect > 3.6 ||
                                       cellValues.Any(value => value < minimumCellJacobian ||
                                                               value > maximumCellJacobian);
                if (foldedOrTooSmall) return false;
            }
        }
        // Spans the x plane and then the y plane over all points, not just the border.
        var horizontalSpan = GetSpan(points.AsSpan(0, planeLength));
        var verticalSpan = GetSpan(points.AsSpan(planeLength, planeLength));
        if (horizontalSpan < MinimumNormalizedFootprintSpan || verticalSpan < MinimumNormalizedFootprintSpan)
            return false;
        // Left and right take the x values of the first and last column; top and bottom take the y
        // values of the first and last row.
        var left = Enumerable.Range(0, gridHeight).Select(row => points[row * gridWidth]).ToArray();
        var right = Enumerable.Range(0, gridHeight).Select(row => points[row * gridWidth + gridWidth - 1]).ToArray();
        var top = Enumerable.Range(0, gridWidth).Select(column => points[planeLength + column]).ToArray();
        var bottom = Enumerable.Range(0, gridWidth).Select(column => points[planeLength + (gridHeight - 1) * gridWidth + column]).ToArray();
        // With 45 rows the left test reads sorted index ceil(44*0.9)=40, so at most 4 left-edge
        // points may lie right of -0.86; the right test reads index 5, allowing at most 5 below
        // 0.86.
        return Percentile(left, 0.90) <= MaximumLowEdgePercentile &&
               Percentile(right, 0.10) >= MinimumHighEdgePercentile &&
               Percentile(top, 0.90) <= MaximumLowEdgePercentile &&
               Percentile(bottom, 0.10) >= MinimumHighEdgePercentile;
    }

    /// <summary>
    /// Detects a safe sampling field that stays very close to the identity grid.
    /// </summary>
    public static bool IsNearlyIdentity(float[] points, int gridHeight, int gridWidth)
    {
        // Requires IsSafe first, which also guarantees the sizes and length used below.
        if (!IsSafe(points, gridHeight, gridWidth)) return false;
        var planeLength = gridHeight * gridWidth;
        var meanSquareError = 0d;
        var maximumDistance = 0d;
        for (var row = 0; row < gridHeight; row++)
        {
            // The identity position of a node; with 45 rows, row 22 gives 0.
            var expectedY = -1d + (2d * row) / (gridHeight - 1d);
            for (var column = 0; column < gridWidth; column++)
            {
                var expectedX = -1d + (2d * column) / (gridWidth - 1d);
                var index = row * gridWidth + column;
                var deltaX = points[index] - expectedX;
                var deltaY = points[planeLength + index] - expectedY;
                var distance = Math.Sqrt(deltaX * deltaX + deltaY * deltaY);
                meanSquareError += distance * distance;
                maximumDistance = Math.Max(maximumDistance, distance);
            }
        }
        // Root-mean-square displacement must be at most 0.008 and no node may move more than 0.03.
        return Math.Sqrt(meanSquareError / planeLength) <= NearIdentityRootMeanSquareLimit &&
               maximumDistance <= NearIdentityMaximumDisplacementLimit;
    }
    public static void CreateFullResolutionMaps(
        float[] points,
        int gridHeight,
        int gridWidth,
        int outputWidth,
        int outputHeight,
        int sourceWidth,
        int sourceHeight,
        Mat mapX,
        Mat mapY,
        CancellationToken cancellationToken = default)
    {
        // Unlike IsSafe, a failing grid throws here.
        if (!IsSafe(points, gridHeight, gridWidth))
            throw new InvalidDataException("The UVDoc sampling grid failed the geometric safety checks.");
        // Single-channel float maps for x and y, sized to the output.
        mapX.Create(outputHeight, outputWidth, MatType.CV_32FC1);
        mapY.Create(outputHeight, outputWidth, MatType.CV_32FC1);
        var planeLength = gridHeight * gridWidth;
        // Column positions depend only on x, so they are worked out once and reused for every row.
        var columnLeft = new int[outputWidth];
        var columnRight = new int[outputWidth];
        var columnAmount = new float[outputWidth];
        for (var x = 0; x < outputWidth; x++)
        {
            // Output corners land on grid corners: with 1201 output columns and 31 grid columns,
            // x=600 gives 15.0, grid column 15 with weight 0. A one-pixel output uses column 0.
            var source = outputWidth == 1 ? 0d : x * (gridWidth - 1d) / (outputWidth - 1d);
            columnLeft[x] = Math.Min(gridWidth - 1, (int)Math.Floor(source));
            // At the last grid column both neighbours are the same column and the weight is 0.
            columnRight[x] = Math.Min(gridWidth - 1, columnLeft[x] + 1);
            columnAmount[x] = (float)(source - columnLeft[x]);
        }
        var mapValuesX = new float[checked(outputWidth * outputHeight)];
        var mapValuesY = new float[mapValuesX.Length];
        for (var y = 0; y < outputHeight; y++)
        {
            // Cancellation is checked once every 64 rows.
            if ((y & 63) == 0) cancellationToken.ThrowIfCancellationRequested();
            var gridYFloat = outputHeight == 1 ? 0d : y * (gridHeight - 1d) / (outputHeight - 1d);
            var rowTop = Math.Min(gridHeight - 1, (int)Math.Floor(gridYFloat));
            var rowBottom = Math.Min(gridHeight - 1, rowTop + 1);
            var amountY = (float)(gridYFloat - rowTop);
            for (var x = 0; x < outputWidth; x++)
            {
                var normalizedX = Bilinear(points, gridWidth, 0, columnLeft[x], columnRight[x], rowTop, rowBottom, columnAmount[x], amountY);
                var normalizedY = Bilinear(points, gridWidth, planeLength, columnLeft[x], columnRight[x], rowTop, rowBottom, columnAmount[x], amountY);
                var offset = y * outputWidth + x;
                // Maps -1 to pixel 0 and +1 to the last pixel; normalized 0 with a 3000-wide
                // source gives 1499.5.
                mapValuesX[offset] = (normalizedX + 1f) * 0.5f * Math.Max(0, sourceWidth - 1);
                mapValuesY[offset] = (normalizedY + 1f) * 0.5f * Math.Max(0, sourceHeight - 1);
            }
        }
        Marshal.Copy(mapValuesX, 0, mapX.Data, mapValuesX.Length);
        Marshal.Copy(mapValuesY, 0, mapY.Data, mapValuesY.Length);
    }

    /// <summary>
    /// offset picks the plane, 0 for x or planeLength for y; interpolates along x in two rows and
    /// then between them.
    /// </summary>
    private static float Bilinear(float[] values, int width, int offset, int x0, int x1, int y0, int y1, float fx, float fy)
    {
        var top = Lerp(values[offset + y0 * width + x0], values[offset + y0 * width + x1], fx);
        var bottom = Lerp(values[offset + y1 * width + x0], values[offset + y1 * width + x1], fx);
        return Lerp(top, bottom, fy);
    }

    private static float Lerp(float start, float end, float amount) => start + (end - start) * amount;

    /// <summary>
    /// Edge vector from one node to another, taking x and y from their planes.
    /// </summary>
    private static (float X, float Y) Vector(float[] points, int planeLength, int startIndex, int endIndex)
        => (points[endIndex] - points[startIndex], points[planeLength + endIndex] - points[planeLength + startIndex]);

    private static float Cross((float X, float Y) first, (float X, float Y) second) => first.X * second.Y - first.Y * second.X;

    private static double Length((float X, float Y) vector) => Math.Sqrt(vector.X * vector.X + vector.Y * vector.Y);

    private static float GetSpan(ReadOnlySpan<float> values)
    {
        var minimum = float.PositiveInfinity;
        var maximum = float.NegativeInfinity;
        foreach (var value in values)
        {
            minimum = Math.Min(minimum, value);
            maximum = Math.Max(maximum, value);
        }
        return maximum - minimum;
    }

    /// <summary>
    /// Nearest-rank percentile rounded up, on a sorted copy so the caller's array keeps its order.
    /// </summary>
    private static float Percentile(float[] values, double percentile)
    {
        var sorted = (float[])values.Clone();
        Array.Sort(sorted);
        var index = Math.Clamp((int)Math.Ceiling((sorted.Length - 1) * percentile), 0, sorted.Length - 1);
        return sorted[index];
    }
}
