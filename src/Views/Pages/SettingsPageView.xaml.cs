/*
 * Scrolls the settings page to a section, and can focus one setting, whenever the bound view model
 * reports a new selected section or setting key. It follows the view model through
 * DataContextChanged, so it holds one PropertyChanged subscription at a time. Navigation waits on
 * the dispatcher at Loaded priority. It then maps string keys to named XAML elements, brings the
 * target into view and, for setting requests, gives keyboard focus to the first focusable, enabled
 * and visible element found depth-first beneath it.
 */
using BraroFen.ViewModels.Pages;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace BraroFen.Views.Pages;

public partial class SettingsPageView : UserControl
{
    /// <summary>
    /// The view model whose PropertyChanged is subscribed now, kept so the handler can be detached
    /// later; null when the DataContext is not a SettingsPageViewModel.
    /// </summary>
    private SettingsPageViewModel? subscribedViewModel;

    public SettingsPageView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(
        object sender,
        DependencyPropertyChangedEventArgs e)
    {
        // Detach from the old view model first; otherwise a replaced view model would keep driving
        // navigation on this page.
        if (subscribedViewModel is not null)
        {
            subscribedViewModel.PropertyChanged -= OnViewModelPropertyChanged;
        }

        // Any other DataContext type becomes null and leaves the page unsubscribed.
        subscribedViewModel = e.NewValue as SettingsPageViewModel;

        if (subscribedViewModel is not null)
        {
            subscribedViewModel.PropertyChanged += OnViewModelPropertyChanged;
        }
    }

    private void OnViewModelPropertyChanged(
        object? sender,
        System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Both branches wait until Loaded priority, so higher-priority layout work runs before
        // BringIntoView and focus are tried.
        if (e.PropertyName == nameof(SettingsPageViewModel.SelectedSection))
        {
            Dispatcher.BeginInvoke(
                new System.Action(() => NavigateToSelectedSection(false)),
                System.Windows.Threading.DispatcherPriority.Loaded);
        }
        else if (e.PropertyName == nameof(SettingsPageViewModel.SelectedSettingTargetKey)
            && !string.IsNullOrWhiteSpace(
                subscribedViewModel?.SelectedSettingTargetKey))
        {
            // A cleared or blank target key is ignored, so only a real setting request leads to
            // focus navigation.
            Dispatcher.BeginInvoke(
                new System.Action(() => NavigateToSelectedSection(true)),
                System.Windows.Threading.DispatcherPriority.Loaded);
        }
    }

    private void NavigateToSelectedSection(bool focusRequestedSetting)
    {
        // Settings are looked up only for focus requests, and an unknown key falls back to the
        // section switch. Example: "ocr-language" resolves to OcrLanguageSetting, which wins over
        // the section.
        FrameworkElement? targetSetting = focusRequestedSetting
            ? ResolveSettingTarget(subscribedViewModel?.SelectedSettingTargetKey)
            : null;

        FrameworkElement? targetSection = targetSetting ??
            (subscribedViewModel?.SelectedSection?.Key switch
            {
                "general" => GeneralSection,
                "output" => OutputSection,
                "safety" => SafetySection,
                "ocr" => OcrSection,
                "performance" => PerformanceSection,
                "support" => SupportSection,
                "advanced" => AdvancedSection,
                _ => null
            });

        // No setting target and a null or unknown section key, so there is nothing to scroll to.
        if (targetSection is null)
        {
            return;
        }

        targetSection.BringIntoView();

        if (!focusRequestedSetting)
        {
            return;
        }

        // Starts at the resolved setting if there is one, or else at the section, so an unresolved
        // key still focuses the section's first usable control.
        IInputElement? focusTarget = FindFirstFocusableDescendant(
            targetSetting ?? targetSection);
        if (focusTarget is not null)
        {
            Keyboard.Focus(focusTarget);
        }
    }

    /// <summary>
    /// Depth-first pre-order search: the root wins if it qualifies; otherwise children are tried in
    /// index order and the first hit is returned. Returns null when nothing in the subtree can take
    /// focus.
    /// </summary>
    private static IInputElement? FindFirstFocusableDescendant(
        DependencyObject root)
    {
        if (root is UIElement element
            && element.Focusable
            && element.IsEnabled
            && element.IsVisible)
        {
            return element;
        }

        int childCount = VisualTreeHelper.GetChildrenCount(root);
        for (int index = 0; index < childCount; index++)
        {
            IInputElement? focusTarget = FindFirstFocusableDescendant(
                VisualTreeHelper.GetChild(root, index));
            if (focusTarget is not null)
            {
                return focusTarget;
            }
        }

        return null;
    }
    /// <summary>
    /// Null, empty or unknown keys return null, which makes the caller fall back to the section.
    /// </summary>
    private FrameworkElement? ResolveSettingTarget(string? key)
    {
        return key switch
        {
            "theme" => ThemeSetting,
            "language" => LanguageSetting,
            "startup" => StartupSetting,
            "output-folder" => OutputFolderSetting,
            "naming-pattern" => NamingPatternSetting,
            "open-folder" => OpenFolderSetting,
            "overwrite" => OverwriteSetting,
            "many-outputs" => ManyOutputsSetting,
            "duplicates" => DuplicatesSetting,
            "document-correction" => DocumentCorrectionComponentSetting,
            "ocr-language" => OcrLanguageSetting,
            "parallel-jobs" => ParallelJobsSetting,
            "preview-memory" => PreviewMemorySetting,
            "updates" => UpdatesSetting,
            "logs" => LogsSetting,
            "explorer" => ExplorerSetting,
            "reset-app" => ResetAppSetting,
            _ => null
        };
    }
}
