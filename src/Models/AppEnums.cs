using System.Text.Json.Serialization;

namespace BraroFen.Models;

/// <summary>Outcome of checking one file during import.</summary>
public enum ImportFileState
{
    Valid = 0,
    Invalid = 1,
    Duplicate = 2
}

/// <summary>Lifecycle state of an item in the batch queue.</summary>
public enum BatchQueueItemState
{
    Queued = 0,
    Running = 1,
    Completed = 2,
    Succeeded = Completed,
    Failed = 3,
    Cancelled = 4
}

/// <summary>Lifecycle state of a background task record.</summary>
public enum BackgroundTaskState
{
    Running = 0,
    Completed = 1,
    Failed = 2,
    Cancelled = 3
}

/// <summary>A recently opened file remembered in the app settings.</summary>
public sealed record RecentFile(string Path, string DisplayName, DateTimeOffset LastOpenedUtc);

/// <summary>Whether a recent file still exists on disk.</summary>
public enum RecentFileState
{
    Available = 0,
    Missing = 1
}

/// <summary>Default handling of an output file that already exists (persisted as a number in settings).</summary>
public enum OverwriteBehavior
{
    AutoRename = 0
}

/// <summary>Application colour theme choice (persisted as a number in settings).</summary>
public enum ThemeMode
{
    System = 0,
    Light,
    Dark
}

/// <summary>What the app shows when it starts (persisted as a number in settings).</summary>
public enum StartupBehavior
{
    OpenDashboard = 0,
    OpenLastPage
}

/// <summary>Severity of an in-app notification.</summary>
public enum AppNotificationSeverity
{
}

/// <summary>Release information read from the update manifest JSON.</summary>
public sealed record UpdateManifest
{
    [JsonPropertyName("version")]
    public string? Version { get; init; }

    [JsonPropertyName("releaseDate")]
    public DateTimeOffset? ReleaseDate { get; init; }

    [JsonPropertyName("checksum")]
    public string? Checksum { get; init; }

    [JsonPropertyName("releaseNotesUrl")]
    public string? ReleaseNotesUrl { get; init; }

    [JsonIgnore]
    public string EffectiveVersion => string.IsNullOrWhiteSpace(Version) ? string.Empty : Version.Trim();

    [JsonIgnore]
    public string? EffectiveChecksum => string.IsNullOrWhiteSpace(Checksum) ? null : Checksum.Trim();

    [JsonIgnore]
    public string? EffectiveReleaseNotesUrl => string.IsNullOrWhiteSpace(ReleaseNotesUrl) ? null : ReleaseNotesUrl.Trim();
}

/// <summary>Result of an update check against the update manifest.</summary>
public sealed record UpdateCheckResult(bool IsSuccess, bool IsUpdateAvailable, UpdateManifest? Manifest);
