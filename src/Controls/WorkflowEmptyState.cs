/*
 * An empty-state user control that carries a title, a description, an action caption and an action
 * command as dependency properties, so they can be set or bound from markup.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace BraroFen.Controls;

public partial class WorkflowEmptyState : UserControl
{
    /// <summary>
    /// Title, Description and ActionText default to an empty string, not null.
    /// </summary>
    public static readonly DependencyProperty TitleProperty =
        DependencyProperty.Register(
            nameof(Title),
            typeof(string),
            typeof(WorkflowEmptyState),
            new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty DescriptionProperty =
        DependencyProperty.Register(
            nameof(Description),
            typeof(string),
            typeof(WorkflowEmptyState),
            new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty ActionTextProperty =
        DependencyProperty.Register(
            nameof(ActionText),
            typeof(string),
            typeof(WorkflowEmptyState),
            new PropertyMetadata(string.Empty));

    /// <summary>
    /// Registered without metadata, so ActionCommand defaults to null until a command is assigned.
    /// </summary>
    public static readonly DependencyProperty ActionCommandProperty =
        DependencyProperty.Register(
            nameof(ActionCommand),
            typeof(ICommand),
            typeof(WorkflowEmptyState));

    public WorkflowEmptyState()
    {
        // InitializeComponent builds the markup half of this partial class and must run before
        // that content exists.
        InitializeComponent();
    }

    public string Title
    {
        get => (string)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public string Description
    {
        get => (string)GetValue(DescriptionProperty);
        set => SetValue(DescriptionProperty, value);
    }

    public string ActionText
    {
        get => (string)GetValue(ActionTextProperty);
        set => SetValue(ActionTextProperty, value);
    }

    public ICommand ActionCommand
    {
        get => (ICommand)GetValue(ActionCommandProperty);
        set => SetValue(ActionCommandProperty, value);
    }
}
