/*
 * Holds what the end-of-job screen binds to for a document-processing run, along with five
 * optional commands the screen can offer. The Has flags are worked out from the stored fields each
 * time they are read, so they keep no state of their own. Each generated change hook raises the
 * matching flag, and every command hook also raises HasActions. Items is the exception: after
 * changing it, the caller must call RefreshItemsState so HasItems is read again.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;

namespace BraroFen.ViewModels;

public sealed partial class WorkflowResultPresentation : ObservableObject
{
    public WorkflowResultPresentation()
    {
    }

    /// <summary>
    /// A folder made only of spaces counts as absent, so "  " gives false.
    /// </summary>
    public bool HasOutputFolder => !string.IsNullOrWhiteSpace(OutputFolder);

    public bool HasSizeSummary => !string.IsNullOrWhiteSpace(SizeSummary);

    /// <summary>
    /// This is not raised when Items changes by itself; see RefreshItemsState.
    /// </summary>
    public bool HasItems => Items.Count > 0;

    public bool HasOpenResultAction => OpenResultCommand is not null;

    public bool HasOpenOutputFolderAction => OpenOutputFolderCommand is not null;

    public bool HasShareAction => ShareResultCommand is not null;

    public bool HasRunAgainAction => RunAgainCommand is not null;

    public bool HasResetAction => ResetCommand is not null;

    /// <summary>
    /// False only when all five commands are null; a single set command makes it true.
    /// </summary>
    public bool HasActions => HasOpenResultAction ||
        HasOpenOutputFolderAction ||
        HasShareAction ||
        HasRunAgainAction ||
        HasResetAction;

    public ObservableCollection<WorkflowResultItemPresentation> Items { get; } = new();

    /// <summary>
    /// Call this after adding to or clearing Items, because the collection's own events do not
    /// notify HasItems.
    /// </summary>
    public void RefreshItemsState()
    {
        OnPropertyChanged(nameof(HasItems));
    }

    [ObservableProperty]
    private WorkflowPresentationState state;

    [ObservableProperty]
    private string title = string.Empty;

    [ObservableProperty]
    private string summary = string.Empty;

    [ObservableProperty]
    private string outputFolder = string.Empty;

    [ObservableProperty]
    private string sizeSummary = string.Empty;

    /// <summary>
    /// This is separate from Items.Count, and nothing here keeps the two equal.
    /// </summary>
    [ObservableProperty]
    private int outputCount;

    [ObservableProperty]
    private ICommand? openResultCommand;

    [ObservableProperty]
    private ICommand? openOutputFolderCommand;

    [ObservableProperty]
    private ICommand? shareResultCommand;

    [ObservableProperty]
    private ICommand? runAgainCommand;

    [ObservableProperty]
    private ICommand? resetCommand;

    /// <summary>
    /// The generated setter runs this only when the value actually changes.
    /// </summary>
    partial void OnOutputFolderChanged(string value) => OnPropertyChanged(nameof(HasOutputFolder));

    partial void OnSizeSummaryChanged(string value) => OnPropertyChanged(nameof(HasSizeSummary));

    /// <summary>
    /// This also raises HasActions, because that flag depends on every command.
    /// </summary>
    partial void OnOpenResultCommandChanged(ICommand? value)
    {
        OnPropertyChanged(nameof(HasOpenResultAction));
        OnPropertyChanged(nameof(HasActions));
    }

    partial void OnOpenOutputFolderCommandChanged(ICommand? value)
    {
        OnPropertyChanged(nameof(HasOpenOutputFolderAction));
        OnPropertyChanged(nameof(HasActions));
    }

    partial void OnShareResultCommandChanged(ICommand? value)
    {
        OnPropertyChanged(nameof(HasShareAction));
        OnPropertyChanged(nameof(HasActions));
    }

    partial void OnRunAgainCommandChanged(ICommand? value)
    {
        OnPropertyChanged(nameof(HasRunAgainAction));
        OnPropertyChanged(nameof(HasActions));
    }

    partial void OnResetCommandChanged(ICommand? value)
    {
        OnPropertyChanged(nameof(HasResetAction));
        OnPropertyChanged(nameof(HasActions));
    }
}
