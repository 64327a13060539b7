/*
 * Saves or resets application settings and reports the outcome as a SettingsPersistenceResult
 * instead of returning nothing.
 */
using BraroFen.Models;

namespace BraroFen.Services;

public interface ISettingsPersistenceResultService
{
    Task<SettingsPersistenceResult> SaveWithResultAsync(AppSettings settings, CancellationToken cancellationToken = default);

    Task<SettingsPersistenceResult> ResetWithResultAsync(CancellationToken cancellationToken = default);
}
