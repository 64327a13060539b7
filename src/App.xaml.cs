/*
 * Starts the WPF application. It first builds the logger, settings, localization and
 * error-handling services, then either hands a launch request with content to another instance and
 * exits, or opens the main window and listens for later activations. The startup services are kept
 * in fields and passed to the main window's view model. Three global exception hooks send
 * unhandled errors through one guarded method that reports them via the error-handling service.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using BraroFen.Launching;
using BraroFen.Services;
using BraroFen.ViewModels;

namespace BraroFen;

public partial class App : Application
{
    private IErrorHandlingService? errorHandlingService;
    private IAppLogger? appLogger;
    private ISettingsService? startupSettingsService;
    private ILocalizationService? startupLocalizationService;
    private AppActivationBroker? activationBroker;

    public App()
    {
        // Applied in the constructor, so it takes effect before OnStartup and before any window
        // exists.
        WpfGraphicsStabilityPolicy.Apply();
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        // Runs first so the logger and startup service fields are filled before the view model
        // below receives them.
        ConfigureCentralErrorHandling();
        // Not awaited; the task catches its own exceptions, so nothing is left unobserved.
        _ = CleanupStaleTemporaryFilesAsync();
        base.OnStartup(e);
        var launchRequest = CommandLineLaunchParser.Parse(e.Args);

        activationBroker = new AppActivationBroker();
        // Forwarding is tried only when the request carries content, and the UI thread blocks for
        // up to 900 ms waiting for it; a true result ends this instance without showing a window.
        if (launchRequest.HasInitialContent
            && activationBroker.TryForwardAsync(launchRequest, TimeSpan.FromMilliseconds(900)).GetAwaiter().GetResult())
        {
            Shutdown();
            return;
        }

        var mainWindow = new MainWindow
        {
            DataContext = new MainWindowViewModel(
                launchRequest,
                settingsService: startupSettingsService,
                localizationService: startupLocalizationService,
                logger: appLogger)
        };

        mainWindow.Show();
        // Forwarded arguments are marshalled onto the window's dispatcher at Send priority, and
        // the returned task completes once the window has handled them.
        activationBroker.StartListening(
            arguments => mainWindow.Dispatcher.InvokeAsync(
                () => mainWindow.TryQueueForwardedActivation(arguments),
                System.Windows.Threading.DispatcherPriority.Send).Task);

        // Update-Pruefung nach dem ersten Paint: ein Verbindungsaufbau darf den Start nicht verzoegern.
        mainWindow.Dispatcher.BeginInvoke(
            new Func<Task>(async () =>
            {
                if (mainWindow.DataContext is BraroFen.ViewModels.MainWindowViewModel automaticUpdateCheckViewModel)
                {
                    await automaticUpdateCheckViewModel
                        .CheckForUpdatesAutomaticallyAsync()
                        .ConfigureAwait(true);
                }
            }),
            System.Windows.Threading.DispatcherPriority.ApplicationIdle);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Null-conditional because the broker is unset if startup failed before creating it.
        activationBroker?.Dispose();
        activationBroker = null;
        base.OnExit(e);
    }

    private static async Task CleanupStaleTemporaryFilesAsync()
    {
        try
        {
            // Files older than seven days are removed on a thread-pool thread so the UI thread is
            // not held.
            await Task.Run(() => TemporaryOutputFile.CleanupStaleFiles(TimeSpan.FromDays(7))).ConfigureAwait(false);
        }
        catch
        {
            // Cleanup is non-critical.
        }
    }

    private void ConfigureCentralErrorHandling()
    {
        var logger = new FileAppLogger();
        appLogger = logger;
        var startupSettings = new JsonSettingsService(logger);
        // Loaded synchronously because the saved UI language code is needed to build the
        // localization service on the next line.
        startupSettings.LoadAsync().GetAwaiter().GetResult();
        var startupLocalization = new JsonLocalizationService(logger, initialLanguageCode: startupSettings.Current.UiLanguageCode);
        startupSettingsService = startupSettings;
        startupLocalizationService = startupLocalization;
        errorHandlingService = new ErrorHandlingService(startupLocalization, logger, new WpfDialogService(startupSettings));

        // Covers UI-thread exceptions, exceptions on any thread that end the process, and faulted
        // tasks whose exceptions were never observed.
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        AppDomain.CurrentDomain.UnhandledException += OnAppDomainUnhandledException;
        TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
    }

    private async void OnDispatcherUnhandledException(
        object sender,
        System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        // Set before the await, because the event source reads Handled as soon as the handler
        // reaches its first await; leaving it unset lets the dispatcher end the app.
        e.Handled = true;
        await ShowUnhandledExceptionSafelyAsync(e.Exception, "UI");
    }

    private void OnAppDomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        // ExceptionObject need not derive from Exception; such objects are ignored.
        var exception = e.ExceptionObject as Exception;
        if (exception is null)
        {
            return;
        }

        // On the UI thread the report is started without blocking it; on other threads the handler
        // waits for the report, since the process may end once the handler returns.
        if (Dispatcher.CheckAccess())
        {
            _ = ShowUnhandledExceptionSafelyAsync(exception, "AppDomain");
            return;
        }

        ShowUnhandledExceptionSafelyAsync(exception, "AppDomain").GetAwaiter().GetResult();
    }

    private async void OnUnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
    {
        // Marking it observed stops the runtime from escalating the exception further.
        e.SetObserved();
        await ShowUnhandledExceptionSafelyAsync(e.Exception, "Background task");
    }

    private async Task ShowUnhandledExceptionSafelyAsync(Exception exception, string featureArea)
    {
        try
        {
            if (errorHandlingService is not null)
            {
                await errorHandlingService.ShowUnhandledExceptionAsync(exception, featureArea);
            }
        }
        catch
        {
            // The handler itself must never crash the application.
        }
    }
}
