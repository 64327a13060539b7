/*
 * Asks the user things through WPF's own dialogs: the Win32 file, save and folder pickers and
 * MessageBox. Every dialog is modal to the main window (when it is shown) and runs on the calling
 * thread, which must be the UI thread. Choices with more than two answers use the Yes/No/Cancel
 * buttons in that order; the message then lists the request's button texts in the same order.
 */
using System.Windows;
using Microsoft.Win32;

namespace BraroFen.Services;

public sealed class WpfDialogService : IDialogService
{
    private readonly ISettingsService? settingsService;
    private readonly IOutputFolderLauncher folderLauncher = new ShellOutputFolderLauncher();
    private int openDialogCount;

    /// <summary>
    /// With settings, the save and folder pickers start in the default output folder when the
    /// request names no initial folder.
    /// </summary>
    public WpfDialogService(ISettingsService? settingsService = null)
    {
        this.settingsService = settingsService;
    }

    public bool IsModalDialogOpen => Volatile.Read(ref this.openDialogCount) > 0;

    public Task<IReadOnlyList<string>> PickFilesAsync(FilePickerRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        cancellationToken.ThrowIfCancellationRequested();
        var dialog = new OpenFileDialog
        {
            Title = request.Title,
            Filter = request.Filter,
            Multiselect = request.AllowMultiple,
            FileName = request.DefaultFileName ?? string.Empty
        };
        SetInitialDirectory(dialog, request.InitialDirectory);
        IReadOnlyList<string> selected = this.ShowModal(() => dialog.ShowDialog(Owner) == true)
            ? dialog.FileNames
            : [];
        return Task.FromResult(selected);
    }

    public Task<string?> PickSaveFileAsync(FilePickerRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        cancellationToken.ThrowIfCancellationRequested();
        var dialog = new SaveFileDialog
        {
            Title = request.Title,
            Filter = request.Filter,
            FileName = request.DefaultFileName ?? string.Empty
        };
        SetInitialDirectory(dialog, request.InitialDirectory ?? this.DefaultOutputFolder);
        return Task.FromResult(this.ShowModal(() => dialog.ShowDialog(Owner) == true) ? dialog.FileName : null);
    }

    public Task<string?> PickFolderAsync(FolderPickerRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        cancellationToken.ThrowIfCancellationRequested();
        var dialog = new OpenFolderDialog
        {
            Title = request.Title,
            Multiselect = false
        };
        SetInitialDirectory(dialog, request.InitialDirectory ?? this.DefaultOutputFolder);
        return Task.FromResult(this.ShowModal(() => dialog.ShowDialog(Owner) == true) ? dialog.FolderName : null);
    }

    public Task<bool> ConfirmAsync(ConfirmationRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        cancellationToken.ThrowIfCancellationRequested();
        var result = this.ShowMessage(request.Message, request.Title, MessageBoxButton.OKCancel, MessageBoxImage.Question);
        return Task.FromResult(result == MessageBoxResult.OK);
    }

