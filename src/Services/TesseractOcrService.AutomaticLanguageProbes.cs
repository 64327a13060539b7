/*
 * Picks which Latin-family languages to try on a page by measuring candidate languages on a probe
 * raster, and manages the recognizer's cached engine sessions. SelectLatinAlternativesAsync ranks
 * a family's codes by profile score against the representative probe's text and, unless one
 * profile clearly wins, builds a probe candidate with CreateAutomaticLanguageProbeCandidate. That
 * candidate is a downscaled temporary PNG when reduced, or otherwise the primary image. The method
 * recognizes it with each code in concurrent batches through MeasureLatinLanguageProbeAsync and
 * keeps the two best-scoring codes. GetSessionAsync caches one session per language code, vertical
 * companion sessions live in a separate cache, and DisposeAsync empties both. Recoverable failures
 * in script detection, probing or companion recognition turn into null results instead of failing
 * the page, while cancellation is rethrown.
 */
using System.IO;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using OpenCvSharp;
using BraroFen.Models;

namespace BraroFen.Services;

/// <summary>
/// Adapts the maintained Tesseract OCR engine to the shared OCR service contract.
/// </summary>
public sealed partial class TesseractOcrService : IOcrService
{
    private sealed partial record AutomaticLanguageProbe
    {
        /// <summary>
        /// Stores the language family, the code chosen to represent it, the recognition obtained
        /// with that code and that recognition's score.
        /// </summary>
        public AutomaticLanguageProbe(
            string Family,
            string RepresentativeCode,
            OcrRecognitionResult Recognition,
            double Score)
        {
            this.Family = Family;
            this.RepresentativeCode = RepresentativeCode;
            this.Recognition = Recognition;
            this.Score = Score;
        }

        public string Family { get; init; }

        public string RepresentativeCode { get; init; }
    }

    /// <summary>
    /// Value record grouping a line index and token span, the affected global word indices and line
    /// tokens, an alternative recognized word and a source ambiguity confidence; it has no
    /// behaviour of its own.
    /// </summary>
    private sealed record NumericTokenRescue(
        int LineIndex,
        int StartTokenIndex,
        int TokenCount,
        int[] GlobalWordIndices,
        string[] LineTokens,
        OcrRecognizedWord Alternative,
        double SourceAmbiguityConfidence);

    /// <summary>
    /// Value record pairing a source word index and line token position with the line tokens, an
    /// alternative recognized word, an anchor count and a line affinity; it has no behaviour of its
    /// own.
    /// </summary>
    private sealed record MeasuredWordEdgeRescue(
        int SourceGlobalWordIndex,
        int LineTokenIndex,
        string[] LineTokens,
        OcrRecognizedWord Alternative,
        int AnchorCount,
        double LineAffinity);

    private sealed partial class AutomaticPreparedPageRecognizer : IPreparedPageRecognizer
    {
        /// <summary>
        /// Disposes every cached language session and then every vertical companion session, one at
        /// a time, and clears both caches. After that, GetSessionAsync and
        /// TryRecognizeVerticalCompanionAsync open new sessions instead of returning disposed ones.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            foreach (IOcrEngineSession session in sessions.Values)
            {
                await session.DisposeAsync().ConfigureAwait(false);
            }

            foreach (IOcrEngineSession session in verticalCompanionSessions.Values)
            {
                await session.DisposeAsync().ConfigureAwait(false);
            }

            sessions.Clear();
            verticalCompanionSessions.Clear();
        }

