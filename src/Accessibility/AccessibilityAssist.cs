/*
 * Keeps an element's UI Automation Name and HelpText filled in while the AutoName attached
 * property is true. The name comes from an explicit Label, a LabeledBy element, the element's own
 * header or content, or a label beside it in its parent panel; help text comes from the tooltip.
 * Turning AutoName on subscribes Loaded/Unloaded and value-change listeners, and every observed
 * change funnels into UpdateAutomationMetadata. Weakly keyed per-element state records which
 * values were generated, so they can be refreshed or withdrawn while values set elsewhere stay.
 * Candidate text is normalized, then filtered by regex and path checks.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using AutomationProperties = System.Windows.Automation.AutomationProperties;

namespace BraroFen.Accessibility;

/// <summary>
/// Maintains high-confidence WCAG accessibility metadata for WPF controls.
/// </summary>
/// <remarks>
/// Enable this attached property on individual controls that use tooltips,
/// surrounding labels, or existing content as their accessibility metadata source.
/// Explicit automation metadata is never replaced.
/// </remarks>
public static partial class AccessibilityAssist
{
    /// <summary>
    /// Per-element bookkeeping keyed weakly, so an entry does not by itself keep a control alive;
    /// entries are created lazily through GetOrCreateValue and are not removed by this code.
    /// </summary>
    private static readonly ConditionalWeakTable<FrameworkElement, MetadataState> MetadataStates = new();

    /// <summary>
    /// Identifies the attached property that enables or disables automatic
    /// WCAG accessibility metadata maintenance.
    /// </summary>
    public static readonly DependencyProperty AutoNameProperty =
        DependencyProperty.RegisterAttached(
            "AutoName",
            typeof(bool),
            typeof(AccessibilityAssist),
            new PropertyMetadata(false, OnAutoNameChanged));

    /// <summary>
    /// Identifies an explicit visible label for a control that is not naturally
    /// labeled by panel structure, headed content, or a linked label.
    /// </summary>
    public static readonly DependencyProperty LabelProperty =
        DependencyProperty.RegisterAttached(
            "Label",
            typeof(object),
            typeof(AccessibilityAssist),
            new PropertyMetadata(default(object), OnLabelChanged));

    /// <summary>
    /// Gets whether automatic accessibility metadata maintenance is enabled.
    /// </summary>
    public static bool GetAutoName(DependencyObject element) =>
        (bool)element.GetValue(AutoNameProperty);

    /// <summary>
    /// Sets whether automatic accessibility metadata maintenance is enabled.
    /// </summary>
    public static void SetAutoName(DependencyObject element, bool value) =>
        element.SetValue(AutoNameProperty, value);

    /// <summary>
    /// Gets the explicitly configured accessibility label.
    /// </summary>
    public static object GetLabel(DependencyObject element) => element.GetValue(LabelProperty);

    /// <summary>
    /// Sets an explicit accessibility label.
    /// </summary>
    public static void SetLabel(DependencyObject element, object value) =>
        element.SetValue(LabelProperty, value);

    /// <summary>
    /// Records, for one element, whether its listeners are subscribed, whether an update is
    /// running, and the exact strings last published as Name and HelpText.
    /// </summary>
    private sealed class MetadataState
    {
        /// <summary>
        /// Prevents a second subscription when AutoName is set and Loaded later fires on the same
        /// element.
        /// </summary>
        public bool ListenersAttached { get; set; }
        /// <summary>
        /// True while UpdateAutomationMetadata runs; the Name and HelpText handlers check it so the
        /// element's own SetCurrentValue calls are not mistaken for outside assignments.
        /// </summary>
        public bool Updating { get; set; }
        /// <summary>
        /// The exact Name string last published, or null when the current Name is not treated as
        /// generated; an empty string means an empty name was published to withdraw an earlier one.
        /// </summary>
        public string? GeneratedName { get; set; }
        /// <summary>
        /// Same contract as GeneratedName, applied to HelpText.
        /// </summary>
        public string? GeneratedHelpText { get; set; }
    }


    /// <summary>
    /// Setting true subscribes Loaded/Unloaded, attaches value listeners and computes metadata at
    /// once; setting false unsubscribes everything but leaves any already published Name and
    /// HelpText as they are.
    /// </summary>
    private static void OnAutoNameChanged(DependencyObject target, DependencyPropertyChangedEventArgs e)
    {
        if (target is not FrameworkElement element)
        {
            return;
        }

        // NewValue arrives as a boxed bool, so Equals compares by value rather than by reference.
        if (Equals(e.NewValue, true))
        {
            element.Loaded += OnElementLoaded;
            element.Unloaded += OnElementUnloaded;
            AttachChangeListeners(element);
            UpdateAutomationMetadata(element);
        }
        else
        {
            // Removing a handler that was never added has no effect, so turning AutoName off
            // without a prior true does nothing harmful.
            element.Loaded -= OnElementLoaded;
            element.Unloaded -= OnElementUnloaded;
            DetachChangeListeners(element);
        }
    }

    /// <summary>
    /// A new Label can change the resolved name, so the name is recomputed, but only while
    /// maintenance is enabled.
    /// </summary>
    private static void OnLabelChanged(DependencyObject target, DependencyPropertyChangedEventArgs e)
    {
        if (target is FrameworkElement element && GetAutoName(element))
        {
            UpdateAutomationMetadata(element);
        }
    }

    /// <summary>
    /// Reattaches the listeners that Unloaded dropped, then recomputes, because labels and
    /// surrounding structure may have changed while the element was out of the tree.
    /// </summary>
    private static void OnElementLoaded(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement element && GetAutoName(element))
        {
            AttachChangeListeners(element);
            UpdateAutomationMetadata(element);
        }
    }

    /// <summary>
    /// Only the value listeners are dropped; Loaded/Unloaded stay subscribed so maintenance resumes
    /// on the next load. AutoName is not checked because DetachChangeListeners returns early when
    /// nothing is attached.
    /// </summary>
    private static void OnElementUnloaded(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement element)
        {
            DetachChangeListeners(element);
        }
    }

    /// <summary>
    /// Subscribes to each property that name or help resolution reads, plus Name and HelpText
    /// themselves so outside assignments are noticed. Label is covered by its own property callback
    /// instead. The ListenersAttached flag turns repeated calls into no-ops.
    /// </summary>
    private static void AttachChangeListeners(FrameworkElement element)
    {
        MetadataState state = MetadataStates.GetOrCreateValue(element);
        if (state.ListenersAttached)
        {
            return;
        }

        AddListener(element, FrameworkElement.ToolTipProperty, OnObservedValueChanged);
        AddListener(element, AutomationProperties.LabeledByProperty, OnObservedValueChanged);
        AddListener(element, AutomationProperties.NameProperty, OnAutomationNameChanged);
        AddListener(element, AutomationProperties.HelpTextProperty, OnAutomationHelpTextChanged);

        // A HeaderedContentControl is also a ContentControl, so it receives both the Content and
        // the Header listener.
        if (element is ContentControl)
        {
            AddListener(element, ContentControl.ContentProperty, OnObservedValueChanged);
        }

        if (element is HeaderedContentControl)
        {
            AddListener(element, HeaderedContentControl.HeaderProperty, OnObservedValueChanged);
        }

        if (element is HeaderedItemsControl)
        {
            AddListener(element, HeaderedItemsControl.HeaderProperty, OnObservedValueChanged);
        }

        state.ListenersAttached = true;
    }

    /// <summary>
    /// Uses exactly the same property and handler pairs as AttachChangeListeners; a mismatched pair
    /// would leave its subscription in place.
    /// </summary>
    private static void DetachChangeListeners(FrameworkElement element)
    {
        if (!MetadataStates.TryGetValue(element, out MetadataState? state) ||
            !state.ListenersAttached)
        {
            return;
        }

        RemoveListener(element, FrameworkElement.ToolTipProperty, OnObservedValueChanged);
        RemoveListener(element, AutomationProperties.LabeledByProperty, OnObservedValueChanged);
        RemoveListener(element, AutomationProperties.NameProperty, OnAutomationNameChanged);
        RemoveListener(element, AutomationProperties.HelpTextProperty, OnAutomationHelpTextChanged);

        if (element is ContentControl)
        {
            RemoveListener(element, ContentControl.ContentProperty, OnObservedValueChanged);
        }

        if (element is HeaderedContentControl)
        {
            RemoveListener(element, HeaderedContentControl.HeaderProperty, OnObservedValueChanged);
        }

        if (element is HeaderedItemsControl)
        {
            RemoveListener(element, HeaderedItemsControl.HeaderProperty, OnObservedValueChanged);
        }

        state.ListenersAttached = false;
    }

    /// <summary>
    /// FromProperty can return null, in which case the null-conditional call subscribes nothing.
    /// These subscriptions live in the property system, so each is paired with RemoveListener on
    /// Unloaded or when AutoName turns off.
    /// </summary>
    private static void AddListener(
        FrameworkElement element,
        DependencyProperty property,
        EventHandler handler)
    {
        DependencyPropertyDescriptor
            .FromProperty(property, element.GetType())?
            .AddValueChanged(element, handler);
    }

    private static void RemoveListener(
        FrameworkElement element,
        DependencyProperty property,
        EventHandler handler)
    {
        DependencyPropertyDescriptor
            .FromProperty(property, element.GetType())?
            .RemoveValueChanged(element, handler);
    }

    /// <summary>
    /// Any change to a watched source recomputes both Name and HelpText; the AutoName check ignores
    /// notifications for an element whose maintenance is off.
    /// </summary>
    private static void OnObservedValueChanged(object? sender, EventArgs e)
    {
        if (sender is FrameworkElement element && GetAutoName(element))
        {
            UpdateAutomationMetadata(element);
        }
    }

    /// <summary>
    /// Runs when Name changes from outside; changes made during UpdateAutomationMetadata are
    /// skipped through the Updating flag. An empty or filtered-out name is not meaningful, so the
    /// update that follows replaces it with the resolved name.
    /// </summary>
    private static void OnAutomationNameChanged(object? sender, EventArgs e)
    {
        if (sender is not FrameworkElement element ||
            !GetAutoName(element) ||
            !MetadataStates.TryGetValue(element, out MetadataState? state) ||
            state.Updating)
        {
            return;
        }

        string explicitName = AutomationProperties.GetName(element);
        if (IsMeaningfulText(explicitName, element))
        {
            // An explicit name was assigned; stop treating the value as generated.
            state.GeneratedName = null;
        }

        UpdateAutomationMetadata(element);
    }

    /// <summary>
    /// Same flow as OnAutomationNameChanged, applied to HelpText.
    /// </summary>
    private static void OnAutomationHelpTextChanged(object? sender, EventArgs e)
    {
        if (sender is not FrameworkElement element ||
            !GetAutoName(element) ||
            !MetadataStates.TryGetValue(element, out MetadataState? state) ||
            state.Updating)
        {
            return;
        }

        string explicitHelpText = AutomationProperties.GetHelpText(element);
        if (IsMeaningfulText(explicitHelpText, element))
        {
            state.GeneratedHelpText = null;
        }

        UpdateAutomationMetadata(element);
    }

    /// <summary>
    /// Name is resolved before help text because UpdateHelpText compares the tooltip text with the
    /// Name that was just published.
    /// </summary>
    private static void UpdateAutomationMetadata(FrameworkElement element)
    {
        // Guards against re-entrancy from the change notifications raised
        // while generated values are being published.
        MetadataState state = MetadataStates.GetOrCreateValue(element);
        if (state.Updating)
        {
            return;
        }

        // The finally block clears the flag even if resolution throws, so later changes are not
        // ignored indefinitely.
        state.Updating = true;
        try
        {
            UpdateAccessibleName(element, state);
            UpdateHelpText(element, state);
        }
        finally
        {
            state.Updating = false;
        }
    }

    /// <summary>
    /// Example: a TextBox preceded in a StackPanel by a TextBlock reading "Email", with no Name
    /// set, gets "Email" published and stored as the marker. If that TextBlock later reads "Email
    /// address", the next update finds Name still equal to the marker and replaces it.
    /// </summary>
    private static void UpdateAccessibleName(FrameworkElement element, MetadataState state)
    {
        string currentName = AutomationProperties.GetName(element);
        string? normalizedCurrentName = Normalize(currentName);

        // Compares the raw current value, not the normalized one, so any edit, even to whitespace
        // such as "Email " versus "Email", makes the name count as set elsewhere.
        bool currentNameIsAutomatic =
            state.GeneratedName is not null &&
            string.Equals(currentName, state.GeneratedName, StringComparison.Ordinal);

        // A meaningful value assigned by a caller, binding, template, or setter
        // remains authoritative.  A value that matches the last generated name
        // is treated as automatic and may be replaced or withdrawn.
        if (!currentNameIsAutomatic && IsMeaningfulText(normalizedCurrentName, element))
        {
            state.GeneratedName = null;
            return;
        }

        string? generatedName = ResolveAccessibleName(element);
        // No write is needed when the current value already matches. With a marker, the marker is
        // refreshed; without one, this branch is reached only when current and resolved are both
        // null, and nothing is touched.
        if (string.Equals(normalizedCurrentName, generatedName, StringComparison.Ordinal))
        {
            if (currentNameIsAutomatic)
            {
                state.GeneratedName = generatedName ?? string.Empty;
            }

            return;
        }

        // A null result publishes an empty string, withdrawing a previously generated name; the
        // empty string becomes the marker, so later updates still treat it as automatic.
        string nameToPublish = generatedName ?? string.Empty;

        // SetCurrentValue changes the effective value without replacing a binding or local value,
        // and the Name listener ignores the notification it raises because Updating is true.
        element.SetCurrentValue(AutomationProperties.NameProperty, nameToPublish);
        state.GeneratedName = nameToPublish;
    }

    /// <summary>
    /// Mirrors UpdateAccessibleName, but the tooltip is the only source of generated help text.
    /// </summary>
    private static void UpdateHelpText(FrameworkElement element, MetadataState state)
    {
        string currentHelpText = AutomationProperties.GetHelpText(element);
        string? normalizedCurrentHelpText = Normalize(currentHelpText);

        bool currentHelpTextIsAutomatic =
            state.GeneratedHelpText is not null &&
            string.Equals(
                currentHelpText,
                state.GeneratedHelpText,
                StringComparison.Ordinal);

        // User-provided help metadata must never be replaced by
        // tooltip-derived help text.
        if (!currentHelpTextIsAutomatic && IsMeaningfulText(normalizedCurrentHelpText, element))
        {
            state.GeneratedHelpText = null;
            return;
        }

        // A ToolTip object is a ContentControl, so its text is read through its content; a plain
        // string tooltip is normalized directly.
        string? generatedHelpText = TextFromObject(element.ToolTip, element);
        string accessibleName = AutomationProperties.GetName(element);

        // Example: a Button with content "Save" and tooltip "Save" gets Name "Save" and no help
        // text, while tooltip "Save the file" becomes its help text.
        if (string.Equals(generatedHelpText, accessibleName, StringComparison.Ordinal))
        {
            generatedHelpText = null;
        }

        // Same no-write rule as for Name: the marker is refreshed only if the current help text
        // was generated.
        if (string.Equals(normalizedCurrentHelpText, generatedHelpText, StringComparison.Ordinal))
        {
            if (currentHelpTextIsAutomatic)
            {
                state.GeneratedHelpText = generatedHelpText ?? string.Empty;
            }

            return;
        }

        string helpTextToPublish = generatedHelpText ?? string.Empty;
        element.SetCurrentValue(AutomationProperties.HelpTextProperty, helpTextToPublish);
        state.GeneratedHelpText = helpTextToPublish;
    }

    /// <summary>
    /// Returns null when no source yields exactly one meaningful text; the first source that does
    /// wins.
    /// </summary>
    private static string? ResolveAccessibleName(FrameworkElement element)
    {
        // An explicit label takes precedence over every inferred source.
        string? explicitLabel = TextFromObject(GetLabel(element), element);
        if (explicitLabel is not null)
        {
            return explicitLabel;
        }

        // A LabeledBy element holding several different texts gives null, and the search falls
        // through to the structural sources.
        UIElement? labeledBy = AutomationProperties.GetLabeledBy(element);
        if (labeledBy is not null)
        {
            string? linkedLabel = ExtractUnambiguousText(labeledBy, element);
            if (linkedLabel is not null)
            {
                return linkedLabel;
            }
        }

        // The element's own header and content come next, then nearby labels.
        string? structuralLabel = element switch
        {
            HeaderedContentControl headered =>
                TextFromObject(headered.Header, element) ?? TextFromObject(headered.Content, element),
            HeaderedItemsControl headered =>
                TextFromObject(headered.Header, element),
            ContentControl content =>
                TextFromObject(content.Content, element),
            _ => null
        };

        return structuralLabel ?? InferNearbyLabel(element);
    }

    /// <summary>
    /// Only the direct logical parent is examined, and only when it is a Panel; a Grid is searched
    /// by row and column, other panels by child order.
    /// </summary>
    private static string? InferNearbyLabel(FrameworkElement element)
    {
        if (element.Parent is not Panel panel)
        {
            return null;
        }

        if (panel is Grid grid)
        {
            return FindGridLabel(grid, element);
        }

        return FindImmediatePreviousSiblingLabel(panel, element);
    }

    /// <summary>
    /// Only the attached Row and Column values are compared; spans are ignored. Example: a TextBox
    /// at row 2, column 3, with TextBlocks "Name" at column 0 and "First" at column 2 of row 2,
    /// gets "First"; two different texts in column 2 would give null.
    /// </summary>
    private static string? FindGridLabel(Grid grid, FrameworkElement element)
    {
        int elementRow = Grid.GetRow(element);
        int elementColumn = Grid.GetColumn(element);

        FrameworkElement[] candidates = grid.Children
            .OfType<FrameworkElement>()
            .Where(candidate => candidate != element)
            .Where(IsAvailableLabelCandidate)
            .Where(candidate => Grid.GetRow(candidate) == elementRow)
            .Where(candidate => Grid.GetColumn(candidate) < elementColumn)
            .ToArray();

        if (candidates.Length == 0)
        {
            return null;
        }

        // Max runs on a non-empty array here, since the empty case returned above.
        int nearestColumn = candidates.Max(Grid.GetColumn);
        string[] unambiguousLabels = candidates
            .Where(candidate => Grid.GetColumn(candidate) == nearestColumn)
            .Select(candidate => ExtractUnambiguousText(candidate, element))
            .Where(text => text is not null)
            .Distinct(StringComparer.Ordinal)
            .ToArray()!;

        return unambiguousLabels.Length == 1 ? unambiguousLabels[0] : null;
    }

    /// <summary>
    /// Only the child directly before the element in Children order counts, such as a TextBlock
    /// followed by a TextBox in a StackPanel; index 0, or -1 when the element is not found, gives
    /// null.
    /// </summary>
    private static string? FindImmediatePreviousSiblingLabel(Panel panel, FrameworkElement element)
    {
        int elementIndex = panel.Children.IndexOf(element);
        if (elementIndex <= 0 ||
            panel.Children[elementIndex - 1] is not FrameworkElement candidate ||
            !IsAvailableLabelCandidate(candidate))
        {
            return null;
        }

        return ExtractUnambiguousText(candidate, element);
    }

    private static bool IsAvailableLabelCandidate(FrameworkElement candidate)
    {
        // Do not infer a label from a hidden, focusable or disabled sibling.
        return candidate.Visibility == Visibility.Visible &&
               !candidate.Focusable &&
               candidate.IsEnabled;
    }

    /// <summary>
    /// Returns a text only when the subtree holds exactly one distinct value; Take(2) stops as soon
    /// as a second distinct text proves ambiguity. Repeats, such as an automation name equal to the
    /// TextBlock text, count as one.
    /// </summary>
    private static string? ExtractUnambiguousText(DependencyObject source, FrameworkElement target)
    {
        List<string> candidates = [];
        CollectTextCandidates(source, target, candidates);

        string[] distinctCandidates = candidates
            .Distinct(StringComparer.Ordinal)
            .Take(2)
            .ToArray();

        return distinctCandidates.Length == 1 ? distinctCandidates[0] : null;
    }

    /// <summary>
    /// Walks a label subtree depth first, adding the source's own automation name and then text
    /// from recognized element kinds; other types contribute only their automation name.
    /// </summary>
    private static void CollectTextCandidates(
        DependencyObject source,
        FrameworkElement target,
        ICollection<string> candidates)
    {
        string? explicitName = AutomationProperties.GetName(source);
        string? normalizedName = Normalize(explicitName);

        // Explicit automation names count as candidates at every structural level.
        AddCandidate(candidates, normalizedName, target);

        // Case order matters: HeaderedContentControl derives from ContentControl and must come
        // first, or its header would never be read.
        switch (source)
        {
            case TextBlock textBlock:
                AddCandidate(candidates, textBlock.Text, target);
                break;

            case AccessText accessText:
                AddCandidate(candidates, accessText.Text, target);
                break;

            case Run run:
                AddCandidate(candidates, run.Text, target);
                break;

            case PasswordBox:
                // Password content must never become accessible text.
                break;

            // Content is read only when the header added nothing, so a group box's header wins
            // over the controls inside it.
            case HeaderedContentControl headered:
                int countBeforeHeader = candidates.Count;
                CollectTextCandidates(headered.Header, target, candidates);
                if (candidates.Count == countBeforeHeader)
                {
                    CollectTextCandidates(headered.Content, target, candidates);
                }

                break;

            case HeaderedItemsControl headered:
                CollectTextCandidates(headered.Header, target, candidates);
                break;

            case ContentControl content:
                CollectTextCandidates(content.Content, target, candidates);
                break;

            case ContentPresenter presenter:
                CollectTextCandidates(presenter.Content, target, candidates);
                break;

            case Decorator decorator when decorator.Child is not null:
                CollectTextCandidates(decorator.Child, target, candidates);
                break;

            // Every child is visited, so a panel holding two different texts makes the whole label
            // ambiguous.
            case Panel panel:
                foreach (DependencyObject child in panel.Children.OfType<DependencyObject>())
                {
                    CollectTextCandidates(child, target, candidates);
                }

                break;
        }
    }

    /// <summary>
    /// Overload for content values: strings become candidates, dependency objects are walked, and
    /// other objects such as plain data items add nothing.
    /// </summary>
    private static void CollectTextCandidates(
        object? value,
        FrameworkElement target,
        ICollection<string> candidates)
    {
        switch (value)
        {
            case string text:
                AddCandidate(candidates, text, target);
                break;

            case DependencyObject dependencyObject:
                CollectTextCandidates(dependencyObject, target, candidates);
                break;
        }
    }

    /// <summary>
    /// Normalizing before filtering makes stored candidates compare equal regardless of spacing.
    /// </summary>
    private static void AddCandidate(
        ICollection<string> candidates,
        string? candidate,
        FrameworkElement target)
    {
        string? normalized = Normalize(candidate);
        if (normalized is not null && IsMeaningfulText(normalized, target))
        {
            candidates.Add(normalized);
        }
    }

    /// <summary>
    /// A plain string is accepted directly, a dependency object must yield one unambiguous text,
    /// and any other value gives null.
    /// </summary>
    private static string? TextFromObject(object? value, FrameworkElement target) =>
        value switch
        {
            string text => NormalizeMeaningful(text, target),
            DependencyObject dependencyObject => ExtractUnambiguousText(dependencyObject, target),
            _ => null
        };

    private static string? NormalizeMeaningful(string? value, FrameworkElement target)
    {
        string? normalized = Normalize(value);
        return IsMeaningfulText(normalized, target) ? normalized : null;
    }

    /// <summary>
    /// Rejects text that looks like implementation detail rather than a visible label, or that
    /// equals the target's Name or type name. Traced examples: "3." is a bare number, "{Binding
    /// Title}" is binding markup, "SaveButton" ends in a control word, "Settings.Title" looks like
    /// a dotted key, and C:\Temp is a path; "Save file" passes every check.
    /// </summary>
    private static bool IsMeaningfulText(string? value, FrameworkElement target)
    {
        string? normalized = Normalize(value);
        if (normalized is null ||
            BareNumberPattern().IsMatch(normalized) ||
            BindingOrTemplatePattern().IsMatch(normalized) ||
            DataElementPattern().IsMatch(normalized) ||
            XamlOrClrNamePattern().IsMatch(normalized) ||
            ClrQualifiedTypePattern().IsMatch(normalized) ||
            RawLocalizationKeyPattern().IsMatch(normalized) ||
            IsPrivatePath(normalized))
        {
            return false;
        }

        return !string.Equals(normalized, target.Name, StringComparison.Ordinal) &&
               !string.Equals(normalized, target.GetType().Name, StringComparison.Ordinal) &&
               !string.Equals(
                   normalized,
                   target.GetType().FullName,
                   StringComparison.Ordinal);
    }

    /// <summary>
    /// Treats file URIs, UNC prefixes, drive-letter paths, common Unix roots and anything
    /// Path.IsPathFullyQualified accepts as a path. A string that makes the path API throw
    /// ArgumentException is excluded too.
    /// </summary>
    private static bool IsPrivatePath(string value)
    {
        if (value.StartsWith("file:", StringComparison.OrdinalIgnoreCase) ||
            value.StartsWith("\\\\", StringComparison.Ordinal) ||
            WindowsPathPattern().IsMatch(value) ||
            UnixPathPattern().IsMatch(value))
        {
            return true;
        }

        try
        {
            return Path.IsPathFullyQualified(value);
        }
        catch (ArgumentException)
        {
            return true;
        }
    }

    /// <summary>
    /// Collapses each run of whitespace to one space and drops leading and trailing whitespace;
    /// null, empty or whitespace-only input gives null. Splitting on an empty separator array
    /// splits on every whitespace character, so "  First\t name\n" becomes "First name".
    /// </summary>
    private static string? Normalize(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        string normalized = string.Join(
            " ",
            value.Split(Array.Empty<char>(), StringSplitOptions.RemoveEmptyEntries));
        return string.IsNullOrWhiteSpace(normalized) ? null : normalized;
    }

    /// <summary>
    /// Whole text of digits, optionally followed by one ".", ")" or ":", such as "12" or "3)";
    /// \p{N} also covers non-ASCII numerals.
    /// </summary>
    [GeneratedRegex(@"^\p{N}+(?:[.):])?$", RegexOptions.CultureInvariant)]
    private static partial Regex BareNumberPattern();

    /// <summary>
    /// Matches binding and resource markup, template type names and placeholder values anywhere in
    /// the text, and text starting with the word "template" in any case.
    /// </summary>
    [GeneratedRegex(
        @"(?:\{\s*(?:Binding|TemplateBinding|StaticResource|DynamicResource|x:)" +
        @"|BindingExpression|RelativeSource|TemplatedParent|ControlTemplate" +
        @"|DataTemplate|ItemsPanelTemplate|DependencyProperty\.UnsetValue|DisconnectedItem|^template(?:\s|$))",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex BindingOrTemplatePattern();

    /// <summary>
    /// Rejects any text containing the words "data element", in any case.
    /// </summary>
    [GeneratedRegex(@"\bdata\s+element\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex DataElementPattern();

    /// <summary>
    /// Whole-text match: strings starting with PART_ or the XAML markers listed, or a single
    /// identifier ending in a control or framework word, such as "OkButton" or "MainWindow". Text
    /// with a space never matches the identifier branch.
    /// </summary>
    [GeneratedRegex(
        @"^(?:(?:PART_|x:Name|x:Class|_contentLoaded).*" +
        @"|(?:[A-Za-z_][A-Za-z0-9_]*)?(?:Button|TextBox|PasswordBox|ComboBox|ListBox|ListView" +
        @"|CheckBox|RadioButton|ToggleButton|Slider|Control|Element|ViewModel|PageView|Window" +
        @"|Template|Presenter|Panel|Grid|Border|Style|AutomationPeer))$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex XamlOrClrNamePattern();

    /// <summary>
    /// Dotted type names rooted at System, Microsoft or the application's root namespace, at the
    /// start or after whitespace, "[" or "(", such as "Value (System.Int32)".
    /// </summary>
    [GeneratedRegex(
        @"(?:^|[\s\[(])(?:System|Microsoft|BraroFen)(?:\.[A-Za-z_][A-Za-z0-9_`+]*)+",
        RegexOptions.CultureInvariant)]
    private static partial Regex ClrQualifiedTypePattern();

    /// <summary>
    /// Two or more dot-separated segments each starting with an uppercase letter, with no spaces,
    /// such as "Dialog.Save.Title"; "Done. Next" fails because of the space.
    /// </summary>
    [GeneratedRegex(
        @"^[A-Z][A-Za-z0-9_-]*(?:\.[A-Z][A-Za-z0-9_-]*)+$",
        RegexOptions.CultureInvariant)]
    private static partial Regex RawLocalizationKeyPattern();

    /// <summary>
    /// A drive letter, a colon and a slash of either kind at the start, such as "D:/work".
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z]:[\\/]", RegexOptions.CultureInvariant)]
    private static partial Regex WindowsPathPattern();

    /// <summary>
    /// Absolute Unix paths under common user and system roots, matched without regard to case.
    /// </summary>
    [GeneratedRegex(
        @"^/(?:Users|home|var|tmp|opt|mnt|media|Volumes)/",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex UnixPathPattern();
}
