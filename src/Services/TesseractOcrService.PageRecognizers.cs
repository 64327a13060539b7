/*
 * Supplies the two page recognizers used by the page loop. The specific recognizer runs one engine
 * session for the requested language and handles a high-detail request the same way as a normal
 * one. The automatic recognizer keeps a session per candidate language plus state from earlier
 * pages. For each page it detects the script and checks whether the previous shortlist still fits;
 * if not, it measures one representative per language family in concurrent batches, picks the
 * winning families and passes the resolved codes to full recognition. Failures surface as
 * exceptions, which the page loop sorts into page failures or run failures.
 */
using BraroFen.Models;

namespace BraroFen.Services;

public sealed partial class TesseractOcrService : IOcrService
{
    /// <summary>Profile id stamped on recognitions of a vertical-text companion session.</summary>
    internal const string VerticalProfileId = "vertical-companion";

    /// <summary>Recognizes prepared pages one after another; holds the engine sessions of a run.</summary>
    private interface IPreparedPageRecognizer : IAsyncDisposable
    {
        /// <summary>
        /// Progress values are fractions of the page, from 0 to 1.
        /// </summary>
        Task<OcrRecognitionResult> RecognizeAsync(
            OcrPreparedPage preparedPage,
            IProgress<double>? progress,
            CancellationToken cancellationToken);

        /// <summary>
        /// The page loop calls this only for PDF pages whose first reading looks weak, with a page
        /// prepared at the higher resolution.
        /// </summary>
        Task<OcrRecognitionResult> RecognizeHigherDetailAsync(
            OcrPreparedPage preparedPage,
            IProgress<double>? progress,
            CancellationToken cancellationToken);
    }

    /// <summary>Recognizes every page with the one language the request names.</summary>
    private sealed class SpecificPreparedPageRecognizer : IPreparedPageRecognizer
    {
        /// <summary>
        /// Owned by the recognizer and disposed with it.
        /// </summary>
        private readonly IOcrEngineSession session;
        private readonly string languageCode;

        public SpecificPreparedPageRecognizer(IOcrEngineSession session, string languageCode)
        {
            this.session = session;
            this.languageCode = languageCode;
        }

        public async Task<OcrRecognitionResult> RecognizeAsync(
            OcrPreparedPage preparedPage,
            IProgress<double>? progress,
            CancellationToken cancellationToken)
        {
            // Only coarse progress is reported: 0.05 at the start and 1 when done.
            progress?.Report(0.05);
            var recognition = await RecognizeBestCandidateAsync(session, preparedPage, cancellationToken, null)
                .ConfigureAwait(false);
            progress?.Report(1d);
            // The chosen reading is stamped with the request's language code before it is
            // returned.
            return StampLanguageCode(recognition, languageCode);
        }

        /// <summary>
        /// The resolution is already fixed in the prepared page, so high detail needs no separate
        /// handling here.
        /// </summary>
        public Task<OcrRecognitionResult> RecognizeHigherDetailAsync(
            OcrPreparedPage preparedPage,
            IProgress<double>? progress,
            CancellationToken cancellationToken) =>
            RecognizeAsync(preparedPage, progress, cancellationToken);

        public ValueTask DisposeAsync() => session.DisposeAsync();
    }

    /// <summary>
    /// Chooses the page languages among the installed candidates: the script detection narrows
    /// the language families, one representative per family is measured, the winning families
    /// (and the closest Latin alternatives) are recognized in full and merged region by region.
    /// A confirmed shortlist is carried over to the next pages.
    /// </summary>
    private sealed partial class AutomaticPreparedPageRecognizer
    {
        /// <summary>
        /// Probes scoring within 0.05 of the best family stay in contention. With scores 0.82, 0.79
        /// and 0.76, the first two are kept (gap 0.03) and 0.76 is dropped (gap 0.06).
        /// </summary>
        private const double AutomaticFamilyMargin = 0.05;

        /// <summary>
        /// hnu, hnv and hnw hold the factory, directory and candidate codes passed to the
        /// constructor; hnw is grouped into families again on each page.
        /// </summary>
        private readonly IOcrEngineSessionFactory hnu;
        private readonly string hnv;
        private readonly IReadOnlyList<string> hnw;
        private readonly TesseractCliScriptDetector? scriptDetector;
        private readonly IOcrVerticalCompanionSessionFactory? verticalCompanionFactory;
        /// <summary>
        /// Sessions are opened per language code and reused across pages; keys compare
        /// case-insensitively.
        /// </summary>
        private readonly Dictionary<string, IOcrEngineSession> sessions = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, IOcrEngineSession> verticalCompanionSessions = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// State carried from one page to the next: the resolved codes, the script detection, the
        /// ambiguity flag and how many pages in a row reused the shortlist.
        /// </summary>
        private IReadOnlyList<string> lastResolvedLanguageCodes = [];
        private string? lastPrimaryLanguageCode;
        private OcrScriptDetection? lastScriptDetection;
        private bool lastResolutionWasAmbiguous;
        private int consecutiveShortlistReuses;

