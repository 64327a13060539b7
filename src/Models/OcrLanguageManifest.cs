/*
 * Groups the offered language packs under one model set and pinned reference.
 */
namespace BraroFen.Models;

public sealed record OcrLanguageManifest(
    string ModelSet,
    string PinnedReference,
    IReadOnlyList<OcrLanguagePack> Languages);
