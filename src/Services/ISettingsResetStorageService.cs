/*
 * Clears application storage synchronously and reports the outcome in a result.
 */
namespace BraroFen.Services;

public interface ISettingsResetStorageService
{
    SettingsResetStorageResult ClearApplicationStorage();
}
