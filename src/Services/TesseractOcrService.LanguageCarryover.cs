/*
 * Carries language decisions from one page to the next and uses them to build a page's final
 * recognition. MeasurePriorPageLanguageEvidenceAsync checks the shared last-page fields (resolved
 * codes, primary code, script detection, ambiguity flag, reuse counter), runs only the primary
 * candidate for the carried codes, and asks CurrentPageConfirmsPriorLanguage whether the text
 * still fits. RecognizeHigherDetailAsync reruns script detection and can widen the prior shortlist
 * with newly visible families. Both paths end in RecognizeResolvedLanguagesAsync, which recognizes
 * every selected code in batches, merges the results into one backbone and, only when asked,
 * writes the carried primary code back.
 */
using System.Collections.Concurrent;
using Microsoft.Win32;
using BraroFen.Models;

namespace BraroFen.Services;

public sealed partial class TesseractOcrService : IOcrService
{
    private sealed partial class AutomaticPreparedPageRecognizer : IPreparedPageRecognizer, IAsyncDisposable
    {
        /// <summary>
        /// Returns null when reuse is not justified; otherwise returns per-code recognitions of the
        /// primary candidate and whether they confirm the prior page's primary language.
        /// </summary>
        private async Task<PriorPageLanguageEvidence?> MeasurePriorPageLanguageEvidenceAsync(
            OcrPreparedPage preparedPage,
            OcrPreparedCandidate primaryCandidate,
            OcrScriptDetection? currentDetection,
            IProgress<double>? progress,
            CancellationToken cancellationToken)
        {
            // Every condition must hold to continue: the prior page was not ambiguous, fewer than
            // 5 consecutive reuses, the prior primary code is real and present in the shortlist,
            // and both detections are reliable with script confidence of at least 0.9 and the same
            // script. A confidence of exactly 0.9 passes.
            if (lastResolutionWasAmbiguous
                || consecutiveShortlistReuses >= 5
                || lastResolvedLanguageCodes.Count == 0
                || !IsRealLanguageCode(lastPrimaryLanguageCode)
                || !lastResolvedLanguageCodes.Contains(
                    lastPrimaryLanguageCode,
                    StringComparer.OrdinalIgnoreCase)
                || lastScriptDetection?.IsReliable != true
                || currentDetection?.IsReliable != true
                || lastScriptDetection.ScriptConfidence < 0.9
                || currentDetection.ScriptConfidence < 0.9
                || !currentDetection.Script.Equals(lastScriptDetection.Script, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            var dominantLanguageCode = lastPrimaryLanguageCode;
            var expectedFamily = GetLanguageFamily(dominantLanguageCode);
            // The detected script must also be the one expected for the primary code's family, so
            // a Latin primary on a page detected as another script stops here.
            if (!currentDetection.Script.Equals(ExpectedScript(expectedFamily), StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            // For Latin the family representative is chosen from the Latin codes of hnw; for other
            // families the empty string is never used, since that branch builds codes from the
            // dominant code alone.
            var latinRepresentative = expectedFamily.Equals("Latin", StringComparison.Ordinal)
                ? SelectRepresentative("Latin", hnw.Where(code =>
                    GetLanguageFamily(code).Equals("Latin", StringComparison.Ordinal)))
                : string.Empty;
            // Three shapes: a non-Latin primary is checked alone; a Latin primary that is the
            // representative is paired with the first other Latin code of the prior shortlist, if
            // real; any other Latin primary is paired with the representative.
            string[] codes;
            if (!expectedFamily.Equals("Latin", StringComparison.Ordinal))
                codes = [dominantLanguageCode];
            else if (latinRepresentative.Equals(dominantLanguageCode, StringComparison.OrdinalIgnoreCase))
            {
                var cohabitingLatinCode = lastResolvedLanguageCodes.FirstOrDefault(code =>
                    GetLanguageFamily(code).Equals("Latin", StringComparison.Ordinal)
                    && !code.Equals(latinRepresentative, StringComparison.OrdinalIgnoreCase));
                codes = !string.IsNullOrWhiteSpace(cohabitingLatinCode)
                    && IsRealLanguageCode(cohabitingLatinCode)
                    ? [latinRepresentative, cohabitingLatinCode]
                    : [latinRepresentative];
            }
            else
            {
                codes = [latinRepresentative, dominantLanguageCode];
            }

            // Only codes from the prior shortlist survive, so a representative absent from it is
            // dropped and the array can end up empty; then no recognition runs and confirmation
            // fails on the empty dictionary.
            codes = [.. codes.Where(IsRealLanguageCode).Distinct(StringComparer.OrdinalIgnoreCase)
                .Where(code => lastResolvedLanguageCodes.Contains(
                    code,
                    StringComparer.OrdinalIgnoreCase))];

            var recognitionWork = new List<Task<(string LanguageCode, OcrRecognitionResult Recognition)>>(
                codes.Length);
            foreach (var languageCode in codes)
            {
                // Sessions are awaited one at a time, but each recognition task is started without
                // awaiting, so recognitions for all codes run concurrently until Task.WhenAll.
                var session = await GetSessionAsync(languageCode, cancellationToken).ConfigureAwait(false);
                recognitionWork.Add(MeasureCurrentPagePrimaryAsync(
                    session,
                    languageCode,
                    preparedPage,
                    primaryCandidate,
                    cancellationToken));
            }

            // Keys are unique because the codes were made distinct case-insensitively above, so
            // ToDictionary with the same comparer does not meet duplicate keys.
            var recognitions = (await Task.WhenAll(recognitionWork).ConfigureAwait(false))
                .ToDictionary(
                    result => result.LanguageCode,
                    result => result.Recognition,
                    StringComparer.OrdinalIgnoreCase);
            progress?.Report(0.18);
            var currentPageConfirmsPriorLanguage = CurrentPageConfirmsPriorLanguage(
                dominantLanguageCode,
                expectedFamily,
                currentDetection,
                recognitions);
            return new PriorPageLanguageEvidence(recognitions, currentPageConfirmsPriorLanguage);
        }

        /// <summary>
        /// Recognizes only the primary candidate, maps its coordinates back to the source page and
        /// stamps the language code; the tuple lets the caller key results by code.
        /// </summary>
        private static async Task<(
            string LanguageCode,
            OcrRecognitionResult Recognition)> MeasureCurrentPagePrimaryAsync(
            IOcrEngineSession session,
            string languageCode,
            OcrPreparedPage preparedPage,
            OcrPreparedCandidate primaryCandidate,
            CancellationToken cancellationToken)
        {
            var raw = await session.RecognizeAsync(
                    primaryCandidate.ImagePath,
                    primaryCandidate.Options,
                    cancellationToken)
                .ConfigureAwait(false);
            return (
                languageCode,
                StampLanguageCode(
                    OcrImagePreprocessor.MapRecognitionToSource(raw, primaryCandidate, preparedPage),
                    languageCode));
        }

        /// <summary>
        /// Every recognition must pass the quality gate; non-Latin pages then need script affinity,
        /// and Latin pages need the prior code to be the clear winner of the Latin profile ranking.
        /// </summary>
        private bool CurrentPageConfirmsPriorLanguage(
            string languageCode,
            string expectedFamily,
            OcrScriptDetection currentDetection,
            IReadOnlyDictionary<string, OcrRecognitionResult> recognitions)
        {
            // An empty dictionary is treated as no confirmation, not as vacuously confirmed.
            if (recognitions.Count == 0
                || !currentDetection.Script.Equals(ExpectedScript(expectedFamily), StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            foreach (var recognition in recognitions.Values)
            {
                var wordConfidence10 = GetWordConfidencePercentile(recognition, 0.1);
                // Thresholds match HasRobustCrossPageLanguageEvidence: script as expected, mean
                // confidence at least 0.84, at least 24 letters or digits, geometry at least 0.78,
                // and a 10th-percentile word confidence outside 0 to 0.62. A negative percentile
                // passes the last test.
                if (!recognition.DetectedScript.Equals(
                        ExpectedScript(expectedFamily),
                        StringComparison.OrdinalIgnoreCase)
                    || recognition.MeanConfidence < 0.84
                    || recognition.Text.Count(char.IsLetterOrDigit) < 24
                    || MeasureGeometryConsistency(recognition) < 0.78
                    || wordConfidence10 is >= 0 and < 0.62)
                {
                    return false;
                }
            }

            // Non-Latin families confirm when each recognized text reaches a line script affinity
            // of at least 0.9 for the prior code.
            if (!expectedFamily.Equals("Latin", StringComparison.Ordinal))
            {
                return recognitions.Values.All(recognition =>
                    MeasureLineScriptAffinity(recognition.Text, languageCode) >= 0.9);
            }

            foreach (var recognition in recognitions.Values)
            {
                // Index counts positions after the Latin filter, so ties in score keep the order
                // of the Latin codes in hnw.
                var ranked = hnw
                    .Where(code => GetLanguageFamily(code).Equals("Latin", StringComparison.Ordinal))
                    .Select((code, index) => new
                    {
                        Code = code,
                        Index = index,
                        Score = LatinLanguageProfileScore(recognition.Text, code)
                    })
                    .OrderByDescending(candidate => candidate.Score)
                    .ThenBy(candidate => candidate.Index)
                    .ToArray();
                // The prior code must rank first with a score of at least 0.12 and lead the
                // runner-up by 0.045 or more; for example 0.20 against 0.17 leaves a 0.03 gap and
                // fails.
                if (ranked.Length == 0
                    || ranked[0].Score < 0.12
                    || !ranked[0].Code.Equals(languageCode, StringComparison.OrdinalIgnoreCase)
                    || ranked.Length > 1
                    && ranked[0].Score - ranked[1].Score < 0.045)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Reruns a page using the prior shortlist, adding families that a fresh, reliable script
        /// detection reveals; with no prior shortlist it falls back to full RecognizeAsync.
        /// </summary>
        public async Task<OcrRecognitionResult> RecognizeHigherDetailAsync(
            OcrPreparedPage preparedPage,
            IProgress<double>? progress,
            CancellationToken cancellationToken)
        {
            if (lastResolvedLanguageCodes.Count == 0)
            {
                return await RecognizeAsync(preparedPage, progress, cancellationToken)
                    .ConfigureAwait(false);
            }

            progress?.Report(0.03);
            // Candidates are expected in order with the primary one first; an empty list throws
            // rather than recognizing nothing.
            var primaryCandidate = preparedPage.Candidates.FirstOrDefault()
                ?? throw new InvalidOperationException(
                    "OCR preprocessing did not provide a recognition candidate.");
            var highDetailDetection = await DetectScriptAsync(primaryCandidate.ImagePath, cancellationToken)
                .ConfigureAwait(false);
            progress?.Report(0.10);

            var expandedCodes = lastResolvedLanguageCodes.ToList();
            var highDetailPrimaryRecognitions = new Dictionary<string, OcrRecognitionResult>(
                StringComparer.OrdinalIgnoreCase);
            // An unreliable detection adds nothing, and the page is recognized with the prior
            // shortlist alone.
            if (highDetailDetection?.IsReliable == true)
            {
                var selection = SelectAutomaticFamilies(
                    hnw.GroupBy(GetLanguageFamily, StringComparer.Ordinal).ToArray(),
                    highDetailDetection);
                if (selection.IsGuided)
                {
                    // Han and Japanese are treated as one visible group, so detecting either may
                    // add both families; any other script adds only its own family.
                    var newlyVisibleFamilyNames = highDetailDetection.Script
                        .Equals("Han", StringComparison.OrdinalIgnoreCase)
                        ? new HashSet<string>(["Han", "Japanese"], StringComparer.OrdinalIgnoreCase)
                        : highDetailDetection.Script.Equals("Japanese", StringComparison.OrdinalIgnoreCase)
                            ? new HashSet<string>(["Japanese", "Han"], StringComparer.OrdinalIgnoreCase)
                            : new HashSet<string>([highDetailDetection.Script], StringComparer.OrdinalIgnoreCase);
                    // A family already covered by the prior shortlist is not searched again, and
                    // each searched family is added so it is counted once.
                    var coveredFamilies = expandedCodes.Select(GetLanguageFamily).ToHashSet(
                        StringComparer.OrdinalIgnoreCase);
                    var familiesToSearch = selection.Families
                        .Where(family => newlyVisibleFamilyNames.Contains(family.Key)
                            && !coveredFamilies.Contains(family.Key))
                        .ToArray();
                    foreach (var family in familiesToSearch)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        var familyCodes = family.ToArray();
                        var representative = SelectRepresentative(family.Key, familyCodes);
                        // Every searched family contributes its representative; only Latin also
                        // gets a primary recognition and a search for further Latin alternatives.
                        expandedCodes.Add(representative);
                        if (family.Key == "Latin")
                        {
                            var primarySession = await GetSessionAsync(
                                    representative,
                                    cancellationToken)
                                .ConfigureAwait(false);
                            var primaryRaw = await primarySession.RecognizeAsync(
                                    primaryCandidate.ImagePath,
                                    primaryCandidate.Options,
                                    cancellationToken)
                                .ConfigureAwait(false);
                            var primaryRecognition = StampLanguageCode(
                                OcrImagePreprocessor.MapRecognitionToSource(primaryRaw, primaryCandidate, preparedPage),
                                representative);
                            // The measured Latin primary recognition is kept by code and handed
                            // on, so the later pass receives it for this representative.
                            highDetailPrimaryRecognitions[representative] = primaryRecognition;
                            var selectedAlternatives = await SelectLatinAlternativesAsync(
                                    familyCodes,
                                    new AutomaticLanguageProbe(
                                        family.Key,
                                        representative,
                                        primaryRecognition,
                                        AutomaticProbeScore(primaryRecognition, family.Key)),
                                    SelectAutomaticLanguageProbeCandidate(
                                        preparedPage,
                                        primaryCandidate,
                                        highDetailDetection),
                                    progress,
                                    cancellationToken)
                                .ConfigureAwait(false);
                            expandedCodes.AddRange(selectedAlternatives);
                        }
                        coveredFamilies.Add(family.Key);
                    }
                }
            }

            // Codes from the prior shortlist come first and keep their order; later duplicates of
            // the same code in any case are removed.
            expandedCodes = expandedCodes.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // True when the expansion added any code; progress then starts at 0.42 instead of
            // 0.12, since the detection and Latin probing above have already used part of the
            // range.
            var onlyUnmeasuredLanguagesAdded = expandedCodes.Count > lastResolvedLanguageCodes.Count;
            // A reliable fresh detection replaces the prior one for vertical companions, while the
            // prior ambiguity flag is kept and the carried primary code is left unchanged.
            return await RecognizeResolvedLanguagesAsync(
                    preparedPage,
                    expandedCodes,
                    highDetailDetection?.IsReliable == true
                        ? highDetailDetection
                        : lastScriptDetection,
                    lastResolutionWasAmbiguous,
                    highDetailPrimaryRecognitions,
                    progress,
                    onlyUnmeasuredLanguagesAdded ? 0.42 : 0.12,
                    updateCarryoverPrimary: false,
                    cancellationToken)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Recognizes each selected code, adds vertical companions, picks a layout backbone, merges
        /// other languages into it and post-processes it; progress goes from progressStart to 0.82,
        /// then to 0.92, then 1.
        /// </summary>
        private async Task<OcrRecognitionResult> RecognizeResolvedLanguagesAsync(
            OcrPreparedPage preparedPage,
            IReadOnlyList<string> selectedCodes,
            OcrScriptDetection? osdDetection,
            bool ambiguousLanguage,
            IReadOnlyDictionary<string, OcrRecognitionResult>? primaryRecognitions,
            IProgress<double>? progress,
            double progressStart,
            bool updateCarryoverPrimary,
            CancellationToken cancellationToken)
        {
            var fullRecognitions = new List<OcrRecognitionResult>(selectedCodes.Count);
            // At most three recognitions run at once; each batch finishes before the next one
            // starts.
            const int maximumConcurrentAutomaticRecognitions = 3;
            for (var batchStart = 0;
                 batchStart < selectedCodes.Count;
                 batchStart += maximumConcurrentAutomaticRecognitions)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var batch = selectedCodes.Skip(batchStart)
                    .Take(maximumConcurrentAutomaticRecognitions)
                    .ToArray();
                var work = new List<Task<OcrRecognitionResult>>(batch.Length);
                foreach (var code in batch)
                {
                    // A primary recognition measured earlier for this code is passed along; codes
                    // without one get null.
                    var measuredPrimaryRecognition =
                        primaryRecognitions?.TryGetValue(code, out var measuredRecognition) == true
                            ? measuredRecognition
                            : null;
                    var session = await GetSessionAsync(code, cancellationToken)
                        .ConfigureAwait(false);
                    work.Add(RecognizeResolvedLanguageAsync(
                        session,
                        code,
                        preparedPage,
                        measuredPrimaryRecognition,
                        cancellationToken));
                }
                // Task.WhenAll returns results in task order, so full recognitions stay in
                // selectedCodes order.
                fullRecognitions.AddRange(await Task.WhenAll(work).ConfigureAwait(false));
                var completed = Math.Min(selectedCodes.Count, batchStart + batch.Length);
                // With progressStart 0.12 and five codes, the first batch of three reports 0.12 +
                // 0.70 × 3 / 5 = 0.54 and the second reports 0.82.
                progress?.Report(progressStart + (0.82d - progressStart)
                    * completed / Math.Max(1, selectedCodes.Count));
            }

            // Vertical companions are tried one code at a time after all horizontal recognitions,
            // and only non-null results join the pool.
            for (var codeIndex = 0; codeIndex < selectedCodes.Count; codeIndex++)
            {
                var languageCode = selectedCodes[codeIndex];
                var vertical = await TryRecognizeVerticalCompanionAsync(
                        languageCode,
                        preparedPage,
                        osdDetection,
                        cancellationToken)
                    .ConfigureAwait(false);
                if (vertical is not null)
                {
                    fullRecognitions.Add(vertical);
                }

                var completedCodes = codeIndex + 1;
                // Moves progress from 0.82 to 0.92 over the codes; for example, two of four codes
                // done gives 0.87.
                progress?.Report(0.82d
                    + 0.10d
                    * completedCodes
                    / Math.Max(1, selectedCodes.Count));
            }

            var best = SelectAutomaticLayoutBackbone(fullRecognitions);
            // The carried code is chosen from the backbone before any merging, so merged regions
            // from other languages do not affect it.
            var carryoverPrimaryLanguageCode = SelectCarryoverPrimaryLanguageCode(
                best,
                fullRecognitions);
            // Candidates sharing the backbone's owner and vertical-profile results are skipped;
            // the rest merge into the backbone from highest to lowest score.
            foreach (var alternative in fullRecognitions.Where(candidate =>
                         !HasSameRecognitionOwner(candidate, best)
                         && candidate.ProfileId?.Equals(VerticalProfileId, StringComparison.Ordinal) != true)
                     .OrderByDescending(AutomaticRecognitionScore)
                     .ToArray())
            {
                best = MergeAutomaticLanguageRegions(
                    best,
                    alternative,
                    "ocr-auto-language-region");
            }

            // Competing rows are removed before the numeric and word-edge rescues, and layout is
            // finalized last on the merged result.
            best = RemoveCompetingAutomaticRows(best, fullRecognitions);
            best = RescueMeasuredNumericTokens(best, fullRecognitions);
            best = RescueMeasuredWordEdgeTruncations(best, fullRecognitions);
            best = FinalizeAcceptedRecognitionLayout(best);
            // Only callers that pass true change the carried primary code, and a null choice
            // clears it.
            if (updateCarryoverPrimary)
            {
                lastPrimaryLanguageCode = carryoverPrimaryLanguageCode;
            }
            progress?.Report(1d);
            return AddAutomaticWarningIfNeeded(best, ambiguousLanguage);
        }

        /// <summary>
        /// Gives the backbone's first real language code as the next page's carried primary only
        /// when evidence is strong and no other language of the same family comes close.
        /// </summary>
        private static string? SelectCarryoverPrimaryLanguageCode(
            OcrRecognitionResult selected,
            IReadOnlyList<OcrRecognitionResult> measuredRecognitions)
        {
            var languageCode = selected.DetectedLanguageCodes.FirstOrDefault(IsRealLanguageCode);
            if (!IsRealLanguageCode(languageCode)
                || !HasRobustCrossPageLanguageEvidence(selected, GetLanguageFamily(languageCode)))
            {
                return null;
            }

            var selectedScore = AutomaticRecognitionScore(selected);
            var selectedFamily = GetLanguageFamily(languageCode);
            // Any measured recognition listing another real code of the same family competes; with
            // none, negative infinity makes the margin infinite and the code is accepted.
            var bestOtherFamilyScore = measuredRecognitions
                .Where(candidate => candidate.DetectedLanguageCodes.Any(code =>
                    IsRealLanguageCode(code)
                    && !code.Equals(languageCode, StringComparison.OrdinalIgnoreCase)
                    && GetLanguageFamily(code).Equals(selectedFamily, StringComparison.Ordinal)))
                .Select(AutomaticRecognitionScore)
                .DefaultIfEmpty(double.NegativeInfinity)
                .Max();
            // A margin of at least 0.035 is required; a score of 0.80 against 0.77 differs by 0.03
            // and yields null.
            return selectedScore - bestOtherFamilyScore >= 0.035
                ? languageCode
                : null;
        }

        private static bool HasRobustCrossPageLanguageEvidence(
            OcrRecognitionResult recognition,
            string expectedFamily)
        {
            if (!recognition.DetectedScript.Equals(
                    ExpectedScript(expectedFamily),
                    StringComparison.OrdinalIgnoreCase)
                || recognition.MeanConfidence < 0.84
                || recognition.Text.Count(char.IsLetterOrDigit) < 24
                || MeasureGeometryConsistency(recognition) < 0.78)
            {
                return false;
            }

            // Checked last: a negative percentile is accepted, and otherwise the 10th-percentile
            // word confidence must be at least 0.62.
            var wordConfidence10 = GetWordConfidencePercentile(recognition, 0.1);
            return wordConfidence10 < 0
                || wordConfidence10 >= 0.62;
        }

        /// <summary>
        /// Stamps the language code onto whichever candidate recognition
        /// RecognizeBestCandidateAsync returns, so merging can still tell the languages apart.
        /// </summary>
        private static async Task<OcrRecognitionResult> RecognizeResolvedLanguageAsync(
            IOcrEngineSession session,
            string languageCode,
            OcrPreparedPage preparedPage,
            OcrRecognitionResult? measuredPrimaryRecognition,
            CancellationToken cancellationToken)
        {
            var recognition = await RecognizeBestCandidateAsync(
                    session,
                    preparedPage,
                    cancellationToken,
                    measuredPrimaryRecognition)
                .ConfigureAwait(false);
            return StampLanguageCode(recognition, languageCode);
        }

        /// <summary>
        /// Two results share an owner when they are the same object, or have the same profile,
        /// rotation and language code sequence.
        /// </summary>
        private static bool HasSameRecognitionOwner(
            OcrRecognitionResult candidate,
            OcrRecognitionResult selected)
        {
            if (ReferenceEquals(candidate, selected))
            {
                return true;
            }

            // SequenceEqual compares codes in order, so the same codes listed in a different order
            // count as different owners.
            return candidate.ProfileId.Equals(selected.ProfileId, StringComparison.Ordinal)
                   && candidate.AppliedRotationDegrees == selected.AppliedRotationDegrees
                   && candidate.DetectedLanguageCodes.SequenceEqual(
                       selected.DetectedLanguageCodes,
                       StringComparer.OrdinalIgnoreCase);
        }
    }
}
