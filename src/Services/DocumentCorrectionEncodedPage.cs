/*
 * Bundles PNG bytes with a pixel width, height and appearance value.
 */
namespace BraroFen.Services;

/// <summary>
/// Record equality compares PngBytes by array reference, not by content.
/// </summary>
public sealed record DocumentCorrectionEncodedPage(
    byte[] PngBytes,
    int PixelWidth,
    int PixelHeight,
    Models.DocumentCorrectionAppearance Appearance);
