/*
 * Tracks the system high-contrast, client-area animation and text-scale settings as a snapshot,
 * and notifies listeners when they change. Construction reads the first snapshot and, by default,
 * subscribes to SystemParameters and SystemEvents notifications. Each relevant notification queues
 * a Refresh on the UI dispatcher, which rereads the settings, stores Current and reapplies
 * resources. It raises Changed only when a value differs or system colours changed. Dispose
 * detaches from the static events.
 */
using System.ComponentModel;
using System.IO;
using System.Windows;
using Microsoft.Win32;

namespace BraroFen.Services;

public sealed partial class SystemAccessibilitySettingsService : IDisposable
{
    public const string AnimationsEnabledResourceKey = "TaldetixAnimationsEnabled";

    private static readonly string[] TypographyResourceKeys =
    [
        "FontSizeAppTitle",
        "FontSizePageTitle",
        "FontSizePageSubtitle",
        "FontSizeSectionTitleLarge",
        "FontSizeSectionTitle",
        "FontSizeSectionTitleSmall",
        "FontSizeBody",
        "FontSizeButton",
        "FontSizeLabel",
        "FontSizeCaption",
        "FontSizeStatus",
        "LineHeightBody",
        "LineHeightTight",
        "LineHeightSubtitle"
    ];

    private readonly Func<SystemAccessibilitySnapshot> readSnapshot;
    private ResourceDictionary? scaledDictionary;
    private IReadOnlyDictionary<string, double> baseTypographyValues = new Dictionary<string, double>();
    private bool disposed;

    public SystemAccessibilitySettingsService()
        : this(ReadSystemSnapshot, listenForSystemChanges: true)
    {
    }

    /// <summary>
    /// The snapshot reader can be injected and subscribing is optional, so the service can run
    /// without real system events. The first snapshot sets Current without raising Changed or
    /// applying resources.
    /// </summary>
    internal SystemAccessibilitySettingsService(Func<SystemAccessibilitySnapshot> readSnapshot, bool listenForSystemChanges)
    {
        this.readSnapshot = readSnapshot;
        Current = readSnapshot();

        if (listenForSystemChanges)
        {
            // These are static events, so they keep this instance reachable and refreshing until
            // Dispose unsubscribes.
            SystemParameters.StaticPropertyChanged += OnSystemParametersChanged;
            SystemEvents.UserPreferenceChanged += OnUserPreferenceChanged;
        }
    }

    public event EventHandler<SystemAccessibilitySettingsChangedEventArgs>? Changed;

    public SystemAccessibilitySnapshot Current { get; private set; }

    public void Refresh()
    {
        Refresh(systemColorsChanged: false);
    }

    internal void RefreshSystemColors()
    {
        Refresh(systemColorsChanged: true);
    }

    private void Refresh(bool systemColorsChanged)
    {
        SystemAccessibilitySnapshot previous = Current;
        SystemAccessibilitySnapshot current = readSnapshot();
        bool highContrastChanged = previous.HighContrast != current.HighContrast;
        bool animationsChanged = previous.AnimationsEnabled != current.AnimationsEnabled;
        // A 0.001 tolerance ignores floating-point noise: 1.25 to 1.2505 is not a change, but 1.25
        // to 1.5 is.
        bool textScaleChanged = Math.Abs(previous.TextScaleFactor - current.TextScaleFactor) > 0.001;

        Current = current;
        // Resources are reapplied on every refresh, even when nothing changed and no event
        // follows.
        ApplyAccessibilityResources();
        if (highContrastChanged || animationsChanged || textScaleChanged || systemColorsChanged)
        {
            Changed?.Invoke(this, new SystemAccessibilitySettingsChangedEventArgs(
                highContrastChanged,
                animationsChanged,
                textScaleChanged,
                systemColorsChanged));
        }
    }

    /// <summary>
    /// Scales the application's typography resources by the text-scale factor and publishes the
    /// animations flag. The scaled values live in one merged dictionary added last, so they win
    /// over the base values, which are read once before it exists.
    /// </summary>
    private void ApplyAccessibilityResources()
    {
        ResourceDictionary? resources = Application.Current?.Resources;
        if (resources is null)
        {
            return;
        }

        if (scaledDictionary is null)
        {
            baseTypographyValues = TypographyResourceKeys
                .Where(key => resources[key] is double)
                .ToDictionary(key => key, key => (double)resources[key]);
            scaledDictionary = new ResourceDictionary();
            resources.MergedDictionaries.Add(scaledDictionary);
        }

        foreach ((string key, double value) in baseTypographyValues)
        {
            scaledDictionary[key] = value * Current.TextScaleFactor;
        }

        scaledDictionary[AnimationsEnabledResourceKey] = Current.AnimationsEnabled;
    }

