/*
 * Turns document image files and encoded byte arrays into 3-channel BGR OpenCV Mats, and turns
 * Mats back into PNG bytes or packed RGB24 arrays. File decoding first checks the extension and
 * then splits by format. TIFF, HEIC and HEIF go through the WPF BitmapDecoder: every frame is
 * converted to Bgr24, copied row by row into a Mat, and reoriented from its EXIF orientation tag.
 * The other formats are decoded once by Cv2.ImDecode. Each decode path rejects frames above the
 * pixel cap and disposes any Mat it created before throwing, and callers own the Mats that are
 * returned.
 */
using OpenCvSharp;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Media.Imaging;

namespace BraroFen.Services;

/// <summary>
/// Decodes user-selected document images.
/// </summary>
internal static class DocumentImageDecoder
{
    /// <summary>
    /// Per-frame cap on width times height. The products are taken as long, so 20000 x 20000 =
    /// 400,000,000 is compared without int overflow.
    /// </summary>
    private const long MaximumPixelCount = 150_000_000;
    /// <summary>
    /// Matching ignores case, so ".JPG" and ".Tiff" are accepted.
    /// </summary>
    private static readonly HashSet<string> SupportedExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".jpg", ".jpeg", ".png", ".bmp", ".tif", ".tiff", ".webp", ".heic", ".heif"
    };

    /// <summary>
    /// Only the final extension counts, so "scan.png.txt" is rejected.
    /// </summary>
    public static bool IsSupportedImagePath(string path) => SupportedExtensions.Contains(Path.GetExtension(path));

    /// <summary>
    /// Decodes every frame of a document image as BGR. TIFF (which may hold several pages) and
    /// HEIC/HEIF go through the Windows imaging codecs; the single-frame formats go through
    /// OpenCV, which applies the EXIF orientation as well.
    /// </summary>
    public static IReadOnlyList<Mat> DecodeFrames(string path, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        if (!IsSupportedImagePath(path))
            throw new NotSupportedException("The document image format is not supported.");

        // The extension is lowered because this pattern match is case-sensitive, unlike the set
        // lookup.
        return Path.GetExtension(path).ToLowerInvariant() is ".tif" or ".tiff" or ".heic" or ".heif"
            ? DecodeWindowsCodecFrames(path, cancellationToken)
            : DecodeOpenCvSingleFrame(path, cancellationToken);
    }

    private static IReadOnlyList<Mat> DecodeWindowsCodecFrames(string path, CancellationToken cancellationToken)
    {
        using var stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // OnLoad caches the pixel data during Create, so the frames stay readable after the using
        // disposes the stream.
        var decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
        if (decoder.Frames.Count == 0)
            throw new InvalidDataException("The document image contains no decodable frames.");

        var frames = new List<Mat>(decoder.Frames.Count);
        try
        {
            foreach (var frame in decoder.Frames)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // The cap is checked before DecodeFrame allocates the frame's pixel buffer and
                // Mat.
                if ((long)frame.PixelWidth * frame.PixelHeight > MaximumPixelCount)
                    throw new InvalidDataException("A document image frame exceeds the safe pixel limit.");

                frames.Add(DecodeFrame(frame));
            }
            return frames;
        }
        catch
        {
            // The caller never receives the list on failure, including cancellation, so Mats
            // decoded so far are released here.
            foreach (var frame in frames) frame.Dispose();
            throw;
        }
    }

    private static IReadOnlyList<Mat> DecodeOpenCvSingleFrame(string path, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // The whole file is read into memory, and Color mode yields 3-channel BGR. Here the pixel
        // cap can only be checked after decoding.
        var image = Cv2.ImDecode(File.ReadAllBytes(path), ImreadModes.Color);
        if (image.Empty())
        {
            image.Dispose();
            throw new InvalidDataException("The document image could not be decoded.");
        }

        if ((long)image.Width * image.Height > MaximumPixelCount)
        {
            image.Dispose();
            throw new InvalidDataException("A document image frame exceeds the safe pixel limit.");
        }

        // A cancellation that arrives during decoding still throws, and the already decoded image
        // is disposed first.
        if (cancellationToken.IsCancellationRequested)
        {
            image.Dispose();
            cancellationToken.ThrowIfCancellationRequested();
        }

        return [image];
    }

    /// <summary>
    /// Decodes an in-memory encoded image with the same emptiness and pixel-cap checks. The caller
    /// owns the returned Mat.
    /// </summary>
    public static Mat DecodeEncodedImage(byte[] bytes)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        var image = Cv2.ImDecode(bytes, ImreadModes.Color);
        if (image.Empty())
        {
            image.Dispose();
            throw new InvalidDataException("The rendered PDF page could not be decoded.");
        }

        if ((long)image.Width * image.Height > MaximumPixelCount)
        {
            image.Dispose();
            throw new InvalidDataException("The rendered PDF page exceeds the safe pixel limit.");
        }

        return image;
    }

    public static byte[] EncodePng(Mat image)
    {
        // The Empty check short-circuits, so ImEncode never sees an empty Mat, and either failure
        // throws.
        if (image.Empty() || !Cv2.ImEncode(".png", image, out var encoded))
            throw new InvalidDataException("A corrected page could not be encoded as PNG.");

        return encoded;
    }

    /// <summary>
    /// Returns tightly packed RGB rows of width*3 bytes each, for example 12 bytes for a 2x2 image.
    /// </summary>
    public static byte[] CopyRgb24(Mat bgr)
    {
        using var rgb = new Mat();
        Cv2.CvtColor(bgr, rgb, ColorConversionCodes.BGR2RGB);
        // CopyContinuousBytes copies one contiguous block, so a Mat with padded rows is cloned
        // into continuous storage first.
        if (!rgb.IsContinuous())
        {
            using var continuous = rgb.Clone();
            return CopyContinuousBytes(continuous);
        }

        return CopyContinuousBytes(rgb);
    }

    private static Mat DecodeFrame(BitmapFrame frame)
    {
        // After conversion every pixel is exactly 3 bytes, which matches the stride below.
        BitmapSource converted = frame.Format == System.Windows.Media.PixelFormats.Bgr24
            ? frame
            : new FormatConvertedBitmap(frame, System.Windows.Media.PixelFormats.Bgr24, null, 0);

        int width = converted.PixelWidth;
        int height = converted.PixelHeight;
        // Checked arithmetic throws on overflow. A 1000x2000 frame gives a stride of 3000 and a
        // 6,000,000-byte buffer.
        int stride = checked(width * 3);
        var bytes = new byte[checked(stride * height)];
        converted.CopyPixels(bytes, stride, 0);

        var image = new Mat(height, width, MatType.CV_8UC3);
        for (int y = 0; y < height; y++)
        {
            // Rows are copied one by one because the Mat's Step can exceed the packed stride when
            // rows are padded.
            Marshal.Copy(bytes, y * stride, image.Data + checked((int)(y * image.Step())), stride);
        }

        // Orientation comes from the original frame's metadata, not from the converted source.
        return ApplyExifOrientation(image, ReadExifOrientation(frame.Metadata as BitmapMetadata));
    }

    private static int ReadExifOrientation(BitmapMetadata? metadata)
    {
        if (metadata is null) return 1;

        // Tag 274 is EXIF Orientation. The JPEG-style APP1 path is tried before the bare IFD path,
        // and the first value in 1–8 wins.
        foreach (var query in new[] { "/app1/ifd/{ushort=274}", "/ifd/{ushort=274}" })
        {
            try
            {
                var value = metadata.GetQuery(query);
                // A missing tag or an unexpected type maps to 1.
                int orientation = value switch
                {
                    ushort u => u,
                    short s => s,
                    uint u => checked((int)u),
                    int i => i,
                    _ => 1
                };
                // Out-of-range values fall through to the next query and finally to 1, which
                // leaves the image unchanged.
                if (orientation is >= 1 and <= 8) return orientation;
            }
            catch (Exception ex) when (ex is NotSupportedException or InvalidOperationException or ArgumentException or OverflowException)
            {
                // Metadata availability varies by codec; invalid metadata is not image corruption.
            }
        }
        return 1;
    }

    private static Mat ApplyExifOrientation(Mat source, int orientation)
    {
        // Value 1 returns source itself. Every other value disposes source, so callers must use
        // only the returned Mat.
        if (orientation == 1) return source;

        var result = new Mat();
        switch (orientation)
        {
            case 2: Cv2.Flip(source, result, FlipMode.Y); break;
            case 3: Cv2.Rotate(source, result, RotateFlags.Rotate180); break;
            case 4: Cv2.Flip(source, result, FlipMode.X); break;
            // A transpose mirrors the image across its main diagonal.
            case 5: Cv2.Transpose(source, result); break;
            case 6: Cv2.Rotate(source, result, RotateFlags.Rotate90Clockwise); break;
            // Transposing and then rotating 180 degrees mirrors across the anti-diagonal.
            case 7:
            {
                using var transposed = new Mat();
                Cv2.Transpose(source, transposed);
                Cv2.Rotate(transposed, result, RotateFlags.Rotate180);
                break;
            }
            case 8: Cv2.Rotate(source, result, RotateFlags.Rotate90Counterclockwise); break;
            default:
                source.Dispose();
                result.Dispose();
                throw new InvalidDataException("The image contains an invalid EXIF orientation value.");
        }
        source.Dispose();
        return result;
    }

    private static byte[] CopyContinuousBytes(Mat image)
    {
        // This assumes continuous storage. A 640x480 3-channel image gives 921,600 bytes.
        var length = checked(image.Width * image.Height * image.Channels());
        var bytes = new byte[length];
        Marshal.Copy(image.Data, bytes, 0, length);
        return bytes;
    }
}
