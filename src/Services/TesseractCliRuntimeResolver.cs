/*
 * Finds and checks a bundled Tesseract command-line runtime. ResolveAsync finds the executable and
 * runs it with --version. It takes the version from that output and keeps only companion data
 * files that lie inside the runtime folder and match their pinned length and SHA-256. A missing
 * executable or a failed start throws TesseractCliRuntimeValidationException. A missing or
 * mismatched companion file is left out of the result, and missing orientation data becomes null.
 */
using System.Buffers;
using System.Security.Cryptography;

namespace BraroFen.Services;

/// <summary>
/// CompanionDataPaths holds, by Code and ignoring case, only the companion files that passed the
/// checks.
/// </summary>
internal sealed record TesseractCliRuntimeResolution(
    string RuntimeDirectory,
    string ExecutablePath,
    string? Version,
    string? OrientationDataPath,
    IReadOnlyDictionary<string, string> CompanionDataPaths);

internal sealed record TesseractCliCompanionDataExpectation(
    string Code,
    string Commit,
    string RelativePath,
    long Length,
    string Sha256);

/// <summary>The Tesseract runtime or the data a session needs is missing, damaged or cannot run.</summary>
internal sealed class TesseractCliRuntimeValidationException : Exception
{
    public TesseractCliRuntimeValidationException(string message)
        : base(message)
    {
    }

    public TesseractCliRuntimeValidationException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}

/// <summary>
/// Finds the Tesseract command-line runtime in a runtime folder: the executable, the version it
/// reports, the orientation-and-script data in its tessdata folder, and the companion data files
/// whose length and SHA-256 match their pinned expectations.
/// </summary>
internal static class TesseractCliRuntimeResolver
{
    /// <summary>
    /// Tried in order; the first one that exists is used.
    /// </summary>
    private static readonly string[] ExecutableNames = ["tesseract.exe", "tesseract"];

    /// <summary>The runtime folder shipped beside the program.</summary>
    public static string DefaultRuntimeDirectory => Path.Combine(AppContext.BaseDirectory, "tesseract");

    public static async Task<TesseractCliRuntimeResolution> ResolveAsync(
        string runtimeDirectory,
        IReadOnlyList<TesseractCliCompanionDataExpectation> companionData,
        ITesseractCliProcessRunner processRunner,
        CancellationToken cancellationToken)
    {
        // Normalised first, so the prefix test on each companion path compares like with like.
        var directory = Path.GetFullPath(runtimeDirectory);
        var executablePath = ExecutableNames
            .Select(name => Path.Combine(directory, name))
            .FirstOrDefault(File.Exists)
            ?? throw new TesseractCliRuntimeValidationException("The Tesseract runtime was not found in " + directory + ".");

        var versionStart = new System.Diagnostics.ProcessStartInfo(executablePath) { ArgumentList = { "--version" } };
        var versionRun = await processRunner.RunAsync(versionStart, cancellationToken).ConfigureAwait(false);
        // Any nonzero exit stops resolution. The output is used only for the version text.
        if (versionRun.ExitCode != 0)
        {
            throw new TesseractCliRuntimeValidationException(
                "The Tesseract runtime did not start (exit code " + versionRun.ExitCode + ").");
        }

        // Only checked for existence, never hashed.
        var orientationDataPath = Path.Combine(directory, "tessdata", "osd.traineddata");
        var companionDataPaths = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var expectation in companionData)
        {
            var path = Path.GetFullPath(Path.Combine(directory, expectation.RelativePath));
            // The added separator keeps a sibling folder such as "tesseract2" from passing as
            // inside "tesseract". Relative paths that climb out with ".." are skipped without
            // error.
            if (path.StartsWith(directory + Path.DirectorySeparatorChar, StringComparison.Ordinal)
                && await MatchesAsync(path, expectation, cancellationToken).ConfigureAwait(false))
            {
                // A later expectation with the same Code, ignoring case, replaces an earlier one.
                companionDataPaths[expectation.Code] = path;
            }
        }

        return new TesseractCliRuntimeResolution(
            directory,
            executablePath,
            ParseVersion(versionRun.StandardOutput + "\n" + versionRun.StandardError),
            File.Exists(orientationDataPath) ? orientationDataPath : null,
            companionDataPaths);
    }

    /// <summary>Reads the version from the first "tesseract x.y.z" line of --version output.</summary>
    internal static string? ParseVersion(string output)
    {
        foreach (var line in output.Split('\n', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
        {
            var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length >= 2 && parts[0].Equals("tesseract", StringComparison.OrdinalIgnoreCase))
            {
                // For example, "tesseract v5.3.0" gives "5.3.0". Only the first matching line
                // counts.
                return parts[1].TrimStart('v', 'V');
            }
        }

        return null;
    }

    private static async Task<bool> MatchesAsync(
        string path,
        TesseractCliCompanionDataExpectation expectation,
        CancellationToken cancellationToken)
    {
        var file = new FileInfo(path);
        // Checking the length first avoids hashing a file that cannot match.
        if (!file.Exists || file.Length != expectation.Length)
        {
            return false;
        }

        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = ArrayPool<byte>.Shared.Rent(81920);
        try
        {
            // A buffer size of 1 turns off FileStream's own buffering, since the pooled buffer
            // does the work.
            await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1, useAsync: true);
            int read;
            while ((read = await stream.ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken).ConfigureAwait(false)) > 0)
            {
                hash.AppendData(buffer, 0, read);
            }
        }
        finally
        {
            // The rented buffer goes back to the pool even when a read fails or is cancelled.
            ArrayPool<byte>.Shared.Return(buffer);
        }

        // The upper-case hex digest is compared to the expected hash ignoring case.
        return Convert.ToHexString(hash.GetHashAndReset()).Equals(expectation.Sha256, StringComparison.OrdinalIgnoreCase);
    }
}
