/*
 * Checks one image file on a thread-pool thread and reports the outcome as a ConvertImageFileItem
 * with a validation state and a localization key. Checks run in this order: existence, supported
 * extension, non-zero length, decoder creation, a single frame for TIFF files, then pixel count.
 * The first failure decides the state. Expected file and decode errors become invalid items
 * instead of exceptions, and invalid items carry no pixel size and 96 DPI.
 */
using System.IO;
using System.Windows.Media.Imaging;
using BraroFen.Models;

namespace BraroFen.Services;

public sealed class ImageFileValidationService : IImageFileValidationService
{
    /// <summary>
    /// The limit is inclusive: 12,000 × 12,500 = 150,000,000 pixels passes, but one more column
    /// fails.
    /// </summary>
    private const long MaxPixelCount = 150_000_000;

    private static readonly HashSet<string> SupportedExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".jpg",
        ".jpeg",
        ".png",
        ".bmp",
        ".tif",
        ".tiff",
        ".webp",
    };

    public Task<ConvertImageFileItem> ValidateAsync(string path, CancellationToken cancellationToken = default)
    {
        // The token passed to Task.Run only stops a task that has not started; inside, it is
        // checked once before the file is opened.
        return Task.Run(() => ValidateCore(path, cancellationToken), cancellationToken);
    }

    private static ConvertImageFileItem ValidateCore(string path, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            return CreateInvalid(path, ConvertImageValidationState.Missing, "Validation.Image.Missing");
        }

        cancellationToken.ThrowIfCancellationRequested();
        var fileInfo = new FileInfo(path);
        try
        {
            // Rereads the file state, since the file can vanish between File.Exists and this
            // point.
            fileInfo.Refresh();
            if (!fileInfo.Exists)
            {
                return CreateInvalid(path, ConvertImageValidationState.Missing, "Validation.Image.Missing");
            }

            if (!SupportedExtensions.Contains(fileInfo.Extension))
            {
                return CreateInvalid(path, ConvertImageValidationState.UnsupportedExtension, "Validation.Image.UnsupportedExtension", fileInfo);
            }

            if (fileInfo.Length == 0)
            {
                return CreateInvalid(path, ConvertImageValidationState.ZeroByte, "Validation.Image.ZeroByte", fileInfo);
            }

            using var stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            // Color profiles are ignored and creation is delayed; frames are read only while the
            // stream is open, and it closes when the method returns.
            var decoder = BitmapDecoder.Create(
                stream,
                BitmapCreateOptions.IgnoreColorProfile | BitmapCreateOptions.DelayCreation,
                BitmapCacheOption.None);

            // Only TIFF files are checked for frame count; other formats use frame 0 without a
            // count check.
            if ((fileInfo.Extension.Equals(".tif", StringComparison.OrdinalIgnoreCase) ||
                 fileInfo.Extension.Equals(".tiff", StringComparison.OrdinalIgnoreCase)) &&
                decoder.Frames.Count != 1)
            {
                return CreateInvalid(path, ConvertImageValidationState.MultipleFramesUnsupported, "Validation.Image.MultipleFramesUnsupported", fileInfo);
            }

            var frame = decoder.Frames[0];
            // The long cast avoids int overflow: 50,000 × 50,000 is 2.5 billion, which is beyond
            // int range.
            if ((long)frame.PixelWidth * frame.PixelHeight > MaxPixelCount)
            {
                return CreateInvalid(path, ConvertImageValidationState.TooLarge, "Validation.Image.TooLarge", fileInfo);
            }

            return new ConvertImageFileItem(
                Guid.NewGuid(),
                path,
                fileInfo.Name,
                fileInfo.Length,
                frame.PixelWidth,
                frame.PixelHeight,
                NormalizeDpi(frame.DpiX),
                NormalizeDpi(frame.DpiY),
                ConvertImageValidationState.Valid,
                "Validation.Image.Valid");
        }
        catch (Exception exception) when (
            exception is IOException or
                UnauthorizedAccessException or
                NotSupportedException or
                FileFormatException or
                InvalidOperationException or
                ArgumentOutOfRangeException)
        {
            // Exceptions outside this list escape and fault the returned task.
            return CreateInvalid(path, ConvertImageValidationState.DecodeFailed, "Validation.Image.DecodeFailed", fileInfo);
        }
    }

    internal static double NormalizeDpi(double dpi)
    {
        // NaN, infinite and out-of-range values fall back to 96, so 0 becomes 96 while 300 stays
        // 300.
        return double.IsFinite(dpi) && dpi is >= 1 and <= 9600 ? dpi : 96;
    }

    private static ConvertImageFileItem CreateInvalid(
        string path,
        ConvertImageValidationState state,
        string validationMessageKey,
        FileInfo? fileInfo = null)
    {
        // A null path becomes empty, and the name comes from FileInfo when there is one, else from
        // the path.
        return new ConvertImageFileItem(
            Guid.NewGuid(),
            path ?? string.Empty,
            fileInfo?.Name ?? (string.IsNullOrWhiteSpace(path) ? string.Empty : Path.GetFileName(path)),
            TryGetLength(fileInfo),
            null,
            null,
            96,
            96,
            state,
            validationMessageKey);
    }

    /// <summary>
    /// Returns 0 when there is no FileInfo, the file is gone, or reading the length fails.
    /// </summary>
    private static long TryGetLength(FileInfo? fileInfo)
    {
        try
        {
            return fileInfo?.Exists == true ? fileInfo.Length : 0;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return 0;
        }
    }
}