        /// <summary>
        /// Returns up to two codes from familyCodes, never the representative code, to try
        /// alongside the representative language. Depending on how clear the evidence is, the
        /// choice comes either from text profile scores alone or from actual recognitions of a
        /// probe raster.
        /// </summary>
        private async Task<IReadOnlyList<string>> SelectLatinAlternativesAsync(
            IReadOnlyList<string> familyCodes,
            AutomaticLanguageProbe representativeProbe,
            OcrPreparedCandidate primaryCandidate,
            IProgress<double>? progress,
            CancellationToken cancellationToken)
        {
            // Each remaining code is ranked by LatinLanguageProfileScore of the representative
            // probe's text, highest first, with ties broken by catalog position so the order is
            // deterministic.
            var rankedProfiles = familyCodes
                .Select((code, index) => (
                    Code: code,
                    CatalogIndex: index,
                    ImmutableScore: LatinLanguageProfileScore(representativeProbe.Recognition.Text, code)))
                .Where(candidate => !candidate.Code.Equals(
                    representativeProbe.RepresentativeCode,
                    StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(candidate => candidate.ImmutableScore)
                .ThenBy(candidate => candidate.CatalogIndex)
                .ToArray();
            // With two or fewer alternatives there is nothing to choose, so all of them are
            // returned in ranked order, which may be an empty array.
            if (rankedProfiles.Length <= 2)
            {
                return rankedProfiles.Select(candidate => candidate.Code).ToArray();
            }

            var bestProfileScore = rankedProfiles[0].ImmutableScore;
            var thirdProfileScore = rankedProfiles[2].ImmutableScore;
            // Evidence is set only when the representative run used eng and its text still
            // contains at least three letters above code point 127, such as accented letters.
            bool latinTextEvidence = representativeProbe.RepresentativeCode.Equals(
                                         "eng",
                                         StringComparison.OrdinalIgnoreCase)
                                     && representativeProbe.Recognition.Text.EnumerateRunes()
                                         .Count(rune => Rune.IsLetter(rune)
                                                        && rune.Value > 127) >= 3;

            // A clear profile win on upright text without non-ASCII letters keeps
            // the cheaper two-way choice; everything else is measured.
            if (!(bestProfileScore < 0.10 ||
                  bestProfileScore - thirdProfileScore < 0.025 ||
                  latinTextEvidence ||
                  primaryCandidate.RotationDegrees != 0))
            {
                // Example: best 0.30 and third 0.20 on an unrotated page without evidence pass
                // every test (best at least 0.10, gap 0.10 at least 0.025), so the top two profile
                // codes are returned without running any OCR.
                return rankedProfiles.Take(2).Select(candidate => candidate.Code).ToArray();
            }

            // probeImagePath stays null unless a reduced temporary PNG was written, and only then
            // does the finally block delete a file.
            string? probeImagePath = null;
            bool reducedProbeImage = false;
            OcrPreparedCandidate probeCandidate;
            try
            {
                // Decoding or resizing can throw. Cancellation is rethrown unchanged, and any
                // failure that IsRecoverablePageFailure accepts falls back to the primary raster
                // with probe options.
                probeCandidate = CreateAutomaticLanguageProbeCandidate(
                    primaryCandidate,
                    out probeImagePath,
                    out reducedProbeImage,
                    cancellationToken);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception exception) when (IsRecoverablePageFailure(exception))
            {
                // Fall back to the full-resolution primary raster.
                probeCandidate = primaryCandidate with
                {
                    Options = new OcrRecognitionOptions(
                        primaryCandidate.Options.SegmentationMode,
                        primaryCandidate.Options.EffectiveDpi,
                        $"language-probe-{primaryCandidate.Options.EffectiveDpi}")
                };
            }

            // This try/finally spans all probing, so the temporary probe image is removed even
            // when a batch throws or is cancelled.
            try
            {
                var measured = new List<(string Code, int CatalogIndex, double MeasuredScore)>(
                    rankedProfiles.Length);
                // Four languages run per batch on a reduced raster and three on the full one. Each
                // batch waits for all its recognitions before the next begins.
                int workerCount = reducedProbeImage ? 4 : 3;
                for (int batchStart = 0; batchStart < rankedProfiles.Length; batchStart += workerCount)
                {
                    // Cancellation is checked between batches as well as inside each recognition.
                    cancellationToken.ThrowIfCancellationRequested();
                    var batch = rankedProfiles.Skip(batchStart).Take(workerCount).ToArray();

                    // Each batch of candidate languages is recognized concurrently.
                    var work = new List<Task<(string Code, int CatalogIndex, OcrRecognitionResult? Result)>>(
                        batch.Length);
                    foreach (var candidate in batch)
                    {
                        // Sessions are fetched one after another through the shared cache; only
                        // the recognition tasks collected in work run concurrently.
                        IOcrEngineSession session = await GetSessionAsync(candidate.Code, cancellationToken)
                            .ConfigureAwait(false);
                        work.Add(MeasureLatinLanguageProbeAsync(
                            session,
                            candidate.Code,
                            candidate.CatalogIndex,
                            probeCandidate,
                            cancellationToken));
                    }

                    foreach (var result in await Task.WhenAll(work).ConfigureAwait(false))
                    {
                        // Runtime availability/load failures are not recognition measurements and
                        // therefore cannot be confused with zero-coverage evidence.
                        if (result.Result is { } recognizedProbe)
                        {
                            measured.Add((
                                result.Code,
                                result.CatalogIndex,
                                AutomaticRecognitionScore(recognizedProbe)));
                        }
                    }

                    // Progress maps the share of probed languages into the 0.28 to 0.40 band: with
                    // 3 of 6 probed it reports 0.28 + 0.12 × 3 / 6 = 0.34.
                    int probedCount = Math.Min(rankedProfiles.Length, batchStart + batch.Length);
                    progress?.Report(0.28 + 0.12 * probedCount / Math.Max(1d, rankedProfiles.Length));
                }

                // If no probe produced a measurement, the top two profile-ranked codes are kept.
                // Otherwise the two highest AutomaticRecognitionScore values win, with ties going
                // to the earlier catalog position.
                return measured.Count == 0
                    ? rankedProfiles.Take(2).Select(candidate => candidate.Code).ToArray()
                    : measured
                        .OrderByDescending(candidate => candidate.MeasuredScore)
                        .ThenBy(candidate => candidate.CatalogIndex)
                        .Take(2)
                        .Select(candidate => candidate.Code)
                        .ToArray();
            }
            finally
            {
                if (probeImagePath is not null)
                {
                    DeleteFile(probeImagePath);
                }
            }
        }

        /// <summary>
        /// Selects the automatic-segmentation candidate whose rotation matches the
        /// detected script rotation, falling back to the primary candidate.
        /// </summary>
        private static OcrPreparedCandidate SelectAutomaticLanguageProbeCandidate(
            OcrPreparedPage preparedPage,
            OcrPreparedCandidate primaryCandidate,
            OcrScriptDetection? detection)
        {
            // The rotation is normalized into 0 to 359 so negative values compare correctly: -90
            // becomes (-90 % 360 + 360) % 360 = 270. A missing detection counts as 0.
            int requiredRotation = detection?.RotateDegrees ?? 0;
            requiredRotation = (requiredRotation % 360 + 360) % 360;
            if (requiredRotation == 0)
            {
                return primaryCandidate;
            }

            // Only a candidate with Automatic segmentation at exactly that rotation qualifies, and
            // the first one in page order wins.
            return preparedPage.Candidates.FirstOrDefault(candidate =>
                       candidate.RotationDegrees == requiredRotation
                       && candidate.Options.SegmentationMode
                       == OcrPageSegmentationMode.Automatic)
                   ?? primaryCandidate;
        }

        /// <summary>
        /// Probes one language on the probe raster. It returns the code and catalog index together
        /// with the result, so the caller can rank a finished batch directly, and a null result
        /// marks a failed session rather than a zero score.
        /// </summary>
        private static async Task<(string Code, int CatalogIndex, OcrRecognitionResult? Result)>
            MeasureLatinLanguageProbeAsync(
                IOcrEngineSession session,
                string languageCode,
                int catalogIndex,
                OcrPreparedCandidate probeCandidate,
                CancellationToken cancellationToken)
        {
            try
            {
                // Use the engine's dedicated language-probe recognition when it
                // supplies one; otherwise run an ordinary recognition.
                OcrRecognitionResult recognition = session is IOcrLanguageProbeSession languageProbe
                    ? await languageProbe.RecognizeLanguageProbeAsync(
                            probeCandidate.ImagePath,
                            probeCandidate.Options,
                            cancellationToken)
                        .ConfigureAwait(false)
                    : await session.RecognizeAsync(
                            probeCandidate.ImagePath,
                            probeCandidate.Options,
                            cancellationToken)
                        .ConfigureAwait(false);
                return (languageCode, catalogIndex, StampLanguageCode(recognition, languageCode));
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception exception) when (IsRecoverablePageFailure(exception))
            {
                // A missing specialist runtime may still leave the other candidates to
                // probe. No provisional sample is emitted from this failed session.
                return (languageCode, catalogIndex, null);
            }
        }

        /// <summary>
        /// Builds the raster used for language probing. It decodes the primary image as grayscale
        /// and takes the target size and effective DPI from
        /// CalculateAutomaticLanguageProbeDimensions. It then either reuses the primary image with
        /// probe options, or writes an area-resampled PNG whose path is reported through
        /// temporaryPath, with wasReduced set to true.
        /// </summary>
        private static OcrPreparedCandidate CreateAutomaticLanguageProbeCandidate(
            OcrPreparedCandidate primaryCandidate,
            out string? temporaryPath,
            out bool wasReduced,
            CancellationToken cancellationToken)
        {
            temporaryPath = null;
            wasReduced = false;
            cancellationToken.ThrowIfCancellationRequested();

            using var source = Cv2.ImDecode(
                File.ReadAllBytes(primaryCandidate.ImagePath),
                ImreadModes.Grayscale);
            // An image that cannot be decoded throws InvalidDataException, which the caller may
            // treat as recoverable and answer by probing the full primary raster.
            if (source.Empty())
            {
                throw new InvalidDataException(
                    "The OCR language probe image could not be decoded.");
            }

            (int width, int height, int effectiveDpi) = CalculateAutomaticLanguageProbeDimensions(
                source.Width,
                source.Height,
                primaryCandidate.Options.EffectiveDpi);
            // The options label embeds the probe DPI, e.g. language-probe-150 for an effective DPI
            // of 150.
            var options = new OcrRecognitionOptions(
                primaryCandidate.Options.SegmentationMode,
                effectiveDpi,
                $"language-probe-{effectiveDpi}");
            // When the dimensions are unchanged, the primary file is reused, so no temporary file
            // exists and wasReduced stays false.
            if (width == source.Width && height == source.Height)
            {
                return primaryCandidate with { Options = options };
            }

            using var scaled = new Mat();
            // Area interpolation averages the covered source pixels, which is OpenCV's usual
            // choice for shrinking an image.
            Cv2.Resize(
                source,
                scaled,
                new Size(width, height),
                0,
                0,
                InterpolationFlags.Area);
            wasReduced = true;
            using var imageToWrite = scaled;
            // Cancellation is checked again before anything is written, so a cancelled call leaves
            // no temporary file behind.
            cancellationToken.ThrowIfCancellationRequested();
            temporaryPath = TemporaryOutputFile.CreateImagePath(
                "ocr-language-probe",
                ".png");
            File.WriteAllBytes(
                temporaryPath,
                DocumentImageDecoder.EncodePng(imageToWrite));
            return new OcrPreparedCandidate(temporaryPath, options, 0, 0);
        }

        /// <summary>
        /// Returns null both when no detector is configured and when detection fails recoverably,
        /// so callers cannot tell a missing detector from a failed one.
        /// </summary>
        private async Task<OcrScriptDetection?> DetectScriptAsync(
            string imagePath,
            CancellationToken cancellationToken)
        {
            if (scriptDetector is null)
            {
                return null;
            }

            try
            {
                return await scriptDetector.DetectAsync(imagePath, cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception exception) when (IsRecoverablePageFailure(exception))
            {
                // A failed detection leaves the page without a script hint.
                return null;
            }
        }

        private async Task<IOcrEngineSession> GetSessionAsync(
            string languageCode,
            CancellationToken cancellationToken)
        {
            // Codes that IsRealLanguageCode rejects throw here instead of opening an engine
            // session for them.
            if (!IsRealLanguageCode(languageCode))
            {
                throw new InvalidOperationException(
                    "Automatic OCR resolved an invalid language code.");
            }

            // Each language code keeps one cached session, which later calls reuse until
            // DisposeAsync clears the cache.
            if (sessions.TryGetValue(languageCode, out IOcrEngineSession? session))
            {
                return session;
            }

            session = await hnu.OpenAsync(
                hnv,
                languageCode,
                cancellationToken).ConfigureAwait(false);
            sessions.Add(languageCode, session);
            return session;
        }

        /// <summary>
        /// Recognizes the prepared page with a cached vertical-text companion session
        /// when a companion language is selected for the page; otherwise returns null.
        /// </summary>
        private async Task<OcrRecognitionResult?> TryRecognizeVerticalCompanionAsync(
            string baseLanguageCode,
            OcrPreparedPage preparedPage,
            OcrScriptDetection? detection,
            CancellationToken cancellationToken)
        {
            // SelectVerticalCompanionCode decides from the base language, the page's strong
            // vertical line geometry and the detection whether any companion applies. Without a
            // companion code or a factory, nothing is recognized.
            string? companionCode = SelectVerticalCompanionCode(
                baseLanguageCode,
                preparedPage.HasStrongVerticalLineGeometry,
                detection);
            if (companionCode is null || verticalCompanionFactory is null)
            {
                return null;
            }

            try
            {
                if (!verticalCompanionSessions.TryGetValue(
                    companionCode,
                    out IOcrEngineSession? session))
                {
                    session = await verticalCompanionFactory
                        .OpenVerticalCompanionAsync(companionCode, cancellationToken)
                        .ConfigureAwait(false);
                    // A factory that yields no session leaves nothing cached, so the next call for
                    // this code asks the factory again.
                    if (session is null)
                    {
                        return null;
                    }

                    verticalCompanionSessions.Add(companionCode, session);
                }

                OcrRecognitionResult recognition = await RecognizeBestCandidateAsync(
                    session,
                    preparedPage,
                    cancellationToken,
                    null).ConfigureAwait(false);
                // The companion result is stamped with the base language code rather than the
                // companion code, so it is reported under the language chosen for the page.
                return StampLanguageCode(recognition, baseLanguageCode);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception exception) when (IsRecoverablePageFailure(exception))
            {
                // Recoverable failures make the companion optional: the caller gets null exactly
                // as if no companion applied.
                return null;
            }
        }
    }
}
