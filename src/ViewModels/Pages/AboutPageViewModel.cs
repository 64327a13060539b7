/*
 * Backs the About page. Most members are read-only text, either looked up through the localization
 * service or read from the metadata assembly, and a set of commands passes links and the local
 * notices file to the shell. An update check starts in CheckForUpdatesAsync, or arrives as a
 * finished result through ApplyAutomaticUpdateCheckResult. Either way it ends in ApplyManifest,
 * which fills the observable release fields and raises change notifications for the display texts
 * built from them. The last-check time lives in the settings service's current settings, not in
 * this object. After a culture change, RefreshLocalization must be called so the view reads the
 * bound text again.
 */
using System.IO;
using System.Reflection;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BraroFen.Models;
using BraroFen.Services;

namespace BraroFen.ViewModels.Pages;

public sealed partial class AboutPageViewModel : BaseViewModel
{
    /// <summary>
    /// Each link constant feeds both a displayed text property and the command that opens it, so
    /// the text shown always matches what is opened, except for the support email command, which
    /// builds its target separately.
    /// </summary>
    private const string WebsiteUrl = "https://pdftools.example";
    private const string XProfileUrl = "https://x.com/example_profile";
    private const string SupportEmailAddress = "support@pdftools.example";
    private const string DonationUrl = "https://pdftools.example/donate";

    private readonly ILocalizationService localizationService;
    private readonly ISettingsService settingsService;
    private readonly IUpdateService updateService;
    private readonly IUpdateReleaseTargetResolver updateReleaseTargetResolver;
    /// <summary>
    /// Used for the product name, the version text and the release target resolver, so all three
    /// describe the same assembly.
    /// </summary>
    private readonly System.Reflection.Assembly metadataAssembly;

    /// <summary>
    /// While true, CanCheckForUpdates returns false, and the attribute makes the check command
    /// query it again, so the button is disabled during a running check.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(CheckForUpdatesCommand))]
    private bool isCheckingForUpdates;

    /// <summary>
    /// An empty string means there is no release to open. Every change refreshes CanOpenRelease and
    /// the CanExecute state of OpenReleaseCommand.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanOpenRelease))]
    [NotifyCanExecuteChangedFor(nameof(OpenReleaseCommand))]
    private string latestReleaseUrl = string.Empty;

