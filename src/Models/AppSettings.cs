/*
 * Holds the user's persisted preferences and prompt counters, with defaults set by property
 * initializers and a Normalize pass that repairs values in place. Normalize clamps numeric limits
 * to the constants declared below and resets undefined enums and unusable window placement. It
 * forces privacy-related flags and, when the shared engagement fields are unset, migrates the
 * older donation and store-review prompt fields into them. It also cleans the recent-file,
 * pinned-tool and window-size collections. HasUsableWindowPlacement and the two IsFinite overloads
 * supply its window checks.
 */
using System.Globalization;

namespace BraroFen.Models;

public sealed class AppSettings
{
    public const int MinimumParallelTaskLimit = 1;
    public const int MaximumParallelTaskLimit = 8;
    public const int MinimumThumbnailCacheLimitMb = 16;
    public const int MaximumThumbnailCacheLimitMb = 512;
    public const int MinimumManyOutputsWarningThreshold = 10;
    public const int MaximumManyOutputsWarningThreshold = 500;
    public const string DefaultNamingPattern = "{name} - Taldetix";
    public const double DefaultWindowWidth = 1180;
    public const double DefaultWindowHeight = 760;
    public const double MinimumWindowWidth = 900;
    public const double MinimumWindowHeight = 600;
    /// <summary>
    /// Upper bound for the main window size and for each WindowSizes entry; out-of-range main sizes
    /// clear the placement, while out-of-range entries are dropped.
    /// </summary>
    private const double MaximumStoredWindowDimension = 10000;
    /// <summary>
    /// Two-letter codes accepted by DetectSystemLanguageCode and Normalize; both match
    /// case-insensitively.
    /// </summary>
    private static readonly string[] SupportedUiLanguageCodes = { "en", "tr", "de", "es", "fr", "it", "pt", "ru", "ar", "he", "hi", "id", "ja", "ko", "vi", "zh" };

