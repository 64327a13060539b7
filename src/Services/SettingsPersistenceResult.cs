/*
 * Reports whether a settings save worked; Success is one shared instance, while Failed creates a
 * new record with an optional reason.
 */
namespace BraroFen.Services;

public sealed record SettingsPersistenceResult(
    bool Succeeded,
    string? FailureReason = null)
{
    public static SettingsPersistenceResult Success { get; } = new(true);

    public static SettingsPersistenceResult Failed(string? failureReason = null) =>
        new(false, failureReason);
}