        public AutomaticPreparedPageRecognizer(
            IOcrEngineSessionFactory sessionFactory,
            string tessdataDirectory,
            IReadOnlyList<string> candidateLanguageCodes)
        {
            hnu = sessionFactory;
            hnv = tessdataDirectory;
            hnw = candidateLanguageCodes;
            // Script detection and vertical companions are available only when the factory has the
            // matching concrete type or interface; otherwise these fields stay null.
            scriptDetector = (sessionFactory as TesseractCliOcrEngineSessionFactory)?.ScriptDetector;
            verticalCompanionFactory = sessionFactory as IOcrVerticalCompanionSessionFactory;
        }

        public async Task<OcrRecognitionResult> RecognizeAsync(
            OcrPreparedPage preparedPage,
            IProgress<double>? progress,
            CancellationToken cancellationToken)
        {
            progress?.Report(0.02);
            // Preprocessing must yield at least one candidate, and the first one is the primary
            // image used for script detection.
            var primaryCandidate = preparedPage.Candidates.FirstOrDefault()
                ?? throw new InvalidOperationException(
                    "OCR preprocessing did not provide a recognition candidate.");
            var detection = await DetectScriptAsync(primaryCandidate.ImagePath, cancellationToken)
                .ConfigureAwait(false);
            progress?.Report(0.08);

            // The prior-page evidence can carry recognitions per language, which are reused below
            // instead of running those languages again.
            var prior = await MeasurePriorPageLanguageEvidenceAsync(
                    preparedPage,
                    primaryCandidate,
                    detection,
                    progress,
                    cancellationToken)
                .ConfigureAwait(false);
            // When the previous page's shortlist is confirmed, family probing is skipped: the same
            // codes are recognized in full, the reuse counter grows, and progress resumes from 0.2
            // instead of 0.42.
            if (prior is { ConfirmsShortlist: true })
            {
                consecutiveShortlistReuses++;
                lastScriptDetection = detection;
                return await RecognizeResolvedLanguagesAsync(
                        preparedPage,
                        lastResolvedLanguageCodes,
                        detection,
                        false,
                        prior.Recognitions,
                        progress,
                        0.2,
                        updateCarryoverPrimary: true,
                        cancellationToken)
                    .ConfigureAwait(false);
            }

            // A fresh resolution resets the reuse streak.
            consecutiveShortlistReuses = 0;
            // Copied into a new case-insensitive dictionary, so results added here leave the
            // evidence object unchanged.
            var primaryRecognitions = new Dictionary<string, OcrRecognitionResult>(
                prior?.Recognitions ?? new Dictionary<string, OcrRecognitionResult>(),
                StringComparer.OrdinalIgnoreCase);
            // Candidate codes are grouped by language family, and the selection is made with the
            // detected script.
            var selection = SelectAutomaticFamilies(
                hnw.GroupBy(GetLanguageFamily, StringComparer.Ordinal).ToArray(),
                detection!);
            var probeCandidate = SelectAutomaticLanguageProbeCandidate(preparedPage, primaryCandidate, detection);
            var probes = new List<AutomaticLanguageProbe>(selection.Families.Count);
            // Families are probed in batches of MaxAutomaticLanguageWorkers that run concurrently;
            // the next batch starts only after Task.WhenAll completes the current one.
            for (var batchStart = 0; batchStart < selection.Families.Count; batchStart += MaxAutomaticLanguageWorkers)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var work = new List<Task<AutomaticLanguageProbe?>>();
                foreach (var family in selection.Families.Skip(batchStart).Take(MaxAutomaticLanguageWorkers))
                {
                    var representative = SelectRepresentative(family.Key, family);
                    // An earlier reading is reused only when the probe image is the primary
                    // candidate, since stored readings were made on the primary image.
                    var measured = ReferenceEquals(probeCandidate, primaryCandidate)
                        ? primaryRecognitions.GetValueOrDefault(representative)
                        : null;
                    IOcrEngineSession? session = null;
                    try
                    {
                        // A session is opened only when no reading can be reused.
                        session = measured is null
                            ? await GetSessionAsync(representative, cancellationToken).ConfigureAwait(false)
                            : null;
                    }
                    catch (Exception exception) when (exception is not OperationCanceledException
                                                      && IsRecoverablePageFailure(exception))
                    {
                        // A family whose engine cannot be opened is left out of the measurement.
                        continue;
                    }

                    work.Add(MeasureFamilyRepresentativeAsync(
                        family.Key,
                        representative,
                        preparedPage,
                        probeCandidate,
                        session,
                        measured,
                        cancellationToken));
                }

                // Families whose measurement returned null are dropped from the probe list.
                probes.AddRange((await Task.WhenAll(work).ConfigureAwait(false)).OfType<AutomaticLanguageProbe>());
                // Probing covers 0.10 to 0.28 of the page. After a batch ending with 3 of 5
                // families measured, it reports 0.10 + 0.18 × 3 / 5 = 0.208. Max keeps the divisor
                // at least 1 when no family was selected.
                progress?.Report(0.10 + 0.18 * Math.Min(selection.Families.Count, batchStart + MaxAutomaticLanguageWorkers)
                    / Math.Max(1d, selection.Families.Count));
            }

