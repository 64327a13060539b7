/*
 * Keeps an element's UI Automation help text in step with whether an output path is set. Setting
 * OutputPath recomputes the read-only HasOutputPath flag, and then the help text is taken from
 * ResolvedMessage when a path is present or from RequiredMessage when it is not. A change to
 * either message re-runs the same selection, so the three attached properties can be set in any
 * order. WPF runs these callbacks only when a value changes, so while all three keep their empty
 * defaults, no help text is written.
 */
namespace BraroFen.Controls;

using System.Windows;
using System.Windows.Automation;

/// <summary>
/// Sets an element's automation help text depending on whether an output path is set.
/// </summary>
public static class WorkflowOutputFocusBehavior
{
    /// <summary>
    /// The callback runs only when the value actually changes; setting the same path again does not
    /// refresh the help text.
    /// </summary>
    public static readonly DependencyProperty OutputPathProperty =
        DependencyProperty.RegisterAttached(
            "OutputPath",
            typeof(string),
            typeof(WorkflowOutputFocusBehavior),
            new PropertyMetadata(string.Empty, OnOutputPathChanged));

    public static readonly DependencyProperty RequiredMessageProperty =
        DependencyProperty.RegisterAttached(
            "RequiredMessage",
            typeof(string),
            typeof(WorkflowOutputFocusBehavior),
            new PropertyMetadata(string.Empty, OnMessageChanged));

    public static readonly DependencyProperty ResolvedMessageProperty =
        DependencyProperty.RegisterAttached(
            "ResolvedMessage",
            typeof(string),
            typeof(WorkflowOutputFocusBehavior),
            new PropertyMetadata(string.Empty, OnMessageChanged));

    /// <summary>
    /// Only this class holds the key, so HasOutputPath can be read by bindings but is written only
    /// from OnOutputPathChanged.
    /// </summary>
    private static readonly DependencyPropertyKey HasOutputPathPropertyKey =
        DependencyProperty.RegisterAttachedReadOnly(
            "HasOutputPath",
            typeof(bool),
            typeof(WorkflowOutputFocusBehavior),
            new PropertyMetadata(false));

    public static readonly DependencyProperty HasOutputPathProperty =
        HasOutputPathPropertyKey.DependencyProperty;

    /// <summary>
    /// Null is stored as an empty string, so the getters' casts never return null for values set
    /// through these setters.
    /// </summary>
    public static void SetOutputPath(DependencyObject element, string? value)
        => element.SetValue(OutputPathProperty, value ?? string.Empty);

    public static string GetOutputPath(DependencyObject element)
        => (string)element.GetValue(OutputPathProperty);

    public static void SetRequiredMessage(DependencyObject element, string? value)
        => element.SetValue(RequiredMessageProperty, value ?? string.Empty);

    public static string GetRequiredMessage(DependencyObject element)
        => (string)element.GetValue(RequiredMessageProperty);

    public static void SetResolvedMessage(DependencyObject element, string? value)
        => element.SetValue(ResolvedMessageProperty, value ?? string.Empty);

    public static string GetResolvedMessage(DependencyObject element)
        => (string)element.GetValue(ResolvedMessageProperty);

    public static bool GetHasOutputPath(DependencyObject element)
        => (bool)element.GetValue(HasOutputPathProperty);

    private static void OnOutputPathChanged(
        DependencyObject dependencyObject,
        DependencyPropertyChangedEventArgs e)
    {
        // Whitespace counts as no path: "  " gives false and selects RequiredMessage, while
        // "out.pdf" gives true and selects ResolvedMessage.
        var hasPath = !string.IsNullOrWhiteSpace(e.NewValue as string);
        // HasOutputPath must be written before the help text update, because
        // UpdateAutomationHelpText reads it to choose the message.
        dependencyObject.SetValue(HasOutputPathPropertyKey, hasPath);
        UpdateAutomationHelpText(dependencyObject);
    }

    private static void OnMessageChanged(
        DependencyObject dependencyObject,
        DependencyPropertyChangedEventArgs e)
        => UpdateAutomationHelpText(dependencyObject);

    private static void UpdateAutomationHelpText(DependencyObject dependencyObject)
    {
        var message = GetHasOutputPath(dependencyObject)
            ? GetResolvedMessage(dependencyObject)
            : GetRequiredMessage(dependencyObject);

        // A blank selected message leaves the previous help text in place instead of clearing it.
        if (!string.IsNullOrWhiteSpace(message))
            AutomationProperties.SetHelpText(dependencyObject, message);
    }
}
