using BraroFen.Launching;
using BraroFen.Models;
using BraroFen.Services;
using BraroFen.ViewModels.Pages;
using CommunityToolkit.Mvvm.Input;

namespace BraroFen.ViewModels;

/// <summary>
/// The composition root: creates one shared instance of each service, hands them to every page,
/// registers the pages with the navigation and applies the settings' language, pins and start page.
/// </summary>
public sealed partial class MainWindowViewModel : BaseViewModel
{
    private readonly HashSet<Guid> recordedCompletions = [];
    private readonly IBatchQueueService batchQueue;
    private readonly IEngagementPromptCoordinator engagementPrompts;
    private readonly IUpdateService updateService = new HttpUpdateService();

    public MainWindowViewModel(
        LaunchRequest launchRequest,
        ISettingsService? settingsService = null,
        ILocalizationService? localizationService = null,
        IAppLogger? logger = null)
    {
        Logger = logger ?? new FileAppLogger();
        if (settingsService is null)
        {
            var jsonSettings = new JsonSettingsService(Logger);
            jsonSettings.LoadAsync().GetAwaiter().GetResult();
            settingsService = jsonSettings;
        }

        Settings = settingsService;
        var settings = Settings.Current;
        Localization = localizationService ?? new JsonLocalizationService(Logger, initialLanguageCode: settings.UiLanguageCode);
        Theme = new ThemeService(Settings);
        Navigation = new NavigationService();
        AccessibilitySettings = new SystemAccessibilitySettingsService();
        AccessibilitySettings.Refresh();
        Diagnostics = new LocalDiagnosticService(Logger);

        var dialogs = new WpfDialogService(Settings);
        batchQueue = new BatchQueueService();
        var recentFiles = new RecentFileService(Settings);
        var validation = new PdfFileValidationService();
        var fileImport = new FileImportService(validation);
        var outputPlanning = new OutputPlanningService();
        var concurrencyGate = new ProcessingConcurrencyGate(settings.ParallelTaskLimit);
        var thumbnailCache = new PdfThumbnailMemoryCache(settings.ThumbnailCacheLimitMb * 1024L * 1024L);
        var renderService = new WindowsPdfRenderService(Logger, thumbnailCache);
        var renderSessionFactory = new WindowsPdfRenderSessionFactory();
        var fileShare = WindowsFileShareService.Shared;
        fileShare.ConfigureLocalization(Localization);
        engagementPrompts = new EngagementPromptCoordinator(Settings, Localization, dialogs);
        var compressionAnalysis = new CompressionAnalysisService();
        var ocrLanguagePacks = new OcrLanguagePackService(logger: Logger);
        var correctionEngine = new DocumentCorrectionEnginePackageService(new UvDocOnnxPackageValidator(), Logger);
        var correctionService = new DocumentCorrectionService(correctionEngine, pdfRenderSessionFactory: renderSessionFactory, logger: Logger, concurrencyGate: concurrencyGate);
        var previewNotices = new FeaturePreviewNoticeCoordinator(Localization, dialogs);
        var ocrService = new TesseractOcrService(ocrLanguagePacks, logger: Logger, concurrencyGate: concurrencyGate, pdfRenderSessionFactory: renderSessionFactory);
        var compressService = new PdfCompressService(validation, outputPlanning, Logger, renderService: renderService, concurrencyGate: concurrencyGate, analysisService: compressionAnalysis);

        Navigation.Register("dashboard", "Navigation.Dashboard", "\uE80F", () => new DashboardPageViewModel(launchRequest, Localization, renderService, fileImport, recentFiles, dialogs, batchQueue, Navigation, Settings, renderSessionFactory));
        Navigation.Register("smart-recipes", "Navigation.SmartRecipes", "\uE945", () => new SmartRecipesPageViewModel(Localization, fileImport, dialogs, batchQueue, outputPlanning, compressService, ocrService, Settings, ocrLanguagePacks, Logger, correctionEngine, correctionService, previewNotices));
        Navigation.Register("merge", "Navigation.Merge", "\uE8F1", () => new MergePageViewModel(Localization, fileImport, dialogs, new PdfMergeService(validation, outputPlanning, Logger, concurrencyGate), outputPlanning, batchQueue, Settings));
        Navigation.Register("organize", "Navigation.Organize", "\uE8A9", () => new OrganizePageViewModel(Localization, dialogs, validation, renderService, new PdfOrganizeService(validation, outputPlanning, Logger, concurrencyGate), outputPlanning, batchQueue, Settings));
        Navigation.Register("split", "Navigation.Split", "\uE8C6", () => new SplitPageViewModel(Localization, dialogs, validation, renderService, new PdfSplitService(validation, Logger, concurrencyGate: concurrencyGate), batchQueue, Settings));
        Navigation.Register("compress", "Navigation.Compress", "\uE73F", () => new CompressPageViewModel(Localization, fileImport, dialogs, compressService, batchQueue, Settings, compressionAnalysis));
        Navigation.Register("convert", "Navigation.Convert", "\uE8AB", () => new ConvertPageViewModel(Localization, dialogs, new ImageImportService(), validation, new PdfConvertService(validation, outputPlanning, renderSessionFactory, Logger, concurrencyGate: concurrencyGate), batchQueue, Settings));
        Navigation.Register("document-correction", "Navigation.DocumentCorrection", "\uE8B3", () => new DocumentCorrectionPageViewModel(Localization, correctionEngine, correctionService, dialogs, validation, Settings, previewNotices, Logger), isBeta: true);
        Navigation.Register("ocr", "Navigation.OCR", "\uE8D2", () => new OcrPageViewModel(Localization, dialogs, ocrService, ocrLanguagePacks, batchQueue, Settings, Logger));
        Navigation.Register("sign-watermark", "Navigation.SignWatermark", "\uEE56", () => new SignWatermarkPageViewModel(Localization, dialogs, validation, renderService, new PdfVisualMarkService(validation, outputPlanning, Logger, concurrencyGate), batchQueue, Settings, new PdfVisualMarkPreviewService(renderSessionFactory)));
        Navigation.Register("protect-clean", "Navigation.ProtectClean", "\uE72E", () => new ProtectCleanPageViewModel(Localization, dialogs, validation, new PdfProtectCleanService(validation, outputPlanning, Logger, concurrencyGate), batchQueue, Settings));
        Navigation.Register("batch-queue", "Navigation.BatchQueue", "\uE9D5", () => new BatchQueuePageViewModel(Localization, batchQueue, Navigation, fileShare, dialogs));
        Navigation.Register("settings", "Navigation.Settings", "\uE713", () => new SettingsPageViewModel(Localization, Settings, Theme, dialogs, ocrLanguagePacks, correctionEngine, Diagnostics, logger: Logger));
        Navigation.Register("help", "Navigation.Help", "\uE897", () => new HelpPageViewModel(Localization));
        Navigation.Register("about", "Navigation.About", "\uE946", () => new AboutPageViewModel(Localization, Settings, updateService));
        Navigation.Register("support", "Navigation.Support", "\uEB51", () => new SupportPageViewModel(Localization, new HttpSupporterService(), Settings));

        foreach (var item in Navigation.Items)
        {
            item.CanPin = item.Key != "dashboard";
            item.IsPinned = settings.PinnedToolKeys.Contains(item.Key, StringComparer.OrdinalIgnoreCase);
            item.PinnedChanged += OnPinnedChanged;
        }

        ApplyLocalization();
        Localization.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(ILocalizationService.CurrentLanguageCode))
            {
                ApplyLocalization();
            }
        };
        Theme.ApplyTheme(settings.Theme);
        batchQueue.ItemsChanged += OnQueueItemsChanged;
        Navigation.NavigateTo(settings.StartupBehavior == StartupBehavior.OpenLastPage ? settings.LastNavigationKey : "dashboard");
        Navigation.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(NavigationService.CurrentItem) && Navigation.CurrentItem is { } current)
            {
                Settings.Current.LastNavigationKey = current.Key;
                if (current.Page is DashboardPageViewModel dashboard)
                {
                    dashboard.RefreshDashboardState();
                }
                else
                {
                    (Navigation.Items.First(item => item.Key == "dashboard").CreatedPage as DashboardPageViewModel)?.CancelPreviewRendering();
                }
            }
        };
    }

    public IAppLogger Logger { get; }

    public ISettingsService Settings { get; }

    public ILocalizationService Localization { get; }

    public IThemeService Theme { get; }

    public NavigationService Navigation { get; }

    public SystemAccessibilitySettingsService AccessibilitySettings { get; }

    public IDiagnosticService Diagnostics { get; }

    [RelayCommand]
    private void ToggleTheme() => Theme.ToggleTheme();

    /// <summary>Files forwarded by a second launch land on the dashboard.</summary>
    public async Task ImportForwardedFilesAsync(LaunchRequest request)
    {
        if (!request.HasInitialContent || !Navigation.NavigateTo("dashboard"))
        {
            return;
        }

        if (Navigation.CurrentPage is IImportedPathReceiver receiver)
        {
            await receiver.ImportSharedPathsAsync(request.Files.Select(file => file.Path));
        }
    }

    /// <summary>Checks for a new version once per start, when the settings allow it.</summary>
    public async Task CheckForUpdatesAutomaticallyAsync()
    {
        if (!Settings.Current.EnableUpdateChecks)
        {
            return;
        }

        var about = (AboutPageViewModel)Navigation.Items.First(item => item.Key == "about").Page;
        var result = await updateService.CheckForUpdatesAsync(about.VersionText, about.UpdateManifestUrlText);
        Settings.Current.LastUpdateCheckUtc = DateTimeOffset.UtcNow;
        await Settings.SaveAsync(Settings.Current);
        about.ApplyAutomaticUpdateCheckResult(result);
    }

    public Task SaveSettingsAsync() => Settings.SaveAsync(Settings.Current);

    private void ApplyLocalization()
    {
        foreach (var item in Navigation.Items)
        {
            item.ApplyLocalization(Localization);
            switch (item.CreatedPage)
            {
                case ToolPageViewModel toolPage:
                    toolPage.RefreshLocalization();
                    break;
                case AboutPageViewModel about:
                    about.RefreshLocalization();
                    break;
                case SettingsPageViewModel settingsPage:
                    settingsPage.RefreshLocalization();
                    break;
                case HelpPageViewModel help:
                    help.RefreshLocalization();
                    break;
                case SupportPageViewModel support:
                    support.RefreshLocalization();
                    break;
            }
        }
    }

    private void OnPinnedChanged(object? sender, EventArgs e)
    {
        Settings.Current.PinnedToolKeys = Navigation.Items.Where(item => item.IsPinned).Select(item => item.Key).ToList();
        _ = Settings.SaveAsync(Settings.Current);
    }

    private void OnQueueItemsChanged(object? sender, EventArgs e)
    {
        foreach (var item in batchQueue.Items.Where(item => item.State == BatchQueueItemState.Completed))
        {
            if (recordedCompletions.Add(item.Id))
            {
                _ = engagementPrompts.RecordCompletedOperationAsync(item.Id);
            }
        }
    }
}