    /// <summary>
    /// The initializer queries the current UI culture on every construction, including
    /// CreateDefault, until a later assignment replaces it.
    /// </summary>
    public string UiLanguageCode { get; set; } = DetectSystemLanguageCode();
    public ThemeMode Theme { get; set; } = ThemeMode.System;
    public string LastNavigationKey { get; set; } = "dashboard";
    /// <summary>
    /// Left at the enum's default value; Normalize substitutes OpenDashboard only when the stored
    /// value is not a defined member.
    /// </summary>
    public StartupBehavior StartupBehavior { get; set; }
    public string WindowState { get; set; } = "Normal";
    public double? WindowWidth { get; set; }
    public double? WindowHeight { get; set; }
    public double? WindowLeft { get; set; }
    public double? WindowTop { get; set; }
    public Dictionary<string, PersistedWindowSize> WindowSizes { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public bool PreserveOriginalFilesByDefault { get; set; } = true;
    public string DefaultOutputNamingPattern { get; set; } = DefaultNamingPattern;
    public bool ConfirmManyOutputs { get; set; } = true;
    public bool ConfirmDuplicateImports { get; set; } = true;
    public int ManyOutputsWarningThreshold { get; set; } = 25;
    public int ParallelTaskLimit { get; set; } = 2;
    public int ThumbnailCacheLimitMb { get; set; } = 32;
    public bool EnableUpdateChecks { get; set; } = true;
    public bool EnableTelemetry { get; set; }
    public bool EnableAutomaticCrashUpload { get; set; }
    public string DefaultOutputFolder { get; set; }
    public bool OpenOutputFolderAfterCompletion { get; set; }
    public OverwriteBehavior DefaultOverwriteBehavior { get; set; }
    public DateTimeOffset? LastUpdateCheckUtc { get; set; }
    public int DonationPromptCompletedOperationsThisMonth { get; set; }
    public string DonationPromptMonthKey { get; set; } = string.Empty;
    public DateTimeOffset? DonationPromptWindowStartedAtUtc { get; set; }
    public int DonationPromptCompletedOperationsInWindow { get; set; }
    public DateTimeOffset? DonationPromptLastShownAtUtc { get; set; }
    public DateTimeOffset? StoreReviewPromptWindowStartedAtUtc { get; set; }
    public int StoreReviewPromptCompletedOperationsInWindow { get; set; }
    public DateTimeOffset? StoreReviewPromptLastShownAtUtc { get; set; }
    public bool StoreReviewPromptCompletedPermanently { get; set; }
    /// <summary>
    /// These two lists record which prompt thresholds have already been used; Normalize keeps only
    /// 6 and 50 here and only 15 and 70 in the donation list.
    /// </summary>
    public List<int> ConsumedStoreReviewThresholds { get; set; } = new();
    public List<int> ConsumedDonationThresholds { get; set; } = new();
    public DateTimeOffset? EngagementPromptWindowStartedAtUtc { get; set; }
    public int EngagementCompletedOperationsInWindow { get; set; }
    public DateTimeOffset? EngagementPromptLastShownAtUtc { get; set; }
    public List<RecentFile> RecentFiles { get; set; } = new();
    public List<string> PinnedToolKeys { get; set; } = new();

    public static AppSettings CreateDefault() => new();

    public static string DetectSystemLanguageCode()
    {
        // A culture whose two-letter name is not in the supported list, for example "nl", falls
        // back to "en".
        var systemCode = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
        return SupportedUiLanguageCodes.Contains(systemCode, StringComparer.OrdinalIgnoreCase)
            ? systemCode
            : "en";
    }

    public void Normalize()
    {
        // The null-conditional Trim leaves null as null, and the whitespace check then sends it to
        // "en"; a stored " DE " becomes "de".
        var normalizedLanguageCode = UiLanguageCode?.Trim();
        if (string.IsNullOrWhiteSpace(normalizedLanguageCode) || !SupportedUiLanguageCodes.Contains(normalizedLanguageCode, StringComparer.OrdinalIgnoreCase))
        {
            UiLanguageCode = "en";
        }
        else
        {
            UiLanguageCode = normalizedLanguageCode.ToLowerInvariant();
        }

        if (!Enum.IsDefined(Theme))
        {
            Theme = ThemeMode.System;
        }

        if (!Enum.IsDefined(StartupBehavior))
        {
            StartupBehavior = StartupBehavior.OpenDashboard;
        }

        if (string.IsNullOrWhiteSpace(LastNavigationKey))
        {
            LastNavigationKey = "dashboard";
        }

        // Any value other than "Maximized" in any casing, including "Minimized", becomes "Normal";
        // a matching value keeps its stored casing.
        if (!string.Equals(WindowState, "Maximized", StringComparison.OrdinalIgnoreCase))
        {
            WindowState = "Normal";
        }

        // Placement needs all four coordinates to be present and finite, so one missing value
        // clears all four and also drops a Maximized state.
        if (!HasUsableWindowPlacement())
        {
            WindowWidth = null;
            WindowHeight = null;
            WindowLeft = null;
            WindowTop = null;
            WindowState = "Normal";
        }
        else
        {
            // The null-forgiving operators rely on HasUsableWindowPlacement having confirmed both
            // sizes have values.
            WindowWidth = Math.Clamp(WindowWidth!.Value, MinimumWindowWidth, MaximumStoredWindowDimension);
            WindowHeight = Math.Clamp(WindowHeight!.Value, MinimumWindowHeight, MaximumStoredWindowDimension);
        }

        if (!Enum.IsDefined(DefaultOverwriteBehavior))
        {
            DefaultOverwriteBehavior = OverwriteBehavior.AutoRename;
        }

        // The pattern must contain the {name} token in any casing: "{NAME}_out" is kept, while
        // "output" is replaced by the default.
        if (string.IsNullOrWhiteSpace(DefaultOutputNamingPattern) || !DefaultOutputNamingPattern.Contains("{name}", StringComparison.OrdinalIgnoreCase))
        {
            DefaultOutputNamingPattern = DefaultNamingPattern;
        }

        // For example, a threshold of 5 becomes 10, a parallel limit of 12 becomes 8 and a cache
        // limit of 1000 MB becomes 512.
        ManyOutputsWarningThreshold = Math.Clamp(ManyOutputsWarningThreshold, MinimumManyOutputsWarningThreshold, MaximumManyOutputsWarningThreshold);
        ParallelTaskLimit = Math.Clamp(ParallelTaskLimit, MinimumParallelTaskLimit, MaximumParallelTaskLimit);
        ThumbnailCacheLimitMb = Math.Clamp(ThumbnailCacheLimitMb, MinimumThumbnailCacheLimitMb, MaximumThumbnailCacheLimitMb);
        // These three flags are overwritten on every call, whatever value was stored.
        PreserveOriginalFilesByDefault = true;
        EnableTelemetry = false;
        EnableAutomaticCrashUpload = false;
        // Only negative counters are reset; positive values are kept as they are.
        if (DonationPromptCompletedOperationsThisMonth < 0)
        {
            DonationPromptCompletedOperationsThisMonth = 0;
        }
        if (DonationPromptCompletedOperationsInWindow < 0)
        {
            DonationPromptCompletedOperationsInWindow = 0;
        }
        if (StoreReviewPromptCompletedOperationsInWindow < 0)
        {
            StoreReviewPromptCompletedOperationsInWindow = 0;
        }

        // Both lists must exist before the migration below calls AddRange and Add on them.
        ConsumedStoreReviewThresholds ??= new List<int>();
        ConsumedDonationThresholds ??= new List<int>();

        // Migration runs only while the engagement start is unset and at least one older window
        // start exists; once it sets the start, later calls skip this block.
        if (!EngagementPromptWindowStartedAtUtc.HasValue)
        {
            var existingStarts = new[] { DonationPromptWindowStartedAtUtc, StoreReviewPromptWindowStartedAtUtc }
                .Where(value => value.HasValue)
                .Select(value => value!.Value)
                .ToArray();

            if (existingStarts.Length > 0)
            {
                // The window begins at the earliest older start, and the count takes the larger of
                // the two older counters, so 20 donation and 4 review operations give 20.
                EngagementPromptWindowStartedAtUtc = existingStarts.Min();
                EngagementCompletedOperationsInWindow = Math.Max(
                    DonationPromptCompletedOperationsInWindow,
                    StoreReviewPromptCompletedOperationsInWindow);

                var existingPromptTimes = new[] { DonationPromptLastShownAtUtc, StoreReviewPromptLastShownAtUtc }
                    .Where(value => value.HasValue)
                    .Select(value => value!.Value)
                    .ToArray();
                // The newest of the two older shown times becomes the engagement shown time, or
                // null if neither was shown.
                EngagementPromptLastShownAtUtc = existingPromptTimes.Length > 0 ? existingPromptTimes.Max() : null;

                if (DonationPromptLastShownAtUtc.HasValue)
                {
                    // Only thresholds already reached are marked as used: with 20 operations, 15
                    // is added and 70 is not.
                    ConsumedDonationThresholds.AddRange(new[] { 15, 70 }.Where(threshold => threshold <= EngagementCompletedOperationsInWindow));
                }

                if (StoreReviewPromptLastShownAtUtc.HasValue)
                {
                    // A count of at least 3 marks threshold 6 as used, and at least 50 marks 50; a
                    // count of 20 adds only 6.
                    if (EngagementCompletedOperationsInWindow >= 3)
                    {
                        ConsumedStoreReviewThresholds.Add(6);
                    }

                    if (EngagementCompletedOperationsInWindow >= 50)
                    {
                        ConsumedStoreReviewThresholds.Add(50);
                    }
                }
            }
        }

        // Runs after the migration, so a negative count copied from the older counters is also
        // raised to zero.
        EngagementCompletedOperationsInWindow = Math.Max(0, EngagementCompletedOperationsInWindow);

        // Maps threshold 3 to 6, drops other values, removes duplicates and sorts: [50, 3, 6, 9]
        // becomes [6, 50].
        ConsumedStoreReviewThresholds = ConsumedStoreReviewThresholds
            .Select(threshold => threshold == 3 ? 6 : threshold)
            .Where(threshold => threshold is 6 or 50)
            .Distinct()
            .OrderBy(threshold => threshold)
            .ToList();
        // Removes unknown values and duplicates, then sorts: [70, 15, 70, 1] becomes [15, 70].
        ConsumedDonationThresholds = ConsumedDonationThresholds
            .Where(threshold => threshold is 15 or 70)
            .Distinct()
            .OrderBy(threshold => threshold)
            .ToList();

        RecentFiles ??= new List<RecentFile>();
        // Paths are grouped after trimming, ignoring case, so "C:\a.png" and "c:\A.png " collapse
        // into one entry. The most recently opened entry of each group is kept, the newest 20
        // remain, and a blank display name is filled with the file name.
        RecentFiles = RecentFiles
            .Where(file => file is not null && !string.IsNullOrWhiteSpace(file.Path))
            .GroupBy(file => file.Path.Trim(), StringComparer.OrdinalIgnoreCase)
            .Select(group => group.OrderByDescending(file => file.LastOpenedUtc).First())
            .OrderByDescending(file => file.LastOpenedUtc)
            .Take(20)
            .Select(file => file with
            {
                Path = file.Path.Trim(),
                DisplayName = string.IsNullOrWhiteSpace(file.DisplayName)
                    ? Path.GetFileName(file.Path.Trim())
                    : file.DisplayName.Trim()
            })
            .ToList();

        PinnedToolKeys ??= new List<string>();
        // Drops blank keys and case-insensitive duplicates, keeping the first occurrence in its
        // original order.
        PinnedToolKeys = PinnedToolKeys
            .Where(key => !string.IsNullOrWhiteSpace(key))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        WindowSizes ??= new Dictionary<string, PersistedWindowSize>(StringComparer.OrdinalIgnoreCase);
        // An entry survives only with a non-blank key and finite sizes between 240 by 180 and the
        // stored maximum. Keys are trimmed, and each value is copied into a new
        // PersistedWindowSize.
        WindowSizes = WindowSizes
            .Where(entry =>
                !string.IsNullOrWhiteSpace(entry.Key) &&
                entry.Value is not null &&
                IsFinite(entry.Value.Width) &&
                IsFinite(entry.Value.Height) &&
                entry.Value.Width >= 240 &&
                entry.Value.Height >= 180 &&
                entry.Value.Width <= MaximumStoredWindowDimension &&
                entry.Value.Height <= MaximumStoredWindowDimension)
            .ToDictionary(
                entry => entry.Key.Trim(),
                entry => new PersistedWindowSize
                {
                    Width = entry.Value.Width,
                    Height = entry.Value.Height
                },
                StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// All four values must be present and finite, and both sizes must lie between the window
    /// minimums and the stored maximum.
    /// </summary>
    private bool HasUsableWindowPlacement()
    {
        return IsFinite(WindowWidth)
            && IsFinite(WindowHeight)
            && IsFinite(WindowLeft)
            && IsFinite(WindowTop)
            && WindowWidth >= MinimumWindowWidth
            && WindowHeight >= MinimumWindowHeight
            && WindowWidth <= MaximumStoredWindowDimension
            && WindowHeight <= MaximumStoredWindowDimension;
    }

    /// <summary>
    /// Null counts as not finite, which rejects missing coordinates in HasUsableWindowPlacement.
    /// </summary>
    private static bool IsFinite(double? value)
        => value is { } number && !double.IsNaN(number) && !double.IsInfinity(number);

    private static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
}
