/*
 * Backs the support page with localized text, fixed links and a contact address for binding, plus
 * commands that open those links, copy the address and load a supporter list once. Localized
 * properties are computed on every read, so RefreshLocalization only raises notifications, apart
 * from the stored supporter status, which it rebuilds. CopyEmailAsync writes through a retrying
 * clipboard helper and shows feedback through ShowCopyEmailState. The injected scheduler later
 * calls ResetCopyEmailState to clear that feedback. DispatcherTransientActionScheduler runs the
 * latest pending action once on a dispatcher timer.
 */
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BraroFen.Services;

namespace BraroFen.ViewModels.Pages;

public sealed partial class SupportPageViewModel : BaseViewModel
{
    /// <summary>
    /// Fixed link targets: the *Text properties expose them for display and the Open* commands
    /// launch them.
    /// </summary>
    private const string DonationUrl = "https://vendor.example/donate";
    private const string BuyMeACoffeeUrl = "https://buymeacoffee.com/vendorapp";
    private const string WebsiteUrl = "https://vendor.example";
    private const string XProfileUrl = "https://x.com/vendorapp";
    private const string StoreReviewUrl = "ms-windows-store://review/?ProductId=YOUR_STORE_PRODUCT_ID";
    private const string SupportEmailAddress = "support@vendor.example";

    private readonly ILocalizationService localizationService;
    private readonly ISupporterService supporterService;
    private readonly ISettingsService? settingsService;
    private readonly ITransientActionScheduler copyEmailResetScheduler;
    private readonly Func<string, bool> clipboardWriter;
    private readonly Func<TimeSpan, Task> clipboardRetryDelay;
    /// <summary>
    /// Set once under supporterLoadGate and never reset, so every later EnsureSupportersLoadedAsync
    /// call gets the same finished task and no reload happens.
    /// </summary>
    private Task? supporterLoadTask;
    private readonly object supporterLoadGate = new();
    /// <summary>
    /// Empty or whitespace means CopyEmailButtonLabel falls back to the localized CopyEmailLabel.
    /// </summary>
    private string copyEmailButtonOverrideText = string.Empty;
    private string copyEmailStatusText = string.Empty;
    private string supporterStatusText = string.Empty;

    /// <summary>
    /// Uses a dispatcher scheduler that clears the copy feedback four seconds after it was last
    /// shown.
    /// </summary>
    public SupportPageViewModel(
        ILocalizationService localizationService,
        ISupporterService? supporterService = null,
        ISettingsService? settingsService = null)
        : this(localizationService, supporterService, settingsService, new DispatcherTransientActionScheduler(TimeSpan.FromSeconds(4)))
    {
    }

    /// <summary>
    /// All collaborators can be supplied. A null writer defaults to a single real clipboard write,
    /// a null delay to Task.Delay, and a null supporter service to HttpSupporterService.
    /// </summary>
    internal SupportPageViewModel(
        ILocalizationService localizationService,
        ISupporterService? supporterService,
        ISettingsService? settingsService,
        ITransientActionScheduler copyEmailResetScheduler,
        Func<string, bool>? clipboardWriter = null,
        Func<TimeSpan, Task>? clipboardRetryDelay = null)
    {
        this.localizationService = localizationService;
        this.supporterService = supporterService ?? new HttpSupporterService();
        this.settingsService = settingsService;
        this.copyEmailResetScheduler = copyEmailResetScheduler;
        this.clipboardWriter = clipboardWriter ?? TrySetClipboardTextOnce;
        this.clipboardRetryDelay = clipboardRetryDelay ?? Task.Delay;
        Supporters = [];
        // The status starts as the empty-list text until a load or a localization refresh replaces
        // it.
        supporterStatusText = localizationService.GetString("Support.Supporters.Empty");
    }

    public ObservableCollection<string> Supporters { get; }

    public string Title => localizationService.GetString("Support.Title");

    public string Description => localizationService.GetString("Support.Description");

    public string IndependentTitle => localizationService.GetString("Support.Independent.Title");

    public string IndependentDescription => localizationService.GetString("Support.Independent.Description");

    public string OptionalTitle => localizationService.GetString("Support.Optional.Title");

