/*
 * Splits one overall progress value across sequential stages. Each stage gets its own IProgress
 * that maps its 0–100 reports into that stage's slice of 0–99. All stages feed one shared sink
 * under a lock.
 */
using BraroFen.Models;

namespace BraroFen.ViewModels.Pages;

internal sealed class SmartRecipeProgressCoordinator(IProgress<ProgressInfo> sink)
{
    private const double MaximumBeforeCompletion = 99d;
    private readonly IProgress<ProgressInfo> _sink = sink ?? throw new ArgumentNullException(nameof(sink));
    private readonly object _syncRoot = new();
    private double _lastPercent;

    public IProgress<ProgressInfo> CreateStage(int stageIndex, int stageCount)
    {
        if (stageCount < 1)
            throw new ArgumentOutOfRangeException(nameof(stageCount));
        if (stageIndex < 0 || stageIndex >= stageCount)
            throw new ArgumentOutOfRangeException(nameof(stageIndex));

        // Example: stageIndex 1 of 3 gives start 33 and end 66, so a stage report of 50% maps to
        // 49.5.
        var start = MaximumBeforeCompletion * stageIndex / stageCount;
        var end = MaximumBeforeCompletion * (stageIndex + 1d) / stageCount;
        return new StageProgress(this, start, end);
    }

    private void Report(ProgressInfo info, double start, double end)
    {
        ArgumentNullException.ThrowIfNull(info);
        var localPercent = double.IsFinite(info.PercentComplete)
            ? Math.Clamp(info.PercentComplete, 0d, 100d)
            : 0d;
        var mapped = start + ((end - start) * localPercent / 100d);

        lock (_syncRoot)
        {
            // Keeping the running maximum means a lagging or earlier stage never moves the value
            // backwards, and the cap keeps stage reports at or below 99.
            _lastPercent = Math.Max(_lastPercent, Math.Min(MaximumBeforeCompletion, mapped));
            _sink.Report(info with { PercentComplete = _lastPercent });
        }
    }

    private sealed class StageProgress(
        SmartRecipeProgressCoordinator owner,
        double start,
        double end) : IProgress<ProgressInfo>
    {
        public void Report(ProgressInfo value) => owner.Report(value, start, end);
    }
}
