/*
 * Shows a workflow result and, once the result reaches a terminal state, moves keyboard focus to a
 * result action and raises a live-region announcement of its title and summary. Changes to Result,
 * Title, Summary and the result's own PropertyChanged notifications all funnel into two
 * dispatcher-queued requests, one for focus and one for announcement. Each request is coalesced by
 * a flag, runs at Loaded priority and is skipped while the card is not loaded. Each is
 * de-duplicated by remembered state: focus by the terminal state already focused, and announcement
 * by a state, title and summary signature. Leaving a terminal state clears that memory.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using BraroFen.Accessibility;
using BraroFen.ViewModels;

namespace BraroFen.Controls;

public partial class WorkflowResultCard : UserControl
{
    public static readonly DependencyProperty ResultProperty =
        DependencyProperty.Register(
            nameof(Result),
            typeof(WorkflowResultPresentation),
            typeof(WorkflowResultCard),
            new PropertyMetadata(null, OnResultChanged));

    public static readonly DependencyProperty TitleProperty =
        DependencyProperty.Register(
            nameof(Title),
            typeof(string),
            typeof(WorkflowResultCard),
            new PropertyMetadata(string.Empty, OnAnnouncementContentChanged));

    public static readonly DependencyProperty SummaryProperty =
        DependencyProperty.Register(
            nameof(Summary),
            typeof(string),
            typeof(WorkflowResultCard),
            new PropertyMetadata(string.Empty, OnSummaryChanged));

    /// <summary>
    /// Written only by OnSummaryChanged with Summary after RemovePrivatePaths; the announcement
    /// reads this value, never Summary directly.
    /// </summary>
    private static readonly DependencyPropertyKey AccessibleSummaryPropertyKey =
        DependencyProperty.RegisterReadOnly(
            nameof(AccessibleSummary),
            typeof(string),
            typeof(WorkflowResultCard),
            new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty AccessibleSummaryProperty =
        AccessibleSummaryPropertyKey.DependencyProperty;

    public static readonly DependencyProperty OpenResultTextProperty =
        DependencyProperty.Register(
            nameof(OpenResultText),
            typeof(string),
            typeof(WorkflowResultCard),
            new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty OpenFolderTextProperty =
        DependencyProperty.Register(
            nameof(OpenFolderText),
            typeof(string),
            typeof(WorkflowResultCard),
            new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty ShareTextProperty =
        DependencyProperty.Register(
            nameof(ShareText),
            typeof(string),
            typeof(WorkflowResultCard),
            new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty IntermediateActionContentProperty =
        DependencyProperty.Register(
            nameof(IntermediateActionContent),
            typeof(object),
            typeof(WorkflowResultCard),
            new PropertyMetadata(null));

    public static readonly DependencyProperty RunAgainTextProperty =
        DependencyProperty.Register(
            nameof(RunAgainText),
            typeof(string),
            typeof(WorkflowResultCard),
            new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty ResetTextProperty =
        DependencyProperty.Register(
            nameof(ResetText),
            typeof(string),
            typeof(WorkflowResultCard),
            new PropertyMetadata(string.Empty));

    /// <summary>
    /// Coalesces focus requests so that only one dispatcher callback is pending at a time.
    /// </summary>
    private bool resultFocusQueued;
    /// <summary>
    /// Coalesces announcement requests in the same way.
    /// </summary>
    private bool resultAnnouncementQueued;
    /// <summary>
    /// Terminal state for which focus already moved; it stops later action-flag changes from
    /// pulling focus back while the state stays the same.
    /// </summary>
    private WorkflowPresentationState? focusedTerminalState;
    /// <summary>
    /// Last announced signature; an identical state, title and summary is not announced twice.
    /// </summary>
    private ResultAnnouncementSignature? lastAnnouncement;
    /// <summary>
    /// Instance whose PropertyChanged carries this card's handler, kept separately so the handler
    /// can be removed after Result has changed.
    /// </summary>
    private WorkflowResultPresentation? subscribedResult;

    public WorkflowResultCard()
    {
        InitializeComponent();

        // Requests made before loading returned early on the IsLoaded checks, so loading attaches
        // and queues both again.
        Loaded += (_, _) =>
        {
            AttachResult(Result);
            QueueResultFocus();
            QueueResultAnnouncement();
        };
        // Detaching removes the event subscription from the result. Clearing lastAnnouncement
        // makes a reloaded card announce the same result again, while focusedTerminalState is
        // kept, so focus is not moved again for the same state.
        Unloaded += (_, _) =>
        {
            DetachResult();
            lastAnnouncement = null;
        };
    }

    /// <summary>
    /// Raised after the live-region event has been sent to automation.
    /// </summary>
    internal event EventHandler? ResultAnnouncementRaised;

    public WorkflowResultPresentation? Result
    {
        get => (WorkflowResultPresentation?)GetValue(ResultProperty);
        set => SetValue(ResultProperty, value);
    }

    public string Title
    {
        get => (string)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public string Summary
    {
        get => (string)GetValue(SummaryProperty);
        set => SetValue(SummaryProperty, value);
    }

    public string AccessibleSummary => (string)GetValue(AccessibleSummaryProperty);

    public string OpenResultText
    {
        get => (string)GetValue(OpenResultTextProperty);
        set => SetValue(OpenResultTextProperty, value);
    }

    public string OpenFolderText
    {
        get => (string)GetValue(OpenFolderTextProperty);
        set => SetValue(OpenFolderTextProperty, value);
    }

    public string ShareText
    {
        get => (string)GetValue(ShareTextProperty);
        set => SetValue(ShareTextProperty, value);
    }

    public object? IntermediateActionContent
    {
        get => GetValue(IntermediateActionContentProperty);
        set => SetValue(IntermediateActionContentProperty, value);
    }

    public string RunAgainText
    {
        get => (string)GetValue(RunAgainTextProperty);
        set => SetValue(RunAgainTextProperty, value);
    }

    public string ResetText
    {
        get => (string)GetValue(ResetTextProperty);
        set => SetValue(ResetTextProperty, value);
    }

    /// <summary>
    /// A new result starts fresh, so its terminal state gets focus and an announcement even if it
    /// matches the previous result's state. While the card is unloaded, the Loaded handler does the
    /// attaching, and the queued requests bail out.
    /// </summary>
    private static void OnResultChanged(
        DependencyObject dependencyObject,
        DependencyPropertyChangedEventArgs e)
    {
        var card = (WorkflowResultCard)dependencyObject;
        card.DetachResult();
        card.focusedTerminalState = null;
        card.lastAnnouncement = null;

        if (card.IsLoaded)
        {
            if (e.NewValue is WorkflowResultPresentation result)
                card.AttachResult(result);
        }

        card.QueueResultFocus();
        card.QueueResultAnnouncement();
    }

    private static void OnAnnouncementContentChanged(
        DependencyObject dependencyObject,
        DependencyPropertyChangedEventArgs e)
        => ((WorkflowResultCard)dependencyObject).QueueResultAnnouncement();

    /// <summary>
    /// Summary is not announced as is: the cleaned text goes into AccessibleSummary first, then an
    /// announcement is queued.
    /// </summary>
    private static void OnSummaryChanged(
        DependencyObject dependencyObject,
        DependencyPropertyChangedEventArgs e)
    {
        var card = (WorkflowResultCard)dependencyObject;
        card.SetValue(
            AccessibleSummaryPropertyKey,
            AccessibilityAnnouncementService.RemovePrivatePaths(e.NewValue as string ?? string.Empty));
        card.QueueResultAnnouncement();
    }

    /// <summary>
    /// Returning on the same instance avoids subscribing the handler twice; a different instance
    /// replaces the old subscription.
    /// </summary>
    private void AttachResult(WorkflowResultPresentation? result)
    {
        if (result is null || ReferenceEquals(result, subscribedResult))
            return;

        DetachResult();
        subscribedResult = result;
        subscribedResult.PropertyChanged += OnResultPropertyChanged;
    }

    private void DetachResult()
    {
        if (subscribedResult is null)
            return;

        subscribedResult.PropertyChanged -= OnResultPropertyChanged;
        subscribedResult = null;
    }

    /// <summary>
    /// Moving to a non-terminal state clears both memories. For example, Success, then a
    /// non-terminal state, then Success again is focused and announced twice.
    /// </summary>
    private void OnResultPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(WorkflowResultPresentation.State)
            && Result?.State is { } state
            && !IsTerminalState(state))
        {
            focusedTerminalState = null;
            lastAnnouncement = null;
        }

        // Focus needs HasActions and a focusable action, so any change in action availability
        // retries it.
        if (e.PropertyName is nameof(WorkflowResultPresentation.State)
            or nameof(WorkflowResultPresentation.HasActions)
            or nameof(WorkflowResultPresentation.HasOpenResultAction)
            or nameof(WorkflowResultPresentation.HasOpenOutputFolderAction)
            or nameof(WorkflowResultPresentation.HasShareAction)
            or nameof(WorkflowResultPresentation.HasResetAction)
            or nameof(WorkflowResultPresentation.HasRunAgainAction))
        {
            QueueResultFocus();
        }

        // Only a state change re-announces here; title and summary changes arrive through their
        // own property callbacks.
        if (e.PropertyName == nameof(WorkflowResultPresentation.State))
            QueueResultAnnouncement();
    }

    private void QueueResultAnnouncement()
    {
        if (resultAnnouncementQueued)
            return;

        resultAnnouncementQueued = true;
        Dispatcher.BeginInvoke(() =>
        {
            // Clearing the flag first lets a request made after this point queue a fresh callback.
            resultAnnouncementQueued = false;
            var result = Result;
            if (!IsLoaded
                || result is null
                || !IsTerminalState(result.State))
            {
                return;
            }

            // Both parts are trimmed, so whitespace-only differences do not produce a new
            // signature, and at least one must be non-blank.
            var title = Title?.Trim() ?? string.Empty;
            var summary = AccessibleSummary?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(title) && string.IsNullOrWhiteSpace(summary))
                return;

            // Record struct equality compares all three fields, so a changed summary with the same
            // state and title is announced again.
            var signature = new ResultAnnouncementSignature(
                result.State,
                title,
                summary);
            if (lastAnnouncement == signature)
                return;

            // Uses the element's existing automation peer or creates one. If none is available,
            // nothing is recorded, so a later request can still announce.
            var peer = UIElementAutomationPeer.FromElement(ResultAnnouncementText)
                ?? UIElementAutomationPeer.CreatePeerForElement(ResultAnnouncementText);
            if (peer is null)
                return;

            lastAnnouncement = signature;
            peer.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
            ResultAnnouncementRaised?.Invoke(this, EventArgs.Empty);
        }, System.Windows.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Exactly these five states count as finished results for focus and announcement.
    /// </summary>
    private static bool IsTerminalState(WorkflowPresentationState state)
        => state is WorkflowPresentationState.Success
            or WorkflowPresentationState.ActionRequired
            or WorkflowPresentationState.Failed
            or WorkflowPresentationState.Drag
            or WorkflowPresentationState.Safety;

    /// <summary>
    /// Only for keyboard or automation input, focus is sent back to the window's primary input
    /// after the click, at Input priority.
    /// </summary>
    private void OnResetActionClick(object sender, RoutedEventArgs e)
    {
        var window = Window.GetWindow(this);
        if (window is null
            || !AccessibilityFocusAssist.IsKeyboardOrAutomationInput(window))
        {
            return;
        }

        Dispatcher.BeginInvoke(
            () => AccessibilityFocusAssist.TryFocusRole(
                window,
                AccessibilityFocusRole.PrimaryInput),
            System.Windows.Threading.DispatcherPriority.Input);
    }

    private void QueueResultFocus()
    {
        if (resultFocusQueued)
            return;

        resultFocusQueued = true;
        Dispatcher.BeginInvoke(() =>
        {
            resultFocusQueued = false;
            var result = Result;
            // Focus is skipped when there is nothing to focus or when focus already moved for this
            // same terminal state.
            if (!IsLoaded
                || result is null
                || !result.HasActions
                || !IsTerminalState(result.State)
                || focusedTerminalState == result.State)
            {
                return;
            }

            var window = Window.GetWindow(this);
            if (window is null || !AccessibilityFocusAssist.IsKeyboardOrAutomationInput(window))
                return;

            // Forces a layout pass so that action buttons made visible by the latest change can
            // take focus.
            UpdateLayout();
            if (AccessibilityFocusAssist.TryFocusRole(
                this,
                AccessibilityFocusRole.ResultAction))
            {
                // The state is recorded only on success, so a failed attempt can be retried by the
                // next queued request.
                focusedTerminalState = result.State;
            }
        }, System.Windows.Threading.DispatcherPriority.Loaded);
    }

    private readonly record struct ResultAnnouncementSignature(
        WorkflowPresentationState State,
        string Title,
        string Summary);
}