    [ObservableProperty]
    private string latestVersion = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasLatestReleaseDate))]
    private string latestReleaseDate = string.Empty;

    [ObservableProperty]
    private string latestChecksum = string.Empty;

    [ObservableProperty]
    private string releaseNotesUrl = string.Empty;

    /// <summary>
    /// Assigned in the constructor, so it is non-null from the start even though it has no
    /// initializer.
    /// </summary>
    [ObservableProperty]
    private string updateStatusText;

    /// <summary>
    /// The update service, metadata assembly and resolver are optional so they can be replaced.
    /// When they are null, the HTTP service, this type's own assembly and a resolver built over
    /// that assembly are used.
    /// </summary>
    public AboutPageViewModel(
        ILocalizationService localizationService,
        ISettingsService settingsService,
        IUpdateService? updateService = null,
        System.Reflection.Assembly? metadataAssembly = null,
        IUpdateReleaseTargetResolver? updateReleaseTargetResolver = null)
    {
        this.localizationService = localizationService;
        this.settingsService = settingsService;
        this.updateService = updateService ?? new HttpUpdateService();
        this.metadataAssembly = metadataAssembly ?? typeof(AboutPageViewModel).Assembly;
        // Uses the field, not the parameter, so a null argument still gives the resolver the same
        // defaulted assembly.
        this.updateReleaseTargetResolver = updateReleaseTargetResolver
            ?? new UpdateReleaseTargetResolver(metadataAssembly: this.metadataAssembly);
        // Assigns the backing field directly, so no change notification is raised while the object
        // is being constructed.
        updateStatusText = localizationService.GetString("About.Update.Status.Ready");
        // Built once here. The names and licence strings are not localized, so RefreshLocalization
        // does not need to rebuild them.
        ThirdPartyAcknowledgements = CreateThirdPartyAcknowledgements();
    }

    public string Title => localizationService.GetString("About.Title");

    public string ProductNameLabel => localizationService.GetString("About.ProductName.Label");

    /// <summary>
    /// Prefers the assembly's product attribute and falls back to the localized product name only
    /// when that attribute is missing.
    /// </summary>
    public string ProductName =>
        metadataAssembly.GetCustomAttribute<System.Reflection.AssemblyProductAttribute>()?.Product
        ?? localizationService.GetString("App.ProductName");

    public string IdentityTitle => localizationService.GetString("About.Identity.Title");

    public string IdentityDescription => localizationService.GetString("About.Identity.Description");

    public string IdentitySignalLocal => localizationService.GetString("About.Identity.Signal.Local");

    public string IdentitySignalNoAccount => localizationService.GetString("About.Identity.Signal.NoAccount");

    public string IdentitySignalManualUpdates => localizationService.GetString("About.Identity.Signal.ManualUpdates");

    public string PurposeTitle => localizationService.GetString("About.Purpose.Title");

    public string PurposeDescription => localizationService.GetString("About.Purpose.Description");

    public string VersionLabel => localizationService.GetString("About.Version.Label");

    public string VersionText =>
        metadataAssembly.GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()?.InformationalVersion
        ?? metadataAssembly.GetName().Version?.ToString()
        ?? "1.0.0";

    public string DescriptionLabel => localizationService.GetString("About.Description.Label");

    public string DescriptionText => localizationService.GetString("About.Description");

    public string SemVerTitle => localizationService.GetString("About.SemVer.Title");

    public string SemVerDescription => localizationService.GetString("About.SemVer.Description");

    public string PrivacyTitle => localizationService.GetString("About.Privacy.Title");

    public string PrivacyDescription => localizationService.GetString("About.Privacy.Description");

    public string ContactTitle => localizationService.GetString("About.Contact.Title");

    public string ContactDescription => localizationService.GetString("About.Contact.Description");

    public string WebsiteAddressLabel => localizationService.GetString("About.Contact.WebsiteAddress");

    public string SupportEmailAddressLabel => localizationService.GetString("About.Contact.SupportEmailAddress");

    public string XProfileAddressLabel => localizationService.GetString("About.Contact.XProfileAddress");

    public string WebsiteLabel => localizationService.GetString("About.Contact.Website");

    public string XProfileLabel => localizationService.GetString("About.Contact.XProfile");

    public string SupportEmailLabel => localizationService.GetString("About.Contact.SupportEmail");

    public string BuyMeACoffeeLabel => localizationService.GetString("About.Contact.BuyMeCoffee");

    public string ContributionNote => localizationService.GetString("About.Contact.ContributionNote");

    public string WebsiteText => WebsiteUrl;

    public string XProfileText => XProfileUrl;

    public string SupportEmailText => SupportEmailAddress;

    public string BuyMeACoffeeText => DonationUrl;

    public string WebsiteTooltip => localizationService.GetString("About.Tooltip.Website");

    public string XProfileTooltip => localizationService.GetString("About.Tooltip.XProfile");

    public string SupportEmailTooltip => localizationService.GetString("About.Tooltip.Email");

    public string BuyMeACoffeeTooltip => localizationService.GetString("About.Tooltip.Contribution");

    public string CopyrightText => localizationService.GetString("About.Copyright");

    public string ThirdPartyTitle => localizationService.GetString("About.ThirdParty.Title");

    public string ThirdPartyDescription => localizationService.GetString("About.ThirdParty.Description");

    public string OpenThirdPartyNoticesLabel => localizationService.GetString("About.ThirdParty.OpenNotices");

    public string UpdateTitle => localizationService.GetString("About.Update.Title");

    public string UpdateDescription => localizationService.GetString("About.Update.Description");

    public string ReleaseInfoTitle => localizationService.GetString("About.Update.ReleaseInfo.Title");

    public string ReleaseInfoDescription => localizationService.GetString("About.Update.ReleaseInfo.Description");

    public string UpdatePreferenceText => localizationService.GetString("About.Update.Preference.Enabled");

    public string UpdateManifestUrlLabel => localizationService.GetString("About.Update.ManifestUrl");

    /// <summary>
    /// The same manifest address that CheckForUpdatesAsync passes to the update service. The two
    /// literals must stay equal so the page shows the address actually queried.
    /// </summary>
    public string UpdateManifestUrlText => "https://www.pdftools.example/updates/pdf-tools/latest.json";

    public string CurrentVersionLabel => localizationService.GetString("About.Update.CurrentVersion");

    public string CurrentVersionText => VersionText;

    public string LastUpdateCheckLabel => localizationService.GetString("About.Update.LastChecked");

    /// <summary>
    /// The stored timestamp is UTC. It is converted to local time and formatted with the current
    /// culture's general short date and time pattern. A null value shows the localized "never"
    /// text.
    /// </summary>
    public string LastUpdateCheckText =>
        settingsService.Current.LastUpdateCheckUtc is { } checkedAt
            ? localizationService.Format("About.Update.LastChecked.Value", checkedAt.LocalDateTime.ToString("g", localizationService.CurrentCulture))
            : localizationService.GetString("About.Update.LastChecked.Never");

    public string LatestVersionLabel => localizationService.GetString("About.Update.LatestVersion");

    /// <summary>
    /// This, ReleaseUrlText, ChecksumText and ReleaseNotesText show a localized placeholder while
    /// the underlying field is empty or whitespace. They are computed, so ApplyManifest and
    /// RefreshLocalization must raise their notifications by hand.
    /// </summary>
    public string LatestVersionText =>
        string.IsNullOrWhiteSpace(LatestVersion)
            ? localizationService.GetString("About.Update.NotChecked")
            : LatestVersion;

    public string LatestReleaseDateLabel => localizationService.GetString("About.Update.ReleaseDate");

    public string LatestReleaseDateText => LatestReleaseDate;

    public bool HasLatestReleaseDate => !string.IsNullOrWhiteSpace(LatestReleaseDate);

    public string ReleaseUrlLabel => localizationService.GetString("About.Update.ReleaseUrl");

    public string ReleaseUrlText =>
        string.IsNullOrWhiteSpace(LatestReleaseUrl)
            ? localizationService.GetString("About.Update.NotAvailable")
            : LatestReleaseUrl;

    public string ChecksumLabel => localizationService.GetString("About.Update.Checksum");

    public string ChecksumText =>
        string.IsNullOrWhiteSpace(LatestChecksum)
            ? localizationService.GetString("About.Update.NotAvailable")
            : LatestChecksum;

    public string ReleaseNotesLabel => localizationService.GetString("About.Update.ReleaseNotes");

    public string ReleaseNotesText =>
        string.IsNullOrWhiteSpace(ReleaseNotesUrl)
            ? localizationService.GetString("About.Update.NotAvailable")
            : ReleaseNotesUrl;

    public string CheckForUpdatesLabel => localizationService.GetString("About.Update.CheckButton");

    public string OpenReleaseLabel => localizationService.GetString("About.Update.OpenRelease");

    public string ManualUpdateNote => localizationService.GetString("About.Update.ManualOnly");

    /// <summary>
    /// Also serves as the CanExecute of OpenReleaseCommand, so the button is enabled only when
    /// ApplyManifest stored a supported release URL.
    /// </summary>
    public bool CanOpenRelease => !string.IsNullOrWhiteSpace(LatestReleaseUrl);

    public IReadOnlyList<ThirdPartyAcknowledgementViewModel> ThirdPartyAcknowledgements { get; }

    [RelayCommand]
    private static void OpenWebsite()
    {
        OpenExternalUri(WebsiteUrl);
    }

    [RelayCommand]
    private static void OpenXProfile()
    {
        OpenExternalUri(XProfileUrl);
    }

    [RelayCommand]
    private static void OpenSupportEmail()
    {
        OpenExternalUri(ProductLinks.CreateSupportEmail("BraroFen Support"));
    }

    [RelayCommand]
    private static void OpenBuyMeACoffee()
    {
        OpenExternalUri(DonationUrl);
    }

    [RelayCommand]
    private static void OpenThirdPartyNotices()
    {
        // Null when no notices file is found anywhere. In that case the command does nothing.
        var noticesPath = ResolveThirdPartyNoticesPath();
        if (!string.IsNullOrWhiteSpace(noticesPath))
        {
            OpenExternalUri(noticesPath);
        }
    }

    [RelayCommand(CanExecute = nameof(CanCheckForUpdates))]
    private async Task CheckForUpdatesAsync()
    {
        // Setting this flag first disables the command before the first await, so a second click
        // cannot start an overlapping check.
        IsCheckingForUpdates = true;
        UpdateStatusText = localizationService.GetString("About.Update.Status.Checking");

        try
        {
            // ConfigureAwait(true) resumes on the calling UI context, so the property setters that
            // follow raise their notifications on the thread the bindings expect.
            var result = await updateService.CheckForUpdatesAsync(VersionText, "https://www.pdftools.example/updates/pdf-tools/latest.json").ConfigureAwait(true);
            // The timestamp is recorded and saved before the result is inspected, so a failed
            // check still counts as a check.
            settingsService.Current.LastUpdateCheckUtc = DateTimeOffset.UtcNow;
            await settingsService.SaveAsync(settingsService.Current).ConfigureAwait(true);

            // A failed check, or a successful one without a manifest, leaves the previously shown
            // release fields untouched and changes only the status text and the last-check time.
            if (!result.IsSuccess || result.Manifest is null)
            {
                OnPropertyChanged(nameof(LastUpdateCheckText));
                UpdateStatusText = localizationService.GetString("About.Update.Status.Unavailable");
                return;
            }

            ApplyManifest(result.Manifest);
            OnPropertyChanged(nameof(LastUpdateCheckText));
            UpdateStatusText = result.IsUpdateAvailable
                ? localizationService.GetString("About.Update.Status.Available")
                : localizationService.GetString("About.Update.Status.UpToDate");
        }
        finally
        {
            // Runs even if the service or the settings save throws, so the check command is
            // re-enabled in every case.
            IsCheckingForUpdates = false;
            OnPropertyChanged(nameof(UpdatePreferenceText));
        }
    }

    /// <summary>
    /// Takes a result from a check run elsewhere. It reads the settings timestamp again, and on
    /// success it applies the manifest in the same way as the manual check.
    /// </summary>
    public void ApplyAutomaticUpdateCheckResult(UpdateCheckResult result)
    {
        ArgumentNullException.ThrowIfNull(result);

        OnPropertyChanged(nameof(LastUpdateCheckText));
        OnPropertyChanged(nameof(UpdatePreferenceText));

        // Unlike the manual check, failure leaves the status text as it was instead of reporting
        // that updates are unavailable.
        if (!result.IsSuccess || result.Manifest is null)
        {
            return;
        }

        ApplyManifest(result.Manifest);
        UpdateStatusText = result.IsUpdateAvailable
            ? localizationService.GetString("About.Update.Status.Available")
            : localizationService.GetString("About.Update.Status.UpToDate");
    }

    private bool CanCheckForUpdates() => !IsCheckingForUpdates;

    [RelayCommand(CanExecute = nameof(CanOpenRelease))]
    private void OpenRelease()
    {
        // Checked again because the command can be executed directly without first querying
        // CanExecute.
        if (CanOpenRelease)
        {
            OpenExternalUri(LatestReleaseUrl);
        }
    }

    /// <summary>
    /// Re-notifies every localized or culture-formatted computed property. It then resets the
    /// status to the ready text, which replaces any status left by an earlier check.
    /// </summary>
    public void RefreshLocalization()
    {
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(IdentityTitle));
        OnPropertyChanged(nameof(IdentityDescription));
        OnPropertyChanged(nameof(IdentitySignalLocal));
        OnPropertyChanged(nameof(IdentitySignalNoAccount));
        OnPropertyChanged(nameof(IdentitySignalManualUpdates));
        OnPropertyChanged(nameof(PurposeTitle));
        OnPropertyChanged(nameof(PurposeDescription));
        OnPropertyChanged(nameof(ProductNameLabel));
        OnPropertyChanged(nameof(VersionLabel));
        OnPropertyChanged(nameof(DescriptionLabel));
        OnPropertyChanged(nameof(DescriptionText));
        OnPropertyChanged(nameof(SemVerTitle));
        OnPropertyChanged(nameof(SemVerDescription));
        OnPropertyChanged(nameof(PrivacyTitle));
        OnPropertyChanged(nameof(PrivacyDescription));
        OnPropertyChanged(nameof(ContactTitle));
        OnPropertyChanged(nameof(ContactDescription));
        OnPropertyChanged(nameof(WebsiteAddressLabel));
        OnPropertyChanged(nameof(SupportEmailAddressLabel));
        OnPropertyChanged(nameof(XProfileAddressLabel));
        OnPropertyChanged(nameof(WebsiteLabel));
        OnPropertyChanged(nameof(XProfileLabel));
        OnPropertyChanged(nameof(SupportEmailLabel));
        OnPropertyChanged(nameof(BuyMeACoffeeLabel));
        OnPropertyChanged(nameof(ContributionNote));
        OnPropertyChanged(nameof(WebsiteTooltip));
        OnPropertyChanged(nameof(XProfileTooltip));
        OnPropertyChanged(nameof(SupportEmailTooltip));
        OnPropertyChanged(nameof(BuyMeACoffeeTooltip));
        OnPropertyChanged(nameof(CopyrightText));
        OnPropertyChanged(nameof(ThirdPartyTitle));
        OnPropertyChanged(nameof(ThirdPartyDescription));
        OnPropertyChanged(nameof(OpenThirdPartyNoticesLabel));
        OnPropertyChanged(nameof(UpdateTitle));
        OnPropertyChanged(nameof(UpdateDescription));
        OnPropertyChanged(nameof(ReleaseInfoTitle));
        OnPropertyChanged(nameof(ReleaseInfoDescription));
        OnPropertyChanged(nameof(UpdatePreferenceText));
        OnPropertyChanged(nameof(UpdateManifestUrlLabel));
        OnPropertyChanged(nameof(CurrentVersionLabel));
        OnPropertyChanged(nameof(LastUpdateCheckLabel));
        OnPropertyChanged(nameof(LastUpdateCheckText));
        OnPropertyChanged(nameof(LatestVersionLabel));
        OnPropertyChanged(nameof(LatestVersionText));
        OnPropertyChanged(nameof(LatestReleaseDateLabel));
        OnPropertyChanged(nameof(LatestReleaseDateText));
        OnPropertyChanged(nameof(ReleaseUrlLabel));
        OnPropertyChanged(nameof(ReleaseUrlText));
        OnPropertyChanged(nameof(ChecksumLabel));
        OnPropertyChanged(nameof(ChecksumText));
        OnPropertyChanged(nameof(ReleaseNotesLabel));
        OnPropertyChanged(nameof(ReleaseNotesText));
        OnPropertyChanged(nameof(CheckForUpdatesLabel));
        OnPropertyChanged(nameof(OpenReleaseLabel));
        OnPropertyChanged(nameof(ManualUpdateNote));
        UpdateStatusText = localizationService.GetString("About.Update.Status.Ready");
    }

    /// <summary>
    /// The generated setters notify only their own properties, plus CanOpenRelease for the URL and
    /// HasLatestReleaseDate for the date. The derived display texts are therefore notified by hand
    /// at the end.
    /// </summary>
    private void ApplyManifest(UpdateManifest manifest)
    {
        LatestVersion = manifest.EffectiveVersion;
        // Formatted with the current culture's short date pattern. A missing date becomes empty,
        // which makes HasLatestReleaseDate false.
        LatestReleaseDate = manifest.ReleaseDate?.LocalDateTime.ToString("d", localizationService.CurrentCulture) ?? string.Empty;
        var releaseUrl = updateReleaseTargetResolver.Resolve(manifest);
        // Whatever the resolver returns is kept only if IsSupportedReleaseTarget accepts it.
        // Otherwise the URL is cleared, which disables OpenReleaseCommand and shows the
        // placeholder text.
        LatestReleaseUrl = UpdateReleaseTargetResolver.IsSupportedReleaseTarget(releaseUrl) ? releaseUrl : string.Empty;
        // Null checksum or release notes values are stored as empty strings, so the text
        // properties show the placeholder instead of null.
        LatestChecksum = manifest.EffectiveChecksum ?? string.Empty;
        ReleaseNotesUrl = manifest.EffectiveReleaseNotesUrl ?? string.Empty;
        OnPropertyChanged(nameof(LatestVersionText));
        OnPropertyChanged(nameof(LatestReleaseDateText));
        OnPropertyChanged(nameof(ReleaseUrlText));
        OnPropertyChanged(nameof(ChecksumText));
        OnPropertyChanged(nameof(ReleaseNotesText));
    }

    /// <summary>
    /// Each entry passes four strings positionally: component name, version, licence and a
    /// reference link. The order of the entries is the order in which they are listed on the page.
    /// </summary>
    private static IReadOnlyList<ThirdPartyAcknowledgementViewModel> CreateThirdPartyAcknowledgements() =>
    [
        new(
            ".NET / Windows Presentation Foundation (WPF)",
            "8.0",
            "MIT",
            "https://github.com/dotnet/wpf"),
        new(
            "Windows SDK .NET projections / Windows.Data.Pdf",
            "10.0.19041.56 reference",
            "Microsoft Windows SDK terms",
            "https://learn.microsoft.com/uwp/api/windows.data.pdf"),
        new(
            "CommunityToolkit.Mvvm",
            "8.4.2",
            "MIT",
            "https://github.com/CommunityToolkit/dotnet"),
        new(
            "Microsoft ONNX Runtime",
            "1.23.2",
            "MIT",
            "https://github.com/microsoft/onnxruntime"),
        new(
            "OpenCV",
            "4.13",
            "Apache-2.0",
            "https://github.com/opencv/opencv"),
        new(
            "OpenCvSharp",
            "4.13.0.20260627",
            "Apache-2.0",
            "https://github.com/shimat/opencvsharp"),
        new(
            "PDFsharp",
            "6.2.4",
            "MIT",
            "https://docs.pdfsharp.net/"),
        new(
            "Tesseract OCR runtime",
            "5.5.3",
            "Apache-2.0",
            "https://github.com/tesseract-ocr/tesseract"),
        new(
            "Leptonica native library",
            "1.87.0",
            "BSD-style",
            "http://www.leptonica.org/"),
        new(
            "Tesseract .NET compatibility wrapper",
            "5.2.0",
            "Apache-2.0",
            "https://github.com/charlesw/tesseract/"),
        new(
            "Leptonica compatibility fallback",
            "1.82.0",
            "BSD-style",
            "http://www.leptonica.org/"),
        new(
            "UVDoc model",
            "4c9b82b-r1",
            "MIT",
            "https://github.com/tanguymagne/UVDoc"),
        new(
            "Tesseract tessdata_best language data",
            "4.1.0",
            "Apache-2.0",
            "https://github.com/tesseract-ocr/tessdata_best")
    ];

    private static string? ResolveThirdPartyNoticesPath()
    {
        // First tries the docs folder next to the running application.
        var outputPath = Path.Combine(AppContext.BaseDirectory, "docs", "THIRD_PARTY_NOTICES.md");
        if (File.Exists(outputPath))
        {
            return outputPath;
        }

        // Then walks upward through the parents of the base directory, which is useful when
        // running from a nested build output. The first iteration repeats the check above. For
        // example, from a base of App\bin\Debug it tries App\bin\Debug\docs, App\bin\docs,
        // App\docs and so on up to the drive root, then returns null.
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        while (directory is not null)
        {
            var candidate = Path.Combine(directory.FullName, "docs", "THIRD_PARTY_NOTICES.md");
            if (File.Exists(candidate))
            {
                return candidate;
            }

            directory = directory.Parent;
        }

        return null;
    }

    /// <summary>
    /// All external opening goes through here, so a link, mail target or file path that the shell
    /// cannot handle never throws out of a command.
    /// </summary>
    private static void OpenExternalUri(string uri)
    {
        try
        {
            SafeProcessLauncher.TryOpenShell(uri);
        }
        catch
        {
            // Keep the About page usable when the shell cannot launch an application.
        }
    }
}
