/*
 * Counts completed operations in a rolling 30-day window stored in settings. When the count
 * reaches a threshold not yet used in the current window, it shows a store-review or donation
 * prompt, limited to one per session and spaced by a seven-day cooldown. A single semaphore makes
 * concurrent completions update and save settings one at a time, and operation ids are
 * deduplicated for the life of the instance. Accepting a prompt opens its target URI. Every
 * exception except cancellation is swallowed so that prompting never fails the operation.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace BraroFen.Services;

public sealed class EngagementPromptCoordinator : IEngagementPromptCoordinator
{
    private static readonly TimeSpan WindowDuration = TimeSpan.FromDays(30);
    private static readonly TimeSpan PromptCooldown = TimeSpan.FromDays(7);
    /// <summary>
    /// Checked in array order, and the first threshold that is reached and still unused wins. At a
    /// count of 15 with 6 still unused, the review at 6 is shown before the donation at 15.
    /// </summary>
    private static readonly PromptThreshold[] Thresholds =
    [
        new(6, EngagementPromptKind.StoreReview),
        new(15, EngagementPromptKind.Donation),
        new(50, EngagementPromptKind.StoreReview),
        new(70, EngagementPromptKind.Donation)
    ];

    private readonly ISettingsService settingsService;
    private readonly ILocalizationService localizationService;
    private readonly IDialogService dialogService;
    private readonly TimeProvider timeProvider;
    private readonly Action<string> externalUriOpener;
    private readonly SemaphoreSlim gate = new(1, 1);
    /// <summary>
    /// Held in memory only, so a repeated id is ignored only within this instance's lifetime.
    /// </summary>
    private readonly HashSet<Guid> recordedOperationIds = [];
    /// <summary>
    /// Per instance and not persisted; together with the cooldown it limits prompts to one per
    /// session.
    /// </summary>
    private bool promptShownThisSession;

    public EngagementPromptCoordinator(
        ISettingsService settingsService,
        ILocalizationService localizationService,
        IDialogService dialogService,
        TimeProvider? timeProvider = null,
        Action<string>? externalUriOpener = null)
    {
        this.settingsService = settingsService;
        this.localizationService = localizationService;
        this.dialogService = dialogService;
        this.timeProvider = timeProvider ?? TimeProvider.System;
        this.externalUriOpener = externalUriOpener ?? TryOpenExternalUri;
    }

    public async Task RecordCompletedOperationAsync(Guid operationId, CancellationToken cancellationToken = default)
    {
        await gate.WaitAsync(cancellationToken);
        try
        {
            // A duplicate id returns before counting or saving anything.
            if (!recordedOperationIds.Add(operationId))
            {
                return;
            }

            var settings = settingsService.Current;
            var now = timeProvider.GetUtcNow();
            // The reset must come before the increment so that the first operation of a new window
            // counts as 1.
            ResetWindowIfNeeded(settings, now);
            settings.EngagementCompletedOperationsInWindow++;

            var eligible = FindEligibleThreshold(settings);
            var cooldownElapsed = !settings.EngagementPromptLastShownAtUtc.HasValue ||
                now - settings.EngagementPromptLastShownAtUtc.Value >= PromptCooldown;
            // The incremented count is saved even when no prompt is shown.
            if (eligible is null || promptShownThisSession || !cooldownElapsed)
            {
                await settingsService.SaveAsync(settings, cancellationToken);
                return;
            }

            // While another modal dialog is open, the threshold is left unused so a later
            // operation can still show it.
            if (dialogService.IsModalDialogOpen)
            {
                await settingsService.SaveAsync(settings, cancellationToken);
                return;
            }

            // The threshold and timestamp are saved before the dialog is shown, so the prompt
            // counts as shown even if the user dismisses it or the dialog throws.
            ConsumeThreshold(settings, eligible.Value);
            settings.EngagementPromptLastShownAtUtc = now;
            promptShownThisSession = true;
            await settingsService.SaveAsync(settings, cancellationToken);

            var request = CreateRequest(eligible.Value.Kind);
            var result = await dialogService.ShowEngagementPromptAsync(request, cancellationToken);
            if (result != EngagementPromptDecision.Primary)
            {
                return;
            }

            if (eligible.Value.Kind == EngagementPromptKind.StoreReview)
            {
                // Accepting a review turns off every review threshold permanently, while accepting
                // a donation changes nothing beyond the consumed threshold.
                settings.StoreReviewPromptCompletedPermanently = true;
                await settingsService.SaveAsync(settings, cancellationToken);
            }

            externalUriOpener(request.TargetUri);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is the only exception allowed to reach the caller.
            throw;
        }
        catch
        {
            // Engagement prompts must never surface as operation failures.
        }
        finally
        {
            // Released on every path, including early returns and swallowed exceptions.
            gate.Release();
        }
    }

    /// <summary>
    /// The window restarts when it has never started or when 30 days have elapsed. Clearing the
    /// consumed lists lets every threshold fire again, except reviews after a permanent completion.
    /// </summary>
    private static void ResetWindowIfNeeded(Models.AppSettings settings, DateTimeOffset now)
    {
        if (settings.EngagementPromptWindowStartedAtUtc.HasValue &&
            now - settings.EngagementPromptWindowStartedAtUtc.Value < WindowDuration)
        {
            return;
        }

        settings.EngagementPromptWindowStartedAtUtc = now;
        settings.EngagementCompletedOperationsInWindow = 0;
        settings.ConsumedStoreReviewThresholds.Clear();
        settings.ConsumedDonationThresholds.Clear();
    }

    private static PromptThreshold? FindEligibleThreshold(Models.AppSettings settings)
    {
        foreach (var threshold in Thresholds)
        {
            // Thresholds above the current count are not reached yet. At a count of 10, only 6
            // qualifies.
            if (threshold.Value > settings.EngagementCompletedOperationsInWindow)
            {
                continue;
            }

            if (threshold.Kind == EngagementPromptKind.StoreReview)
            {
                if (settings.StoreReviewPromptCompletedPermanently ||
                    settings.ConsumedStoreReviewThresholds.Contains(threshold.Value))
                {
                    continue;
                }
            }
            else if (settings.ConsumedDonationThresholds.Contains(threshold.Value))
            {
                continue;
            }

            return threshold;
        }

        return null;
    }

    private static void ConsumeThreshold(Models.AppSettings settings, PromptThreshold threshold)
    {
        var values = threshold.Kind == EngagementPromptKind.StoreReview
            ? settings.ConsumedStoreReviewThresholds
            : settings.ConsumedDonationThresholds;
        // Duplicates are not added, and sorting keeps the persisted list in ascending order.
        if (!values.Contains(threshold.Value))
        {
            values.Add(threshold.Value);
            values.Sort();
        }
    }

    private EngagementPromptRequest CreateRequest(EngagementPromptKind kind)
    {
        // Every kind other than StoreReview gets the donation texts and URI.
        if (kind != EngagementPromptKind.StoreReview)
        {
            return new EngagementPromptRequest(
                kind,
                localizationService.GetString("DonationPrompt.Title"),
                localizationService.GetString("Engagement.Donation.Message"),
                localizationService.GetString("DonationPrompt.Donate"),
                localizationService.GetString("DonationPrompt.Later"),
                "https://support.example/donate");
        }

        return new EngagementPromptRequest(
            kind,
            localizationService.GetString("ReviewPrompt.Title"),
            localizationService.GetString("Engagement.Review.Message"),
            localizationService.GetString("ReviewPrompt.Review"),
            localizationService.GetString("ReviewPrompt.Later"),
            "ms-windows-store://review/?ProductId=YOUR_STORE_PRODUCT_ID");
    }

    private static void TryOpenExternalUri(string uri)
    {
        try
        {
            SafeProcessLauncher.TryOpenShell(uri);
        }
        catch
        {
            // Keep the completed operation independent from an optional browser failure.
        }
    }

    private readonly record struct PromptThreshold(int Value, EngagementPromptKind Kind);
}