    public Task ShowErrorAsync(string title, string message, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        this.ShowMessage(message, title, MessageBoxButton.OK, MessageBoxImage.Error);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Shows the technical details under the message. When a logs folder exists, the dialog asks
    /// whether to open it and Yes opens it in the shell.
    /// </summary>
    public Task ShowErrorAsync(ErrorDialogRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        cancellationToken.ThrowIfCancellationRequested();
        var text = string.IsNullOrWhiteSpace(request.TechnicalDetails)
            ? request.Message
            : $"{request.Message}{Environment.NewLine}{Environment.NewLine}{request.TechnicalDetailsLabel}:{Environment.NewLine}{request.TechnicalDetails}";
        var canOpenLogs = !string.IsNullOrWhiteSpace(request.LogsFolder) && Directory.Exists(request.LogsFolder);
        if (!canOpenLogs)
        {
            this.ShowMessage(text, request.Title, MessageBoxButton.OK, MessageBoxImage.Error);
            return Task.CompletedTask;
        }

        text += $"{Environment.NewLine}{Environment.NewLine}{request.OpenLogsLabel}: {request.LogsFolder}?";
        if (this.ShowMessage(text, request.Title, MessageBoxButton.YesNo, MessageBoxImage.Error) == MessageBoxResult.Yes)
        {
            this.folderLauncher.OpenFolder(request.LogsFolder!);
        }

        return Task.CompletedTask;
    }

    /// <summary>Yes takes the current folder only, No includes subfolders, Cancel imports nothing.</summary>
    public Task<FolderImportScopeDecision> ChooseFolderImportScopeAsync(FolderImportScopeRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        cancellationToken.ThrowIfCancellationRequested();
        var result = this.ShowMessage(
            WithChoices(request.Message, request.CurrentFolderButtonText, request.IncludeSubfoldersButtonText, request.CancelButtonText),
            request.Title,
            MessageBoxButton.YesNoCancel,
            MessageBoxImage.Question);
        return Task.FromResult(result switch
        {
            MessageBoxResult.Yes => FolderImportScopeDecision.CurrentFolder,
            MessageBoxResult.No => FolderImportScopeDecision.IncludeSubfolders,
            _ => FolderImportScopeDecision.Cancel
        });
    }

    public Task<bool> ShowDonationPromptAsync(DonationPromptRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(this.AskYesNo(request.Title, request.Message, request.DonateButtonText, request.LaterButtonText));
    }

    public Task<bool> ShowStoreReviewPromptAsync(StoreReviewPromptRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(this.AskYesNo(request.Title, request.Message, request.ReviewButtonText, request.LaterButtonText));
    }

    /// <summary>Yes sends feedback, No supports development, Cancel or closing just closes.</summary>
    public Task<FeatureBetaNoticeDecision> ShowFeatureBetaNoticeAsync(FeatureBetaNoticeRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        cancellationToken.ThrowIfCancellationRequested();
        var result = this.ShowMessage(
            WithChoices(request.Message, request.FeedbackButtonText, request.SupportButtonText),
            request.Title,
            MessageBoxButton.YesNoCancel,
            MessageBoxImage.Information);
        return Task.FromResult(result switch
        {
            MessageBoxResult.Yes => FeatureBetaNoticeDecision.SendFeedback,
            MessageBoxResult.No => FeatureBetaNoticeDecision.SupportDevelopment,
            _ => FeatureBetaNoticeDecision.Closed
        });
    }

    private static Window? Owner
    {
        get
        {
            var mainWindow = Application.Current?.MainWindow;
            return mainWindow is { IsVisible: true } ? mainWindow : null;
        }
    }

    private string? DefaultOutputFolder
    {
        get
        {
            var folder = this.settingsService?.Current.DefaultOutputFolder;
            return string.IsNullOrWhiteSpace(folder) ? null : folder;
        }
    }

    private bool AskYesNo(string title, string message, string yesText, string noText)
    {
        return this.ShowMessage(WithChoices(message, yesText, noText), title, MessageBoxButton.YesNo, MessageBoxImage.Information)
            == MessageBoxResult.Yes;
    }

    private MessageBoxResult ShowMessage(string text, string caption, MessageBoxButton buttons, MessageBoxImage image)
    {
        return this.ShowModal(() => Owner is { } owner
            ? MessageBox.Show(owner, text, caption, buttons, image)
            : MessageBox.Show(text, caption, buttons, image));
    }

    private T ShowModal<T>(Func<T> show)
    {
        Interlocked.Increment(ref this.openDialogCount);
        try
        {
            return show();
        }
        finally
        {
            Interlocked.Decrement(ref this.openDialogCount);
        }
    }

    private static void SetInitialDirectory(CommonItemDialog dialog, string? folder)
    {
        if (!string.IsNullOrWhiteSpace(folder) && Directory.Exists(folder))
        {
            dialog.InitialDirectory = folder;
        }
    }

    /// <summary>Lists the answers under the message in button order (Yes, No, Cancel).</summary>
    private static string WithChoices(string message, params string[] choices)
    {
        return message + Environment.NewLine + Environment.NewLine + string.Join(Environment.NewLine, choices);
    }
}
