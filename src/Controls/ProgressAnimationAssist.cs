/*
 * Drives the sliding animation of a ProgressBar's indeterminate indicator, switched by the
 * attached AnimationsEnabled flag. Setting the flag on a ProgressBar adds Loaded and Unloaded
 * handlers once. While the bar is loaded, a value-changed hook on IsIndeterminate is also
 * attached. Every change is queued through the dispatcher to UpdateAnimation, which finds a
 * TranslateTransform named IndeterminateTransform in the template and either starts a repeating X
 * animation or clears it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace BraroFen.Controls;

public static class ProgressAnimationAssist
{
    public static readonly DependencyProperty AnimationsEnabledProperty =
        DependencyProperty.RegisterAttached(
            "AnimationsEnabled",
            typeof(bool),
            typeof(ProgressAnimationAssist),
            new FrameworkPropertyMetadata(false, OnAnimationsEnabledChanged));

    /// <summary>
    /// Set once the Loaded and Unloaded handlers are added, so flipping AnimationsEnabled again
    /// never subscribes twice; it is never reset, so the handlers stay attached.
    /// </summary>
    private static readonly DependencyProperty HooksInstalledProperty =
        DependencyProperty.RegisterAttached(
            "HooksInstalled",
            typeof(bool),
            typeof(ProgressAnimationAssist),
            new PropertyMetadata(false));

    /// <summary>
    /// Keeps AttachIndeterminateHook and DetachIndeterminateHook paired across repeated load and
    /// unload cycles, so one handler exists at most.
    /// </summary>
    private static readonly DependencyProperty IsIndeterminateHookedProperty =
        DependencyProperty.RegisterAttached(
            "IsIndeterminateHooked",
            typeof(bool),
            typeof(ProgressAnimationAssist),
            new PropertyMetadata(false));

    /// <summary>
    /// AddValueChanged subscriptions keep the control referenced until removed, which is why
    /// OnUnloaded detaches the hook.
    /// </summary>
    private static readonly System.ComponentModel.DependencyPropertyDescriptor? IsIndeterminateDescriptor =
        System.ComponentModel.DependencyPropertyDescriptor.FromProperty(
            ProgressBar.IsIndeterminateProperty,
            typeof(ProgressBar));

    public static bool GetAnimationsEnabled(DependencyObject element)
    {
        ArgumentNullException.ThrowIfNull(element);
        return (bool)element.GetValue(AnimationsEnabledProperty);
    }

    public static void SetAnimationsEnabled(DependencyObject element, bool value)
    {
        ArgumentNullException.ThrowIfNull(element);
        element.SetValue(AnimationsEnabledProperty, value);
    }

    private static void OnAnimationsEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Other elements may carry the flag but get no behaviour.
        if (d is not ProgressBar progress)
        {
            return;
        }

        EnsureHooks(progress);
        ScheduleUpdate(progress);
    }

    private static void EnsureHooks(ProgressBar progress)
    {
        if ((bool)progress.GetValue(HooksInstalledProperty))
        {
            return;
        }

        progress.SetValue(HooksInstalledProperty, true);
        progress.Loaded += OnLoaded;
        progress.Unloaded += OnUnloaded;

        // An already-loaded control will not raise Loaded again, so its IsIndeterminate hook is
        // attached here.
        if (progress.IsLoaded)
        {
            AttachIndeterminateHook(progress);
        }
    }

    private static void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (sender is not ProgressBar progress)
        {
            return;
        }

        AttachIndeterminateHook(progress);
        // Queued at Loaded priority rather than run inline, so the template is in place before the
        // transform is looked up.
        progress.Dispatcher.BeginInvoke(
            new Action(() => UpdateAnimation(progress)),
            System.Windows.Threading.DispatcherPriority.Loaded);
    }

    private static void OnUnloaded(object sender, RoutedEventArgs e)
    {
        if (sender is not ProgressBar progress)
        {
            return;
        }

        DetachIndeterminateHook(progress);
        StopAnimation(progress);
    }

    private static void AttachIndeterminateHook(ProgressBar progress)
    {
        if (IsIndeterminateDescriptor is null || (bool)progress.GetValue(IsIndeterminateHookedProperty))
        {
            return;
        }

        IsIndeterminateDescriptor.AddValueChanged(progress, OnIsIndeterminateChanged);
        progress.SetValue(IsIndeterminateHookedProperty, true);
    }

    private static void DetachIndeterminateHook(ProgressBar progress)
    {
        if (IsIndeterminateDescriptor is null || !(bool)progress.GetValue(IsIndeterminateHookedProperty))
        {
            return;
        }

        IsIndeterminateDescriptor.RemoveValueChanged(progress, OnIsIndeterminateChanged);
        progress.SetValue(IsIndeterminateHookedProperty, false);
    }

    private static void OnIsIndeterminateChanged(object? sender, EventArgs e)
    {
        if (sender is ProgressBar progress)
        {
            ScheduleUpdate(progress);
        }
    }

    private static void ScheduleUpdate(ProgressBar progress)
    {
        // Work queued during dispatcher shutdown would not run, so none is queued.
        if (progress.Dispatcher.HasShutdownStarted || progress.Dispatcher.HasShutdownFinished)
        {
            return;
        }

        progress.Dispatcher.BeginInvoke(
            new Action(() => UpdateAnimation(progress)),
            System.Windows.Threading.DispatcherPriority.Loaded);
    }

    private static void UpdateAnimation(ProgressBar progress)
    {
        // Unloaded bars are skipped; OnLoaded queues a fresh update when they return.
        if (!progress.IsLoaded)
        {
            return;
        }

        // Builds template parts if needed; a template without a TranslateTransform named
        // IndeterminateTransform leaves the method with nothing to do.
        progress.ApplyTemplate();
        TranslateTransform? transform = (progress.Template as ControlTemplate)?.FindName("IndeterminateTransform", progress) as TranslateTransform;

        if (transform is null)
        {
            return;
        }

        if (!progress.IsIndeterminate || !GetAnimationsEnabled(progress))
        {
            // A null animation removes the running clock. SetCurrentValue then parks X at 48
            // without replacing a binding or style value.
            transform.BeginAnimation(TranslateTransform.XProperty, null);
            transform.SetCurrentValue(TranslateTransform.XProperty, 48.0);
            return;
        }

        // Each cycle moves X from -54 to 180, which is 234 units in 1.25 s, about 187 units per
        // second, then restarts at -54.
        DoubleAnimation animation = new()
        {
            From = -54,
            To = 180,
            Duration = TimeSpan.FromSeconds(1.25),
            RepeatBehavior = RepeatBehavior.Forever
        };

        transform.BeginAnimation(TranslateTransform.XProperty, animation);
    }

    private static void StopAnimation(ProgressBar progress)
    {
        // Unlike UpdateAnimation, this skips ApplyTemplate and only removes the clock, so X
        // returns to its base value.
        if ((progress.Template as ControlTemplate)?.FindName("IndeterminateTransform", progress) is TranslateTransform transform)
        {
            transform.BeginAnimation(TranslateTransform.XProperty, null);
        }
    }
}
