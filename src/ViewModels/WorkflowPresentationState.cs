/*
 * Lists workflow display states; Empty, ActionRequired and Failed are aliases equal to Idle,
 * Warning and Error.
 */
namespace BraroFen.ViewModels;

public enum WorkflowPresentationState
{
    Idle,
    Ready,
    Running,
    Success,
    Warning,
    Error,
    Cancelled,
    Partial,
    Drag,
    Safety,
    Empty = Idle,
    ActionRequired = Warning,
    Failed = Error
}
