/*
 * Immutable records that carry lists of doubles per page side, plus source width and height for
 * diagnostics.
 */
namespace BraroFen.Services;

internal sealed record DocumentPageSideEnvelope(
    IReadOnlyList<double> Left,
    IReadOnlyList<double> Right);

internal sealed record DocumentPageEnvelopeMapDiagnostics(
    int SourceWidth,
    int SourceHeight,
    IReadOnlyList<double> Top,
    IReadOnlyList<double> Bottom,
    IReadOnlyList<double> Left,
    IReadOnlyList<double> Right);
