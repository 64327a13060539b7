/*
 * Code-behind for the protect-and-clean page: it keeps three PasswordBox controls and the bound
 * ProtectCleanPageViewModel in step, and forwards dropped files. The view tracks the current view
 * model in a field that changes with DataContextChanged. Model-to-box updates go through
 * SyncPasswordBoxes, and box-to-model updates go through the PasswordChanged handlers. Drops are
 * ignored while the view model reports IsRunning.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using BraroFen.ViewModels.Pages;

namespace BraroFen.Views.Pages;

public partial class ProtectCleanPageView : UserControl
{
    /// <summary>
    /// Null while DataContext is not a ProtectCleanPageViewModel; every handler checks this first.
    /// </summary>
    private ProtectCleanPageViewModel? viewModel;

    public ProtectCleanPageView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Detaches from the old view model so it can no longer push its passwords into these boxes
        // after a new one is bound.
        if (viewModel is not null)
        {
            viewModel.PropertyChanged -= OnViewModelPropertyChanged;
        }

        viewModel = e.NewValue as ProtectCleanPageViewModel;
        if (viewModel is not null)
        {
            viewModel.PropertyChanged += OnViewModelPropertyChanged;
            // Copies the new model's passwords into the boxes right away, because no property
            // change may follow to trigger the sync.
            SyncPasswordBoxes();
        }
    }

    // PasswordBox.Password cannot be bound, so the boxes follow the view model's password texts
    // here (the reset clears them) and write back on every change.
    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Any one of the three properties resyncs all three boxes, and SetIfChanged leaves
        // unchanged boxes as they are.
        if (e.PropertyName is nameof(ProtectCleanPageViewModel.CurrentPassword)
            or nameof(ProtectCleanPageViewModel.UserPassword)
            or nameof(ProtectCleanPageViewModel.OwnerPassword))
        {
            SyncPasswordBoxes();
        }
    }

    private void SyncPasswordBoxes()
    {
        if (viewModel is null)
        {
            return;
        }

        SetIfChanged(CurrentPasswordBox, viewModel.CurrentPassword);
        SetIfChanged(UserPasswordBox, viewModel.UserPassword);
        SetIfChanged(OwnerPasswordBox, viewModel.OwnerPassword);
    }

    /// <summary>
    /// Setting Password raises the box's PasswordChanged event, which writes the value back to the
    /// view model. This check makes that round trip stop once the box already holds the value.
    /// </summary>
    private static void SetIfChanged(PasswordBox box, string value)
    {
        if (box.Password != value)
        {
            box.Password = value;
        }
    }

    private void OnCurrentPasswordChanged(object sender, RoutedEventArgs e)
    {
        if (viewModel is not null)
        {
            // A model change written into a box comes back here with the same text.
            // SyncPasswordBoxes then finds the boxes already equal and does nothing.
            viewModel.CurrentPassword = CurrentPasswordBox.Password;
        }
    }

    private void OnUserPasswordChanged(object sender, RoutedEventArgs e)
    {
        if (viewModel is not null)
        {
            viewModel.UserPassword = UserPasswordBox.Password;
        }
    }

    private void OnOwnerPasswordChanged(object sender, RoutedEventArgs e)
    {
        if (viewModel is not null)
        {
            viewModel.OwnerPassword = OwnerPasswordBox.Password;
        }
    }

    private void OnPreviewDragOver(object sender, DragEventArgs e)
    {
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop)
            ? DragDropEffects.Copy
            : DragDropEffects.None;
        e.Handled = true;
    }

    private async void OnDrop(object sender, DragEventArgs e)
    {
        e.Handled = true;

        // Uses the tracked field, not DataContext, so a drop is handled only for a view model this
        // view is subscribed to.
        if (viewModel is null
            || viewModel.IsRunning
            || !e.Data.GetDataPresent(DataFormats.FileDrop)
            || e.Data.GetData(DataFormats.FileDrop) is not string[] paths)
        {
            return;
        }

        await viewModel.ImportDroppedPathsAsync(paths);
    }
}
