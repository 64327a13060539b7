/*
 * Keeps the pinned OCR language packs in a tessdata folder (AppStoragePaths.OcrTessdataFolder
 * unless given) and their install state in a JSON manifest beside it. A pack counts as installed
 * only while the manifest says so for the same pinned hash and its file is present with the pinned
 * size. Installing goes through OcrLanguagePackVerifiedDownloaderAdapter, which tries the pack's
 * two pinned sources in turn and moves a file into tessdata only after its size and SHA-256 match;
 * a failed first install is kept as Failed, while a failed reinstall leaves the installed file and
 * state as they were. A semaphore serialises every read-modify-write of the manifest.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Text.Json;
using BraroFen.Models;

namespace BraroFen.Services;

public sealed class OcrLanguagePackService : IOcrLanguagePackService
{
    /// <summary>
    /// Cap passed to BoundedFileReader when the manifest is read: 1024 × 1024 = 1,048,576 bytes.
    /// </summary>
    private const long MaximumManifestBytes = 1024L * 1024L;
    /// <summary>
    /// The same options serve both reading and writing, so the property names written by
    /// SaveStateAsync are the ones ReadManifestAsync expects.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new(JsonSerializerDefaults.General) { WriteIndented = true };
    private readonly IVerifiedAssetDownloader verifiedDownloader;
    private readonly IAppLogger logger;
    /// <summary>
    /// Only packs in this catalog can be found, listed or kept in the manifest; saved entries for
    /// other codes are ignored and dropped on the next save.
    /// </summary>
    private readonly OcrLanguageManifest catalog;
    private readonly string manifestPath;
    /// <summary>
    /// Staging sits beside the tessdata folder, not inside it: "/data/ocr/tessdata" gives
    /// "/data/ocr/downloads". For a root path GetDirectoryName is null and the folder goes under
    /// the tessdata path itself.
    /// </summary>
    private readonly string stagingDirectory;
    /// <summary>
    /// Not reentrant: GetLanguagePacksAsync and SaveStateAsync each take it, so neither may be
    /// called while it is held.
    /// </summary>
    private readonly SemaphoreSlim manifestLock = new(1, 1);
    /// <summary>
    /// Codes with an install in flight, matched case-insensitively; the byte value is unused.
    /// Resolve reports these as Installing and RemoveAsync refuses them.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> installingCodes = new(StringComparer.OrdinalIgnoreCase);

    public OcrLanguagePackService(
        IOcrLanguagePackDownloader? downloader = null,
        IAppLogger? logger = null,
        OcrLanguageManifest? catalog = null,
        string? tessdataDirectory = null,
        string? manifestPath = null)
    {
        this.verifiedDownloader = new OcrLanguagePackVerifiedDownloaderAdapter(downloader ?? new HttpOcrLanguagePackDownloader());
        this.logger = logger ?? NullAppLogger.Instance;
        this.catalog = catalog ?? OcrLanguageCatalog.Pinned;
        // A null, empty or whitespace argument falls back to the shared app storage path, for the
        // manifest as well.
        this.TessdataDirectory = string.IsNullOrWhiteSpace(tessdataDirectory) ? AppStoragePaths.OcrTessdataFolder : tessdataDirectory;
        this.manifestPath = string.IsNullOrWhiteSpace(manifestPath) ? AppStoragePaths.OcrLanguageManifestPath : manifestPath;
        this.stagingDirectory = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(this.TessdataDirectory)) ?? this.TessdataDirectory, "downloads");
    }

    public event EventHandler? LanguagePacksChanged;

    public string TessdataDirectory { get; }

    public async Task<IReadOnlyList<OcrLanguagePack>> GetLanguagePacksAsync(CancellationToken cancellationToken = default)
    {
        await this.manifestLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var saved = await this.ReadManifestAsync(cancellationToken).ConfigureAwait(false);
            return this.catalog.Languages.Select(pack => this.Resolve(pack, saved)).ToArray();
        }
        finally
        {
            this.manifestLock.Release();
        }
    }

    public async Task<OcrLanguagePack> InstallAsync(
        string languageCode,
        IProgress<ProgressInfo>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // An unknown or null code throws ArgumentException before any state changes; from here on
        // the catalog's spelling of the code is used.
        var pack = this.FindPack(languageCode);
        var code = pack.TrainedDataCode;
        // Checked before the code joins installingCodes, because Resolve reports every code in
        // that set as Installing.
        var wasInstalled = (await this.GetLanguagePacksAsync(cancellationToken).ConfigureAwait(false))
            .Any(candidate => candidate.TrainedDataCode == code && candidate.IsInstalled);
        // TryAdd is atomic, so a second install of the same code throws here. It throws before the
        // try, so it leaves the first caller's entry in place.
        if (!this.installingCodes.TryAdd(code, 0))
            throw new InvalidOperationException("The OCR language pack is already being installed.");
        // Listeners that list the packs again now see this one as Installing.
        this.RaiseLanguagePacksChanged();
        try
        {
            var destinationPath = this.GetInstalledPath(pack);
            // A malformed source URL throws inside the try, so a first install then ends as Failed
            // like any other download error.
            var request = new VerifiedAssetDownloadRequest(
                "ocr-" + code,
                pack.EffectiveSourceUrls.Select(url => new Uri(url)).ToArray(),
                this.stagingDirectory,
                destinationPath,
                pack.ExpectedSize,
                pack.ExpectedSize,
                pack.Sha256);
            await this.verifiedDownloader.DownloadAsync(request, progress, cancellationToken).ConfigureAwait(false);
            var installed = pack.WithLocalState(destinationPath, this.catalog.PinnedReference, OcrLanguageInstallState.Installed);
            // No token is passed: once the verified file is in tessdata, the manifest write runs
            // even if cancellation comes late.
            await this.SaveStateAsync(installed).ConfigureAwait(false);
            return installed;
        }
        catch (OperationCanceledException)
        {
            // Cancellation skips logging and saves no Failed state, so the pack keeps whatever
            // state the manifest held before.
            throw;
        }
        catch (Exception exception)
        {
            await this.logger.WriteAsync(
                AppLogLevel.Warning,
                "An OCR language pack could not be installed.",
                exception,
                new Dictionary<string, string>(StringComparer.Ordinal) { ["LanguageCode"] = code }).ConfigureAwait(false);
            // Only a first install is marked Failed, with empty path and version; a failed
            // reinstall keeps the Installed entry written earlier.
            if (!wasInstalled)
                await this.SaveStateAsync(pack.WithLocalState(string.Empty, string.Empty, OcrLanguageInstallState.Failed)).ConfigureAwait(false);
            throw;
        }
        finally
        {
            // Runs after success, failure and cancellation alike, so the Installing state never
            // outlives the call.
            this.installingCodes.TryRemove(code, out _);
            this.RaiseLanguagePacksChanged();
        }
    }

    public async Task<OcrLanguagePack> RemoveAsync(string languageCode, CancellationToken cancellationToken = default)
    {
        var pack = this.FindPack(languageCode);
        if (this.installingCodes.ContainsKey(pack.TrainedDataCode))
            throw new InvalidOperationException("The OCR language pack is being installed.");
        cancellationToken.ThrowIfCancellationRequested();
        var installedPath = this.GetInstalledPath(pack);
        // The file goes before the manifest is rewritten; a missing file is not an error, so
        // removing a pack that is not installed still succeeds.
        if (File.Exists(installedPath))
            File.Delete(installedPath);
        // The catalog entry replaces the saved one, so the manifest no longer records this pack as
        // Installed or Failed.
        await this.SaveStateAsync(pack).ConfigureAwait(false);
        this.RaiseLanguagePacksChanged();
        return pack;
    }

    private OcrLanguagePack FindPack(string languageCode)
    {
        // Surrounding spaces and letter case are ignored: " DEU " finds the pack with code "deu".
        return this.catalog.Languages.FirstOrDefault(pack =>
                string.Equals(pack.TrainedDataCode, languageCode?.Trim(), StringComparison.OrdinalIgnoreCase))
            ?? throw new ArgumentException("The OCR language is not in the pinned catalog.", nameof(languageCode));
    }

    /// <summary>
    /// Each pack has one fixed file name in tessdata, e.g. code "deu" maps to "deu.traineddata".
    /// </summary>
    private string GetInstalledPath(OcrLanguagePack pack) =>
        Path.Combine(this.TessdataDirectory, pack.TrainedDataCode + ".traineddata");

    private OcrLanguagePack Resolve(OcrLanguagePack pack, IReadOnlyDictionary<string, OcrLanguagePack> saved)
    {
        var installedPath = this.GetInstalledPath(pack);
        var state = OcrLanguageInstallState.NotInstalled;
        var version = string.Empty;
        if (saved.TryGetValue(pack.TrainedDataCode, out var entry))
        {
            // A saved Installed entry counts only if its hash still equals the pinned one and the
            // file has exactly the pinned size; after a catalog hash change, or with a truncated
            // file, the pack reads as NotInstalled.
            if (entry.InstallState == OcrLanguageInstallState.Installed
                && string.Equals(entry.Sha256, pack.Sha256, StringComparison.OrdinalIgnoreCase)
                && new FileInfo(installedPath) is { Exists: true } file
                && file.Length == pack.ExpectedSize)
            {
                state = OcrLanguageInstallState.Installed;
                version = entry.InstalledVersionOrCommit;
            }
            else if (entry.InstallState == OcrLanguageInstallState.Failed)
            {
                state = OcrLanguageInstallState.Failed;
            }
        }

        // An install in flight overrides any saved state.
        if (this.installingCodes.ContainsKey(pack.TrainedDataCode))
            state = OcrLanguageInstallState.Installing;
        return pack.WithLocalState(
            state == OcrLanguageInstallState.Installed ? installedPath : string.Empty,
            version,
            state);
    }

    private async Task<Dictionary<string, OcrLanguagePack>> ReadManifestAsync(CancellationToken cancellationToken)
    {
        // Keys match case-insensitively; when two saved entries share a code, the later one wins.
        var saved = new Dictionary<string, OcrLanguagePack>(StringComparer.OrdinalIgnoreCase);
        if (!File.Exists(this.manifestPath))
            return saved;
        try
        {
            var bytes = await BoundedFileReader.ReadAllBytesAsync(this.manifestPath, MaximumManifestBytes, cancellationToken).ConfigureAwait(false);
            // A manifest holding JSON null deserializes to null and falls through to an empty
            // list.
            var manifest = JsonSerializer.Deserialize<OcrLanguageManifest>(bytes, SerializerOptions);
            foreach (var pack in manifest?.Languages ?? [])
            {
                if (!string.IsNullOrWhiteSpace(pack?.TrainedDataCode))
                    saved[pack.TrainedDataCode] = pack;
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException or JsonException)
        {
            // An unreadable manifest is logged and treated as empty rather than failing the
            // listing.
            await this.logger.WriteAsync(AppLogLevel.Warning, "The OCR language manifest could not be read; all packs are listed as not installed.", exception, cancellationToken: cancellationToken).ConfigureAwait(false);
        }

        return saved;
    }

    private async Task SaveStateAsync(OcrLanguagePack pack)
    {
        await this.manifestLock.WaitAsync().ConfigureAwait(false);
        try
        {
            // Re-read under the lock so that concurrent saves for different codes do not drop each
            // other's entries.
            var saved = await this.ReadManifestAsync(CancellationToken.None).ConfigureAwait(false);
            saved[pack.TrainedDataCode] = pack;
            // Entries are written in catalog order, and codes missing from the catalog are left
            // out.
            var manifest = new OcrLanguageManifest(
                this.catalog.ModelSet,
                this.catalog.PinnedReference,
                this.catalog.Languages
                    .Select(candidate => saved.GetValueOrDefault(candidate.TrainedDataCode))
                    .OfType<OcrLanguagePack>()
                    .ToArray());
            var directory = Path.GetDirectoryName(this.manifestPath);
            if (!string.IsNullOrWhiteSpace(directory)) Directory.CreateDirectory(directory);
            // Writing to a uniquely named temporary file and then moving it over the manifest
            // means a reader never sees a half-written file.
            var temporaryPath = $"{this.manifestPath}.{Guid.NewGuid():N}.tmp";
            try
            {
                await File.WriteAllBytesAsync(temporaryPath, JsonSerializer.SerializeToUtf8Bytes(manifest, SerializerOptions)).ConfigureAwait(false);
                File.Move(temporaryPath, this.manifestPath, overwrite: true);
            }
            finally
            {
                // After a successful move the temporary file is already gone; after a failure this
                // removes the partial file.
                TemporaryOutputFile.DeleteQuietly(temporaryPath);
            }
        }
        finally
        {
            this.manifestLock.Release();
        }
    }

    /// <summary>
    /// Handlers run synchronously on the calling thread, inside InstallAsync's finally or after
    /// RemoveAsync's save.
    /// </summary>
    private void RaiseLanguagePacksChanged() => this.LanguagePacksChanged?.Invoke(this, EventArgs.Empty);
}
