using System.ComponentModel;
using System.Windows;
using BraroFen.Accessibility;
using BraroFen.Launching;
using BraroFen.ViewModels;

namespace BraroFen;

/// <summary>
/// The program's window: the navigation list beside the current page. It restores and keeps its
/// placement in the settings' window fields and takes files forwarded from a second launch.
/// </summary>
public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        DataContextChanged += (_, _) => RestorePlacement();
        Closing += OnClosing;
    }

    private MainWindowViewModel? ViewModel => DataContext as MainWindowViewModel;

    /// <summary>Brings the window forward and hands the forwarded files to the dashboard.</summary>
    public bool TryQueueForwardedActivation(string[] args)
    {
        if (ViewModel is not { } viewModel)
        {
            return false;
        }

        if (WindowState == WindowState.Minimized)
        {
            WindowState = WindowState.Normal;
        }

        Activate();
        _ = viewModel.ImportForwardedFilesAsync(CommandLineLaunchParser.Parse(args));
        return true;
    }

    private void RestorePlacement()
    {
        if (ViewModel is not { } viewModel)
        {
            return;
        }

        AccessibilityFocusAssist.ConfigureLocalization(viewModel.Localization);
        var settings = viewModel.Settings.Current;
        if (settings.WindowWidth is { } width && settings.WindowHeight is { } height)
        {
            Width = width;
            Height = height;
        }

        if (settings.WindowLeft is { } left && settings.WindowTop is { } top)
        {
            WindowStartupLocation = WindowStartupLocation.Manual;
            Left = left;
            Top = top;
        }

        if (settings.WindowState == nameof(WindowState.Maximized))
        {
            WindowState = WindowState.Maximized;
        }
    }

    private void OnClosing(object? sender, CancelEventArgs e)
    {
        if (ViewModel is not { } viewModel)
        {
            return;
        }

        var settings = viewModel.Settings.Current;
        var bounds = WindowState == WindowState.Normal ? new Rect(Left, Top, Width, Height) : RestoreBounds;
        settings.WindowState = WindowState == WindowState.Maximized ? nameof(WindowState.Maximized) : nameof(WindowState.Normal);
        settings.WindowLeft = bounds.Left;
        settings.WindowTop = bounds.Top;
        settings.WindowWidth = bounds.Width;
        settings.WindowHeight = bounds.Height;
        viewModel.SaveSettingsAsync().GetAwaiter().GetResult();
    }
}
