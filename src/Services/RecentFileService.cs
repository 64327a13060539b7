/*
 * Keeps an in-settings list of recently opened files, newest first and capped at 20 entries. Every
 * read and change of the settings list happens under one lock. A save is started inside the lock
 * but awaited outside it, because an await cannot appear inside a lock.
 */
using BraroFen.Models;

namespace BraroFen.Services;

public sealed class RecentFileService : IRecentFileService
{
    private const int MaxRecentFiles = 20;
    private readonly ISettingsService settingsService;
    private readonly object syncRoot = new();

    public RecentFileService(ISettingsService settingsService)
    {
        this.settingsService = settingsService;
    }

    public IReadOnlyList<RecentFile> GetRecentFiles()
    {
        RecentFile[] current;

        lock (syncRoot)
        {
            current = settingsService.Current.RecentFiles.ToArray();
        }

        // Filtering happens after the snapshot is taken. Files missing from disk are hidden from
        // the result but stay in the stored list.
        return current
            .Where(static file => !string.IsNullOrWhiteSpace(file.Path) && File.Exists(file.Path))
            .OrderByDescending(static file => file.LastOpenedUtc)
            .ToArray();
    }

    public async Task AddRecentFilesAsync(
        IEnumerable<ImportedFileItem> importedFiles,
        CancellationToken cancellationToken = default)
    {
        var filesToRemember = importedFiles
            .Where(static file => file.IsValid)
            .Where(static file => !string.IsNullOrWhiteSpace(file.Path))
            .ToArray();

        // When nothing valid is imported, the settings are neither changed nor saved.
        if (filesToRemember.Length == 0)
        {
            return;
        }

        Task saveTask;

        lock (syncRoot)
        {
            var openedUtc = DateTimeOffset.UtcNow;
            // Existing entries are de-duplicated ignoring case, and the first entry for each path
            // wins.
            var byPath = settingsService.Current.RecentFiles
                .Where(static file => file is not null && !string.IsNullOrWhiteSpace(file.Path))
                .GroupBy(static file => file.Path, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(static group => group.Key, static group => group.First(), StringComparer.OrdinalIgnoreCase);

            foreach (var file in filesToRemember)
            {
                // Every file in this batch shares one timestamp and replaces any stored entry with
                // the same path.
                byPath[file.Path] = new RecentFile(file.Path, file.DisplayName, openedUtc);
            }

            // Trims to the newest 20. For example, 18 stored entries plus 5 new distinct paths
            // make 23, and the 3 oldest are dropped.
            settingsService.Current.RecentFiles = byPath.Values
                .OrderByDescending(static file => file.LastOpenedUtc)
                .Take(MaxRecentFiles)
                .ToList();

            // The save starts while the list is locked, so it captures this exact state. It is
            // awaited after the lock is released.
            saveTask = settingsService.SaveAsync(settingsService.Current, cancellationToken);
        }

        await saveTask.ConfigureAwait(false);
    }

    public async Task ClearAsync(CancellationToken cancellationToken = default)
    {
        Task saveTask;

        lock (syncRoot)
        {
            // The stored list is emptied in place, then saved.
            settingsService.Current.RecentFiles.Clear();
            saveTask = settingsService.SaveAsync(settingsService.Current, cancellationToken);
        }

        await saveTask.ConfigureAwait(false);
    }
}
