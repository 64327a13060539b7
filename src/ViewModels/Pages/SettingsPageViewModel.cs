/*
 * Backs the Settings page: seven sections holding seventeen setting targets, a search over the
 * targets' localized texts, and the editors behind them. Every edit is clamped the way
 * AppSettings.Normalize clamps it, written into the settings service's current settings and saved
 * at once; saves run one after another (PendingSaveTask is the latest). A naming pattern without
 * {name} is refused and never saved. The page also manages the OCR language packs and the
 * document-correction engine through their services, opens the logs folder, shows the Explorer
 * integration status and resets the app. SelectedSection and SelectedSettingTargetKey drive the
 * view's scrolling and focus. After a language change, RefreshLocalization makes the view read
 * every text again.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BraroFen.Models;
using BraroFen.Services;

namespace BraroFen.ViewModels.Pages;

public sealed partial class SettingsPageViewModel : BaseViewModel
{
    /// <summary>
    /// Section keys and title resource keys, in display order. The first entry becomes the
    /// initially selected section, and RefreshLocalization looks up each section's title here by
    /// its key.
    /// </summary>
    private static readonly (string Key, string TitleKey)[] SectionDefinitions =
    [
        ("general", "Settings.Section.General"),
        ("output", "Settings.Section.Output"),
        ("safety", "Settings.Section.Safety"),
        ("ocr", "Settings.Section.Ocr"),
        ("performance", "Settings.Section.Performance"),
        ("support", "Settings.Section.Support"),
        ("advanced", "Settings.Section.Advanced")
    ];

    /// <summary>
    /// Each target's texts live under its resource prefix: ".Title", ".Description" and
    /// ".Keywords" (comma-separated synonyms for the search).
    /// </summary>
    private static readonly (string Key, string SectionKey, string ResourcePrefix)[] TargetDefinitions =
    [
        ("theme", "general", "Settings.Theme"),
        ("language", "general", "Settings.Language"),
        ("startup", "general", "Settings.Startup"),
        ("output-folder", "output", "Settings.OutputFolder"),
        ("naming-pattern", "output", "Settings.NamingPattern"),
        ("open-folder", "output", "Settings.OpenFolder"),
        ("overwrite", "safety", "Settings.Overwrite"),
        ("many-outputs", "safety", "Settings.ManyOutputs"),
        ("duplicates", "safety", "Settings.Duplicates"),
        ("document-correction", "ocr", "Settings.DocumentCorrection"),
        ("ocr-language", "ocr", "Settings.OcrLanguages"),
        ("parallel-jobs", "performance", "Settings.ParallelJobs"),
        ("preview-memory", "performance", "Settings.PreviewMemory"),
        ("updates", "support", "Settings.Updates"),
        ("logs", "support", "Settings.Logs"),
        ("explorer", "support", "Settings.Explorer"),
        ("reset-app", "advanced", "Settings.ResetApp")
    ];

    /// <summary>
    /// Source of every text on the page, through Text and Format, and of the culture used for
    /// search matching and date formatting.
    /// </summary>
    private readonly ILocalizationService localizationService;
    private readonly ISettingsService settingsService;
    /// <summary>
    /// The settings service itself when it also implements this interface. When it is present,
    /// saves and the reset report a SettingsPersistenceResult; otherwise success is assumed once
    /// the plain call returns.
    /// </summary>
    private readonly ISettingsPersistenceResultService? settingsPersistenceResultService;
    private readonly IThemeService themeService;
    private readonly IDialogService dialogService;
    private readonly IOcrLanguagePackService ocrLanguagePackService;
    private readonly IDocumentCorrectionEnginePackageService documentCorrectionEnginePackageService;
    private readonly IDiagnosticService diagnosticService;
    private readonly ISettingsResetStorageService settingsResetStorageService;
    private readonly IAppLogger logger;
    /// <summary>
    /// Created by BeginComponentOperation, then cleared and disposed by EndComponentOperation.
    /// CancelComponentOperation cancels whichever source is current. While it is set,
    /// IsComponentOperationRunning disables the commands that would start another operation.
    /// </summary>
    private CancellationTokenSource? componentOperationCancellation;
    /// <summary>
    /// Cached Explorer detection result. Null means it has not been read yet;
    /// RefreshExplorerIntegration sets it back to null to force a new read.
    /// </summary>
    private ExplorerIntegrationStatus? explorerIntegration;
    /// <summary>
    /// Tail of the save chain. It starts completed, so the first queued save runs at once.
    /// </summary>
    private Task pendingSaveTask = Task.CompletedTask;

    /// <summary>
    /// Backing fields for the setting properties. LoadFromSettings fills them directly without
    /// saving; the property setters go through UpdateSetting, which also writes and saves.
    /// </summary>
    private SettingsOptionViewModel<ThemeMode>? selectedTheme;
    private LanguageOption? selectedLanguage;
    private SettingsOptionViewModel<StartupBehavior>? selectedStartupBehavior;
    private string outputFolder = string.Empty;
    private string namingPattern = string.Empty;
    private bool openOutputFolderAfterCompletion;
    private SettingsOptionViewModel<OverwriteBehavior>? selectedOverwriteBehavior;
    private bool confirmManyOutputs;
    private int manyOutputsWarningThreshold;
    private bool confirmDuplicateImports;
    private int parallelTaskLimit;
    private int thumbnailCacheLimitMb;
    private bool enableUpdateChecks;

    /// <summary>
    /// Starts as the first section and changes when a search result is opened.
    /// </summary>
    [ObservableProperty]
    private SettingsSectionViewModel? selectedSection;

    /// <summary>
    /// Set to a target key to make the view scroll to that setting and focus it.
    /// </summary>
    [ObservableProperty]
    private string? selectedSettingTargetKey;

    /// <summary>
    /// Every change reruns UpdateSearch through the generated OnSearchTextChanged hook.
    /// </summary>
    [ObservableProperty]
    private string searchText = string.Empty;

    /// <summary>
    /// Empty means the typed pattern is valid; HasNamingPatternError is derived from this.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasNamingPatternError))]
    private string namingPatternError = string.Empty;

    /// <summary>
    /// Outcome of the last save, reset or failed attempt to open the logs folder.
    /// </summary>
    [ObservableProperty]
    private string statusText = string.Empty;

    /// <summary>
    /// Seeded from the service in the constructor, then updated after status reads, after each
    /// engine operation and on the service's StateChanged event. Changing it refreshes the derived
    /// engine texts and whether the remove command can run.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DocumentCorrectionStatusText))]
    [NotifyPropertyChangedFor(nameof(DocumentCorrectionActionText))]
    [NotifyPropertyChangedFor(nameof(DocumentCorrectionVersionText))]
    [NotifyPropertyChangedFor(nameof(DocumentCorrectionModelPath))]
    [NotifyPropertyChangedFor(nameof(IsDocumentCorrectionReady))]
    [NotifyCanExecuteChangedFor(nameof(RemoveDocumentCorrectionEngineCommand))]
    private DocumentCorrectionEngineState documentCorrectionState;

    /// <summary>
    /// True from BeginComponentOperation until EndComponentOperation. It disables engine setup,
    /// import and removal, OCR install and removal, and the reset, and it enables cancel.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SetUpDocumentCorrectionEngineCommand))]
    [NotifyCanExecuteChangedFor(nameof(ImportDocumentCorrectionEngineCommand))]
    [NotifyCanExecuteChangedFor(nameof(RemoveDocumentCorrectionEngineCommand))]
    [NotifyCanExecuteChangedFor(nameof(InstallOcrLanguageCommand))]
    [NotifyCanExecuteChangedFor(nameof(RemoveOcrLanguageCommand))]
    [NotifyCanExecuteChangedFor(nameof(CancelComponentOperationCommand))]
    [NotifyCanExecuteChangedFor(nameof(ResetAppCommand))]
    private bool isComponentOperationRunning;

    /// <summary>
    /// Percent value from 0 to 100 for the shared progress bar; it is reset to 0 when an operation
    /// begins.
    /// </summary>
    [ObservableProperty]
    private double componentOperationProgress;

    [ObservableProperty]
    private string componentOperationStatusText = string.Empty;

    /// <summary>
    /// Disables the reset command while a reset is running, so it cannot start twice.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ResetAppCommand))]
    private bool isResetting;

    /// <summary>
    /// The services default to the program's own; every default that needs settings is built over
    /// the settings service passed in, so no second settings instance appears.
    /// </summary>
    public SettingsPageViewModel(
        ILocalizationService localizationService,
        ISettingsService? settingsService = null,
        IThemeService? themeService = null,
        IDialogService? dialogService = null,
        IOcrLanguagePackService? ocrLanguagePackService = null,
        IDocumentCorrectionEnginePackageService? documentCorrectionEnginePackageService = null,
        IDiagnosticService? diagnosticService = null,
        ISettingsResetStorageService? settingsResetStorageService = null,
        IAppLogger? logger = null)
    {
        // The logger is resolved first because several of the default services below are built
        // with it.
        this.localizationService = localizationService;
        this.logger = logger ?? new FileAppLogger();
        // With no settings service passed in, a JSON-backed one is created and loaded
        // synchronously, so Current holds the stored values before LoadFromSettings reads them.
        if (settingsService is null)
        {
            var jsonSettings = new JsonSettingsService(this.logger);
            jsonSettings.LoadAsync().GetAwaiter().GetResult();
            settingsService = jsonSettings;
        }

        this.settingsService = settingsService;
        // The same object seen through its result-reporting interface, or null if it does not
        // implement it.
        this.settingsPersistenceResultService = settingsService as ISettingsPersistenceResultService;
        this.themeService = themeService ?? new ThemeService(this.settingsService);
        this.dialogService = dialogService ?? new WpfDialogService(this.settingsService);
        this.ocrLanguagePackService = ocrLanguagePackService ?? new OcrLanguagePackService(null, this.logger);
        this.documentCorrectionEnginePackageService = documentCorrectionEnginePackageService
            ?? new DocumentCorrectionEnginePackageService(logger: this.logger);
        this.diagnosticService = diagnosticService ?? new LocalDiagnosticService(this.logger);
        this.settingsResetStorageService = settingsResetStorageService ?? new SettingsResetStorageService();

        // Each section gets its localized title and the keys of its targets with hyphens turned
        // into spaces, for example "output-folder" becomes "output folder". Only the "advanced"
        // section is flagged with isAdvanced.
        Sections = SectionDefinitions
            .Select(section => new SettingsSectionViewModel(
                section.Key,
                Text(section.TitleKey),
                TargetDefinitions.Where(target => target.SectionKey == section.Key).Select(target => target.Key.Replace('-', ' ')),
                isAdvanced: section.Key == "advanced"))
            .ToArray();
        // Holds all sections at first, as an empty search does.
        VisibleSections = new ObservableCollection<SettingsSectionViewModel>(Sections);
        SearchResults = [];
        // Writing the backing field directly sets the first section without raising a change
        // during construction.
        selectedSection = Sections[0];

        // One option per enum value. Each resource key is "Settings.Theme.Option." followed by the
        // value's name; startup and overwrite options follow the same scheme.
        ThemeOptions = Enum.GetValues<ThemeMode>()
            .Select(value => new SettingsOptionViewModel<ThemeMode>(value, "Settings.Theme.Option." + value, localizationService))
            .ToArray();
        StartupOptions = Enum.GetValues<StartupBehavior>()
            .Select(value => new SettingsOptionViewModel<StartupBehavior>(value, "Settings.Startup.Option." + value, localizationService))
            .ToArray();
        // Overwrite options also carry a description key, which is the option key plus
        // ".Description".
        OverwriteOptions = Enum.GetValues<OverwriteBehavior>()
            .Select(value => new SettingsOptionViewModel<OverwriteBehavior>(value, "Settings.Overwrite.Option." + value, localizationService, "Settings.Overwrite.Option." + value + ".Description"))
            .ToArray();
        // Language names are shown in their own language, so they need no re-localizing.
        LanguageOptions = localizationService.SupportedLanguageCodes
            .Select(code => new LanguageOption(code, CultureInfo.GetCultureInfo(code).NativeName))
            .ToArray();
        // Empty until LoadComponentsAsync reads the packs.
        OcrLanguages = [];

        // This must run after the option lists exist, because it picks the selected options out of
        // them.
        LoadFromSettings();
        this.ocrLanguagePackService.LanguagePacksChanged += OnOcrLanguagePacksChanged;
        // Assigning the field seeds the state from the service without raising changes; the later
        // status read in LoadComponentsAsync replaces it.
        documentCorrectionState = this.documentCorrectionEnginePackageService.State;
        this.documentCorrectionEnginePackageService.StateChanged += OnDocumentCorrectionEngineStateChanged;

        // Started without being awaited. LoadComponentsAsync catches and logs its own failures, so
        // awaiting this task does not throw for failed reads.
        InitialLoadTask = LoadComponentsAsync();
    }

    /// <summary>
    /// Fixed for the page's lifetime and in SectionDefinitions order; only the objects' titles
    /// change.
    /// </summary>
    public IReadOnlyList<SettingsSectionViewModel> Sections { get; }

    /// <summary>
    /// The sections that match the search text by themselves or through one of their targets; all
    /// sections while the search is empty.
    /// </summary>
    public ObservableCollection<SettingsSectionViewModel> VisibleSections { get; }

    /// <summary>
    /// Rebuilt by UpdateSearch in TargetDefinitions order.
    /// </summary>
    public ObservableCollection<SettingsSearchResultViewModel> SearchResults { get; }

    public IReadOnlyList<SettingsOptionViewModel<ThemeMode>> ThemeOptions { get; }

    public IReadOnlyList<LanguageOption> LanguageOptions { get; }

    public IReadOnlyList<SettingsOptionViewModel<StartupBehavior>> StartupOptions { get; }

    public IReadOnlyList<SettingsOptionViewModel<OverwriteBehavior>> OverwriteOptions { get; }

    /// <summary>
    /// The OCR language rows: the aggregate "all languages" row first, then one row per pack.
    /// </summary>
    public ObservableCollection<OcrLanguagePackViewModel> OcrLanguages { get; }

    /// <summary>Completes when the OCR packs and the engine status have been read the first time.</summary>
    public Task InitialLoadTask { get; }

    /// <summary>The latest queued save; awaiting it waits for every edit made so far.</summary>
    public Task PendingSaveTask => pendingSaveTask;

    /// <summary>
    /// Each text is looked up on every read, so the broadcast change raised by RefreshLocalization
    /// makes the view pick up the new language.
    /// </summary>
    public string Title => Text("Settings.Title");
    public string Description => Text("Settings.Description");
    public string SearchPlaceholder => Text("Settings.Search.Placeholder");
    public string NoSearchResultsText => Text("Settings.Search.NoResults");
    public bool HasSearchResults => SearchResults.Count > 0;
    /// <summary>
    /// A search of only spaces counts as empty here, so the no-results message stays hidden.
    /// </summary>
    public bool ShowsNoSearchResults => !string.IsNullOrWhiteSpace(SearchText) && SearchResults.Count == 0;

    public string ThemeTitle => Text("Settings.Theme.Title");
    public string ThemeDescription => Text("Settings.Theme.Description");
    public string LanguageTitle => Text("Settings.Language.Title");
    public string LanguageDescription => Text("Settings.Language.Description");
    public string StartupTitle => Text("Settings.Startup.Title");
    public string StartupDescription => Text("Settings.Startup.Description");
    public string OutputFolderTitle => Text("Settings.OutputFolder.Title");
    public string OutputFolderDescription => Text("Settings.OutputFolder.Description");
    public string NamingPatternTitle => Text("Settings.NamingPattern.Title");
    public string NamingPatternDescription => Text("Settings.NamingPattern.Description");
    public string OpenFolderTitle => Text("Settings.OpenFolder.Title");
    public string OpenFolderDescription => Text("Settings.OpenFolder.Description");
    public string OverwriteTitle => Text("Settings.Overwrite.Title");
    public string OverwriteDescription => Text("Settings.Overwrite.Description");
    public string ManyOutputsTitle => Text("Settings.ManyOutputs.Title");
    public string ManyOutputsDescription => Text("Settings.ManyOutputs.Description");
    public string DuplicatesTitle => Text("Settings.Duplicates.Title");
    public string DuplicatesDescription => Text("Settings.Duplicates.Description");
    public string DocumentCorrectionTitle => Text("Settings.DocumentCorrection.Title");
    public string DocumentCorrectionDescription => Text("Settings.DocumentCorrection.Description");
    public string OcrLanguagesTitle => Text("Settings.OcrLanguages.Title");
    public string OcrLanguagesDescription => Text("Settings.OcrLanguages.Description");
    public string ParallelJobsTitle => Text("Settings.ParallelJobs.Title");
    public string ParallelJobsDescription => Text("Settings.ParallelJobs.Description");
    public string PreviewMemoryTitle => Text("Settings.PreviewMemory.Title");
    public string PreviewMemoryDescription => Text("Settings.PreviewMemory.Description");
    public string UpdatesTitle => Text("Settings.Updates.Title");
    public string UpdatesDescription => Text("Settings.Updates.Description");
    public string LogsTitle => Text("Settings.Logs.Title");
    public string LogsDescription => Text("Settings.Logs.Description");
    public string ExplorerTitle => Text("Settings.Explorer.Title");
    public string ExplorerDescription => Text("Settings.Explorer.Description");
    public string ResetAppTitle => Text("Settings.ResetApp.Title");
    public string ResetAppDescription => Text("Settings.ResetApp.Description");

    /// <summary>The concurrency gate and the preview cache are sized when the app starts.</summary>
    public string PerformanceRestartNote => Text("Settings.Performance.RestartNote");

    /// <summary>
    /// The selected theme, applied at once through the theme service as well as saved.
    /// </summary>
    public SettingsOptionViewModel<ThemeMode>? SelectedTheme
    {
        get => selectedTheme;
        set
        {
            // A null value, such as a cleared selection in the view, changes nothing.
            if (value is null)
            {
                return;
            }

            UpdateSetting(ref selectedTheme, value, settings => settings.Theme = value.Value);
            // This runs on every non-null set, even when the option is unchanged; in that case
            // UpdateSetting only re-announces the property and skips the write and the save.
            themeService.ApplyTheme(value.Value);
        }
    }

    public LanguageOption? SelectedLanguage
    {
        get => selectedLanguage;
        set
        {
            if (value is null)
            {
                return;
            }

            // The language switch runs inside apply, so it happens only when the selection really
            // changes. The stored code is read back from the service after the switch rather than
            // taken from the option.
            UpdateSetting(ref selectedLanguage, value, settings =>
            {
                localizationService.SetLanguage(value.Code);
                settings.UiLanguageCode = localizationService.CurrentLanguageCode;
            });
        }
    }

    public SettingsOptionViewModel<StartupBehavior>? SelectedStartupBehavior
    {
        get => selectedStartupBehavior;
        set
        {
            // Null selections are ignored, as for the theme.
            if (value is not null)
            {
                UpdateSetting(ref selectedStartupBehavior, value, settings => settings.StartupBehavior = value.Value);
            }
        }
    }

    /// <summary>Empty means each output goes beside its source file.</summary>
    public string OutputFolder
    {
        // Changed only by the choose and clear commands, through the private setter.
        get => outputFolder;
        private set
        {
            UpdateSetting(ref outputFolder, value, settings => settings.DefaultOutputFolder = value);
            // The display text depends on this value and is announced after every set, even when
            // nothing changed.
            OnPropertyChanged(nameof(OutputFolderDisplayText));
        }
    }

    /// <summary>
    /// A blank or whitespace-only folder shows the "same as source" text instead of the path.
    /// </summary>
    public string OutputFolderDisplayText => string.IsNullOrWhiteSpace(OutputFolder)
        ? Text("Settings.OutputFolder.SameAsSource")
        : OutputFolder;

    /// <summary>
    /// The text as typed. Only a pattern that SettingsOutputNameFormatter accepts reaches the
    /// settings; any other shows NamingPatternError and leaves the saved pattern as it was.
    /// </summary>
    public string NamingPattern
    {
        get => namingPattern;
        set
        {
            // Retyping the same text does nothing further.
            if (!SetProperty(ref namingPattern, value))
            {
                return;
            }

            // An invalid pattern stays in the text box but is never written to the settings, and
            // no save is queued.
            if (!SettingsOutputNameFormatter.IsValidPattern(value))
            {
                NamingPatternError = Text("Settings.NamingPattern.Invalid");
                return;
            }

            NamingPatternError = string.Empty;
            // Written directly rather than through UpdateSetting, because SetProperty above has
            // already stored the field.
            settingsService.Current.DefaultOutputNamingPattern = value;
            // The preview reads the saved pattern, so it is refreshed only once a valid pattern
            // has been written.
            OnPropertyChanged(nameof(NamingPatternPreview));
            QueueSave();
        }
    }

    /// <summary>
    /// True whenever an error text is shown.
    /// </summary>
    public bool HasNamingPatternError => !string.IsNullOrEmpty(NamingPatternError);

    /// <summary>The saved pattern applied to a sample file name.</summary>
    public string NamingPatternPreview => SettingsOutputNameFormatter.FormatPdfName(
        settingsService.Current.DefaultOutputNamingPattern,
        Text("Settings.NamingPattern.SampleName"),
        DateTimeOffset.Now);

    /// <summary>
    /// Simple flag setting, written and saved through UpdateSetting.
    /// </summary>
    public bool OpenOutputFolderAfterCompletion
    {
        get => openOutputFolderAfterCompletion;
        set => UpdateSetting(ref openOutputFolderAfterCompletion, value, settings => settings.OpenOutputFolderAfterCompletion = value);
    }

    public SettingsOptionViewModel<OverwriteBehavior>? SelectedOverwriteBehavior
    {
        get => selectedOverwriteBehavior;
        set
        {
            if (value is not null)
            {
                UpdateSetting(ref selectedOverwriteBehavior, value, settings => settings.DefaultOverwriteBehavior = value.Value);
            }
        }
    }

    public bool ConfirmManyOutputs
    {
        get => confirmManyOutputs;
        set => UpdateSetting(ref confirmManyOutputs, value, settings => settings.ConfirmManyOutputs = value);
    }

    /// <summary>
    /// The AppSettings bounds, exposed so the view can limit its input; the setter clamps to the
    /// same bounds.
    /// </summary>
    public int MinimumManyOutputsWarningThreshold => AppSettings.MinimumManyOutputsWarningThreshold;
    public int MaximumManyOutputsWarningThreshold => AppSettings.MaximumManyOutputsWarningThreshold;

    public int ManyOutputsWarningThreshold
    {
        get => manyOutputsWarningThreshold;
        set
        {
            // Out-of-range input is pulled to the nearest bound. If the field already holds the
            // maximum and a larger number is typed, the clamped value equals the field, and
            // UpdateSetting re-announces it so the box shows the maximum again.
            var clamped = Math.Clamp(value, AppSettings.MinimumManyOutputsWarningThreshold, AppSettings.MaximumManyOutputsWarningThreshold);
            UpdateSetting(ref manyOutputsWarningThreshold, clamped, settings => settings.ManyOutputsWarningThreshold = clamped);
        }
    }

    public bool ConfirmDuplicateImports
    {
        get => confirmDuplicateImports;
        set => UpdateSetting(ref confirmDuplicateImports, value, settings => settings.ConfirmDuplicateImports = value);
    }

    public int MinimumParallelTaskLimit => AppSettings.MinimumParallelTaskLimit;
    public int MaximumParallelTaskLimit => AppSettings.MaximumParallelTaskLimit;

    public int ParallelTaskLimit
    {
        get => parallelTaskLimit;
        set
        {
            // Clamped to the AppSettings range. For example, with bounds of 1 and 8, entering 12
            // stores 8 and entering 0 stores 1.
            var clamped = Math.Clamp(value, AppSettings.MinimumParallelTaskLimit, AppSettings.MaximumParallelTaskLimit);
            UpdateSetting(ref parallelTaskLimit, clamped, settings => settings.ParallelTaskLimit = clamped);
        }
    }

    public int MinimumThumbnailCacheLimitMb => AppSettings.MinimumThumbnailCacheLimitMb;
    public int MaximumThumbnailCacheLimitMb => AppSettings.MaximumThumbnailCacheLimitMb;

    public int ThumbnailCacheLimitMb
    {
        get => thumbnailCacheLimitMb;
        set
        {
            // Clamped the same way, to the thumbnail cache bounds in megabytes.
            var clamped = Math.Clamp(value, AppSettings.MinimumThumbnailCacheLimitMb, AppSettings.MaximumThumbnailCacheLimitMb);
            UpdateSetting(ref thumbnailCacheLimitMb, clamped, settings => settings.ThumbnailCacheLimitMb = clamped);
        }
    }

    public bool EnableUpdateChecks
    {
        get => enableUpdateChecks;
        set => UpdateSetting(ref enableUpdateChecks, value, settings => settings.EnableUpdateChecks = value);
    }

    /// <summary>
    /// The stored UTC time is converted to local time and formatted with the short "g" pattern of
    /// the current UI culture; null shows the "never" text. It is re-read only on a broadcast
    /// change.
    /// </summary>
    public string LastUpdateCheckText => settingsService.Current.LastUpdateCheckUtc is { } lastCheck
        ? localizationService.Format("Settings.Updates.LastCheck", lastCheck.ToLocalTime().ToString("g", localizationService.CurrentCulture))
        : Text("Settings.Updates.Never");

    public string LogsDirectory => diagnosticService.LogsDirectory;

    public string OcrLanguagesDirectory => ocrLanguagePackService.TessdataDirectory;

    /// <summary>
    /// UpdateAvailable counts as ready as well.
    /// </summary>
    public bool IsDocumentCorrectionReady => DocumentCorrectionState is DocumentCorrectionEngineState.Ready or DocumentCorrectionEngineState.UpdateAvailable;

    public DocumentCorrectionEnginePackage? DocumentCorrectionPackage => documentCorrectionEnginePackageService.Package;

    /// <summary>
    /// Any state not listed, including NotInstalled, falls through to the not-installed text.
    /// </summary>
    public string DocumentCorrectionStatusText => DocumentCorrectionState switch
    {
        DocumentCorrectionEngineState.Downloading => Text("DocumentCorrection.Engine.Status.Downloading"),
        DocumentCorrectionEngineState.Verifying => Text("DocumentCorrection.Engine.Status.Verifying"),
        DocumentCorrectionEngineState.Updating => Text("DocumentCorrection.Engine.Status.Updating"),
        DocumentCorrectionEngineState.Removing => Text("DocumentCorrection.Engine.Status.Removing"),
        DocumentCorrectionEngineState.RepairRequired => Text("DocumentCorrection.Engine.Status.RepairRequired"),
        DocumentCorrectionEngineState.Failed => Text("DocumentCorrection.Engine.Status.Failed"),
        DocumentCorrectionEngineState.Ready or DocumentCorrectionEngineState.UpdateAvailable => Text("DocumentCorrection.Engine.Status.Ready"),
        _ => Text("DocumentCorrection.Engine.Status.NotInstalled")
    };

    /// <summary>
    /// The download text shows the package's expected size in decimal megabytes with one decimal.
    /// For example, 123,456,789 bytes becomes "123.5 MB", and with no package it is "0.0 MB". The
    /// number is formatted with the thread's current culture.
    /// </summary>
    public string DocumentCorrectionActionText => DocumentCorrectionState switch
    {
        DocumentCorrectionEngineState.RepairRequired or DocumentCorrectionEngineState.Failed => Text("DocumentCorrection.Engine.Action.Repair"),
        DocumentCorrectionEngineState.UpdateAvailable => Text("DocumentCorrection.Engine.Action.Update"),
        _ => localizationService.Format(
            "DocumentCorrection.Engine.Action.Download",
            $"{(DocumentCorrectionPackage?.ExpectedSize ?? 0) / 1_000_000.0:0.0} MB")
    };

    /// <summary>
    /// Null version shows the "none" text.
    /// </summary>
    public string DocumentCorrectionVersionText =>
        documentCorrectionEnginePackageService.ActiveVersion ?? Text("Settings.DocumentCorrection.Version.None");

    /// <summary>
    /// Null model path shows as empty.
    /// </summary>
    public string DocumentCorrectionModelPath => documentCorrectionEnginePackageService.ActiveModelPath ?? string.Empty;

    /// <summary>Read from the registry the first time it is shown.</summary>
    public ExplorerIntegrationStatus ExplorerIntegration => explorerIntegration ??= ExplorerIntegrationDetector.Detect();

    /// <summary>
    /// The detection result supplies a resource key, which is resolved in the current language on
    /// each read.
    /// </summary>
    public string ExplorerIntegrationStatusText => Text(ExplorerIntegration.StatusMessageKey);

    /// <summary>
    /// Called after a language change. It re-reads the section titles, the option and OCR row
    /// texts, the naming-pattern error and the search results, then announces every property.
    /// </summary>
    public void RefreshLocalization()
    {
        foreach (var section in Sections)
        {
            // Each section was built from SectionDefinitions, so this lookup by key always finds
            // its definition.
            section.Title = Text(SectionDefinitions.First(definition => definition.Key == section.Key).TitleKey);
        }

        foreach (var option in ThemeOptions)
        {
            option.RefreshLocalization();
        }

        foreach (var option in StartupOptions)
        {
            option.RefreshLocalization();
        }

        foreach (var option in OverwriteOptions)
        {
            option.RefreshLocalization();
        }

        foreach (var language in OcrLanguages)
        {
            language.RefreshLocalization();
        }

        // The error is re-translated only when one is showing, so an empty error stays empty.
        if (HasNamingPatternError)
        {
            NamingPatternError = Text("Settings.NamingPattern.Invalid");
        }

        // The search is rerun because the results hold texts in the old language, and matching
        // uses the current culture's compare rules.
        UpdateSearch();
        // An empty property name tells the bindings that every property changed, so all texts
        // are read again.
        OnPropertyChanged(string.Empty);
    }

    /// <summary>Shows the result's section and focuses its setting.</summary>
    [RelayCommand]
    private void OpenSearchResult(SettingsSearchResultViewModel? result)
    {
        // A null parameter from the view is ignored.
        if (result is null)
        {
            return;
        }

        // If no section has the result's category key, the current section stays selected.
        SelectedSection = Sections.FirstOrDefault(section => section.Key == result.CategoryKey) ?? SelectedSection;
        // Cleared first, so choosing the same target again still raises a change.
        SelectedSettingTargetKey = null;
        SelectedSettingTargetKey = result.TargetKey;
    }

    [RelayCommand]
    private void ClearSearch() => SearchText = string.Empty;

    [RelayCommand]
    private async Task ChooseOutputFolderAsync()
    {
        // The picker starts in the current folder, or gets null when no folder is set.
        var folder = await dialogService.PickFolderAsync(new FolderPickerRequest(
            Text("Settings.OutputFolder.Pick.Title"),
            string.IsNullOrWhiteSpace(OutputFolder) ? null : OutputFolder));
        // A cancelled pick or a blank path leaves the folder unchanged.
        if (!string.IsNullOrWhiteSpace(folder))
        {
            OutputFolder = folder;
        }
    }

    [RelayCommand]
    private void ClearOutputFolder() => OutputFolder = string.Empty;

    [RelayCommand]
    private void OpenLogsFolder()
    {
        // OpenLogsFolder returns false when the folder could not be opened. Only that case sets
        // StatusText; success leaves the previous status.
        if (!diagnosticService.OpenLogsFolder())
        {
            StatusText = Text("Settings.Logs.OpenFailed");
        }
    }

    [RelayCommand]
    private void RefreshExplorerIntegration()
    {
        // Dropping the cache makes the next read of ExplorerIntegration detect again, and both
        // notifications make the view read it.
        explorerIntegration = null;
        OnPropertyChanged(nameof(ExplorerIntegration));
        OnPropertyChanged(nameof(ExplorerIntegrationStatusText));
    }

    /// <summary>
    /// Every engine command is disabled while any component operation runs.
    /// </summary>
    private bool CanManageDocumentCorrection() => !IsComponentOperationRunning;

    /// <summary>
    /// Removal also needs an engine in some state other than NotInstalled.
    /// </summary>
    private bool CanRemoveDocumentCorrection() => CanManageDocumentCorrection() && DocumentCorrectionState != DocumentCorrectionEngineState.NotInstalled;

    /// <summary>Installs, updates or repairs the engine, whichever its state calls for.</summary>
    [RelayCommand(CanExecute = nameof(CanManageDocumentCorrection))]
    private Task SetUpDocumentCorrectionEngineAsync() => RunDocumentCorrectionOperationAsync((service, progress, token) =>
        DocumentCorrectionState == DocumentCorrectionEngineState.UpdateAvailable && service.Package is { } package
            ? service.UpdateAsync(package, progress, token)
            : DocumentCorrectionState is DocumentCorrectionEngineState.RepairRequired or DocumentCorrectionEngineState.Failed
                ? service.RepairAsync(progress, token)
                : service.InstallAsync(progress, token));

    /// <summary>
    /// Import lets the user pick .onnx files; the filter text is the localized name followed by "
    /// (*.onnx)|*.onnx".
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanManageDocumentCorrection))]
    private async Task ImportDocumentCorrectionEngineAsync()
    {
        var files = await dialogService.PickFilesAsync(new FilePickerRequest(
            Text("Settings.DocumentCorrection.Import.Title"),
            Text("Settings.DocumentCorrection.Import.FilterName") + " (*.onnx)|*.onnx"));
        // Nothing happens when no file is picked; of several picked files, only the first is
        // imported.
        if (files.Count > 0)
        {
            await RunDocumentCorrectionOperationAsync((service, progress, token) => service.ImportOfflineAsync(files[0], progress, token));
        }
    }

    /// <summary>
    /// Removal passes no progress, so the bar stays at 0 during it.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanRemoveDocumentCorrection))]
    private Task RemoveDocumentCorrectionEngineAsync() =>
        RunDocumentCorrectionOperationAsync((service, _, token) => service.RemoveAsync(token));

    /// <summary>
    /// A row can be installed when it is missing or can be reinstalled, and only while no other
    /// operation runs.
    /// </summary>
    private bool CanInstallOcrLanguage(OcrLanguagePackViewModel? language) =>
        language is not null && !IsComponentOperationRunning && (language.CanInstall || language.CanReinstall);

    /// <summary>
    /// Installs the row's pack (a reinstall when it is installed already), or every missing pack
    /// for the "all languages" row.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanInstallOcrLanguage))]
    private async Task InstallOcrLanguageAsync(OcrLanguagePackViewModel? language)
    {
        if (language is null)
        {
            return;
        }

        // The operation starts before the row is marked busy; the finally block undoes both.
        var cancellation = BeginComponentOperation();
        language.IsBusy = true;
        try
        {
            if (language.IsAllLanguages)
            {
                // The bar never moves backwards: after reports of 40 and then 35 it stays at 40.
                // The status names the catalog position, the pack's display name (built through a
                // temporary row view model) and the rounded percent.
                var progress = new Progress<OcrBulkLanguageDownloadProgress>(info =>
                {
                    ComponentOperationProgress = Math.Max(ComponentOperationProgress, info.PercentComplete);
                    ComponentOperationStatusText = localizationService.Format(
                        "Settings.OcrLanguages.All.Status.Progress",
                        info.CatalogIndex,
                        info.CatalogCount,
                        new OcrLanguagePackViewModel(info.Language, localizationService).DisplayName,
                        Math.Round(ComponentOperationProgress));
                });
                // A result with no failed codes gives the complete text with the ready count;
                // otherwise the partial text shows the ready count and the number of failures.
                var result = await OcrBulkLanguageDownloadCoordinator.InstallMissingAsync(ocrLanguagePackService, progress, cancellation.Token);
                ComponentOperationStatusText = result.FailedLanguageCodes.Count == 0
                    ? localizationService.Format("Settings.OcrLanguages.All.Status.Complete", result.ReadyCount)
                    : localizationService.Format("Settings.OcrLanguages.All.Status.Partial", result.ReadyCount, result.FailedLanguageCodes.Count);
            }
            else
            {
                // The name is captured before the await, so the progress and final messages use
                // the same text.
                var name = language.DisplayName;
                // Progress<T> calls its handler through the captured synchronization context, so
                // reports can still arrive after InstallAsync returns. The handler runs through
                // this gate, which is stopped before the final status text is written.
                var progressGate = new OperationProgressGate();
                var progress = new Progress<ProgressInfo>(info => progressGate.Apply(() =>
                {
                    ComponentOperationProgress = Math.Max(ComponentOperationProgress, info.PercentComplete);
                    ComponentOperationStatusText = localizationService.Format("Ocr.Language.Status.Downloading", name, info.PercentComplete);
                }));
                await ocrLanguagePackService.InstallAsync(language.TrainedDataCode, progress, cancellation.Token);
                progressGate.Stop();
                ComponentOperationStatusText = localizationService.Format("Ocr.Language.Status.InstalledNamed", name);
            }

            // Both paths finish at 100 only on success; a cancelled or failed install leaves the
            // bar where it was.
            ComponentOperationProgress = 100;
        }
        catch (OperationCanceledException)
        {
            // A cancellation is shown but not logged.
            ComponentOperationStatusText = Text("Validation.OperationCancelled");
        }
        catch (Exception exception)
        {
            // The message names the language for a single pack and is generic for the "all
            // languages" row; the exception goes to the log.
            ComponentOperationStatusText = language.IsAllLanguages
                ? Text("Settings.OcrLanguages.All.Status.Failed")
                : localizationService.Format("Ocr.Language.Status.InstallFailedNamed", language.DisplayName);
            await LogAsync("OCR language installation failed from Settings.", exception);
        }
        finally
        {
            // Busy flags are cleared first, then the rows are reloaded from the service. The
            // pack-change event is ignored while the operation runs, so this reload is what shows
            // the new installed state.
            language.IsBusy = false;
            EndComponentOperation(cancellation);
            await ReloadOcrLanguagesAsync();
        }
    }

    private bool CanRemoveOcrLanguage(OcrLanguagePackViewModel? language) =>
        language is not null && !IsComponentOperationRunning && language.CanRemove;

    [RelayCommand(CanExecute = nameof(CanRemoveOcrLanguage))]
    private async Task RemoveOcrLanguageAsync(OcrLanguagePackViewModel? language)
    {
        if (language is null)
        {
            return;
        }

        // Removal reports no progress; the shared operation state only blocks other commands and
        // allows cancel.
        var cancellation = BeginComponentOperation();
        try
        {
            await ocrLanguagePackService.RemoveAsync(language.TrainedDataCode, cancellation.Token);
            ComponentOperationStatusText = localizationService.Format("Settings.OcrLanguages.Status.Removed", language.DisplayName);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // The filter lets a cancellation leave the method after the finally block runs; every
            // other failure is shown and logged.
            ComponentOperationStatusText = localizationService.Format("Settings.OcrLanguages.Status.RemoveFailed", language.DisplayName);
            await LogAsync("OCR language removal failed from Settings.", exception);
        }
        finally
        {
            EndComponentOperation(cancellation);
            await ReloadOcrLanguagesAsync();
        }
    }

    /// <summary>
    /// The source may be null when nothing runs, hence the null-conditional call.
    /// </summary>
    [RelayCommand(CanExecute = nameof(IsComponentOperationRunning))]
    private void CancelComponentOperation() => componentOperationCancellation?.Cancel();

    /// <summary>
    /// A reset is blocked while another reset or any component operation runs.
    /// </summary>
    private bool CanResetApp() => !IsResetting && !IsComponentOperationRunning;

    /// <summary>
    /// After confirmation, deletes the app's storage (settings, logs, OCR packs, components and
    /// temporary files), saves default settings and applies them to the page, the theme and the
    /// language.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanResetApp))]
    private async Task ResetAppAsync()
    {
        // Declining the confirmation leaves everything as it was.
        var confirmed = await dialogService.ConfirmAsync(new ConfirmationRequest(
            Text("Settings.ResetApp.Confirm.Title"),
            Text("Settings.ResetApp.Confirm.Message"),
            Text("Settings.ResetApp.Confirm.Button"),
            Text("Common.Cancel")));
        if (!confirmed)
        {
            return;
        }

        IsResetting = true;
        try
        {
            // Queued saves finish before storage is cleared, so none of them can write the old
            // settings after the reset. This await does not throw, because every save in the chain
            // catches its own errors.
            await pendingSaveTask;
            // The result reports whether clearing succeeded and which paths could not be removed.
            var storage = settingsResetStorageService.ClearApplicationStorage();
            SettingsPersistenceResult persisted;
            if (settingsPersistenceResultService is not null)
            {
                persisted = await settingsPersistenceResultService.ResetWithResultAsync();
            }
            else
            {
                await settingsService.ResetAsync();
                persisted = SettingsPersistenceResult.Success;
            }

            // The default settings are applied to the theme, the language and the page fields, and
            // the OCR packs and engine status are read again, since their files were removed.
            var settings = settingsService.Current;
            themeService.ApplyTheme(settings.Theme);
            localizationService.SetLanguage(settings.UiLanguageCode);
            LoadFromSettings();
            await LoadComponentsAsync();
            // A partial result joins the failed paths and the save failure reason, dropping empty
            // entries. Failed paths A and B with no reason give "A, B".
            StatusText = storage.Succeeded && persisted.Succeeded
                ? Text("Settings.ResetApp.Status.Done")
                : localizationService.Format(
                    "Settings.ResetApp.Status.Partial",
                    string.Join(", ", storage.FailedPaths.Append(persisted.FailureReason ?? string.Empty).Where(value => value.Length > 0)));
        }
        catch (Exception exception)
        {
            // Any exception from clearing, resetting or reloading lands here; IsResetting is still
            // cleared below.
            StatusText = Text("Settings.ResetApp.Status.Failed");
            await LogAsync("The app could not be reset from Settings.", exception);
        }
        finally
        {
            IsResetting = false;
        }
    }

    /// <summary>
    /// Generated hook for SearchText; it reruns the search on every keystroke.
    /// </summary>
    partial void OnSearchTextChanged(string value) => UpdateSearch();

    private void UpdateSearch()
    {
        // The compare info of the current language decides how texts match the search.
        var compareInfo = localizationService.CurrentCompareInfo;
        SearchResults.Clear();
        foreach (var target in TargetDefinitions)
        {
            // Each target's search data is its title, description and keywords, plus its key with
            // spaces. A keywords text of "a, b,,c" splits into "a", "b" and "c", because entries
            // are trimmed and empty ones dropped.
            var result = new SettingsSearchResultViewModel(
                target.SectionKey,
                target.Key,
                Text(target.ResourcePrefix + ".Title"),
                Text(target.ResourcePrefix + ".Description"),
                Text(target.ResourcePrefix + ".Keywords")
                    .Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
                    .Append(target.Key.Replace('-', ' ')));
            // Only targets that Matches accepts for the current search text are kept, in
            // TargetDefinitions order.
            if (result.Matches(SearchText, compareInfo))
            {
                SearchResults.Add(result);
            }
        }

        // A section stays visible when it matches by itself or holds at least one matching target,
        // and it keeps its order from Sections.
        VisibleSections.Clear();
        foreach (var section in Sections.Where(section =>
            section.Matches(SearchText, compareInfo) || SearchResults.Any(result => result.CategoryKey == section.Key)))
        {
            VisibleSections.Add(section);
        }

        // Both flags depend on the rebuilt collection, so they are announced by hand.
        OnPropertyChanged(nameof(HasSearchResults));
        OnPropertyChanged(nameof(ShowsNoSearchResults));
    }

    /// <summary>
    /// Copies the current settings into the page's fields without saving, and tells the view.
    /// </summary>
    private void LoadFromSettings()
    {
        // Fields are written directly, so loading neither saves nor applies the theme or language.
        // A value with no matching option leaves that selection null.
        var settings = settingsService.Current;
        selectedTheme = ThemeOptions.FirstOrDefault(option => option.Value == settings.Theme);
        // Language codes are compared without regard to case.
        selectedLanguage = LanguageOptions.FirstOrDefault(option => string.Equals(option.Code, settings.UiLanguageCode, StringComparison.OrdinalIgnoreCase));
        selectedStartupBehavior = StartupOptions.FirstOrDefault(option => option.Value == settings.StartupBehavior);
        // A null folder becomes empty, which the page shows as "same as source".
        outputFolder = settings.DefaultOutputFolder ?? string.Empty;
        namingPattern = settings.DefaultOutputNamingPattern;
        // Any earlier error refers to a typed pattern that has just been replaced, so it is
        // cleared.
        NamingPatternError = string.Empty;
        openOutputFolderAfterCompletion = settings.OpenOutputFolderAfterCompletion;
        selectedOverwriteBehavior = OverwriteOptions.FirstOrDefault(option => option.Value == settings.DefaultOverwriteBehavior);
        confirmManyOutputs = settings.ConfirmManyOutputs;
        manyOutputsWarningThreshold = settings.ManyOutputsWarningThreshold;
        confirmDuplicateImports = settings.ConfirmDuplicateImports;
        parallelTaskLimit = settings.ParallelTaskLimit;
        thumbnailCacheLimitMb = settings.ThumbnailCacheLimitMb;
        enableUpdateChecks = settings.EnableUpdateChecks;
        // One broadcast notification replaces one notification per property.
        OnPropertyChanged(string.Empty);
    }

    /// <summary>
    /// Stores a page value, writes it into the current settings and queues a save. A value the
    /// page changed (clamped) is announced even when the field already held it, so the view
    /// shows the stored value rather than what was typed.
    /// </summary>
    private void UpdateSetting<T>(ref T field, T value, Action<AppSettings> apply, [System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
    {
        // SetProperty returns false when the value equals the field. The property is then
        // announced anyway and the method returns without writing or saving, so the view drops a
        // typed value the setter had clamped.
        if (!SetProperty(ref field, value, propertyName))
        {
            OnPropertyChanged(propertyName);
            return;
        }

        // The change goes into the shared Current instance, which the queued save reads when it
        // runs.
        apply(settingsService.Current);
        QueueSave();
    }

    /// <summary>
    /// Each save waits for the one before it. Three quick edits queue three saves that run in
    /// order, and because each save reads Current when it runs, the last one writes the latest
    /// values.
    /// </summary>
    private void QueueSave() => pendingSaveTask = SaveAfterAsync(pendingSaveTask);

    private async Task SaveAfterAsync(Task previousSave)
    {
        // The previous task never faults, since every save catches its own exceptions and logging
        // failures are swallowed, so one failed save does not stop the later ones.
        await previousSave;
        try
        {
            // Read when the save runs, not when it was queued.
            var settings = settingsService.Current;
            SettingsPersistenceResult result;
            if (settingsPersistenceResultService is not null)
            {
                result = await settingsPersistenceResultService.SaveWithResultAsync(settings);
            }
            else
            {
                await settingsService.SaveAsync(settings);
                result = SettingsPersistenceResult.Success;
            }

            // A reported failure shows its reason, or an empty reason when none is given.
            StatusText = result.Succeeded
                ? Text("Settings.Status.Saved")
                : localizationService.Format("Settings.Status.SaveFailed", result.FailureReason ?? string.Empty);
        }
        catch (Exception exception)
        {
            // Only the exception type name is shown; the details go to the log.
            StatusText = localizationService.Format("Settings.Status.SaveFailed", exception.GetType().Name);
            await LogAsync("Settings could not be saved from the Settings page.", exception);
        }
    }

    /// <summary>
    /// OCR packs are read first, then the engine status. If the pack read throws, the status is not
    /// read and the state keeps its earlier value.
    /// </summary>
    private async Task LoadComponentsAsync()
    {
        try
        {
            await ReloadOcrLanguagesAsync();
            // Setting the property refreshes the engine texts and the remove command.
            DocumentCorrectionState = (await documentCorrectionEnginePackageService.GetStatusAsync()).State;
        }
        catch (Exception exception)
        {
            await LogAsync("Settings could not read the OCR languages or the document-correction engine.", exception);
        }
    }

    /// <summary>
    /// Rows are cleared and rebuilt from the service, with the "all languages" row first.
    /// </summary>
    private async Task ReloadOcrLanguagesAsync()
    {
        var packs = await ocrLanguagePackService.GetLanguagePacksAsync();
        OcrLanguages.Clear();
        // The aggregate row gets the installed count, the total count and the sum of the expected
        // sizes of the missing packs. With three packs, one of them installed and the two missing
        // ones at 10 and 20, it gets 1, 3 and 30.
        OcrLanguages.Add(OcrLanguagePackViewModel.CreateAllLanguages(
            localizationService,
            packs.Count(pack => pack.IsInstalled),
            packs.Count,
            packs.Where(pack => !pack.IsInstalled).Sum(pack => pack.ExpectedSize)));
        foreach (var pack in packs)
        {
            OcrLanguages.Add(new OcrLanguagePackViewModel(pack, localizationService));
        }
    }

    /// <summary>
    /// Shared wrapper for every engine command: it begins the operation, reports progress, runs the
    /// call and shows the resulting state.
    /// </summary>
    private async Task RunDocumentCorrectionOperationAsync(
        Func<IDocumentCorrectionEnginePackageService, IProgress<ProgressInfo>, CancellationToken, Task<DocumentCorrectionEngineStatus>> operation)
    {
        var service = documentCorrectionEnginePackageService;
        var cancellation = BeginComponentOperation();
        try
        {
            var progressGate = new OperationProgressGate();
            var progress = new Progress<ProgressInfo>(info => progressGate.Apply(() =>
            {
                // Reports are clamped to 0–100 but are not held at their maximum, so unlike the
                // OCR install the bar can move back.
                ComponentOperationProgress = Math.Clamp(info.PercentComplete, 0, 100);
                ComponentOperationStatusText = localizationService.Format("DocumentCorrection.Engine.ProgressValue", Math.Round(ComponentOperationProgress));
            }));
            var status = await operation(service, progress, cancellation.Token);
            progressGate.Stop();
            DocumentCorrectionState = status.State;
            // Read after the state is set, so it describes the new state.
            ComponentOperationStatusText = DocumentCorrectionStatusText;
        }
        catch (OperationCanceledException)
        {
            ComponentOperationStatusText = Text("DocumentCorrection.Engine.Status.Cancelled");
        }
        catch (Exception exception)
        {
            ComponentOperationStatusText = Text("DocumentCorrection.Engine.Status.Failed");
            await LogAsync("Document correction engine setup failed from Settings.", exception);
        }
        finally
        {
            // After success, cancellation or failure alike, the page takes the service's own
            // state, so it cannot keep a stale state.
            DocumentCorrectionState = service.State;
            EndComponentOperation(cancellation);
        }
    }

    /// <summary>
    /// A fresh source for each operation, with the bar reset to 0 before commands are disabled.
    /// </summary>
    private CancellationTokenSource BeginComponentOperation()
    {
        componentOperationCancellation = new CancellationTokenSource();
        ComponentOperationProgress = 0;
        IsComponentOperationRunning = true;
        return componentOperationCancellation;
    }

    /// <summary>
    /// Flags are cleared before disposal, so CancelComponentOperation no longer sees the source
    /// being disposed.
    /// </summary>
    private void EndComponentOperation(CancellationTokenSource cancellation)
    {
        IsComponentOperationRunning = false;
        componentOperationCancellation = null;
        cancellation.Dispose();
    }

    /// <summary>
    /// Raised by the OCR pack service, possibly on another thread.
    /// </summary>
    private void OnOcrLanguagePacksChanged(object? sender, EventArgs e)
    {
        // The page reloads the rows itself when its own operation ends.
        if (IsComponentOperationRunning)
        {
            return;
        }

        // The reload is not awaited; its failures are caught and logged in
        // ReloadOcrLanguagesAfterChangeAsync.
        RunOnUiThread(() => _ = ReloadOcrLanguagesAfterChangeAsync());
    }

    private async Task ReloadOcrLanguagesAfterChangeAsync()
    {
        try
        {
            await ReloadOcrLanguagesAsync();
        }
        catch (Exception exception)
        {
            await LogAsync("Settings could not reload the OCR languages.", exception);
        }
    }

    /// <summary>
    /// Raised by the engine service; the state is re-read on the UI thread.
    /// </summary>
    private void OnDocumentCorrectionEngineStateChanged(object? sender, EventArgs e)
    {
        RunOnUiThread(() =>
        {
            // The package is announced as well, because the download size in the action text comes
            // from it.
            DocumentCorrectionState = documentCorrectionEnginePackageService.State;
            OnPropertyChanged(nameof(DocumentCorrectionPackage));
        });
    }

    /// <summary>
    /// With no WPF application, or when called on the dispatcher's thread already, the action runs
    /// inline. Otherwise it is queued asynchronously and not waited for.
    /// </summary>
    private static void RunOnUiThread(Action action)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            _ = dispatcher.InvokeAsync(action);
            return;
        }

        action();
    }

    /// <summary>
    /// Logging failures are swallowed, so the error paths that call this never throw because of
    /// logging.
    /// </summary>
    private async Task LogAsync(string message, Exception exception)
    {
        try
        {
            await logger.WriteAsync(AppLogLevel.Error, message, exception);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Resource lookup in the current language.
    /// </summary>
    private string Text(string key) => localizationService.GetString(key);
}
