/*
 * Lets XAML attached properties or code-behind send screen-reader announcements through the first
 * AccessibilityNotificationHost in a window's visual tree. Changing Message or ProgressValue on a
 * loaded element announces at once; on an unloaded element it waits for its Loaded event. Either
 * way Message, Kind, ActivityId and ProgressValue are read together and passed to Announce.
 * RemovePrivatePaths is shared with the host, which runs every message through it.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Media;

namespace BraroFen.Accessibility;

public static partial class AccessibilityAnnouncementService
{
    /// <summary>
    /// Used as the ActivityId default, as what SetActivityId stores for null, and by the host for a
    /// blank id.
    /// </summary>
    internal const string DefaultActivityId = "TaldetixStatus";

    /// <summary>
    /// Only Message and ProgressValue have the change callback, so Kind and ActivityId must be set
    /// first. Changing only Kind or ActivityId never announces, and WPF skips the callback when the
    /// same text is set again.
    /// </summary>
    public static readonly DependencyProperty MessageProperty =
        DependencyProperty.RegisterAttached(
            "Message",
            typeof(string),
            typeof(AccessibilityAnnouncementService),
            new FrameworkPropertyMetadata(string.Empty, OnAnnouncementChanged));

    public static readonly DependencyProperty KindProperty =
        DependencyProperty.RegisterAttached(
            "Kind",
            typeof(AccessibilityAnnouncementKind),
            typeof(AccessibilityAnnouncementService),
            new FrameworkPropertyMetadata(AccessibilityAnnouncementKind.Status));

    public static readonly DependencyProperty ActivityIdProperty =
        DependencyProperty.RegisterAttached(
            "ActivityId",
            typeof(string),
            typeof(AccessibilityAnnouncementService),
            new FrameworkPropertyMetadata(DefaultActivityId));

    /// <summary>
    /// NaN marks "no progress" and becomes a null progress value in AnnounceElement.
    /// </summary>
    public static readonly DependencyProperty ProgressValueProperty =
        DependencyProperty.RegisterAttached(
            "ProgressValue",
            typeof(double),
            typeof(AccessibilityAnnouncementService),
            new FrameworkPropertyMetadata(double.NaN, OnAnnouncementChanged));

    public static string GetMessage(DependencyObject element) => (string)element.GetValue(MessageProperty);

    public static void SetMessage(DependencyObject element, string value) => element.SetValue(MessageProperty, value ?? string.Empty);

    public static AccessibilityAnnouncementKind GetKind(DependencyObject element) => (AccessibilityAnnouncementKind)element.GetValue(KindProperty);

    public static void SetKind(DependencyObject element, AccessibilityAnnouncementKind value) => element.SetValue(KindProperty, value);

    public static string GetActivityId(DependencyObject element) => (string)element.GetValue(ActivityIdProperty);

    public static void SetActivityId(DependencyObject element, string value) => element.SetValue(ActivityIdProperty, value ?? DefaultActivityId);

    public static double GetProgressValue(DependencyObject element) => (double)element.GetValue(ProgressValueProperty);

    public static void SetProgressValue(DependencyObject element, double value) => element.SetValue(ProgressValueProperty, value);

    /// <summary>
    /// Explicit, code-behind announcement API for major workflow events.
    /// </summary>
    public static void Announce(
        Window? window,
        string message,
        AccessibilityAnnouncementKind kind = AccessibilityAnnouncementKind.Status,
        string activityId = DefaultActivityId,
        double? progressValue = null)
    {
        // A null window, or one with no host in its visual tree, makes this call do nothing.
        AccessibilityNotificationHost? host = FindHost(window);
        host?.Announce(message, kind, activityId, progressValue);
    }

    internal static string RemovePrivatePaths(string? message)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            return string.Empty;
        }

        // Each match starts at a drive root such as C:\ or a UNC \\ prefix that does not follow a
        // letter or digit. It ends lazily before the next path (optionally after "and"/"or"),
        // before a period or semicolon followed by whitespace or the end, or at the end. Example:
        // "Saved to C:\Users\x\report.pdf." matches up to "pdf" and becomes "Saved to
        // report.pdf.".
        return PrivatePathRegex().Replace(message, match =>
        {
            // Trailing punctuation is split off and re-appended after the name, so "b.txt)" yields
            // "b.txt" plus ")".
            string path = match.Value.TrimEnd('.', ',', ';', ':', ')', ']');
            string suffix = match.Value[path.Length..];
            // Separators are trimmed first so a folder path like C:\out\ reduces to "out". When no
            // name remains, the generic phrase is used.
            string fileName = System.IO.Path.GetFileName(path.TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar));
            return (string.IsNullOrWhiteSpace(fileName) ? "output location" : fileName) + suffix;
        });
    }

    private static void OnAnnouncementChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs e)
    {
        if (dependencyObject is FrameworkElement element && element.IsLoaded)
        {
            AnnounceElement(element);
        }
        else if (dependencyObject is FrameworkElement loadingElement)
        {
            // Removing before adding keeps a single Loaded handler however often the value changes
            // before load.
            loadingElement.Loaded -= OnAnnouncementElementLoaded;
            loadingElement.Loaded += OnAnnouncementElementLoaded;
        }
    }

    private static void OnAnnouncementElementLoaded(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement element)
        {
            // The handler detaches itself, so the deferred announcement fires once, not on every
            // later reload.
            element.Loaded -= OnAnnouncementElementLoaded;
            AnnounceElement(element);
        }
    }

    private static void AnnounceElement(FrameworkElement element)
    {
        Window? window = Window.GetWindow(element);
        if (window is null)
        {
            return;
        }

        string message = GetMessage(element);
        if (string.IsNullOrWhiteSpace(message))
        {
            return;
        }

        double progressValue = GetProgressValue(element);
        Announce(
            window,
            message,
            GetKind(element),
            GetActivityId(element),
            double.IsNaN(progressValue) ? null : progressValue);
    }

    private static AccessibilityNotificationHost? FindHost(DependencyObject? root)
    {
        if (root is AccessibilityNotificationHost host)
        {
            return host;
        }

        int childCount;
        try
        {
            // VisualTreeHelper throws InvalidOperationException for nodes that are not Visual or
            // Visual3D. Those nodes are treated as leaves.
            childCount = root is null ? 0 : VisualTreeHelper.GetChildrenCount(root);
        }
        catch (InvalidOperationException)
        {
            childCount = 0;
        }

        // The search is depth-first in child order, so the first host met wins.
        for (int i = 0; i < childCount; i++)
        {
            AccessibilityNotificationHost? found = FindHost(VisualTreeHelper.GetChild(root!, i));
            if (found is not null)
            {
                return found;
            }
        }

        return null;
    }

    [GeneratedRegex(@"(?<![\p{L}\p{N}])(?:[A-Za-z]:\\|\\\\)[^\r\n<>\""|?*]*?(?=(?:\s+(?:and|or)\s+)?(?:[A-Za-z]:\\|\\\\)|[.;](?:\s|$)|$)", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex PrivatePathRegex();
}
