/*
 * Wires the document-correction page's view to its view model: file drops and clicks on the drop
 * zone import files, clearing inputs moves focus back to the add-files button, and updated status
 * text blocks are announced to screen readers as live regions. The one piece of state is a map
 * from each live-region TextBlock to the text it last announced. Announcements are deduplicated
 * against that map, and the map is emptied when the view unloads.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using BraroFen.ViewModels.Pages;

namespace BraroFen.Views.Pages;

public partial class DocumentCorrectionPageView : UserControl
{
    /// <summary>
    /// Keys are live-region TextBlocks and values the trimmed text last raised for them. Announcing
    /// is skipped while a block's text is unchanged.
    /// </summary>
    private readonly Dictionary<TextBlock, string> lastLiveRegionAnnouncements = new();

    public DocumentCorrectionPageView()
    {
        InitializeComponent();
        Loaded += OnViewLoaded;
        Unloaded += OnViewUnloaded;
    }

    /// <summary>
    /// The handler is async void because it is an event handler. The await lets the UI thread keep
    /// running while the notice call completes.
    /// </summary>
    private async void OnViewLoaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is DocumentCorrectionPageViewModel viewModel)
        {
            await viewModel.ShowBetaNoticeIfNeededAsync();
        }
    }

    private void OnViewUnloaded(object sender, RoutedEventArgs e)
    {
        lastLiveRegionAnnouncements.Clear();
    }

    private void OnPreviewDragOver(object sender, DragEventArgs e)
    {
        // The cursor shows Copy only for file drops while the view model is not processing.
        // Marking the event handled stops default handling from replacing the chosen effect.
        e.Effects = DataContext is DocumentCorrectionPageViewModel { IsProcessing: false } &&
                    e.Data.GetDataPresent(DataFormats.FileDrop)
            ? DragDropEffects.Copy
            : DragDropEffects.None;
        e.Handled = true;
    }

    private async void OnDrop(object sender, DragEventArgs e)
    {
        e.Handled = true;
        // The drop is marked handled before any checks, so it is consumed even when ignored. The
        // processing state is checked again because a drop can still arrive even when DragOver
        // reported None.
        if (DataContext is not DocumentCorrectionPageViewModel viewModel ||
            viewModel.IsProcessing ||
            !e.Data.GetDataPresent(DataFormats.FileDrop) ||
            e.Data.GetData(DataFormats.FileDrop) is not string[] paths)
        {
            return;
        }

        await viewModel.ImportDroppedPathsAsync(paths);
    }

    private void OnDropZoneClick(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is not DocumentCorrectionPageViewModel viewModel ||
            !viewModel.AddFilesCommand.CanExecute(null))
        {
            return;
        }

        viewModel.AddFilesCommand.Execute(null);
        e.Handled = true;
    }

    private void OnClearInputsClick(object sender, RoutedEventArgs e)
    {
        // Queued at ContextIdle so the focus move runs after the clear and the layout work it
        // triggers have been processed.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            DocumentCorrectionAddFilesButton.BringIntoView();
            DocumentCorrectionAddFilesButton.Focus();
        }), System.Windows.Threading.DispatcherPriority.ContextIdle);
    }

    private void OnCriticalLiveRegionTargetUpdated(object sender, DataTransferEventArgs e)
    {
        if (sender is TextBlock { } liveRegion)
        {
            QueueLiveRegionAnnouncement(liveRegion);
        }
    }

    private void QueueLiveRegionAnnouncement(TextBlock liveRegion)
    {
        // Deferred to Loaded priority so the announcement reads the TextBlock after pending layout
        // of the new binding value.
        Dispatcher.BeginInvoke(new Action(() => RaiseLiveRegionAnnouncement(liveRegion)), System.Windows.Threading.DispatcherPriority.Loaded);
    }

    private void RaiseLiveRegionAnnouncement(TextBlock liveRegion)
    {
        // Nothing is recorded here, so an update while the view is unloaded or the block is hidden
        // can still be announced later.
        if (!IsLoaded || !liveRegion.IsVisible) return;
        var text = liveRegion.Text?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(text))
        {
            // Forgetting the entry on empty text lets the same message be announced again when it
            // reappears.
            lastLiveRegionAnnouncements.Remove(liveRegion);
            return;
        }
        // With ordinal comparison, "Done" followed by "Done" is raised once, while "Done" followed
        // by "done" is raised twice.
        if (lastLiveRegionAnnouncements.TryGetValue(liveRegion, out var last) && string.Equals(last, text, StringComparison.Ordinal))
        {
            return;
        }
        if ((UIElementAutomationPeer.FromElement(liveRegion) ?? UIElementAutomationPeer.CreatePeerForElement(liveRegion)) is not AutomationPeer peer) return;
        lastLiveRegionAnnouncements[liveRegion] = text;
        peer.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
    }
}
