/*
 * Describes one organize job: source file, page plan, output location, operation kind and
 * collision handling.
 */
namespace BraroFen.Models;

public sealed record PdfOrganizeRequest(
    string SourcePath,
    IReadOnlyList<OrganizePagePlanItem> Pages,
    string OutputFolder,
    string OutputFileName,
    PdfOrganizeOperationKind OperationKind,
    OutputCollisionBehavior CollisionBehavior = OutputCollisionBehavior.AutoRename);