    public string OptionalDescription => localizationService.GetString("Support.Optional.Description");

    public string WhatHelpsTitle => localizationService.GetString("Support.WhatHelps.Title");

    public string WhatHelpsDescription => localizationService.GetString("Support.WhatHelps.Description");

    public string PrivacyTitle => localizationService.GetString("Support.Privacy.Title");

    public string PrivacyDescription => localizationService.GetString("Support.Privacy.Description");

    public string LinksTitle => localizationService.GetString("Support.Links.Title");

    public string LinksDescription => localizationService.GetString("Support.Links.Description");

    public string BuyMeACoffeeLabel => localizationService.GetString("Support.Button.BuyMeCoffee");

    public string DonateLabel => localizationService.GetString("Support.Button.Donate");

    public string WebsiteLabel => localizationService.GetString("Support.Button.Website");

    public string XProfileLabel => localizationService.GetString("Support.Button.XProfile");

    public string StoreReviewLabel => localizationService.GetString("Support.Button.StoreReview");

    public string EmailLabel => localizationService.GetString("Support.Button.Email");

    public string CopyEmailLabel => localizationService.GetString("Support.Button.CopyEmail");

    public string CopyEmailButtonLabel
        => string.IsNullOrWhiteSpace(copyEmailButtonOverrideText) ? CopyEmailLabel : copyEmailButtonOverrideText;

    public string CopyEmailStatusText => copyEmailStatusText;

    public bool HasCopyEmailStatus => !string.IsNullOrWhiteSpace(CopyEmailStatusText);

    public string EmailAddressLabel => localizationService.GetString("Support.Email.Label");

    public string DonateText => DonationUrl;

    public string BuyMeACoffeeText => BuyMeACoffeeUrl;

    public string WebsiteText => WebsiteUrl;

    public string XProfileText => XProfileUrl;

    public string StoreReviewText => StoreReviewUrl;

    public string SupportEmailText => SupportEmailAddress;

    public string WebsiteTooltip => localizationService.GetString("Support.Tooltip.Website");

    public string XProfileTooltip => localizationService.GetString("Support.Tooltip.XProfile");

    public string StoreReviewTooltip => localizationService.GetString("Support.Tooltip.StoreReview");

    public string SupportEmailTooltip => localizationService.GetString("Support.Tooltip.Email");

    public string CopyEmailTooltip => localizationService.GetString("Support.Tooltip.CopyEmail");

    public string DonateTooltip => localizationService.GetString("Support.Tooltip.Donate");

    public string BuyMeACoffeeTooltip => localizationService.GetString("Support.Tooltip.BuyMeCoffee");

    public string SupportersTitle => localizationService.GetString("Support.Supporters.Title");

    public string SupportersDescription => localizationService.GetString("Support.Supporters.Description");

    public string SupportersStatusText => supporterStatusText;

    public bool HasSupporters => Supporters.Count > 0;

    /// <summary>
    /// The lock makes concurrent first callers share one task; LoadSupportersAsync runs up to its
    /// first await while the lock is held.
    /// </summary>
    public Task EnsureSupportersLoadedAsync()
    {
        lock (supporterLoadGate)
        {
            return supporterLoadTask ??= LoadSupportersAsync();
        }
    }

    /// <summary>
    /// The generated commands go through OpenExternalUri, which swallows launch errors, so a failed
    /// open shows nothing.
    /// </summary>
    [RelayCommand]
    private static void OpenDonate() => OpenExternalUri(DonationUrl);

    [RelayCommand]
    private static void OpenBuyMeACoffee() => OpenExternalUri(BuyMeACoffeeUrl);

    [RelayCommand]
    private static void OpenWebsite() => OpenExternalUri(WebsiteUrl);

    [RelayCommand]
    private static void OpenXProfile() => OpenExternalUri(XProfileUrl);

    [RelayCommand]
    private async Task OpenStoreReviewAsync()
    {
        // Without a settings service the review link opens and nothing is recorded. With one, the
        // permanent-completion flag is saved first; if the save throws, the link is not opened.
        if (settingsService is not null)
        {
            var settings = settingsService.Current;
            settings.StoreReviewPromptCompletedPermanently = true;
            await settingsService.SaveAsync(settings).ConfigureAwait(true);
        }

        OpenExternalUri(StoreReviewUrl);
    }