            if (probes.Count == 0)
            {
                // InvalidDataException is a recoverable page failure, so this page is reported as
                // failed while the run continues.
                throw new InvalidDataException("No OCR language candidate could be measured on the page.");
            }

            var ranked = probes.OrderByDescending(probe => probe.Score).ToArray();
            // Probe readings on the primary image are stored per representative code, so full
            // recognition can reuse them.
            if (ReferenceEquals(probeCandidate, primaryCandidate))
            {
                foreach (var probe in ranked)
                {
                    primaryRecognitions[probe.RepresentativeCode] = probe.Recognition;
                }
            }

            var best = ranked[0];
            // A decisive best probe settles the choice with its family alone. Otherwise every
            // family within AutomaticFamilyMargin of the best is kept, and the page counts as
            // ambiguous only when the runner-up falls within that margin.
            var decisive = IsDecisiveAutomaticProbe(best, selection.Families.First(family => family.Key == best.Family));
            var ambiguous = !decisive
                            && ranked.Length > 1
                            && best.Score - ranked[1].Score < AutomaticFamilyMargin;
            var selectedProbes = decisive
                ? [best]
                : ranked.Where(probe => best.Score - probe.Score < AutomaticFamilyMargin).ToArray();

            var codes = new List<string>();
            foreach (var probe in selectedProbes)
            {
                codes.Add(probe.RepresentativeCode);
                // A Latin family also brings in the closest alternatives to its winning
                // representative, measured on the same probe image.
                if (probe.Family == "Latin")
                {
                    codes.AddRange(await SelectLatinAlternativesAsync(
                            selection.Families.First(family => family.Key == probe.Family).ToArray(),
                            probe,
                            probeCandidate,
                            progress,
                            cancellationToken)
                        .ConfigureAwait(false));
                }
            }

            // Duplicate codes are dropped case-insensitively before the list is stored for the
            // next page.
            lastResolvedLanguageCodes = codes.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            lastResolutionWasAmbiguous = ambiguous;
            lastScriptDetection = detection;
            return await RecognizeResolvedLanguagesAsync(
                    preparedPage,
                    lastResolvedLanguageCodes,
                    detection,
                    ambiguous,
                    primaryRecognitions,
                    progress,
                    0.42,
                    updateCarryoverPrimary: true,
                    cancellationToken)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Builds the probe for one family. An existing reading is scored as is; otherwise the
        /// session reads the probe image, and its result is mapped back to source-page coordinates
        /// and stamped with the representative code. Null means neither was available or the engine
        /// failed recoverably.
        /// </summary>
        private static async Task<AutomaticLanguageProbe?> MeasureFamilyRepresentativeAsync(
            string family,
            string representative,
            OcrPreparedPage preparedPage,
            OcrPreparedCandidate probeCandidate,
            IOcrEngineSession? session,
            OcrRecognitionResult? measured,
            CancellationToken cancellationToken)
        {
            try
            {
                var recognition = measured;
                if (recognition is null && session is not null)
                {
                    var raw = await session.RecognizeAsync(
                            probeCandidate.ImagePath,
                            probeCandidate.Options,
                            cancellationToken)
                        .ConfigureAwait(false);
                    recognition = StampLanguageCode(
                        OcrImagePreprocessor.MapRecognitionToSource(raw, probeCandidate, preparedPage),
                        representative);
                }

                return recognition is null ? null : new AutomaticLanguageProbe(
                    family,
                    representative,
                    recognition,
                    AutomaticProbeScore(recognition, family));
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception exception) when (IsRecoverablePageFailure(exception))
            {
                // A family whose engine cannot run is left out of the measurement.
                return null;
            }
        }
    }
}
