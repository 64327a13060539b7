/*
 * Turns announcement requests into UI Automation notification events raised from a non-visual
 * framework element, filtering repeats per activity id. Announce strips private paths and
 * normalizes the id. It derives a 10-point progress bucket and a number-free progress phase, then
 * compares them with the last announced state for that id. Only if the request passes does it
 * store the new state and prune the table. It then maps the kind to a UIA notification kind and
 * processing mode and raises the event. The nested peer keeps the host out of UIA's control and
 * content views.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;

namespace BraroFen.Accessibility;

/// <summary>
/// Raises native UI Automation notification events for major workflow outcomes.
/// </summary>
public sealed partial class AccessibilityNotificationHost : FrameworkElement
{
    /// <summary>
    /// Limits only non-progress repeats. Progress repeats are judged by bucket and phase, with no
    /// time limit.
    /// </summary>
    private static readonly TimeSpan DuplicateSuppressionWindow = TimeSpan.FromSeconds(2);
    /// <summary>
    /// Holds the last announced state per id, compared ordinally so ids differing only in case stay
    /// apart. Suppressed calls never update it.
    /// </summary>
    private readonly Dictionary<string, AnnouncementState> _announcementStates = new(StringComparer.Ordinal);

    internal event EventHandler<AccessibilityNotificationEventArgs>? NotificationRaised;

    internal Func<DateTimeOffset> UtcNowProvider { get; set; } = () => DateTimeOffset.UtcNow;

    internal void Announce(
        string message,
        AccessibilityAnnouncementKind kind,
        string activityId,
        double? progressValue = null)
    {
        string cleanMessage = AccessibilityAnnouncementService.RemovePrivatePaths(message);
        if (string.IsNullOrWhiteSpace(cleanMessage))
        {
            return;
        }

        string normalizedActivityId = string.IsNullOrWhiteSpace(activityId)
            ? AccessibilityAnnouncementService.DefaultActivityId
            : activityId.Trim();

        DateTimeOffset now = UtcNowProvider();
        // Example: 47.9 gives floor(4.79)*10 = 40. 123 gives 120, clamped to 100. -5 gives -10,
        // clamped to 0.
        int? progressBucket = progressValue is null
            ? null
            : Math.Clamp((int)Math.Floor(progressValue.Value / 10d) * 10, 0, 100);
        string progressPhase = kind == AccessibilityAnnouncementKind.Progress
            ? NormalizeProgressPhase(cleanMessage)
            : string.Empty;

        // "Exporting 45%" then "Exporting 47%" share bucket 40 and phase "Exporting", so the
        // second is dropped however late it comes. "Exporting 52%" reaches bucket 50 and is
        // spoken.
        if (_announcementStates.TryGetValue(normalizedActivityId, out AnnouncementState? previous))
        {
            if (kind == AccessibilityAnnouncementKind.Progress
                && previous.Kind == AccessibilityAnnouncementKind.Progress
                && progressBucket == previous.ProgressBucket
                && string.Equals(progressPhase, previous.ProgressPhase, StringComparison.Ordinal))
            {
                return;
            }

            // Suppressed calls keep the old timestamp, so a message repeated every second is
            // spoken at 0 s and again at 2 s.
            if (kind != AccessibilityAnnouncementKind.Progress
                && string.Equals(previous.Message, cleanMessage, StringComparison.Ordinal)
                && now - previous.Timestamp < DuplicateSuppressionWindow)
            {
                return;
            }
        }

        _announcementStates[normalizedActivityId] = new AnnouncementState(
            cleanMessage,
            kind,
            progressBucket,
            progressPhase,
            now);
        PruneOldActivities(now);

        // Validation and cancellation share ActionAborted with errors. Unlisted kinds, such as
        // Status and Progress, map to Other.
        AutomationNotificationKind notificationKind = kind switch
        {
            AccessibilityAnnouncementKind.Validation => AutomationNotificationKind.ActionAborted,
            AccessibilityAnnouncementKind.Completion => AutomationNotificationKind.ActionCompleted,
            AccessibilityAnnouncementKind.Error or AccessibilityAnnouncementKind.Cancellation => AutomationNotificationKind.ActionAborted,
            _ => AutomationNotificationKind.Other
        };
        // MostRecent lets a newer notification with the same activity id replace a pending one.
        // Validation and completion use its important variant.
        AutomationNotificationProcessing processing = kind is AccessibilityAnnouncementKind.Validation
            or AccessibilityAnnouncementKind.Completion
            ? AutomationNotificationProcessing.ImportantMostRecent
            : AutomationNotificationProcessing.MostRecent;

        // FromElement returns an existing peer or null. CreatePeerForElement then builds one
        // through OnCreateAutomationPeer.
        AutomationPeer? peer = UIElementAutomationPeer.FromElement(this)
            ?? UIElementAutomationPeer.CreatePeerForElement(this);

        peer?.RaiseNotificationEvent(
            notificationKind,
            processing,
            cleanMessage,
            normalizedActivityId);

        // Listeners get the cleaned message and normalized id after the UIA event.
        NotificationRaised?.Invoke(
            this,
            new AccessibilityNotificationEventArgs(cleanMessage, kind, normalizedActivityId, progressValue));
    }

    protected override AutomationPeer OnCreateAutomationPeer()
    {
        return new AccessibilityNotificationHostAutomationPeer(this);
    }

    private void PruneOldActivities(DateTimeOffset now)
    {
        // At most one id is added per call, so pruning starts only once the table exceeds 128 ids.
        if (_announcementStates.Count <= 128)
        {
            return;
        }

        // The keys are copied first because removing from a dictionary while enumerating it
        // throws. If the age pass leaves more than 128, the oldest timestamps go next.
        foreach (string key in _announcementStates
            .Where(pair => now - pair.Value.Timestamp > TimeSpan.FromMinutes(10))
            .Select(static pair => pair.Key)
            .ToArray())
        {
            _announcementStates.Remove(key);
        }

        while (_announcementStates.Count > 128)
        {
            string oldestKey = _announcementStates.MinBy(static pair => pair.Value.Timestamp).Key;
            _announcementStates.Remove(oldestKey);
        }
    }

    private static string NormalizeProgressPhase(string message)
    {
        // Example: "Exporting 45%" loses "45%" and the space, leaving "Exporting". Digits touching
        // letters, as in "mp3", stay.
        return ProgressNumberRegex()
            .Replace(message, string.Empty)
            .Trim(' ', '.', ',', '-', ':');
    }

    [GeneratedRegex(@"(?<!\p{L})\d{1,3}(?:[.,]\d+)?\s*%?(?!\p{L})", RegexOptions.CultureInvariant)]
    private static partial Regex ProgressNumberRegex();

    private sealed record AnnouncementState(
        string Message,
        AccessibilityAnnouncementKind Kind,
        int? ProgressBucket,
        string ProgressPhase,
        DateTimeOffset Timestamp);

    private sealed class AccessibilityNotificationHostAutomationPeer : FrameworkElementAutomationPeer
    {
        public AccessibilityNotificationHostAutomationPeer(AccessibilityNotificationHost owner)
            : base(owner)
        {
        }

        protected override string GetClassNameCore()
        {
            return nameof(AccessibilityNotificationHost);
        }

        protected override AutomationControlType GetAutomationControlTypeCore()
        {
            return AutomationControlType.Text;
        }

        protected override bool IsControlElementCore()
        {
            // This host is only a native notification emitter. It must never
            // clutter UIA's list of navigable controls.
            return false;
        }

        /// <summary>
        /// The host is also kept out of the content view, so screen readers do not read it as
        /// content.
        /// </summary>
        protected override bool IsContentElementCore()
        {
            return false;
        }
    }
}

public sealed class AccessibilityNotificationEventArgs : EventArgs
{
    public AccessibilityNotificationEventArgs(
        string message,
        AccessibilityAnnouncementKind kind,
        string activityId,
        double? progressValue)
    {
        Message = message;
        Kind = kind;
        ActivityId = activityId;
        ProgressValue = progressValue;
    }

    public string Message { get; }

    public AccessibilityAnnouncementKind Kind { get; }

    public string ActivityId { get; }

    /// <summary>
    /// Holds the raw value given to Announce, not the 10-point bucket used for filtering.
    /// </summary>
    public double? ProgressValue { get; }
}