    [RelayCommand]
    private static void OpenSupportEmail()
        => OpenExternalUri(ProductLinks.CreateSupportEmail("BraroFen Support"));

    [RelayCommand]
    private async Task CopyEmailAsync()
    {
        // On success the button briefly shows the copied text. On failure the button keeps its
        // normal label and only the status line reports it. Both paths restart the reset timer.
        if (await TrySetClipboardTextAsync(SupportEmailAddress).ConfigureAwait(true))
        {
            ShowCopyEmailState(
                localizationService.GetString("Support.Copy.Copied"),
                localizationService.GetString("Support.Copy.CopiedButton"));
            return;
        }

        ShowCopyEmailState(
            localizationService.GetString("Support.Copy.Failed"),
            CopyEmailLabel);
    }

    public void RefreshLocalization()
    {
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(Description));
        OnPropertyChanged(nameof(IndependentTitle));
        OnPropertyChanged(nameof(IndependentDescription));
        OnPropertyChanged(nameof(OptionalTitle));
        OnPropertyChanged(nameof(OptionalDescription));
        OnPropertyChanged(nameof(WhatHelpsTitle));
        OnPropertyChanged(nameof(WhatHelpsDescription));
        OnPropertyChanged(nameof(PrivacyTitle));
        OnPropertyChanged(nameof(PrivacyDescription));
        OnPropertyChanged(nameof(LinksTitle));
        OnPropertyChanged(nameof(LinksDescription));
        OnPropertyChanged(nameof(BuyMeACoffeeLabel));
        OnPropertyChanged(nameof(DonateLabel));
        OnPropertyChanged(nameof(WebsiteLabel));
        OnPropertyChanged(nameof(XProfileLabel));
        OnPropertyChanged(nameof(StoreReviewLabel));
        OnPropertyChanged(nameof(EmailLabel));
        OnPropertyChanged(nameof(CopyEmailLabel));
        OnPropertyChanged(nameof(CopyEmailButtonLabel));
        OnPropertyChanged(nameof(CopyEmailStatusText));
        OnPropertyChanged(nameof(HasCopyEmailStatus));
        OnPropertyChanged(nameof(EmailAddressLabel));
        OnPropertyChanged(nameof(DonateText));
        OnPropertyChanged(nameof(BuyMeACoffeeText));
        OnPropertyChanged(nameof(StoreReviewText));
        OnPropertyChanged(nameof(XProfileText));
        OnPropertyChanged(nameof(WebsiteTooltip));
        OnPropertyChanged(nameof(XProfileTooltip));
        OnPropertyChanged(nameof(StoreReviewTooltip));
        OnPropertyChanged(nameof(SupportEmailTooltip));
        OnPropertyChanged(nameof(CopyEmailTooltip));
        OnPropertyChanged(nameof(DonateTooltip));
        OnPropertyChanged(nameof(BuyMeACoffeeTooltip));
        OnPropertyChanged(nameof(SupportersTitle));
        OnPropertyChanged(nameof(SupportersDescription));

        // This text is stored, not computed on read, so it must be rebuilt in the new language.
        // For example, 3 loaded supporters gives the Loaded text formatted with 3.
        supporterStatusText = HasSupporters
            ? localizationService.Format("Support.Supporters.Loaded", Supporters.Count)
            : localizationService.GetString("Support.Supporters.Empty");

