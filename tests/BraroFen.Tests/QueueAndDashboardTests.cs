/*
 * Drives BatchQueueService through the calls the queue page's commands make. ClearCompleted drops
 * finished and failed jobs and keeps running and queued ones in their order. RequestCancellation
 * hands a running job to its registered callback and cancels a queued job at once.
 */
namespace BraroFen.Tests;

public sealed class QueueAndDashboardTests
{
    // The batch queue page constructs a WPF dispatcher gate, so its commands are driven here
    // through the service calls they make: ClearCompleted and RequestCancellation.
    [Fact]
    public void ClearingCompletedJobsKeepsRunningAndQueuedOnes()
    {
        var queue = new BatchQueueService();
        var running = queue.Enqueue("running");
        queue.Start(running.Id);
        var waiting = queue.Enqueue("waiting");
        var done = queue.Enqueue("done");
        queue.Start(done.Id);
        queue.Complete(done.Id, "done");
        var failed = queue.Enqueue("failed");
        // This job fails without ever being started, and ClearCompleted still removes it together
        // with the completed one.
        queue.Fail(failed.Id, "failed");

        queue.ClearCompleted();

        Assert.Equal([running.Id, waiting.Id], queue.Items.Select(item => item.Id));
    }

    [Fact]
    public void CancelStopsARunningJobThroughItsCallbackAndCancelsAQueuedJobAtOnce()
    {
        var queue = new BatchQueueService();
        var running = queue.Enqueue("running");
        queue.Start(running.Id);
        var stopRequests = 0;
        queue.RegisterCancellation(running.Id, () => stopRequests++);
        var waiting = queue.Enqueue("waiting");

        // The first request runs the callback and returns true. The repeat returns false without
        // calling it again. The running job stays Running, because stopping is left to the
        // callback's owner.
        Assert.True(queue.RequestCancellation(running.Id));
        Assert.False(queue.RequestCancellation(running.Id));
        Assert.True(queue.RequestCancellation(waiting.Id));

        Assert.Equal(1, stopRequests);
        Assert.Equal(BatchQueueItemState.Running, running.State);
        Assert.Equal(BatchQueueItemState.Cancelled, waiting.State);
    }
}
