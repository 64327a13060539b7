using PdfSharp.Fonts;
using PdfSharp.Snippets.Font;

namespace BraroFen.Services;

/// <summary>
/// Installs PDFsharp font resolving once per process. PDFsharp's Core build resolves no font by itself:
/// under Windows the built-in Windows platform resolver supplies the installed fonts (Arial, Segoe UI, ...),
/// and the package's failsafe resolver substitutes its bundled Segoe WP faces for any font that is not found,
/// so OCR text layers, compression notes and text marks draw on every platform.
/// </summary>
internal static class OcrPdfFontBootstrap
{
    private static readonly object SyncRoot = new();
    private static bool initialized;

    public static void Initialize()
    {
        lock (SyncRoot)
        {
            if (initialized)
            {
                return;
            }

            GlobalFontSettings.UseWindowsFontsUnderWindows = true;
            GlobalFontSettings.FallbackFontResolver ??= new FailsafeFontResolver();
            initialized = true;
        }
    }
}
