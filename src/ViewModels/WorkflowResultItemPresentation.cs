/*
 * An immutable row for one workflow result, with a title, detail text and a state that defaults to
 * Success when none is given.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace BraroFen.ViewModels;

public sealed class WorkflowResultItemPresentation(
    string title,
    string detail,
    WorkflowPresentationState state = WorkflowPresentationState.Success) : ObservableObject
{
    public string Title { get; } = title;
    public string Detail { get; } = detail;
    public WorkflowPresentationState State { get; } = state;
}
