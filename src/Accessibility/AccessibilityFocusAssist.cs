/*
 * Gives WPF elements attached focus behaviour: a role that can be searched for, focused or
 * invoked, a flag that moves focus to an element once it loads, and a managed keyboard-focus
 * outline that appears only after keyboard or automation input. A per-dispatcher
 * InputModalityTracker watches input before routing and sorts it into pointer presses, key presses
 * and focus changes. It writes the inherited InputKind and ShowKeyboardFocusVisual values onto the
 * input's window, then adds or removes an adorner around the nearest focused element that carries
 * a SharedFocusVisualStyle. Elements with a role also get localized shortcut guidance appended to
 * their automation help text; per-element state lets the guidance be swapped when the language
 * changes. Tracker access goes through GetInputModalityTracker, which requires the element's
 * dispatcher thread.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using BraroFen.Controls;
using BraroFen.Services;

namespace BraroFen.Accessibility;

public static class AccessibilityFocusAssist
{
    /// <summary>
    /// Localization keys passed to ILocalizationService.GetString to build the shortcut guidance
    /// appended to a role element's help text; Remove and Reorder apply only to an
    /// AccessibleFileList with the FirstSetting role.
    /// </summary>
    internal const string PrimaryInputShortcutKey = "Accessibility.KeyboardShortcut.AddOrOpen";
    internal const string PrimaryActionShortcutKey = "Accessibility.KeyboardShortcut.Start";
    internal const string RemoveShortcutKey = "Accessibility.KeyboardShortcut.Remove";
    internal const string ReorderShortcutKey = "Accessibility.KeyboardShortcut.Reorder";
    internal const string CancelShortcutKey = "Accessibility.KeyboardShortcut.Cancel";
    /// <summary>
    /// Resource key tried by ResolveManagedFocusVisualStyle for a selected element under High
    /// Contrast; when no Style is found under it, the shared style is used instead.
    /// </summary>
    internal const string SelectedItemFocusVisualStyleResourceKey = "TaldetixSelectedItemFocusVisualStyle";

    /// <summary>
    /// Stored in the inherited InputKind property. IsKeyboardOrAutomationInput treats Keyboard and
    /// AutomationOrActivation alike, so only Pointer and None stop FocusWhen from moving focus when
    /// no programmatic request is pending.
    /// </summary>
    private enum AccessibilityInputKind
    {
        None,
        Keyboard,
        Pointer,
        AutomationOrActivation
    }

    /// <summary>
    /// Per-element bookkeeping for shortcut guidance, kept in ShortcutHelpStates so it lives as
    /// long as its element does.
    /// </summary>
    private sealed class ShortcutHelpState
    {
        public DependencyPropertyDescriptor? HelpTextDescriptor { get; set; }

        /// <summary>
        /// The exact guidance string last appended; StripAppliedGuidance removes it before new
        /// guidance is added, so repeated refreshes replace the suffix instead of stacking copies.
        /// </summary>
        public string AppliedGuidance { get; set; } = string.Empty;

        public bool IsRegistered { get; set; }

        /// <summary>
        /// Set while a DataBind-priority refresh is queued, so any number of triggers before it
        /// runs lead to one ApplyShortcutHelp call.
        /// </summary>
        public bool IsRefreshQueued { get; set; }

        /// <summary>
        /// True while this class writes HelpText itself; OnRoleHelpTextChanged ignores changes
        /// raised during that write so it doesn't queue another refresh.
        /// </summary>
        public bool IsApplying { get; set; }
    }

    /// <summary>
    /// Guards shortcutLocalizationService and ShortcutHelpElements, which ConfigureLocalization and
    /// the language-change handler both touch; the ShortcutHelpState fields are not covered by it.
    /// </summary>
    private static readonly object ShortcutHelpSync = new();
    private static readonly ConditionalWeakTable<FrameworkElement, ShortcutHelpState> ShortcutHelpStates = new();
    /// <summary>
    /// Weak references to every registered element, walked by RefreshTrackedShortcutHelp, which
    /// prunes collected entries. Entries remain after unregistration and QueueShortcutHelpRefresh
    /// skips them because IsRegistered is false; registering again adds a second entry whose extra
    /// refresh is absorbed by IsRefreshQueued.
    /// </summary>
    private static readonly List<WeakReference<FrameworkElement>> ShortcutHelpElements = new();
    private static ILocalizationService? shortcutLocalizationService;
    /// <summary>
    /// One tracker per UI thread, keyed weakly on its Dispatcher and created lazily by
    /// GetInputModalityTracker.
    /// </summary>
    private static readonly ConditionalWeakTable<Dispatcher, InputModalityTracker> InputModalityTrackers = new();

    /// <summary>
    /// Any value other than None registers the element for shortcut guidance; returning to None
    /// strips the guidance and unhooks the element.
    /// </summary>
    public static readonly DependencyProperty RoleProperty =
        DependencyProperty.RegisterAttached(
            "Role",
            typeof(AccessibilityFocusRole),
            typeof(AccessibilityFocusAssist),
            new FrameworkPropertyMetadata(
                AccessibilityFocusRole.None,
                OnRoleChanged));

    /// <summary>
    /// Turning this on focuses the element once it is loaded, visible and enabled, provided the
    /// last input on its window was keyboard or automation or a programmatic focus request is
    /// pending there.
    /// </summary>
    public static readonly DependencyProperty FocusWhenProperty =
        DependencyProperty.RegisterAttached(
            "FocusWhen",
            typeof(bool),
            typeof(AccessibilityFocusAssist),
            new FrameworkPropertyMetadata(
                false,
                OnFocusWhenChanged));

    /// <summary>
    /// One-shot marker set after a FocusWhen focus succeeds, so later loads don't take focus again;
    /// it is cleared only when FocusWhen is set to false.
    /// </summary>
    private static readonly DependencyProperty HasFocusedProperty =
        DependencyProperty.RegisterAttached(
            "HasFocused",
            typeof(bool),
            typeof(AccessibilityFocusAssist),
            new FrameworkPropertyMetadata(false));

    /// <summary>
    /// Inherits down the element tree, so writing it on a window makes every descendant without its
    /// own value report that window's last input kind.
    /// </summary>
    private static readonly DependencyProperty InputKindProperty =
        DependencyProperty.RegisterAttached(
            "InputKind",
            typeof(AccessibilityInputKind),
            typeof(AccessibilityFocusAssist),
            new FrameworkPropertyMetadata(
                AccessibilityInputKind.None,
                FrameworkPropertyMetadataOptions.Inherits));

    /// <summary>
    /// Registered read-only so only code holding the key, SetInputState, can change it; it inherits
    /// like InputKind.
    /// </summary>
    private static readonly DependencyPropertyKey ShowKeyboardFocusVisualPropertyKey =
        DependencyProperty.RegisterAttachedReadOnly(
            "ShowKeyboardFocusVisual",
            typeof(bool),
            typeof(AccessibilityFocusAssist),
            new FrameworkPropertyMetadata(
                false,
                FrameworkPropertyMetadataOptions.Inherits));

    public static readonly DependencyProperty ShowKeyboardFocusVisualProperty =
        ShowKeyboardFocusVisualPropertyKey.DependencyProperty;

    /// <summary>
    /// Marks an element as a possible owner of the managed focus outline. It does not inherit, so
    /// ResolveManagedFocusOwner only finds elements that have it set on themselves.
    /// </summary>
    public static readonly DependencyProperty SharedFocusVisualStyleProperty =
        DependencyProperty.RegisterAttached(
            "SharedFocusVisualStyle",
            typeof(Style),
            typeof(AccessibilityFocusAssist),
            new FrameworkPropertyMetadata(
                null,
                OnSharedFocusVisualStyleChanged));

    /// <summary>
    /// Set by RequestProgrammaticFocus and read on the element's Window by QueueConditionalFocus;
    /// it lets FocusWhen act after pointer input and is cleared once a FocusWhen or TryFocusRole
    /// focus succeeds.
    /// </summary>
    private static readonly DependencyProperty ProgrammaticFocusRequestProperty =
        DependencyProperty.RegisterAttached(
            "ProgrammaticFocusRequest",
            typeof(bool),
            typeof(AccessibilityFocusAssist),
            new FrameworkPropertyMetadata(false));

    public static AccessibilityFocusRole GetRole(DependencyObject element)
    {
        return (AccessibilityFocusRole)element.GetValue(RoleProperty);
    }

    public static void SetRole(DependencyObject element, AccessibilityFocusRole value)
    {
        element.SetValue(RoleProperty, value);
    }

    public static bool GetFocusWhen(DependencyObject element)
    {
        return (bool)element.GetValue(FocusWhenProperty);
    }

    public static void SetFocusWhen(DependencyObject element, bool value)
    {
        element.SetValue(FocusWhenProperty, value);
    }

    /// <summary>
    /// Returns the value set on this element or inherited from an ancestor, normally the window the
    /// tracker wrote to.
    /// </summary>
    public static bool GetShowKeyboardFocusVisual(DependencyObject element)
    {
        ArgumentNullException.ThrowIfNull(element);

        return (bool)element.GetValue(ShowKeyboardFocusVisualProperty);
    }

    public static Style? GetSharedFocusVisualStyle(DependencyObject element)
    {
        ArgumentNullException.ThrowIfNull(element);

        return (Style?)element.GetValue(SharedFocusVisualStyleProperty);
    }

    public static void SetSharedFocusVisualStyle(DependencyObject element, Style? value)
    {
        ArgumentNullException.ThrowIfNull(element);

        element.SetValue(SharedFocusVisualStyleProperty, value);
    }

    /// <summary>
    /// Swaps in the service whose strings feed shortcut guidance. The language-change subscription
    /// is a weak PropertyChangedEventManager handler filtered to CurrentLanguageCode, and it is
    /// moved off any previous service so one service drives refreshes. The refresh at the end runs
    /// even when the same instance is passed again.
    /// </summary>
    public static void ConfigureLocalization(ILocalizationService localizationService)
    {
        ArgumentNullException.ThrowIfNull(localizationService);

        lock (ShortcutHelpSync)
        {
            if (!ReferenceEquals(shortcutLocalizationService, localizationService))
            {
                if (shortcutLocalizationService is not null)
                {
                    PropertyChangedEventManager.RemoveHandler(
                        shortcutLocalizationService,
                        OnShortcutLocalizationChanged,
                        nameof(ILocalizationService.CurrentLanguageCode));
                }

                shortcutLocalizationService = localizationService;
                PropertyChangedEventManager.AddHandler(
                    localizationService,
                    OnShortcutLocalizationChanged,
                    nameof(ILocalizationService.CurrentLanguageCode));
            }
        }

        // Runs after the lock is released; it takes the lock again only to snapshot the element
        // list.
        RefreshTrackedShortcutHelp();
    }

    /// <summary>
    /// The tracker lookup checks dispatcher access, so this throws when called from a thread other
    /// than the scope's.
    /// </summary>
    public static void NotifyKeyboardInput(DependencyObject scope)
    {
        ArgumentNullException.ThrowIfNull(scope);

        GetInputModalityTracker(scope).NotifyKeyboardInput(scope);
    }

    public static void NotifyPointerInput(DependencyObject scope)
    {
        ArgumentNullException.ThrowIfNull(scope);

        GetInputModalityTracker(scope).NotifyPointerInput(scope);
    }

    /// <summary>
    /// Records the input as automation, which shows the focus outline, then flags the scope.
    /// QueueConditionalFocus reads the flag from the element's Window, so it only unlocks FocusWhen
    /// focusing when scope is that window.
    /// </summary>
    public static void RequestProgrammaticFocus(DependencyObject scope)
    {
        ArgumentNullException.ThrowIfNull(scope);

        GetInputModalityTracker(scope).NotifyAutomationOrActivation(scope);
        scope.SetValue(ProgrammaticFocusRequestProperty, true);
    }

    public static void ClearProgrammaticFocusRequest(DependencyObject scope)
    {
        ArgumentNullException.ThrowIfNull(scope);

        scope.SetValue(ProgrammaticFocusRequestProperty, false);
    }

    /// <summary>
    /// Off the UI thread this re-posts itself at Loaded priority and returns. On it, the outline is
    /// rebuilt with forceRecreate, so a changed style resource is picked up even when owner and
    /// Style reference are unchanged. Once dispatcher shutdown starts it does nothing.
    /// </summary>
    public static void RefreshFocusVisualResources(DependencyObject scope)
    {
        ArgumentNullException.ThrowIfNull(scope);

        if (scope.Dispatcher.HasShutdownStarted || scope.Dispatcher.HasShutdownFinished)
        {
            return;
        }

        if (!scope.Dispatcher.CheckAccess())
        {
            scope.Dispatcher.BeginInvoke(
                DispatcherPriority.Loaded,
                () => RefreshFocusVisualResources(scope));
            return;
        }

        GetInputModalityTracker(scope).RefreshManagedFocusVisual(forceRecreate: true);
    }

    /// <summary>
    /// Reads the inherited InputKind, so a descendant of a window answers for the window's last
    /// recorded input.
    /// </summary>
    public static bool IsKeyboardOrAutomationInput(DependencyObject scope)
    {
        ArgumentNullException.ThrowIfNull(scope);

        var inputKind = (AccessibilityInputKind)scope.GetValue(InputKindProperty);
        return inputKind is AccessibilityInputKind.Keyboard or AccessibilityInputKind.AutomationOrActivation;
    }

    /// <summary>
    /// Button presses and releases, preview and bubbling, for mouse, touch and stylus;
    /// IsPointerFocusInput also requires the matching event-args type.
    /// </summary>
    internal static bool IsPointerFocusEvent(RoutedEvent routedEvent)
    {
        return routedEvent == Mouse.PreviewMouseDownEvent
            || routedEvent == Mouse.MouseDownEvent
            || routedEvent == Mouse.PreviewMouseUpEvent
            || routedEvent == Mouse.MouseUpEvent
            || routedEvent == UIElement.PreviewTouchDownEvent
            || routedEvent == UIElement.TouchDownEvent
            || routedEvent == UIElement.PreviewTouchUpEvent
            || routedEvent == UIElement.TouchUpEvent
            || routedEvent == Stylus.PreviewStylusDownEvent
            || routedEvent == Stylus.StylusDownEvent
            || routedEvent == Stylus.PreviewStylusUpEvent
            || routedEvent == Stylus.StylusUpEvent;
    }

    /// <summary>
    /// VerifyAccess throws off the dispatcher's thread. The first call for a dispatcher creates a
    /// tracker, which subscribes to InputManager.Current straight away.
    /// </summary>
    private static InputModalityTracker GetInputModalityTracker(DependencyObject scope)
    {
        var dispatcher = scope.Dispatcher;
        dispatcher.VerifyAccess();
        return InputModalityTrackers.GetValue(
            dispatcher,
            ownerDispatcher => new InputModalityTracker(ownerDispatcher, InputManager.Current));
    }

    /// <summary>
    /// Both values are set locally on scope and reach its descendants by inheritance; the read-only
    /// one needs its key.
    /// </summary>
    private static void SetInputState(
        DependencyObject scope,
        AccessibilityInputKind inputKind,
        bool showKeyboardFocusVisual)
    {
        scope.SetValue(InputKindProperty, inputKind);
        scope.SetValue(ShowKeyboardFocusVisualPropertyKey, showKeyboardFocusVisual);
    }

    /// <summary>
    /// Only an element that holds keyboard focus within it can be the outline owner, so a style
    /// change anywhere else needs no refresh.
    /// </summary>
    private static void OnSharedFocusVisualStyleChanged(
        DependencyObject dependencyObject,
        DependencyPropertyChangedEventArgs e)
    {
        if (dependencyObject.Dispatcher.HasShutdownStarted
            || dependencyObject.Dispatcher.HasShutdownFinished
            || dependencyObject is not FrameworkElement element
            || !element.IsKeyboardFocusWithin)
        {
            return;
        }

        GetInputModalityTracker(dependencyObject).RefreshManagedFocusVisual();
    }

    /// <summary>
    /// Focuses the first focusable, enabled, visible element with the role found depth-first from
    /// root. None never matches. On success the window's programmatic focus request is cleared,
    /// since the focus it asked for has happened.
    /// </summary>
    public static bool TryFocusRole(DependencyObject root, AccessibilityFocusRole role)
    {
        if (role == AccessibilityFocusRole.None)
        {
            return false;
        }

        var target = FindRoleTarget(
            root,
            role,
            new HashSet<DependencyObject>(ReferenceEqualityComparer.Instance));

        if (target is null)
        {
            return false;
        }

        var focused = Focus(target);
        if (focused)
        {
            var window = Window.GetWindow(target);
            if (window is not null)
            {
                ClearProgrammaticFocusRequest(window);
            }
        }

        return focused;
    }

    /// <summary>
    /// Finds the target like TryFocusRole, then acts on it in order: a Button is invoked through
    /// its automation Invoke pattern; any other ButtonBase runs its command when the command can
    /// execute and otherwise gets a raised Click event; every other element is just focused. A
    /// ButtonBase always reports true, even when only Click is raised.
    /// </summary>
    public static bool TryInvokeRole(DependencyObject root, AccessibilityFocusRole role)
    {
        var target = FindRoleTarget(
            root,
            role,
            new HashSet<DependencyObject>(ReferenceEqualityComparer.Instance));

        if (target is null || !target.IsEnabled || !target.IsVisible)
        {
            return false;
        }

        if (target is Button button)
        {
            // FromElement returns an existing peer when one was created; otherwise a new
            // ButtonAutomationPeer is built for this call.
            var peer = UIElementAutomationPeer.FromElement(button)
                        ?? new ButtonAutomationPeer(button);

            if (peer.GetPattern(PatternInterface.Invoke)
                    is System.Windows.Automation.Provider.IInvokeProvider invokeProvider)
            {
                invokeProvider.Invoke();
                return true;
            }
        }

        if (target is ButtonBase buttonBase)
        {
            if (buttonBase.Command?.CanExecute(buttonBase.CommandParameter) == true)
            {
                buttonBase.Command.Execute(buttonBase.CommandParameter);
                return true;
            }

            buttonBase.RaiseEvent(
                new RoutedEventArgs(ButtonBase.ClickEvent, buttonBase));

            return true;
        }

        return Focus(target);
    }

    /// <summary>
    /// Registration is idempotent, so a change from one non-None role to another only queues a
    /// refresh that rewrites the guidance for the new role.
    /// </summary>
    private static void OnRoleChanged(
        DependencyObject dependencyObject,
        DependencyPropertyChangedEventArgs e)
    {
        if (dependencyObject is not FrameworkElement element)
        {
            return;
        }

        if ((AccessibilityFocusRole)e.NewValue == AccessibilityFocusRole.None)
        {
            UnregisterShortcutHelp(element);
            return;
        }

        RegisterShortcutHelp(element);
        QueueShortcutHelpRefresh(element);
    }

    /// <summary>
    /// Hooks HelpText changes through the descriptor for the element's runtime type, so edits made
    /// by bindings or code get guidance re-appended. The value-changed hook is attached only while
    /// the element is loaded: here if it already is, otherwise in OnRoleElementLoaded, and it is
    /// dropped on Unloaded.
    /// </summary>
    private static void RegisterShortcutHelp(FrameworkElement element)
    {
        var state = ShortcutHelpStates.GetOrCreateValue(element);
        if (state.IsRegistered)
        {
            return;
        }

        state.HelpTextDescriptor = DependencyPropertyDescriptor.FromProperty(
            AutomationProperties.HelpTextProperty,
            element.GetType());
        if (element.IsLoaded)
        {
            state.HelpTextDescriptor?.AddValueChanged(element, OnRoleHelpTextChanged);
        }

        element.Loaded += OnRoleElementLoaded;
        element.Unloaded += OnRoleElementUnloaded;
        state.IsRegistered = true;

        // Added only when this state first registers; see ShortcutHelpElements for what repeats
        // do.
        lock (ShortcutHelpSync)
        {
            ShortcutHelpElements.Add(new WeakReference<FrameworkElement>(element));
        }
    }

    /// <summary>
    /// Guidance is stripped first, while AppliedGuidance still records what was appended, then
    /// every hook is removed. A refresh still queued for the element finds IsRegistered false in
    /// ApplyShortcutHelp and does nothing.
    /// </summary>
    private static void UnregisterShortcutHelp(FrameworkElement element)
    {
        if (!ShortcutHelpStates.TryGetValue(element, out var state) || !state.IsRegistered)
        {
            return;
        }

        RemoveAppliedGuidance(element, state);
        state.HelpTextDescriptor?.RemoveValueChanged(element, OnRoleHelpTextChanged);
        element.Loaded -= OnRoleElementLoaded;
        element.Unloaded -= OnRoleElementUnloaded;
        state.IsRegistered = false;
        state.IsRefreshQueued = false;
    }

    /// <summary>
    /// Removing before adding keeps a single value-changed handler when the element was already
    /// loaded at registration and Loaded fires again. Guidance is then applied directly rather than
    /// queued.
    /// </summary>
    private static void OnRoleElementLoaded(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement element)
        {
            if (ShortcutHelpStates.TryGetValue(element, out var state))
            {
                state.HelpTextDescriptor?.RemoveValueChanged(element, OnRoleHelpTextChanged);
                state.HelpTextDescriptor?.AddValueChanged(element, OnRoleHelpTextChanged);
            }

            ApplyShortcutHelp(element);
        }
    }

    /// <summary>
    /// Only the HelpText hook is dropped; the Loaded and Unloaded handlers stay, so a reload
    /// restores it.
    /// </summary>
    private static void OnRoleElementUnloaded(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement element
            && ShortcutHelpStates.TryGetValue(element, out var state))
        {
            state.HelpTextDescriptor?.RemoveValueChanged(element, OnRoleHelpTextChanged);
        }
    }

    /// <summary>
    /// A HelpText change from anyone but ApplyShortcutHelp queues a refresh that strips the old
    /// guidance from the new text and re-appends it.
    /// </summary>
    private static void OnRoleHelpTextChanged(object? sender, EventArgs e)
    {
        if (sender is FrameworkElement element
            && ShortcutHelpStates.TryGetValue(element, out var state)
            && !state.IsApplying)
        {
            QueueShortcutHelpRefresh(element);
        }
    }

    /// <summary>
    /// Subscribed only for CurrentLanguageCode, so a language change replaces the guidance on every
    /// live element.
    /// </summary>
    private static void OnShortcutLocalizationChanged(object? sender, PropertyChangedEventArgs e)
    {
        RefreshTrackedShortcutHelp();
    }

    /// <summary>
    /// The list is walked backwards so RemoveAt on a collected entry doesn't shift entries still to
    /// be visited. Queuing then runs over a snapshot, outside the lock.
    /// </summary>
    private static void RefreshTrackedShortcutHelp()
    {
        FrameworkElement[] elements;
        lock (ShortcutHelpSync)
        {
            var liveElements = new List<FrameworkElement>(ShortcutHelpElements.Count);
            for (var i = ShortcutHelpElements.Count - 1; i >= 0; i--)
            {
                if (ShortcutHelpElements[i].TryGetTarget(out var element))
                {
                    liveElements.Add(element);
                    continue;
                }

                ShortcutHelpElements.RemoveAt(i);
            }

            elements = liveElements.ToArray();
        }

        foreach (var element in elements)
        {
            QueueShortcutHelpRefresh(element);
        }
    }

    /// <summary>
    /// Posts at most one refresh per element at a time; later calls return until it runs. The flag
    /// is cleared before ApplyShortcutHelp, so a trigger after that point can queue again.
    /// Unregistered elements and shutting-down dispatchers are skipped.
    /// </summary>
    private static void QueueShortcutHelpRefresh(FrameworkElement element)
    {
        if (!ShortcutHelpStates.TryGetValue(element, out var state)
            || !state.IsRegistered
            || state.IsRefreshQueued
            || element.Dispatcher.HasShutdownStarted
            || element.Dispatcher.HasShutdownFinished)
        {
            return;
        }

        state.IsRefreshQueued = true;
        element.Dispatcher.BeginInvoke(() =>
        {
            state.IsRefreshQueued = false;
            ApplyShortcutHelp(element);
        }, DispatcherPriority.DataBind);
    }

    /// <summary>
    /// Recomputes help text as user text plus current guidance. Example: text "Adds a file. G1"
    /// with AppliedGuidance "G1" strips to "Adds a file.", and new guidance "G2" gives "Adds a
    /// file. G2". Without a configured localization service the guidance is empty, so only the old
    /// suffix is removed.
    /// </summary>
    private static void ApplyShortcutHelp(FrameworkElement element)
    {
        if (!ShortcutHelpStates.TryGetValue(element, out var state)
            || !state.IsRegistered
            || state.IsApplying)
        {
            return;
        }

        ILocalizationService? localizationService;
        lock (ShortcutHelpSync)
        {
            localizationService = shortcutLocalizationService;
        }

        var currentText = AutomationProperties.GetHelpText(element) ?? string.Empty;
        var baseText = StripAppliedGuidance(currentText, state.AppliedGuidance);
        var guidance = localizationService is null
            ? string.Empty
            : GetShortcutGuidance(element, GetRole(element), localizationService);
        var combinedText = AppendGuidance(baseText, guidance);

        // Recorded before the equality check so the next strip uses the new guidance even when no
        // write is needed.
        state.AppliedGuidance = guidance;
        if (string.Equals(currentText, combinedText, StringComparison.Ordinal))
        {
            return;
        }

        state.IsApplying = true;
        try
        {
            // SetCurrentValue changes the effective value without replacing its source, so a
            // binding or local value on HelpText stays in place.
            element.SetCurrentValue(AutomationProperties.HelpTextProperty, combinedText);
        }
        finally
        {
            state.IsApplying = false;
        }
    }

    /// <summary>
    /// Same strip as ApplyShortcutHelp with no new guidance; used when the role is cleared.
    /// </summary>
    private static void RemoveAppliedGuidance(
        FrameworkElement element,
        ShortcutHelpState state)
    {
        var currentText = AutomationProperties.GetHelpText(element) ?? string.Empty;
        var baseText = StripAppliedGuidance(currentText, state.AppliedGuidance);
        state.AppliedGuidance = string.Empty;

        if (string.Equals(currentText, baseText, StringComparison.Ordinal))
        {
            return;
        }

        state.IsApplying = true;
        try
        {
            element.SetCurrentValue(AutomationProperties.HelpTextProperty, baseText);
        }
        finally
        {
            state.IsApplying = false;
        }
    }

    /// <summary>
    /// PrimaryInput, PrimaryAction and CancelAction each map to one string; FirstSetting yields
    /// guidance only on an AccessibleFileList; every other case returns empty, which removes any
    /// earlier guidance.
    /// </summary>
    private static string GetShortcutGuidance(
        FrameworkElement element,
        AccessibilityFocusRole role,
        ILocalizationService localizationService)
    {
        return role switch
        {
            AccessibilityFocusRole.PrimaryInput => localizationService.GetString(
                PrimaryInputShortcutKey),
            AccessibilityFocusRole.PrimaryAction => localizationService.GetString(
                PrimaryActionShortcutKey),
            AccessibilityFocusRole.CancelAction => localizationService.GetString(
                CancelShortcutKey),
            AccessibilityFocusRole.FirstSetting when element is AccessibleFileList fileList =>
                GetFileListShortcutGuidance(fileList, localizationService),
            _ => string.Empty
        };
    }

    /// <summary>
    /// Includes Remove when a remove command exists and Reorder only when both move commands exist;
    /// blank strings are dropped and the rest joined by one space. Example: all three commands set
    /// gives "R O", only RemoveItemCommand gives "R", none gives an empty string.
    /// </summary>
    private static string GetFileListShortcutGuidance(
        AccessibleFileList fileList,
        ILocalizationService localizationService)
    {
        var parts = new List<string>(capacity: 2);
        if (fileList.RemoveItemCommand is not null)
        {
            parts.Add(localizationService.GetString(RemoveShortcutKey));
        }

        if (fileList.MoveItemUpCommand is not null && fileList.MoveItemDownCommand is not null)
        {
            parts.Add(localizationService.GetString(ReorderShortcutKey));
        }

        return string.Join(' ', parts.Where(part => !string.IsNullOrWhiteSpace(part)));
    }

    /// <summary>
    /// Trailing whitespace on the base text is dropped before the single separating space that
    /// StripAppliedGuidance looks for. Example: "Adds a file.  " with "G" gives "Adds a file. G";
    /// blank base text gives just "G"; blank guidance returns the base unchanged.
    /// </summary>
    private static string AppendGuidance(string baseHelpText, string guidance)
    {
        if (string.IsNullOrWhiteSpace(guidance))
        {
            return baseHelpText;
        }

        if (string.IsNullOrWhiteSpace(baseHelpText))
        {
            return guidance;
        }

        return $"{baseHelpText.TrimEnd()} {guidance}";
    }

    /// <summary>
    /// Removes guidance only when the text is exactly it or ends with a space plus it; if the text
    /// was rewritten so the suffix no longer matches, it is returned whole. Whitespace trimmed
    /// earlier by AppendGuidance is not restored.
    /// </summary>
    private static string StripAppliedGuidance(string helpText, string guidance)
    {
        if (string.IsNullOrEmpty(guidance))
        {
            return helpText;
        }

        if (string.Equals(helpText, guidance, StringComparison.Ordinal))
        {
            return string.Empty;
        }

        var suffix = " " + guidance;
        return helpText.EndsWith(suffix, StringComparison.Ordinal)
            ? helpText[..^suffix.Length]
            : helpText;
    }

    /// <summary>
    /// Setting false resets HasFocused so a later true can focus again. For an element not yet
    /// loaded the handler is removed before it is added, so it is attached once, and focusing waits
    /// for Loaded.
    /// </summary>
    private static void OnFocusWhenChanged(
        DependencyObject dependencyObject,
        DependencyPropertyChangedEventArgs e)
    {
        if (dependencyObject is not FrameworkElement element)
        {
            return;
        }

        if (!(bool)e.NewValue)
        {
            element.SetValue(HasFocusedProperty, false);
            element.Loaded -= OnFocusTargetLoaded;
            return;
        }

        if (!element.IsLoaded)
        {
            element.Loaded -= OnFocusTargetLoaded;
            element.Loaded += OnFocusTargetLoaded;
            return;
        }

        QueueConditionalFocus(element);
    }

    /// <summary>
    /// Detaches itself so it fires once per arming, and re-checks FocusWhen because it may have
    /// been turned off before loading.
    /// </summary>
    private static void OnFocusTargetLoaded(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement element)
        {
            return;
        }

        element.Loaded -= OnFocusTargetLoaded;
        if (GetFocusWhen(element))
        {
            QueueConditionalFocus(element);
        }
    }

    /// <summary>
    /// HasFocused is checked when queuing; the rest is checked when the Input-priority operation
    /// runs, since visibility, enablement, the flag or the window's input kind may have changed in
    /// between. After pointer input nothing is focused unless a programmatic request is pending on
    /// the window.
    /// </summary>
    private static void QueueConditionalFocus(FrameworkElement element)
    {
        if ((bool)element.GetValue(HasFocusedProperty))
        {
            return;
        }

        element.Dispatcher.BeginInvoke(
            () =>
            {
                if (!GetFocusWhen(element)
                    || !element.IsVisible
                    || !element.IsEnabled)
                {
                    return;
                }

                var window = Window.GetWindow(element);
                if (window is null
                    || (
                        !IsKeyboardOrAutomationInput(window)
                        && !(bool)window.GetValue(ProgrammaticFocusRequestProperty)))
                {
                    return;
                }

                if (Focus(element))
                {
                    element.SetValue(HasFocusedProperty, true);
                    window.SetValue(ProgrammaticFocusRequestProperty, false);
                }
            },
            DispatcherPriority.Input);
    }

    /// <summary>
    /// Refuses elements that cannot take focus. It scrolls the element into view, sets it as the
    /// logical focus of its focus scope, then asks for keyboard focus through both Focus and
    /// Keyboard.Focus; any one of the three checks showing the element focused counts as success.
    /// </summary>
    private static bool Focus(UIElement target)
    {
        if (!target.Focusable || !target.IsEnabled || !target.IsVisible)
        {
            return false;
        }

        if (target is FrameworkElement frameworkElement)
        {
            frameworkElement.BringIntoView();
        }

        var focusScope = FocusManager.GetFocusScope(target);
        FocusManager.SetFocusedElement(focusScope, target);

        var logicalFocused = target.Focus();
        Keyboard.Focus(target);

        return logicalFocused ||
               target.IsKeyboardFocusWithin ||
               FocusManager.GetFocusedElement(focusScope) == target;
    }

    /// <summary>
    /// Pre-order depth-first search: a node is tested before its children, and visual children are
    /// searched before logical ones. A role match that is not focusable, enabled and visible does
    /// not stop the search into its children. The visited set keeps nodes reachable through both
    /// trees from being searched twice.
    /// </summary>
    private static UIElement? FindRoleTarget(
        DependencyObject root,
        AccessibilityFocusRole role,
        ISet<DependencyObject> visited)
    {
        if (!visited.Add(root))
        {
            return null;
        }

        if (root is UIElement uiElement &&
            GetRole(root) == role &&
            uiElement.Focusable &&
            uiElement.IsEnabled &&
            uiElement.IsVisible)
        {
            return uiElement;
        }

        var visualChildren = 0;
        try
        {
            visualChildren = VisualTreeHelper.GetChildrenCount(root);
        }
        catch (InvalidOperationException)
        {
            // Some WPF objects are not Visual/3D and do not support VisualTreeHelper.
        }

        for (var index = 0; index < visualChildren; index++)
        {
            var child = VisualTreeHelper.GetChild(root, index);
            var target = FindRoleTarget(child, role, visited);
            if (target is not null)
            {
                return target;
            }
        }

        foreach (var child in LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>())
        {
            var target = FindRoleTarget(child, role, visited);
            if (target is not null)
            {
                return target;
            }
        }

        return null;
    }

    /// <summary>
    /// Selects the visual used by the shared keyboard-focus mechanism.
    /// In Windows High Contrast, a selected row or item additionally receives
    /// an explicit heavy marker so it cannot disappear into the selection colour.
    /// </summary>
    public static Style? ResolveManagedFocusVisualStyle(FrameworkElement owner)
    {
        // Reads SystemParameters.HighContrast on each call, so a theme switch is seen at the next
        // refresh.
        return ResolveManagedFocusVisualStyle(owner, SystemParameters.HighContrast);
    }

    /// <summary>
    /// The selected check reads Selector.IsSelectedProperty from any element, so only an element
    /// with that value true, such as a selected item, gets the heavy style.
    /// </summary>
    public static Style? ResolveManagedFocusVisualStyle(
        FrameworkElement owner,
        bool highContrast)
    {
        ArgumentNullException.ThrowIfNull(owner);

        var defaultStyle = GetSharedFocusVisualStyle(owner);
        if (!highContrast
            || !(bool)owner.GetValue(Selector.IsSelectedProperty))
        {
            return defaultStyle;
        }

        return owner.TryFindResource(SelectedItemFocusVisualStyleResourceKey) as Style
               ?? defaultStyle;
    }

    /// <summary>
    /// Control used only to render the focus visual Style's template inside the adorner.
    /// </summary>
    private sealed class ManagedFocusVisualPresenter : Control
    {
        protected override AutomationPeer? OnCreateAutomationPeer()
        {
            // The focus visual is not a real accessible control.
            return null;
        }
    }

    /// <summary>
    /// Draws the managed focus outline on the adorner layer over its element. It is neither
    /// hit-testable nor focusable, so it takes no input, and it copies the element's FlowDirection
    /// so it mirrors with it.
    /// </summary>
    private sealed class ManagedKeyboardFocusAdorner : Adorner
    {
        private readonly ManagedFocusVisualPresenter focusVisual;

        public ManagedKeyboardFocusAdorner(
            FrameworkElement adornedElement,
            Style focusVisualStyle)
            : base(adornedElement)
        {
            IsHitTestVisible = false;
            Focusable = false;
            FlowDirection = adornedElement.FlowDirection;

            focusVisual = new ManagedFocusVisualPresenter
            {
                Style = focusVisualStyle,
                IsHitTestVisible = false,
                Focusable = false,
                FlowDirection = adornedElement.FlowDirection
            };
            // Registering the presenter as a visual child, together with VisualChildrenCount and
            // GetVisualChild, lets WPF measure and render it.
            AddVisualChild(focusVisual);
        }

        protected override int VisualChildrenCount => 1;

        protected override Visual GetVisualChild(int index)
        {
            return index == 0
                ? focusVisual
                : throw new ArgumentOutOfRangeException(nameof(index));
        }

        /// <summary>
        /// Sizes to the adorned element's RenderSize and ignores the constraint, so the focus
        /// visual covers exactly the element's bounds.
        /// </summary>
        protected override Size MeasureOverride(Size constraint)
        {
            var renderSize = AdornedElement.RenderSize;
            focusVisual.Measure(renderSize);
            return renderSize;
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            focusVisual.Arrange(new Rect(finalSize));
            return finalSize;
        }
    }


    /// <summary>
    /// Tracks the last input kind for one dispatcher and owns at most one managed focus adorner at
    /// a time. Input arrives from InputManager.PreProcessInput or the public Notify methods; each
    /// updates the inherited state on the input's window, then refreshes or removes the adorner. It
    /// is created on, and used from, its dispatcher's thread.
    /// </summary>
    private sealed class InputModalityTracker
    {
        private readonly Dispatcher dispatcher;
        private readonly InputManager inputManager;
        /// <summary>
        /// True from a pointer press until the dispatcher reaches ApplicationIdle; a focus change
        /// in that span is treated as pointer-caused and hides the outline.
        /// </summary>
        private bool pointerFocusSuppressionPending;
        private DispatcherOperation? clearPointerSuppressionOperation;
        /// <summary>
        /// The queued refresh, if any, so ScheduleManagedFocusRefresh can coalesce requests and
        /// shutdown can abort it.
        /// </summary>
        private DispatcherOperation? managedFocusRefreshOperation;
        /// <summary>
        /// These five fields describe the adorner currently shown; RefreshManagedFocusVisual sets
        /// them together and RemoveManagedFocusVisual clears them together.
        /// </summary>
        private AdornerLayer? managedFocusAdornerLayer;
        private ManagedKeyboardFocusAdorner? managedFocusAdorner;
        private FrameworkElement? managedFocusOwner;
        private Style? managedFocusStyle;
        private Window? managedFocusWindow;
        /// <summary>
        /// Weakly held window of the last scoped input, used when a later scope has no window of
        /// its own.
        /// </summary>
        private WeakReference<Window>? lastInputWindow;

        /// <summary>
        /// InputManager.Current belongs to the creating thread; both subscriptions are removed in
        /// OnDispatcherShutdownStarted.
        /// </summary>
        public InputModalityTracker(Dispatcher dispatcher, InputManager inputManager)
        {
            this.dispatcher = dispatcher;
            this.inputManager = inputManager;
            inputManager.PreProcessInput += OnPreProcessInput;
            dispatcher.ShutdownStarted += OnDispatcherShutdownStarted;
        }

        /// <summary>
        /// A key press ends any pointer suppression, so focus changes it causes show the outline.
        /// </summary>
        public void NotifyKeyboardInput(DependencyObject scope)
        {
            CancelPointerFocusSuppression();
            SetScopedInputState(scope, AccessibilityInputKind.Keyboard, showKeyboardFocusVisual: true);
            RefreshManagedFocusVisual();
        }

        /// <summary>
        /// Hides the outline and starts suppression; only the first pointer event posts the
        /// ApplicationIdle clear, and later ones while it is pending just update state.
        /// </summary>
        public void NotifyPointerInput(DependencyObject scope)
        {
            SetScopedInputState(scope, AccessibilityInputKind.Pointer, showKeyboardFocusVisual: false);
            RemoveManagedFocusVisual();

            if (pointerFocusSuppressionPending)
            {
                return;
            }

            pointerFocusSuppressionPending = true;
            clearPointerSuppressionOperation = dispatcher.BeginInvoke(
                DispatcherPriority.ApplicationIdle,
                () =>
                {
                    pointerFocusSuppressionPending = false;
                    clearPointerSuppressionOperation = null;
                });
        }

        /// <summary>
        /// Same as keyboard input but recorded as AutomationOrActivation.
        /// </summary>
        public void NotifyAutomationOrActivation(DependencyObject scope)
        {
            CancelPointerFocusSuppression();
            SetScopedInputState(
                scope,
                AccessibilityInputKind.AutomationOrActivation,
                showKeyboardFocusVisual: true);
            RefreshManagedFocusVisual();
        }

        /// <summary>
        /// Sees input before routing. Precedence: pointer press or release, then key down, then
        /// gained focus with a new focus object, then lost focus. Key releases, moves and other
        /// input return early. Preview and bubbling events both match, so one press can notify
        /// twice; the second only rewrites the same state. A loss only schedules a deferred refresh
        /// rather than resolving the owner now.
        /// </summary>
        private void OnPreProcessInput(object? sender, PreProcessInputEventArgs e)
        {
            var input = e.StagingItem.Input;
            var isPointerInput = IsPointerFocusInput(input);
            var isKeyboardDown = IsKeyboardDownInput(input);
            var isKeyboardFocusChange = input is KeyboardFocusChangedEventArgs
                && IsGotKeyboardFocusEvent(input.RoutedEvent);
            var isKeyboardFocusLoss = input is KeyboardFocusChangedEventArgs
                && IsLostKeyboardFocusEvent(input.RoutedEvent);

            if (!isPointerInput && !isKeyboardDown && !isKeyboardFocusChange && !isKeyboardFocusLoss)
            {
                return;
            }

            // A null scope means no element, window or active window was found, and the input is
            // ignored.
            var scope = ResolveInputScope(input);
            if (scope is null)
            {
                return;
            }

            if (isPointerInput)
            {
                NotifyPointerInput(scope);
            }
            else if (isKeyboardDown)
            {
                NotifyKeyboardInput(scope);
            }
            else if (input is KeyboardFocusChangedEventArgs { NewFocus: DependencyObject _ }
                     && isKeyboardFocusChange)
            {
                NotifyStandaloneFocus(scope);
            }
            else if (isKeyboardFocusLoss)
            {
                ScheduleManagedFocusRefresh();
            }
        }

        /// <summary>
        /// Handles a focus change not caused by a key press this tracker saw. During pointer
        /// suppression it counts as pointer input; if the scope already records Keyboard it stays
        /// Keyboard; otherwise it becomes AutomationOrActivation. In the last two cases the outline
        /// is shown.
        /// </summary>
        private void NotifyStandaloneFocus(DependencyObject scope)
        {
            if (pointerFocusSuppressionPending)
            {
                SetScopedInputState(scope, AccessibilityInputKind.Pointer, showKeyboardFocusVisual: false);
                RemoveManagedFocusVisual();
                return;
            }

            var currentInputKind = (AccessibilityInputKind)scope.GetValue(InputKindProperty);
            if (currentInputKind == AccessibilityInputKind.Keyboard)
            {
                SetScopedInputState(scope, currentInputKind, showKeyboardFocusVisual: true);
                RefreshManagedFocusVisual();
                return;
            }

            SetScopedInputState(
                scope,
                AccessibilityInputKind.AutomationOrActivation,
                showKeyboardFocusVisual: true);
            RefreshManagedFocusVisual();
        }

        /// <summary>
        /// Writes the state on scope and on its window so inheritance reaches the whole window.
        /// With no window, the fallback is the last input window if still visible and on this
        /// dispatcher, then the active window, then a visible one holding focus, then the only
        /// visible window. Example: two visible windows, neither active nor focused, gives Take(2)
        /// two entries, so no window is updated.
        /// </summary>
        private void SetScopedInputState(
            DependencyObject scope,
            AccessibilityInputKind inputKind,
            bool showKeyboardFocusVisual)
        {
            SetInputState(scope, inputKind, showKeyboardFocusVisual);

            var rootVisual = PresentationSource.FromDependencyObject(scope)?.RootVisual;
            var window = scope as Window
                          ?? rootVisual as Window
                          ?? Window.GetWindow(scope);

            if (window is not null)
            {
                if (!ReferenceEquals(scope, window))
                {
                    SetInputState(window, inputKind, showKeyboardFocusVisual);
                }

                // Only this path records lastInputWindow; fallback windows are not remembered.
                lastInputWindow = new WeakReference<Window>(window);
                return;
            }

            Window? fallbackWindow = null;
            if (lastInputWindow?.TryGetTarget(out var lastWindow) == true
                && lastWindow.IsVisible
                && ReferenceEquals(lastWindow.Dispatcher, dispatcher))
            {
                fallbackWindow = lastWindow;
            }

            if (fallbackWindow is null
                && Application.Current is { } application)
            {
                fallbackWindow = application.Windows.Cast<Window>()
                                      .Where(IsOwnedByDispatcher)
                                      .FirstOrDefault(candidate => candidate.IsActive)
                                 ?? application.Windows.Cast<Window>()
                                      .Where(IsOwnedByDispatcher)
                                      .FirstOrDefault(candidate => candidate.IsVisible && candidate.IsKeyboardFocusWithin);

                if (fallbackWindow is null)
                {
                    var onlyVisibleWindow = application.Windows.Cast<Window>()
                                                 .Where(IsOwnedByDispatcher)
                                                 .Where(candidate => candidate.IsVisible)
                                                 .Take(2)
                                                 .ToArray();
                    if (onlyVisibleWindow.Length == 1)
                    {
                        fallbackWindow = onlyVisibleWindow[0];
                    }
                }
            }

            if (fallbackWindow is not null)
            {
                SetInputState(fallbackWindow, inputKind, showKeyboardFocusVisual);
            }
        }

        /// <summary>
        /// Rebuilds or hides the outline for the element that now has keyboard focus. With the same
        /// owner and style and no forceRecreate, only visibility changes, collapsed while the
        /// owner's window is inactive. Otherwise the old adorner goes and a new one is added.
        /// Example: if a refresh runs after a focused item became selected under High Contrast, a
        /// different Style resolves, the reference check fails and the adorner is recreated.
        /// </summary>
        public void RefreshManagedFocusVisual(bool forceRecreate = false)
        {
            dispatcher.VerifyAccess();

            var owner = ResolveManagedFocusOwner(Keyboard.FocusedElement as DependencyObject);
            var style = owner is null ? null : ResolveManagedFocusVisualStyle(owner);

            if (owner is null
                || style is null
                || !owner.IsVisible
                || !owner.IsEnabled
                || !GetShowKeyboardFocusVisual(owner))
            {
                RemoveManagedFocusVisual();
                return;
            }

            if (!forceRecreate
                && ReferenceEquals(owner, managedFocusOwner)
                && ReferenceEquals(style, managedFocusStyle)
                && managedFocusAdorner is not null)
            {
                managedFocusAdorner.Visibility = managedFocusWindow?.IsActive == false
                    ? Visibility.Collapsed
                    : Visibility.Visible;
                managedFocusAdorner.InvalidateVisual();
                return;
            }

            RemoveManagedFocusVisual();

            // Without an adorner layer above the owner nothing is shown and all tracking fields
            // stay cleared.
            var adornerLayer = AdornerLayer.GetAdornerLayer(owner);
            if (adornerLayer is null)
            {
                return;
            }

            var adorner = new ManagedKeyboardFocusAdorner(owner, style);
            adornerLayer.Add(adorner);

            managedFocusOwner = owner;
            managedFocusStyle = style;
            managedFocusWindow = Window.GetWindow(owner);
            managedFocusAdorner = adorner;
            managedFocusAdornerLayer = adornerLayer;
            managedFocusAdorner.Visibility = managedFocusWindow?.IsActive == false ? Visibility.Collapsed : Visibility.Visible;

            // Unload removes the outline; enable, visibility and window activation changes refresh
            // it; focus loss schedules a refresh; deactivation collapses it.
            owner.Unloaded += OnManagedFocusOwnerUnloaded;
            owner.IsEnabledChanged += OnManagedFocusOwnerAvailabilityChanged;
            owner.IsVisibleChanged += OnManagedFocusOwnerAvailabilityChanged;
            owner.LostKeyboardFocus += OnManagedFocusOwnerLostKeyboardFocus;
            if (managedFocusWindow is not null)
            {
                managedFocusWindow.Activated += OnManagedFocusWindowActivated;
                managedFocusWindow.Deactivated += OnManagedFocusWindowDeactivated;
            }
        }

        /// <summary>
        /// Walks up from the focused element, the element itself first, and returns the first
        /// FrameworkElement with SharedFocusVisualStyle set that still contains keyboard focus. The
        /// walk stops with null at a Window or a node already seen.
        /// </summary>
        private static FrameworkElement? ResolveManagedFocusOwner(DependencyObject? focusedElement)
        {
            var current = focusedElement;

            for (var scan = new HashSet<DependencyObject>(ReferenceEqualityComparer.Instance);
                 current is not null && scan.Add(current);
                 current = GetVisualOrLogicalParent(current))
            {
                if (current is FrameworkElement element
                    && GetSharedFocusVisualStyle(element) is not null
                    && element.IsKeyboardFocusWithin)
                {
                    return element;
                }

                if (current is Window)
                {
                    break;
                }
            }

            return null;
        }

        /// <summary>
        /// A visual with no visual parent falls back to its logical parent; non-visual objects use
        /// only the logical tree.
        /// </summary>
        private static DependencyObject? GetVisualOrLogicalParent(DependencyObject element)
        {
            try
            {
                if (element is Visual or Visual3D)
                {
                    return VisualTreeHelper.GetParent(element)
                           ?? LogicalTreeHelper.GetParent(element);
                }
            }
            catch (InvalidOperationException)
            {
                // Logical-only objects are not visual objects.
            }

            return LogicalTreeHelper.GetParent(element);
        }

        /// <summary>
        /// Undoes every hook and removes the adorner, then clears all tracking fields; with nothing
        /// shown it only resets fields that are already null.
        /// </summary>
        private void RemoveManagedFocusVisual()
        {
            if (managedFocusOwner is not null)
            {
                managedFocusOwner.Unloaded -= OnManagedFocusOwnerUnloaded;
                managedFocusOwner.IsEnabledChanged -= OnManagedFocusOwnerAvailabilityChanged;
                managedFocusOwner.IsVisibleChanged -= OnManagedFocusOwnerAvailabilityChanged;
                managedFocusOwner.LostKeyboardFocus -= OnManagedFocusOwnerLostKeyboardFocus;
            }

            if (managedFocusWindow is not null)
            {
                managedFocusWindow.Activated -= OnManagedFocusWindowActivated;
                managedFocusWindow.Deactivated -= OnManagedFocusWindowDeactivated;
            }

            if (managedFocusAdorner is not null && managedFocusAdornerLayer is not null)
            {
                managedFocusAdornerLayer.Remove(managedFocusAdorner);
            }

            managedFocusAdornerLayer = null;
            managedFocusAdorner = null;
            managedFocusOwner = null;
            managedFocusStyle = null;
            managedFocusWindow = null;
        }

        /// <summary>
        /// The reference checks in these handlers ignore events from an element or window that is
        /// no longer the tracked one.
        /// </summary>
        private void OnManagedFocusOwnerUnloaded(object sender, RoutedEventArgs e)
        {
            if (ReferenceEquals(sender, managedFocusOwner))
            {
                RemoveManagedFocusVisual();
            }
        }

        private void OnManagedFocusOwnerAvailabilityChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (ReferenceEquals(sender, managedFocusOwner))
            {
                RefreshManagedFocusVisual();
            }
        }

        /// <summary>
        /// Deferred through ScheduleManagedFocusRefresh instead of refreshing inside the focus
        /// event.
        /// </summary>
        private void OnManagedFocusOwnerLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (ReferenceEquals(sender, managedFocusOwner))
            {
                ScheduleManagedFocusRefresh();
            }
        }

        private void OnManagedFocusWindowActivated(object? sender, EventArgs e)
        {
            if (ReferenceEquals(sender, managedFocusWindow))
            {
                RefreshManagedFocusVisual();
            }
        }

        /// <summary>
        /// Hides without removing, so Activated can show the same adorner again through the
        /// unchanged-owner path of RefreshManagedFocusVisual.
        /// </summary>
        private void OnManagedFocusWindowDeactivated(object? sender, EventArgs e)
        {
            if (ReferenceEquals(sender, managedFocusWindow) && managedFocusAdorner is not null)
            {
                managedFocusAdorner.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// At most one refresh is pending; requests while it waits are dropped, and none are queued
        /// once shutdown begins.
        /// </summary>
        private void ScheduleManagedFocusRefresh()
        {
            if (dispatcher.HasShutdownStarted
                || dispatcher.HasShutdownFinished
                || managedFocusRefreshOperation?.Status == DispatcherOperationStatus.Pending)
            {
                return;
            }

            managedFocusRefreshOperation = dispatcher.BeginInvoke(
                DispatcherPriority.Input,
                () =>
                {
                    managedFocusRefreshOperation = null;
                    RefreshManagedFocusVisual();
                });
        }

        /// <summary>
        /// Picks the object whose window receives the state. Focus events use the new focus; others
        /// use OriginalSource, then Source. A window is used as is; otherwise the root visual of
        /// its presentation source, then Window.GetWindow; failing those, the active window on this
        /// dispatcher, then a visible one holding focus, and finally the raw object, which may be
        /// null.
        /// </summary>
        private DependencyObject? ResolveInputScope(InputEventArgs input)
        {
            var rawScope = input is KeyboardFocusChangedEventArgs focusChanged
                ? focusChanged.NewFocus as DependencyObject
                : input.OriginalSource as DependencyObject ?? input.Source as DependencyObject;

            if (rawScope is Window window)
            {
                return window;
            }

            if (rawScope is not null)
            {
                var rootWindow = PresentationSource.FromDependencyObject(rawScope)?.RootVisual;
                if (rootWindow is not null)
                {
                    return rootWindow;
                }

                var navigationWindow = Window.GetWindow(rawScope);
                if (navigationWindow is not null)
                {
                    return navigationWindow;
                }
            }

            var application = Application.Current;
            if (application is not null)
            {
                var appWindows = application.Windows.Cast<Window>()
                                      .Where(IsOwnedByDispatcher)
                                      .ToArray();
                var activeWindow = appWindows.FirstOrDefault(candidate => candidate.IsActive);
                if (activeWindow is not null)
                {
                    return activeWindow;
                }

                var focusedWindow = appWindows.FirstOrDefault(candidate => candidate.IsVisible && candidate.IsKeyboardFocusWithin);
                if (focusedWindow is not null)
                {
                    return focusedWindow;
                }
            }

            return rawScope;
        }

        /// <summary>
        /// Needs both a listed press or release event and a mouse button, touch or stylus args
        /// type; the or-pattern binds tighter than &amp;&amp;, so the type test applies as a whole.
        /// </summary>
        private static bool IsPointerFocusInput(InputEventArgs input)
        {
            var routedEventMatches = IsPointerFocusEvent(input.RoutedEvent);
            return routedEventMatches
                && input is MouseButtonEventArgs or TouchEventArgs or StylusEventArgs;
        }

        /// <summary>
        /// Only key presses, preview or bubbling, count; key releases are ignored.
        /// </summary>
        private static bool IsKeyboardDownInput(InputEventArgs input)
        {
            return input is KeyEventArgs
                && (input.RoutedEvent == Keyboard.PreviewKeyDownEvent
                    || input.RoutedEvent == Keyboard.KeyDownEvent);
        }

        private static bool IsGotKeyboardFocusEvent(RoutedEvent routedEvent)
        {
            return routedEvent == Keyboard.PreviewGotKeyboardFocusEvent
                || routedEvent == Keyboard.GotKeyboardFocusEvent;
        }

        private static bool IsLostKeyboardFocusEvent(RoutedEvent routedEvent)
        {
            return routedEvent == Keyboard.PreviewLostKeyboardFocusEvent
                || routedEvent == Keyboard.LostKeyboardFocusEvent;
        }

        /// <summary>
        /// Aborts the pending ApplicationIdle clear, if any, so the next pointer press posts a
        /// fresh one.
        /// </summary>
        private void CancelPointerFocusSuppression()
        {
            pointerFocusSuppressionPending = false;

            if (clearPointerSuppressionOperation?.Status == DispatcherOperationStatus.Pending)
            {
                clearPointerSuppressionOperation.Abort();
            }

            clearPointerSuppressionOperation = null;
        }

        /// <summary>
        /// Aborts pending work, removes the adorner and unhooks both subscriptions; the tracker
        /// stays in InputModalityTrackers until its dispatcher is collected.
        /// </summary>
        private void OnDispatcherShutdownStarted(object? sender, EventArgs e)
        {
            CancelPointerFocusSuppression();

            if (managedFocusRefreshOperation?.Status == DispatcherOperationStatus.Pending)
            {
                managedFocusRefreshOperation.Abort();
            }

            managedFocusRefreshOperation = null;
            RemoveManagedFocusVisual();
            inputManager.PreProcessInput -= OnPreProcessInput;
            dispatcher.ShutdownStarted -= OnDispatcherShutdownStarted;
        }

        /// <summary>
        /// Filters candidate windows to those on this tracker's dispatcher.
        /// </summary>
        private bool IsOwnedByDispatcher(Window window)
        {
            return ReferenceEquals(window.Dispatcher, dispatcher);
        }
    }
}
