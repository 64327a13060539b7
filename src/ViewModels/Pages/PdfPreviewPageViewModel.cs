/*
 * Declares a scheduler that restarts an action and the four load states of a previewed document,
 * where Waiting is the default value.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BraroFen.Models;
using BraroFen.Services;

namespace BraroFen.ViewModels.Pages;

internal interface ITransientActionScheduler
{
    void Restart(Action action);
}

public enum PdfPreviewDocumentState
{
    Waiting,
    Loading,
    Ready,
    Failed
}
