/*
 * Keeps the app settings in memory and stores them as indented JSON at one file path. A semaphore
 * lets only one load or save touch the file at a time. LoadAsync reads at most 1 MiB and falls
 * back to defaults when the file is missing, holds null or cannot be read, then normalizes
 * whatever it ends up with. SaveWithResultAsync writes to a uniquely named temporary file beside
 * the target, moves it over the target, and reports failure as a result value instead of throwing.
 * Reset saves normalized defaults through the same path.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace BraroFen.Services;

public sealed class JsonSettingsService(IAppLogger? logger = null, string? settingsFilePath = null) : ISettingsService, ISettingsPersistenceResultService
{
    /// <summary>
    /// 1024 * 1024 = 1,048,576 bytes, the most LoadAsync will read.
    /// </summary>
    private const long MaximumSettingsFileBytes = 1024L * 1024L;
    private readonly string settingsFilePath = string.IsNullOrWhiteSpace(settingsFilePath) ? AppStoragePaths.SettingsFilePath : settingsFilePath;
    private readonly IAppLogger logger = logger ?? NullAppLogger.Instance;
    private readonly SemaphoreSlim fileLock = new(1, 1);
    private static readonly JsonSerializerOptions SerializerOptions = new(JsonSerializerDefaults.General) { WriteIndented = true };
    /// <summary>
    /// Starts as defaults so callers have settings before the first load; every load, save and
    /// reset replaces it.
    /// </summary>
    public Models.AppSettings Current { get; private set; } = Models.AppSettings.CreateDefault();

    public async Task<Models.AppSettings> LoadAsync(CancellationToken cancellationToken = default)
    {
        await fileLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (!File.Exists(settingsFilePath))
            {
                Current = Models.AppSettings.CreateDefault();
                Current.Normalize();
                return Current;
            }

            try
            {
                byte[] bytes = await BoundedFileReader.ReadAllBytesAsync(
                    settingsFilePath,
                    MaximumSettingsFileBytes,
                    cancellationToken).ConfigureAwait(false);
                // A file holding only JSON null deserializes to null and is replaced by defaults.
                Current = JsonSerializer.Deserialize<Models.AppSettings>(bytes, SerializerOptions) ?? Models.AppSettings.CreateDefault();
                Current.Normalize();
                return Current;
            }
            catch (Exception exception) when (exception is JsonException or IOException or UnauthorizedAccessException or InvalidDataException)
            {
                // Load failures are logged with the file path and replaced by defaults, so startup
                // continues with working settings.
                await logger.WriteAsync(AppLogLevel.Warning, "Settings could not be loaded. Defaults were used.", exception, new Dictionary<string, string> { ["SettingsFile"] = settingsFilePath }, cancellationToken).ConfigureAwait(false);
                Current = Models.AppSettings.CreateDefault();
                Current.Normalize();
                return Current;
            }
        }
        finally
        {
            fileLock.Release();
        }
    }

    public async Task SaveAsync(Models.AppSettings settings, CancellationToken cancellationToken = default)
    {
        await SaveWithResultAsync(settings, cancellationToken).ConfigureAwait(false);
    }

    public async Task<SettingsPersistenceResult> SaveWithResultAsync(
        Models.AppSettings settings,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(settings);
        cancellationToken.ThrowIfCancellationRequested();
        // Normalizing and serializing happen before the lock is taken, so the lock is held only
        // for disk work.
        settings.Normalize();
        byte[] serializedSettings = JsonSerializer.SerializeToUtf8Bytes(settings, SerializerOptions);

        await fileLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        string? temporaryPath = null;
        SettingsPersistenceResult result = SettingsPersistenceResult.Success;
        try
        {
            try
            {
                string? directory = Path.GetDirectoryName(settingsFilePath);
                if (!string.IsNullOrWhiteSpace(directory)) Directory.CreateDirectory(directory);

                // A fresh GUID gives each save its own file, and CreateNew below fails rather than
                // reuse a file that already exists.
                temporaryPath = $"{settingsFilePath}.{Guid.NewGuid():N}.tmp";
                FileStream stream = new(
                    temporaryPath,
                    FileMode.CreateNew,
                    FileAccess.Write,
                    FileShare.None,
                    bufferSize: 16384,
                    options: FileOptions.WriteThrough | FileOptions.Asynchronous);
                await using (stream)
                {
                    await stream.WriteAsync(serializedSettings, cancellationToken).ConfigureAwait(false);
                    await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
                }

                // Cancelling after the write but before the move leaves the old settings file
                // untouched; the finally block removes the temporary file.
                cancellationToken.ThrowIfCancellationRequested();
                // The move replaces the target in one step, so a failure while writing never
                // leaves a half-written settings file.
                File.Move(temporaryPath, settingsFilePath, overwrite: true);
                // Cleared so the finally block does not delete the file that has just become the
                // settings file.
                temporaryPath = null;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or NotSupportedException or ArgumentException)
            {
                await logger.WriteAsync(AppLogLevel.Warning, "Settings could not be saved. The app will continue with in-memory settings.", exception, new Dictionary<string, string> { ["SettingsFile"] = settingsFilePath }, cancellationToken).ConfigureAwait(false);
                // The failure carries only the exception type name, for example "IOException".
                result = SettingsPersistenceResult.Failed(exception.GetType().Name);
            }
            // Even when writing failed, the new settings become Current and the app runs on them
            // in memory. Cancellation is not caught, so it skips this step.
            Current = settings;
            return result;
        }
        finally
        {
            DeleteTemporaryFile(temporaryPath);
            fileLock.Release();
        }
    }

    public async Task ResetAsync(CancellationToken cancellationToken = default)
    {
        await ResetWithResultAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task<SettingsPersistenceResult> ResetWithResultAsync(CancellationToken cancellationToken = default)
    {
        // Current is set before saving, so the defaults take effect in memory even if the save
        // fails.
        Current = Models.AppSettings.CreateDefault();
        Current.Normalize();
        return await SaveWithResultAsync(Current, cancellationToken).ConfigureAwait(false);
    }

    private static void DeleteTemporaryFile(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return;
        // Cleanup is best effort; a leftover temporary file does not fail the save.
        try { File.Delete(path); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}
