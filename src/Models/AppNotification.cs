/*
 * Holds a notification with severity, title, message and creation time, plus an optional source
 * queue item and action text and URI; Create fills in a fresh Guid and the current UTC time.
 */
namespace BraroFen.Models;

public sealed record AppNotification(
    Guid Id,
    AppNotificationSeverity Severity,
    string Title,
    string Message,
    DateTimeOffset CreatedAtUtc,
    Guid? SourceQueueItemId = null,
    string? ActionText = null,
    string? ActionUri = null)
{
    public static AppNotification Create(AppNotificationSeverity severity, string title, string message, Guid? sourceQueueItemId = null, string? actionText = null, string? actionUri = null)
    {
        return new AppNotification(Guid.NewGuid(), severity, title, message, DateTimeOffset.UtcNow, sourceQueueItemId, actionText, actionUri);
    }
}
