/*
 * Groups the chosen output folder, file name, collision behavior and resulting path.
 */
namespace BraroFen.Models;

public sealed record OutputPlan(
    string OutputFolder,
    string OutputFileName,
    OutputCollisionBehavior CollisionBehavior,
    string FinalPath);
