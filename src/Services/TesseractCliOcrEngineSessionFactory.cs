/*
 * Builds OCR sessions that each run a Tesseract executable as a child process. The factory
 * resolves and validates the runtime folder once, on the first open or script-detection request
 * and under a lock, then shares that resolution with the script detector and with every session it
 * opens. OpenAsync checks that the language data file exists before returning a session. The
 * vertical companion path instead uses a data file the resolver has verified and tags its results
 * with the vertical profile id. Each recognition runs one process, reads and parses its output
 * files, and deletes them whatever the outcome.
 */
using System.Diagnostics;
using System.Globalization;
using BraroFen.Models;

namespace BraroFen.Services;

/// <summary>
/// Opens OCR engine sessions that run the Tesseract command-line program of a runtime folder
/// (by default the runtime shipped beside the program). Each recognition writes Tesseract's
/// txt, tsv and hOCR output to temporary files and hands them to TesseractCliOutputParser.
/// </summary>
public sealed class TesseractCliOcrEngineSessionFactory : IOcrEngineSessionFactory, IOcrVerticalCompanionSessionFactory
{
    /// <summary>Pinned companion data expected in the shipped runtime folder; none is pinned yet.</summary>
    internal static IReadOnlyList<TesseractCliCompanionDataExpectation> BundledCompanionData { get; } = [];

    private readonly string runtimeDirectory;
    private readonly ITesseractCliProcessRunner processRunner;
    private readonly IReadOnlyList<TesseractCliCompanionDataExpectation> companionData;
    /// <summary>
    /// Lets only one caller at a time run the first resolution, so concurrent opens trigger a
    /// single resolve. It is released in the finally of ResolveRuntimeAsync.
    /// </summary>
    private readonly SemaphoreSlim resolutionLock = new(1, 1);
    /// <summary>
    /// Stays null until a resolve succeeds. A resolve that throws or is cancelled leaves it null,
    /// so the next call tries again.
    /// </summary>
    private TesseractCliRuntimeResolution? resolution;

    /// <summary>Creates a factory over the Tesseract runtime in the given folder.</summary>
    public TesseractCliOcrEngineSessionFactory(string runtimeDirectory)
        : this(runtimeDirectory, null, null)
    {
    }

