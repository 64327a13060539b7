/*
 * Checks for updates given the current version; the manifest URL has a default and the call is
 * cancellable.
 */
using BraroFen.Models;

namespace BraroFen.Services;

public interface IUpdateService
{
    Task<UpdateCheckResult> CheckForUpdatesAsync(
        string currentVersion,
        string manifestUrl = "https://updates.example/pdf-tools/latest.json",
        CancellationToken cancellationToken = default);
}
