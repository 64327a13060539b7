/*
 * Builds OutputPlan values for three cases: a copy of one source, a merged output tied to a
 * timestamp, and a requested file name given the original paths.
 */
using BraroFen.Models;

namespace BraroFen.Services;

public interface IOutputPlanningService
{
    /// <summary>
    /// The output folder may be null here; every method defaults collisions to AutoRename.
    /// </summary>
    OutputPlan CreateSafeCopyPlan(
        string sourcePath,
        string? outputFolder = null,
        OutputCollisionBehavior collisionBehavior = OutputCollisionBehavior.AutoRename);

    OutputPlan CreateMergedPlan(
        string outputFolder,
        DateTimeOffset timestamp,
        OutputCollisionBehavior collisionBehavior = OutputCollisionBehavior.AutoRename);

    OutputPlan CreatePlan(
        string outputFolder,
        string requestedFileName,
        IEnumerable<string> originalPaths,
        OutputCollisionBehavior collisionBehavior = OutputCollisionBehavior.AutoRename);
}