    /// <summary>
    /// A null runner falls back to the shared process runner and a null list to
    /// BundledCompanionData, which is empty. This lets the runner and the expected companion data
    /// be swapped out.
    /// </summary>
    internal TesseractCliOcrEngineSessionFactory(
        string runtimeDirectory,
        ITesseractCliProcessRunner? processRunner,
        IReadOnlyList<TesseractCliCompanionDataExpectation>? companionData)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(runtimeDirectory);
        this.runtimeDirectory = runtimeDirectory;
        this.processRunner = processRunner ?? TesseractCliProcessRunner.Instance;
        this.companionData = companionData ?? BundledCompanionData;
        // The detector gets the resolving method itself rather than a resolved runtime.
        // Constructing the factory therefore starts no process, and the detector shares the
        // factory's one-time cached resolution.
        this.ScriptDetector = new TesseractCliScriptDetector(this.ResolveRuntimeAsync, this.processRunner);
    }

    internal TesseractCliScriptDetector ScriptDetector { get; }

    /// <summary>
    /// Creates the factory over the shipped runtime folder, or a factory whose sessions report the
    /// missing runtime when the folder is not there.
    /// </summary>
    public static IOcrEngineSessionFactory CreateDefault()
    {
        // Only the folder's existence is checked here; its contents are validated on the first
        // resolve.
        var directory = TesseractCliRuntimeResolver.DefaultRuntimeDirectory;
        return Directory.Exists(directory)
            ? new TesseractCliOcrEngineSessionFactory(directory)
            : new UnavailableOcrEngineSessionFactory("The Tesseract runtime folder is missing: " + directory);
    }

    public async Task<IOcrEngineSession> OpenAsync(
        string tessdataDirectory,
        string languageCode,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(tessdataDirectory);
        ArgumentException.ThrowIfNullOrWhiteSpace(languageCode);
        // Resolving first means a broken runtime is reported before missing language data.
        var runtime = await this.ResolveRuntimeAsync(cancellationToken).ConfigureAwait(false);
        // With tessdataDirectory "data" and languageCode " eng ", this checks
        // data/eng.traineddata. The same trimmed code is later passed to -l.
        var dataPath = Path.Combine(tessdataDirectory, languageCode.Trim() + ".traineddata");
        if (!File.Exists(dataPath))
        {
            throw new TesseractCliRuntimeValidationException("The OCR language data is not installed: " + dataPath);
        }

        return new Session(runtime, this.processRunner, tessdataDirectory, languageCode.Trim(), null);
    }

    /// <summary>
    /// The companion code must be a key in the resolver's verified path map. A path x/y.traineddata
    /// becomes tessdata folder x and language y, and the session stamps the vertical profile id on
    /// its results.
    /// </summary>
    async Task<IOcrEngineSession> IOcrVerticalCompanionSessionFactory.OpenVerticalCompanionAsync(
        string companionLanguageCode,
        CancellationToken cancellationToken)
    {
        var runtime = await this.ResolveRuntimeAsync(cancellationToken).ConfigureAwait(false);
        if (!runtime.CompanionDataPaths.TryGetValue(companionLanguageCode, out var dataPath))
        {
            throw new TesseractCliRuntimeValidationException(
                "The Tesseract runtime has no verified companion data for " + companionLanguageCode + ".");
        }

        return new Session(
            runtime,
            this.processRunner,
            Path.GetDirectoryName(dataPath)!,
            Path.GetFileNameWithoutExtension(dataPath),
            TesseractOcrService.VerticalProfileId);
    }

    /// <summary>
    /// Uses double-checked caching. The fast path reads the field without the lock, and after the
    /// lock is taken ??= checks again, so a caller that waited reuses the result instead of
    /// resolving a second time. If WaitAsync is cancelled it throws before the try, so Release
    /// never runs without a held lock.
    /// </summary>
    private async Task<TesseractCliRuntimeResolution> ResolveRuntimeAsync(CancellationToken cancellationToken)
    {
        if (this.resolution is { } resolved)
        {
            return resolved;
        }

        await this.resolutionLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return this.resolution ??= await TesseractCliRuntimeResolver.ResolveAsync(
                    this.runtimeDirectory,
                    this.companionData,
                    this.processRunner,
                    cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            this.resolutionLock.Release();
        }
    }

    /// <summary>
    /// Holds only immutable settings and no process or open file between calls. Every RunAsync call
    /// builds its own temporary output base.
    /// </summary>
    private sealed class Session : IOcrLanguageProbeSession
    {
        private readonly TesseractCliRuntimeResolution runtime;
        private readonly ITesseractCliProcessRunner processRunner;
        private readonly string tessdataDirectory;
        private readonly string languageCode;
        private readonly string? profileId;

        public Session(
            TesseractCliRuntimeResolution runtime,
            ITesseractCliProcessRunner processRunner,
            string tessdataDirectory,
            string languageCode,
            string? profileId)
        {
            this.runtime = runtime;
            this.processRunner = processRunner;
            this.tessdataDirectory = tessdataDirectory;
            this.languageCode = languageCode;
            this.profileId = profileId;
        }

        public Task<OcrRecognitionResult> RecognizeAsync(string imagePath, CancellationToken cancellationToken = default) =>
            this.RunAsync(imagePath, OcrRecognitionOptions.Default, includeHocr: true, cancellationToken);

        public Task<OcrRecognitionResult> RecognizeAsync(
            string imagePath,
            OcrRecognitionOptions options,
            CancellationToken cancellationToken = default) =>
            this.RunAsync(imagePath, options, includeHocr: true, cancellationToken);

        /// <summary>Language probes skip the hOCR baselines: text and word confidences are what they measure.</summary>
        public Task<OcrRecognitionResult> RecognizeLanguageProbeAsync(
            string imagePath,
            OcrRecognitionOptions options,
            CancellationToken cancellationToken = default) =>
            this.RunAsync(imagePath, options, includeHocr: false, cancellationToken);

        /// <summary>
        /// There is nothing to release, because every call cleans up its own files in RunAsync.
        /// </summary>
        public ValueTask DisposeAsync() => ValueTask.CompletedTask;

        private async Task<OcrRecognitionResult> RunAsync(
            string imagePath,
            OcrRecognitionOptions options,
            bool includeHocr,
            CancellationToken cancellationToken)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(imagePath);
            ArgumentNullException.ThrowIfNull(options);
            // Takes a fresh temporary .txt path and strips the extension. Tesseract appends .txt,
            // .tsv and .hocr to this base itself, and the reads and deletes below rely on those
            // three names.
            var outputBase = Path.ChangeExtension(TemporaryOutputFile.CreateImagePath("ocr-tesseract", ".txt"), null);
            // ArgumentList passes each argument separately, so paths containing spaces need no
            // quoting. --psm is the enum's integer value. --dpi is clamped, so an EffectiveDpi of
            // 50 is sent as 70 and 3000 as 1200.
            var startInfo = new ProcessStartInfo(this.runtime.ExecutablePath)
            {
                ArgumentList =
                {
                    imagePath,
                    outputBase,
                    "--tessdata-dir",
                    this.tessdataDirectory,
                    "-l",
                    this.languageCode,
                    "--oem",
                    "1",
                    "--psm",
                    ((int)options.SegmentationMode).ToString(CultureInfo.InvariantCulture),
                    "--dpi",
                    Math.Clamp(options.EffectiveDpi, 70, 1200).ToString(CultureInfo.InvariantCulture),
                    "-c",
                    "tessedit_create_txt=1",
                    "-c",
                    "tessedit_create_tsv=1",
                    "-c",
                    "tessedit_create_hocr=" + (includeHocr ? "1" : "0")
                }
            };
            // Limits OpenMP inside each Tesseract process to a single thread.
            startInfo.Environment["OMP_THREAD_LIMIT"] = "1";
            try
            {
                var result = await this.processRunner.RunAsync(startInfo, cancellationToken).ConfigureAwait(false);
                // A nonzero exit becomes an InvalidDataException carrying the trimmed standard
                // error. The finally block still runs its deletes.
                if (result.ExitCode != 0)
                {
                    throw new InvalidDataException(
                        "Tesseract exited with code " + result.ExitCode.ToString(CultureInfo.InvariantCulture)
                        + ": " + result.StandardError.Trim());
                }

                // Each expected file is read in turn, and the first missing one throws. When hOCR
                // is not requested it is neither read nor passed to the parser.
                var text = await ReadOutputAsync(outputBase + ".txt", cancellationToken).ConfigureAwait(false);
                var tsv = await ReadOutputAsync(outputBase + ".tsv", cancellationToken).ConfigureAwait(false);
                var hocr = includeHocr
                    ? await ReadOutputAsync(outputBase + ".hocr", cancellationToken).ConfigureAwait(false)
                    : null;
                var recognition = TesseractCliOutputParser.Parse(
                    text,
                    tsv,
                    this.runtime.Version ?? string.Empty,
                    options,
                    hocr,
                    this.languageCode);
                // Only vertical companion sessions carry a profile id. Other results are returned
                // exactly as the parser built them.
                return this.profileId is null ? recognition : recognition with { ProfileId = this.profileId };
            }
            finally
            {
                // A delete is attempted for all three names even when hOCR was off or the run
                // failed before writing anything.
                TemporaryOutputFile.DeleteQuietly(outputBase + ".txt");
                TemporaryOutputFile.DeleteQuietly(outputBase + ".tsv");
                TemporaryOutputFile.DeleteQuietly(outputBase + ".hocr");
            }
        }

        /// <summary>
        /// Checking existence first gives an error that names the missing output, instead of a bare
        /// file-not-found failure from the read.
        /// </summary>
        private static async Task<string> ReadOutputAsync(string path, CancellationToken cancellationToken)
        {
            if (!File.Exists(path))
            {
                throw new InvalidDataException("Tesseract did not write its output file " + Path.GetFileName(path) + ".");
            }

            return await File.ReadAllTextAsync(path, cancellationToken).ConfigureAwait(false);
        }
    }
}