    public void Dispose()
    {
        // Repeated calls are ignored, so unsubscribing runs only once.
        if (disposed)
        {
            return;
        }

        disposed = true;
        SystemParameters.StaticPropertyChanged -= OnSystemParametersChanged;
        SystemEvents.UserPreferenceChanged -= OnUserPreferenceChanged;
    }

    private void OnSystemParametersChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Other SystemParameters changes are ignored. BeginInvoke queues the refresh on the UI
        // thread, and nothing runs when there is no Application.
        if (e.PropertyName == nameof(SystemParameters.HighContrast) ||
            e.PropertyName == nameof(SystemParameters.ClientAreaAnimation))
        {
            Application.Current?.Dispatcher.BeginInvoke(new Action(() => Refresh()));
        }
    }

    private void OnUserPreferenceChanged(object sender, UserPreferenceChangedEventArgs e)
    {
        // SystemEvents can raise this off the UI thread, so the refresh is marshalled and deferred
        // to ApplicationIdle. Accessibility alone only rereads the snapshot. Color, General and
        // VisualStyle also set the system-colours flag, which forces Changed even when the
        // snapshot is unchanged.
        if (e.Category is UserPreferenceCategory.Accessibility
            or UserPreferenceCategory.Color
            or UserPreferenceCategory.General
            or UserPreferenceCategory.VisualStyle)
        {
            bool systemColorsChanged = e.Category is UserPreferenceCategory.Color or UserPreferenceCategory.General or UserPreferenceCategory.VisualStyle;
            Application.Current?.Dispatcher.BeginInvoke(new Action(() => Refresh(systemColorsChanged)), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        }
    }

    private static SystemAccessibilitySnapshot ReadSystemSnapshot()
    {
        return new SystemAccessibilitySnapshot(
            SystemParameters.HighContrast,
            SystemParameters.ClientAreaAnimation,
            ReadTextScaleFactor());
    }

    private static double ReadTextScaleFactor()
    {
        try
        {
            using RegistryKey? key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Accessibility");
            object? value = key?.GetValue("TextScaleFactor");
            // The registry value is a percentage. DWORD, QWORD and numeric-string values are read,
            // while a missing key or any other type gives 100. An oversized QWORD throws
            // OverflowException, which is caught below.
            int percentage = value switch
            {
                int typed => typed,
                long typed => checked((int)typed),
                string typed when int.TryParse(typed, out int parsed) => parsed,
                _ => 100
            };

            // The percentage is clamped to 100–225 before dividing: 150 gives 1.5, 80 gives 1.0
            // and 300 gives 2.25.
            return Math.Clamp(percentage, 100, 225) / 100d;
        }
        catch (Exception exception) when (
            exception is UnauthorizedAccessException or
            IOException or
            OverflowException)
        {
            // The UI falls back to normal Windows scaling if the accessibility
            // registry value is unavailable or malformed.
            return 1d;
        }
    }
}

/// <summary>
/// Flags record which snapshot fields differed. SystemColorsChanged comes from the preference
/// category, not from comparing snapshots.
/// </summary>
public sealed class SystemAccessibilitySettingsChangedEventArgs : EventArgs
{
    public SystemAccessibilitySettingsChangedEventArgs(
        bool highContrastChanged,
        bool animationsChanged,
        bool textScaleChanged,
        bool systemColorsChanged = false)
    {
        HighContrastChanged = highContrastChanged;
        AnimationsChanged = animationsChanged;
        TextScaleChanged = textScaleChanged;
        SystemColorsChanged = systemColorsChanged;
    }

    public bool HighContrastChanged { get; }

    public bool AnimationsChanged { get; }

    public bool TextScaleChanged { get; }

    public bool SystemColorsChanged { get; }
}

/// <summary>
/// Snapshot with value equality. A TextScaleFactor from the system reader lies between 1.0 and
/// 2.25.
/// </summary>
public sealed record SystemAccessibilitySnapshot(
    bool HighContrast,
    bool AnimationsEnabled,
    double TextScaleFactor);
