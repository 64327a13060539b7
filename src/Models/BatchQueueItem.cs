/*
 * Represents one batch queue entry. Its identity, title, optional output folder, optional file
 * count and queue time are fixed at construction. Its state, timestamps, progress, phase,
 * cancellation flag and output paths are observable properties that change as the item is
 * processed and notify bound views.
 */
using System;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;

namespace BraroFen.Models;

public sealed partial class BatchQueueItem : ObservableObject
{
    public BatchQueueItem(
        string title,
        string? outputFolder = null,
        int? fileCount = null)
    {
        if (string.IsNullOrWhiteSpace(title))
        {
            throw new ArgumentException("A queue item title is required.", nameof(title));
        }

        // The relational pattern is false for null, so an unknown count passes; only a supplied
        // negative value such as -1 throws.
        if (fileCount is < 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(fileCount),
                "File count cannot be negative.");
        }

        Id = Guid.NewGuid();
        Title = title;
        OutputFolder = outputFolder;
        FileCount = fileCount;
        // Only the queue time is set here; StartedAtUtc and CompletedAtUtc stay null until
        // assigned later.
        QueuedAtUtc = DateTimeOffset.UtcNow;
    }

    public Guid Id { get; }

    public string Title { get; }

    public string? OutputFolder { get; }

    public int? FileCount { get; }

    public DateTimeOffset QueuedAtUtc { get; }

    [ObservableProperty]
    private BatchQueueItemState state;

    [ObservableProperty]
    private DateTimeOffset? startedAtUtc;

    [ObservableProperty]
    private DateTimeOffset? completedAtUtc;

    [ObservableProperty]
    private string statusMessage = string.Empty;

    [ObservableProperty]
    private double percentComplete;

    [ObservableProperty]
    private string currentPhase = string.Empty;

    [ObservableProperty]
    private bool isIndeterminate;

    /// <summary>
    /// This is only a flag; nothing in this class stops work when it is set.
    /// </summary>
    [ObservableProperty]
    private bool cancellationRequested;

    /// <summary>
    /// Starts as an empty array rather than null, so readers can enumerate it without a null check.
    /// </summary>
    [ObservableProperty]
    private IReadOnlyList<string> outputPaths = Array.Empty<string>();
}
