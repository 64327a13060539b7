/*
 * Holds the current application settings as a read-only property and loads, saves or resets
 * settings asynchronously, with LoadAsync returning the settings it loads.
 */
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using BraroFen.Models;

namespace BraroFen.Services;

public interface ISettingsService
{
    AppSettings Current { get; }

    Task<AppSettings> LoadAsync(CancellationToken cancellationToken = default);

    Task SaveAsync(AppSettings settings, CancellationToken cancellationToken = default);

    Task ResetAsync(CancellationToken cancellationToken = default);
}
