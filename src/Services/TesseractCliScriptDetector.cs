/*
 * Reads Tesseract's orientation and script detection output into an OcrScriptDetection. The
 * detector resolves the runtime and runs the executable on the image with the osd data. On exit
 * code zero, it passes the output of both streams to the parser. The parser collects key/value
 * lines and requires a script and two quarter-turn angles. It reads the confidences if present and
 * maps script names to language-style names, and the record then judges reliability.
 */
using System.Globalization;
using System.Linq;
using BraroFen.Models;

namespace BraroFen.Services;

public sealed record OcrScriptDetection(
    string Script,
    int OrientationDegrees,
    int RotateDegrees,
    double OrientationConfidence,
    double ScriptConfidence)
{
    /// <summary>
    /// Orientation confidence is not considered, and a script confidence of 0.74 makes the
    /// detection unreliable even with valid angles.
    /// </summary>
    public bool IsReliable =>
        !string.IsNullOrWhiteSpace(Script) &&
        OrientationDegrees is 0 or 90 or 180 or 270 &&
        RotateDegrees is 0 or 90 or 180 or 270 &&
        ScriptConfidence >= 0.75;
}

internal static class TesseractOsdOutputParser
{
    public static OcrScriptDetection? Parse(string? standardOutput, string? standardError)
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Standard output is read before standard error and later keys overwrite earlier ones, so
        // standard error wins on a repeated key.
        foreach (var line in EnumerateLines(standardOutput).Concat(EnumerateLines(standardError)))
        {
            var separatorIndex = line.IndexOf(':');
            // Splits on the first colon only and skips lines without a key or value, so 'Script:
            // Latin' gives Script → Latin and 'Script:' is ignored.
            if (separatorIndex <= 0 || separatorIndex + 1 >= line.Length)
            {
                continue;
            }

            values[line[..separatorIndex].Trim()] = line[(separatorIndex + 1)..].Trim();
        }

        // A missing script, or an angle that is absent, not an integer, or not 0, 90, 180 or 270,
        // yields null.
        if (!values.TryGetValue("Script", out var script) ||
            !TryReadQuarterTurn(values, "Orientation in degrees", out var orientation) ||
            !TryReadQuarterTurn(values, "Rotate", out var rotate))
        {
            return null;
        }

        // Confidences are optional; a missing or unparseable one stays 0, so a missing script
        // confidence fails the 0.75 reliability check.
        TryReadDouble(values, "Orientation confidence", out var orientationConfidence);
        TryReadDouble(values, "Script confidence", out var scriptConfidence);
        return new OcrScriptDetection(
            NormalizeScript(script),
            orientation,
            rotate,
            orientationConfidence,
            scriptConfidence);
    }

    private static IEnumerable<string> EnumerateLines(string? value)
    {
        // Windows line endings are unified, and lines that are blank after trimming are dropped.
        return (value ?? string.Empty)
            .Replace("\r\n", "\n", StringComparison.Ordinal)
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }

    private static bool TryReadQuarterTurn(
        IReadOnlyDictionary<string, string> values,
        string key,
        out int value)
    {
        value = 0;
        return values.TryGetValue(key, out var raw) &&
               int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out value) &&
               value is 0 or 90 or 180 or 270;
    }

    private static bool TryReadDouble(
        IReadOnlyDictionary<string, string> values,
        string key,
        out double value)
    {
        value = 0;
        return values.TryGetValue(key, out var raw) &&
               double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
    }

    /// <summary>
    /// Hangul maps to Korean, Katakana and Hiragana map to Japanese, other known names get fixed
    /// casing, and unknown names come back trimmed as given.
    /// </summary>
    private static string NormalizeScript(string value)
    {
        var normalized = value.Trim();
        if (normalized.Equals("Hangul", StringComparison.OrdinalIgnoreCase))
        {
            return "Korean";
        }

        if (normalized.Equals("Katakana", StringComparison.OrdinalIgnoreCase))
        {
            return "Japanese";
        }

        if (normalized.Equals("Hiragana", StringComparison.OrdinalIgnoreCase))
        {
            return "Japanese";
        }

        if (normalized.Equals("Han", StringComparison.OrdinalIgnoreCase))
        {
            return "Han";
        }

        if (normalized.Equals("Cyrillic", StringComparison.OrdinalIgnoreCase))
        {
            return "Cyrillic";
        }

        if (normalized.Equals("Arabic", StringComparison.OrdinalIgnoreCase))
        {
            return "Arabic";
        }

        if (normalized.Equals("Hebrew", StringComparison.OrdinalIgnoreCase))
        {
            return "Hebrew";
        }

        if (normalized.Equals("Devanagari", StringComparison.OrdinalIgnoreCase))
        {
            return "Devanagari";
        }

        return normalized.Equals("Latin", StringComparison.OrdinalIgnoreCase)
            ? "Latin"
            : value.Trim();
    }
}

/// <summary>
/// Detects a page's script and orientation with Tesseract's orientation-and-script mode (psm 0)
/// over the runtime's osd data.
/// </summary>
internal sealed class TesseractCliScriptDetector
{
    private readonly Func<CancellationToken, Task<TesseractCliRuntimeResolution>> resolveRuntime;
    private readonly ITesseractCliProcessRunner processRunner;

    public TesseractCliScriptDetector(
        Func<CancellationToken, Task<TesseractCliRuntimeResolution>> resolveRuntime,
        ITesseractCliProcessRunner processRunner)
    {
        this.resolveRuntime = resolveRuntime;
        this.processRunner = processRunner;
    }

    /// <summary>Returns the detection, or null when the runtime has no osd data or Tesseract finds too little text.</summary>
    public async Task<OcrScriptDetection?> DetectAsync(string imagePath, CancellationToken cancellationToken)
    {
        var runtime = await this.resolveRuntime(cancellationToken).ConfigureAwait(false);
        // Without osd data, Tesseract is not started at all.
        if (runtime.OrientationDataPath is null)
        {
            return null;
        }

        // The output base 'stdout' sends results to standard output, and the tessdata directory
        // and language come from the osd file path, so osd.traineddata in folder D gives D and
        // osd.
        var startInfo = new System.Diagnostics.ProcessStartInfo(runtime.ExecutablePath)
        {
            ArgumentList =
            {
                imagePath,
                "stdout",
                "--tessdata-dir",
                Path.GetDirectoryName(runtime.OrientationDataPath)!,
                "-l",
                Path.GetFileNameWithoutExtension(runtime.OrientationDataPath),
                "--psm",
                "0"
            }
        };
        // Limits OpenMP to a single thread for this child process.
        startInfo.Environment["OMP_THREAD_LIMIT"] = "1";
        var result = await this.processRunner.RunAsync(startInfo, cancellationToken).ConfigureAwait(false);
        // A nonzero exit code yields null without parsing.
        return result.ExitCode == 0
            ? TesseractOsdOutputParser.Parse(result.StandardOutput, result.StandardError)
            : null;
    }
}
