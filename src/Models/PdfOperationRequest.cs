/*
 * Bundles an operation kind with its files, output plan and optional page range.
 */
using System.Collections.Generic;

namespace BraroFen.Models;

public sealed record PdfOperationRequest(
    PdfOperationKind OperationKind,
    IReadOnlyList<PdfFileItem> Files,
    OutputPlan OutputPlan,
    PageRangeSpec? PageRange = null);
