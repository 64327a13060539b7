/*
 * Backs one row in the OCR language list, either a single language pack or the aggregate "all
 * languages" row built by CreateAllLanguages. A single row takes everything from Pack and IsBusy.
 * The aggregate row ignores most of the pack and instead shows ready, total and missing-byte
 * figures that its owner passes in through UpdateAllLanguagesSummary. All texts are fetched from
 * the localization service when read. UpdatePack, UpdateAllLanguagesSummary and
 * RefreshLocalization therefore raise change notifications for the computed properties that depend
 * on what changed.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using BraroFen.Models;
using BraroFen.Services;

namespace BraroFen.ViewModels.Pages;

public sealed partial class OcrLanguagePackViewModel : BaseViewModel
{
    private readonly ILocalizationService localizationService;
    /// <summary>
    /// Set once at construction. The public constructor always passes false, so only
    /// CreateAllLanguages produces an aggregate row.
    /// </summary>
    private readonly bool isAllLanguages;
    /// <summary>
    /// Used only by the aggregate row; single rows keep these at zero.
    /// </summary>
    private int allLanguagesReadyCount;
    private int allLanguagesTotalCount;
    private long allLanguagesMissingBytes;

    [ObservableProperty] private OcrLanguagePack pack;

    /// <summary>
    /// Busy overrides the pack state. It blocks install, remove and reinstall and switches to the
    /// installing texts, which is why those dependents are notified here.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanInstall))]
    [NotifyPropertyChangedFor(nameof(CanRemove))]
    [NotifyPropertyChangedFor(nameof(CanReinstall))]
    [NotifyPropertyChangedFor(nameof(StatusText))]
    [NotifyPropertyChangedFor(nameof(StatusHelpText))]
    private bool isBusy;

    public OcrLanguagePackViewModel(OcrLanguagePack pack, ILocalizationService localizationService)
        : this(pack, localizationService, false, 0, 0, 0)
    {
    }

    private OcrLanguagePackViewModel(
        OcrLanguagePack pack,
        ILocalizationService localizationService,
        bool isAllLanguages,
        int allLanguagesReadyCount,
        int allLanguagesTotalCount,
        long allLanguagesMissingBytes)
    {
        this.pack = pack;
        this.localizationService = localizationService;
        this.isAllLanguages = isAllLanguages;
        // Negative counts and sizes are clamped to zero, so the aggregate figures are never
        // negative.
        this.allLanguagesReadyCount = Math.Max(0, allLanguagesReadyCount);
        this.allLanguagesTotalCount = Math.Max(0, allLanguagesTotalCount);
        this.allLanguagesMissingBytes = Math.Max(0L, allLanguagesMissingBytes);
    }

    public static OcrLanguagePackViewModel CreateAllLanguages(
        ILocalizationService localizationService,
        int readyCount,
        int totalCount,
        long missingBytes)
    {
        ArgumentNullException.ThrowIfNull(localizationService);
        // The aggregate row gets a pack with empty strings, zero size and the NotInstalled state.
        // Properties that read Pack directly, such as OptionalDownloadSummary, therefore show the
        // missing text for this row.
        return new OcrLanguagePackViewModel(
            new OcrLanguagePack(
                string.Empty,
                string.Empty,
                string.Empty,
                0,
                string.Empty,
                string.Empty,
                string.Empty,
                OcrLanguageInstallState.NotInstalled,
                null),
            localizationService,
            true,
            readyCount,
            totalCount,
            missingBytes);
    }

    public bool IsAllLanguages => isAllLanguages;

    public bool IsSpecificLanguage => !isAllLanguages;

    public int AllLanguagesReadyCount => allLanguagesReadyCount;

    public int AllLanguagesTotalCount => allLanguagesTotalCount;

    public long AllLanguagesMissingBytes => allLanguagesMissingBytes;

    /// <summary>
    /// Clamped so that more ready than total cannot go negative. Ready 7 of total 5 gives 0, which
    /// makes the aggregate row show ready and disables install.
    /// </summary>
    public int AllLanguagesMissingCount => Math.Max(0, allLanguagesTotalCount - allLanguagesReadyCount);

    public string DisplayName => IsAllLanguages
        ? localizationService.GetString("Ocr.Language.All.DisplayName")
        : GetLocalizedLanguageName();

    public string TrainedDataCode => IsAllLanguages ? string.Empty : Pack.TrainedDataCode;

    public string PinnedRawUrl => Pack.PinnedRawUrl;

    public string InstalledPath => Pack.InstalledPath;

    public string VersionText => string.IsNullOrWhiteSpace(Pack.InstalledVersionOrCommit)
        ? localizationService.GetString("Ocr.Language.Version.NotInstalled")
        : Pack.InstalledVersionOrCommit;

    /// <summary>
    /// The aggregate row shows the bytes still to download rather than a pack size.
    /// </summary>
    public string ExpectedSizeText => FormatFileSize(IsAllLanguages ? AllLanguagesMissingBytes : Pack.ExpectedSize);

    public string Sha256Short
    {
        get
        {
            if (IsAllLanguages)
            {
                return string.Empty;
            }

            // Keeps the first 12 characters of the hash; shorter values pass through unchanged.
            return Pack.Sha256.Length > 12 ? Pack.Sha256[..12] : Pack.Sha256;
        }
    }

    public string Sha256StatusText => Pack.IsInstalled
        ? localizationService.GetString("Settings.OcrLanguages.Sha256.Verified")
        : localizationService.GetString("Settings.OcrLanguages.Sha256.Pinned");

    /// <summary>
    /// NotInstalled and any other unlisted state fall through to the missing text.
    /// </summary>
    public string OptionalDownloadSummary => Pack.InstallState switch
    {
        OcrLanguageInstallState.Installed => localizationService.GetString("Settings.OcrLanguages.DownloadSummary.Installed"),
        OcrLanguageInstallState.Installing => localizationService.GetString("Settings.OcrLanguages.DownloadSummary.Installing"),
        OcrLanguageInstallState.Failed => localizationService.GetString("Settings.OcrLanguages.DownloadSummary.Failed"),
        _ => localizationService.GetString("Settings.OcrLanguages.DownloadSummary.Missing")
    };

    public bool IsInstalled => !IsAllLanguages && Pack.IsInstalled;

    public bool CanInstall
    {
        get
        {
            if (IsBusy)
            {
                return false;
            }

            // A failed pack is not installed, so it can be installed again; InstallActionText
            // labels that case as a retry.
            return IsAllLanguages ? AllLanguagesMissingCount > 0 : !Pack.IsInstalled;
        }
    }

    /// <summary>
    /// Removal and reinstall apply only to an installed single pack that is not busy.
    /// </summary>
    public bool CanRemove => !IsAllLanguages && !IsBusy && Pack.IsInstalled;

    public bool CanReinstall => !IsAllLanguages && !IsBusy && Pack.IsInstalled;

    public string StatusText
    {
        get
        {
            if (IsAllLanguages)
            {
                // Example: ready 3, total 5 and missing bytes 2621440 give the detail text with 3,
                // 5 and "2.5 MB".
                return AllLanguagesMissingCount == 0
                    ? localizationService.GetString("Settings.OcrLanguages.All.Status.Ready")
                    : localizationService.Format(
                        "Ocr.Language.All.Readiness.Detail",
                        AllLanguagesReadyCount,
                        AllLanguagesTotalCount,
                        ExpectedSizeText);
            }

            // Busy is checked before the pack state. A running install therefore shows as
            // installing even while the pack still reads NotInstalled or Failed.
            if (IsBusy)
            {
                return localizationService.GetString("Ocr.Language.Status.Installing");
            }

            return Pack.InstallState switch
            {
                OcrLanguageInstallState.Installed => localizationService.GetString("Ocr.Language.Status.Installed"),
                OcrLanguageInstallState.Installing => localizationService.GetString("Ocr.Language.Status.Installing"),
                OcrLanguageInstallState.Failed => localizationService.GetString("Ocr.Language.Status.Failed"),
                _ => localizationService.GetString("Ocr.Language.Status.NotInstalled")
            };
        }
    }

    public string StatusHelpText
    {
        get
        {
            if (IsAllLanguages)
            {
                return localizationService.GetString("Ocr.Language.All.Readiness.Help");
            }

            if (IsBusy)
            {
                return localizationService.GetString("Ocr.Language.StateHelp.Installing");
            }

            return Pack.InstallState switch
            {
                OcrLanguageInstallState.Installed => localizationService.GetString("Ocr.Language.StateHelp.Installed"),
                OcrLanguageInstallState.Installing => localizationService.GetString("Ocr.Language.StateHelp.Installing"),
                OcrLanguageInstallState.Failed => localizationService.GetString("Ocr.Language.StateHelp.Failed"),
                _ => localizationService.GetString("Ocr.Language.StateHelp.NotInstalled")
            };
        }
    }

    public string InstallActionText
    {
        get
        {
            if (IsAllLanguages)
            {
                return localizationService.Format(
                    "Settings.OcrLanguages.All.Action.Install",
                    AllLanguagesMissingCount,
                    ExpectedSizeText);
            }

            return Pack.InstallState == OcrLanguageInstallState.Failed
                ? localizationService.GetString("Ocr.Action.RetryInstall")
                : localizationService.GetString("Ocr.Action.InstallLanguage");
        }
    }

    /// <summary>
    /// Does nothing on single-language rows. Raises every property derived from the counts by hand,
    /// because the counts are plain fields with no generated setters.
    /// </summary>
    public void UpdateAllLanguagesSummary(int readyCount, int totalCount, long missingBytes)
    {
        if (!IsAllLanguages)
        {
            return;
        }

        allLanguagesReadyCount = Math.Max(0, readyCount);
        allLanguagesTotalCount = Math.Max(0, totalCount);
        allLanguagesMissingBytes = Math.Max(0L, missingBytes);
        OnPropertyChanged(nameof(AllLanguagesReadyCount));
        OnPropertyChanged(nameof(AllLanguagesTotalCount));
        OnPropertyChanged(nameof(AllLanguagesMissingCount));
        OnPropertyChanged(nameof(AllLanguagesMissingBytes));
        OnPropertyChanged(nameof(ExpectedSizeText));
        OnPropertyChanged(nameof(CanInstall));
        OnPropertyChanged(nameof(StatusText));
        OnPropertyChanged(nameof(StatusHelpText));
        OnPropertyChanged(nameof(InstallActionText));
    }

    /// <summary>
    /// The generated Pack setter raises the pack-derived properties only when the value differs.
    /// The RefreshLocalization call makes the text properties notify even when the same pack is
    /// passed again.
    /// </summary>
    public void UpdatePack(OcrLanguagePack updatedPack)
    {
        Pack = updatedPack;
        RefreshLocalization();
    }

    public void RefreshLocalization()
    {
        OnPropertyChanged(nameof(VersionText));
        OnPropertyChanged(nameof(DisplayName));
        OnPropertyChanged(nameof(ExpectedSizeText));
        OnPropertyChanged(nameof(Sha256StatusText));
        OnPropertyChanged(nameof(OptionalDownloadSummary));
        OnPropertyChanged(nameof(StatusText));
        OnPropertyChanged(nameof(StatusHelpText));
        OnPropertyChanged(nameof(InstallActionText));
    }

    /// <summary>
    /// Lets controls that render the row as text show the localized name.
    /// </summary>
    public override string ToString()
    {
        return DisplayName;
    }

    /// <summary>
    /// Runs from the generated Pack setter after a new pack is stored and covers every property
    /// that reads Pack.
    /// </summary>
    partial void OnPackChanged(OcrLanguagePack value)
    {
        OnPropertyChanged(nameof(DisplayName));
        OnPropertyChanged(nameof(TrainedDataCode));
        OnPropertyChanged(nameof(PinnedRawUrl));
        OnPropertyChanged(nameof(InstalledPath));
        OnPropertyChanged(nameof(VersionText));
        OnPropertyChanged(nameof(ExpectedSizeText));
        OnPropertyChanged(nameof(Sha256Short));
        OnPropertyChanged(nameof(Sha256StatusText));
        OnPropertyChanged(nameof(OptionalDownloadSummary));
        OnPropertyChanged(nameof(IsInstalled));
        OnPropertyChanged(nameof(CanInstall));
        OnPropertyChanged(nameof(CanRemove));
        OnPropertyChanged(nameof(CanReinstall));
        OnPropertyChanged(nameof(StatusText));
        OnPropertyChanged(nameof(StatusHelpText));
        OnPropertyChanged(nameof(InstallActionText));
    }

    private string GetLocalizedLanguageName()
    {
        // Lowercases the trained-data code so matching ignores case, then maps it to a resource
        // suffix. For example, "DEU" becomes "de" and looks up "Language.de". Codes that are not
        // mapped fall back to the pack's own display name.
        string? languageCode = Pack.TrainedDataCode.ToLowerInvariant() switch
        {
            "eng" => "en",
            "tur" => "tr",
            "deu" => "de",
            "spa" => "es",
            "fra" => "fr",
            "ita" => "it",
            "por" => "pt",
            "rus" => "ru",
            "ara" => "ar",
            "heb" => "he",
            "hin" => "hi",
            "ind" => "id",
            "jpn" => "ja",
            "kor" => "ko",
            "vie" => "vi",
            "chi_sim" => "zh",
            _ => null
        };

        return languageCode != null
            ? localizationService.GetString("Language." + languageCode)
            : Pack.DisplayName;
    }

    /// <summary>
    /// Uses the same 1024 steps as the input file rows, but formats with the localization service's
    /// culture so the number format follows it. For example, 1536 bytes gives 1.5 KB.
    /// </summary>
    private string FormatFileSize(long bytes)
    {
        if (bytes < 1024)
        {
            return bytes.ToString(localizationService.CurrentCulture) + " B";
        }

        double kilobytes = bytes / 1024d;
        if (kilobytes < 1024d)
        {
            return kilobytes.ToString("0.#", localizationService.CurrentCulture) + " KB";
        }

        return (kilobytes / 1024d).ToString("0.#", localizationService.CurrentCulture) + " MB";
    }
}