        OnPropertyChanged(nameof(SupportersStatusText));
        OnPropertyChanged(nameof(HasSupporters));
    }

    /// <summary>
    /// Replaces the collection contents with the service result and sets a count-based status. The
    /// collection is cleared only after the fetch returns, so a fetch that throws leaves it
    /// unchanged. Any exception sets the status to the empty text.
    /// </summary>
    private async Task LoadSupportersAsync()
    {
        try
        {
            var supporters = await supporterService.GetSupportersAsync().ConfigureAwait(true);
            Supporters.Clear();

            foreach (var supporter in supporters)
            {
                Supporters.Add(supporter);
            }

            supporterStatusText = Supporters.Count == 0
                ? localizationService.GetString("Support.Supporters.Empty")
                : localizationService.Format("Support.Supporters.Loaded", Supporters.Count);
        }
        catch
        {
            supporterStatusText = localizationService.GetString("Support.Supporters.Empty");
        }

        // HasSupporters is derived from the collection count, so it is raised only after the
        // collection has changed.
        OnPropertyChanged(nameof(HasSupporters));
        OnPropertyChanged(nameof(SupportersStatusText));
    }

    private void ShowCopyEmailState(string statusText, string buttonText)
    {
        copyEmailStatusText = statusText;
        copyEmailButtonOverrideText = buttonText;

        OnPropertyChanged(nameof(CopyEmailStatusText));
        OnPropertyChanged(nameof(HasCopyEmailStatus));
        OnPropertyChanged(nameof(CopyEmailButtonLabel));

        // Restart replaces any pending reset, so a second copy inside the window extends the
        // feedback instead of letting the earlier timer clear it.
        copyEmailResetScheduler.Restart(ResetCopyEmailState);
    }

    private void ResetCopyEmailState()
    {
        copyEmailButtonOverrideText = string.Empty;
        copyEmailStatusText = string.Empty;

        OnPropertyChanged(nameof(CopyEmailStatusText));
        OnPropertyChanged(nameof(HasCopyEmailStatus));
        OnPropertyChanged(nameof(CopyEmailButtonLabel));
    }

    private async Task<bool> TrySetClipboardTextAsync(string text)
    {
        // Clipboard.SetText is flaky because the OLE clipboard can be transiently
        // locked by other processes. Retry briefly without blocking the UI thread.
        const int maxAttempts = 10;

        // Up to 10 attempts with a 50 ms wait between them, which is 9 waits or about 450 ms at
        // most. A writer that returns false and one that throws both count as a failed attempt.
        for (int attempt = 0; attempt < maxAttempts; attempt++)
        {
            try
            {
                if (clipboardWriter(text))
                {
                    return true;
                }
            }
            catch
            {
            }

            // There is no wait after the last attempt, so a total failure returns at once.
            if (attempt < maxAttempts - 1)
            {
                await clipboardRetryDelay(TimeSpan.FromMilliseconds(50)).ConfigureAwait(true);
            }
        }

        return false;
    }

    /// <summary>
    /// The default writer maps any exception from the clipboard call to false, so each attempt
    /// gives a simple yes or no.
    /// </summary>
    private static bool TrySetClipboardTextOnce(string text)
    {
        try
        {
            System.Windows.Clipboard.SetText(text);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Launcher exceptions are swallowed so that none of the open commands ever surfaces an error.
    /// </summary>
    private static void OpenExternalUri(string uri)
    {
        try
        {
            SafeProcessLauncher.TryOpenShell(uri);
        }
        catch
        {
        }
    }
}

/// <summary>
/// Runs one pending action an interval after the most recent Restart. The timer belongs to the
/// dispatcher of the constructing thread, and Background priority queues its tick behind input and
/// rendering work.
/// </summary>
internal sealed class DispatcherTransientActionScheduler : ITransientActionScheduler
{
    private readonly System.Windows.Threading.DispatcherTimer timer;
    private Action? pendingAction;

    public DispatcherTransientActionScheduler(TimeSpan interval)
    {
        timer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background)
        {
            Interval = interval
        };
        timer.Tick += OnTick;
    }

    public void Restart(Action action)
    {
        ArgumentNullException.ThrowIfNull(action);

        // Stopping first restarts the countdown, so the action runs a full interval after the
        // latest call, and only the latest action is kept.
        timer.Stop();
        pendingAction = action;
        timer.Start();
    }

    private void OnTick(object? sender, EventArgs e)
    {
        // Stopping makes each Restart fire once. The pending action is cleared before it runs, so
        // a Restart made inside the callback keeps its new action.
        timer.Stop();
        var callback = pendingAction;
        pendingAction = null;

        if (callback is null)
        {
            return;
        }

        callback();
    }
}
