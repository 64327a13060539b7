/*
 * Holds one background task's fixed identity, title and start time, together with observable
 * state, progress, status message, completion time and result that change as the task runs and
 * notify bound views.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;

namespace BraroFen.Models;

public sealed partial class BackgroundTaskRecord : ObservableObject
{
    public BackgroundTaskRecord(string title)
    {
        // Null, empty or whitespace-only titles throw, so every record has a displayable title.
        if (string.IsNullOrWhiteSpace(title))
        {
            throw new ArgumentException("A task title is required.", nameof(title));
        }

        Id = Guid.NewGuid();
        Title = title;
        // The start time is taken at construction, not when State later changes.
        StartedAtUtc = DateTimeOffset.UtcNow;
    }

    public Guid Id { get; }

    public string Title { get; }

    public DateTimeOffset StartedAtUtc { get; }

    [ObservableProperty]
    private BackgroundTaskState state;

    [ObservableProperty]
    private double percentComplete;

    [ObservableProperty]
    private string statusMessage = "Waiting to start.";

    [ObservableProperty]
    private DateTimeOffset? completedAtUtc;

    [ObservableProperty]
    private OperationResult result;
}
