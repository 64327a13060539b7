/*
 * Builds the page recognizer for an OCR request and supplies the scoring and selection helpers for
 * automatic language choice. A request is recognized either with one explicit language code or
 * with a list of candidate codes. Candidate codes are grouped into script families, and a reliable
 * script detection narrows those families. A representative code is picked per family. Recognition
 * results are scored with a script bonus and, for Latin text, a word, diacritic and morpheme
 * profile. The chosen code is then stamped onto the result, and a warning key is added when
 * confidence looks weak.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using OpenCvSharp;
using BraroFen.Models;

namespace BraroFen.Services;

public sealed partial class TesseractOcrService : IOcrService
{
    /// <summary>
    /// Automatic mode opens no engine session here: it passes the factory, tessdata directory and
    /// normalized candidates to AutomaticPreparedPageRecognizer. Specific mode awaits a session
    /// before returning.
    /// </summary>
    private async Task<IPreparedPageRecognizer> CreatePageRecognizerAsync(
         OcrRequest request,
         CancellationToken cancellationToken)
    {
        if (request.LanguageSelectionMode == OcrLanguageSelectionMode.Automatic)
        {
            IReadOnlyList<string> candidates = NormalizeRealLanguageCodes(request.CandidateLanguageCodes);
            // If normalization leaves no candidates, the method throws instead of falling back to
            // any default language.
            if (candidates.Count == 0)
                throw new InvalidOperationException("Automatic OCR requires verified language candidates.");
            return new AutomaticPreparedPageRecognizer(
                 ocrEngineSessionFactory,
                 languagePackService.TessdataDirectory,
                 candidates);
        }

        if (!IsRealLanguageCode(request.LanguageCode))
            throw new InvalidOperationException("OCR requires a real language code.");
        // The trimmed code is used both to open the session and to label the recognizer, so
        // surrounding whitespace never reaches the factory.
        string languageCode = request.LanguageCode.Trim();
        return new SpecificPreparedPageRecognizer(
            await ocrEngineSessionFactory.OpenAsync(
                languagePackService.TessdataDirectory,
                languageCode,
                cancellationToken).ConfigureAwait(false),
            languageCode);
    }

    /// <summary>
    /// Adds "ocr-auto-language-low-confidence" when any of four signals fires. For example, mean
    /// 0.70 with a 10th-percentile word confidence of 0.40 trips only weakWordTail, which is
    /// enough. Negative confidences fail the "&gt;= 0" patterns, so they never trigger a warning.
    /// Distinct keeps the key from appearing twice.
    /// </summary>
    private static OcrRecognitionResult AddAutomaticWarningIfNeeded(
        OcrRecognitionResult recognition,
        bool ambiguousLanguage)
    {
        double ninthDecimileConfidence = GetWordConfidencePercentile(recognition, 0.1);
        bool lowMeanConfidence = recognition.MeanConfidence is >= 0 and < 0.68;
        bool weakWordTail = ninthDecimileConfidence is >= 0 and < 0.42;
        // Counts letters and digits only, so "A-1 B" counts 3 and is treated as sparse.
        bool sparseText = recognition.Text.Count(char.IsLetterOrDigit) < 5;
        if (!ambiguousLanguage && !lowMeanConfidence && !weakWordTail && !sparseText)
            return recognition;
        return recognition with
        {
            QualityWarningKeys = recognition.QualityWarningKeys
                .Concat(["ocr-auto-language-low-confidence"])
                .Distinct(StringComparer.Ordinal)
                .ToArray(),
        };
    }

    /// <summary>
    /// Overwrites the result-level, per-word and per-line language with the single given code. A
    /// code that fails IsRealLanguageCode throws rather than being stamped.
    /// </summary>
    private static OcrRecognitionResult StampLanguageCode(
        OcrRecognitionResult recognition,
        string languageCode)
    {
        if (!IsRealLanguageCode(languageCode))
            throw new InvalidOperationException("OCR recognition cannot be stamped with a virtual language code.");
        return recognition with
        {
            DetectedLanguageCodes = [languageCode],
            Words = recognition.Words
                .Select(word => word with { DetectedLanguageCode = languageCode })
                .ToArray(),
            Lines = recognition.Lines
                .Select(line => line with { DetectedLanguageCode = languageCode })
                .ToArray(),
        };
    }

    private static string GetLanguageFamily(string code)
    {
        // Any code not listed, including every other code, falls into "Latin". These family names
        // are compared directly with detected script names elsewhere in this file.
        return code.ToLowerInvariant() switch
        {
            "rus" => "Cyrillic",
            "ara" => "Arabic",
            "heb" => "Hebrew",
            "hin" => "Devanagari",
            "kor" => "Korean",
            "jpn" => "Japanese",
            "chi_sim" => "Han",
            _ => "Latin",
        };
    }

    internal static string? SelectVerticalCompanionCode(
         string baseLanguageCode,
         bool hasStrongVerticalLineGeometry,
         OcrScriptDetection detection)
    {
        // The null-conditional check also covers a null detection, so detection.Script below is
        // reached only when detection is non-null and reliable.
        if (!hasStrongVerticalLineGeometry || detection?.IsReliable != true)
            return null;
        string normalized = baseLanguageCode.Trim().ToLowerInvariant();
        // The vertical model must match both the script and the base code. Korean with "kor" gives
        // "kor_vert", while Han with "kor" gives null.
        if (detection.Script.Equals("Korean", StringComparison.OrdinalIgnoreCase))
            return normalized == "kor" ? "kor_vert" : null;
        if (detection.Script.Equals("Japanese", StringComparison.OrdinalIgnoreCase)
            || detection.Script.Equals("Han", StringComparison.OrdinalIgnoreCase))
        {
            return normalized switch
            {
                "jpn" => "jpn_vert",
                "chi_sim" => "chi_sim_vert",
                _ => null,
            };
        }

        return null;
    }

    /// <summary>
    /// Without a reliable detection, all families are returned with the flag false. Han and
    /// Japanese are preferred together, in the detected order. For any non-Latin script, Latin is
    /// appended as a fallback. For example, script "Cyrillic" with families Latin, Cyrillic and
    /// Arabic yields [Cyrillic, Latin] and true.
    /// </summary>
    private static AutomaticFamilySelection SelectAutomaticFamilies(
        IReadOnlyList<IGrouping<string, string>> families,
        OcrScriptDetection detection)
    {
        if (detection?.IsReliable != true)
            return new AutomaticFamilySelection(families, false);
        string[] preferredFamilies = detection.Script.Equals("Han", StringComparison.OrdinalIgnoreCase)
            ? new[] { "Han", "Japanese" }
            : detection.Script.Equals("Japanese", StringComparison.OrdinalIgnoreCase)
                ? new[] { "Japanese", "Han" }
                : new[] { detection.Script };
        var selected = new List<IGrouping<string, string>>();
        foreach (string preferredFamily in preferredFamilies)
        {
            IGrouping<string, string>? family = families.FirstOrDefault(candidate =>
                string.Equals(candidate.Key, preferredFamily, StringComparison.OrdinalIgnoreCase));
            if (family is not null && !selected.Contains(family))
                selected.Add(family);
        }
        // A reliable script with no matching family is treated like an unreliable detection, and
        // all families are kept.
        if (selected.Count == 0)
            return new AutomaticFamilySelection(families, false);
        if (!detection.Script.Equals("Latin", StringComparison.OrdinalIgnoreCase))
        {
            IGrouping<string, string>? latin = families.FirstOrDefault(candidate =>
                candidate.Key.Equals("Latin", StringComparison.OrdinalIgnoreCase));
            if (latin is not null && !selected.Contains(latin))
                selected.Add(latin);
        }
        return new AutomaticFamilySelection(selected, true);
    }

    /// <summary>
    /// Family names double as script names, so the family is returned unchanged as the expected
    /// DetectedScript value.
    /// </summary>
    private static string ExpectedScript(string family)
    {
        return family;
    }

    /// <summary>
    /// Latin prefers "eng", then "tur", then the first code. Other families take the first code. An
    /// empty codes sequence makes values[0] throw.
    /// </summary>
    private static string SelectRepresentative(string family, IEnumerable<string> codes)
    {
        string[] values = codes.ToArray();
        if (family == "Latin")
        {
            return values.FirstOrDefault(code => code.Equals("eng", StringComparison.OrdinalIgnoreCase))
                   ?? values.FirstOrDefault(code => code.Equals("tur", StringComparison.OrdinalIgnoreCase))
                   ?? values[0];
        }

        return values[0];
    }

    private static double AutomaticProbeScore(OcrRecognitionResult recognition, string expectedFamily)
    {
        // Matching the expected script adds 0.12 and a mismatch subtracts 0.08, a 0.20 swing
        // between otherwise equal recognitions.
        double scriptBonus = string.Equals(
            recognition.DetectedScript,
            ExpectedScript(expectedFamily),
            StringComparison.OrdinalIgnoreCase)
            ? 0.12
            : -0.08;
        return RecognitionScore(recognition) + scriptBonus;
    }

    /// <summary>
    /// A probe is decisive only when every check passes: script match, mean confidence at least
    /// 0.84, at least 24 letters or digits, geometry consistency at least 0.78, and a
    /// 10th-percentile confidence of at least 0.62. Latin probes also need some family code with a
    /// profile score of at least 0.09. One diacritic alone (0.08) falls short, but one diacritic
    /// plus one morpheme (0.115) passes.
    /// </summary>
    private static bool IsDecisiveAutomaticProbe(
        AutomaticLanguageProbe probe,
        IEnumerable<string> familyCodes)
    {
        if (!string.Equals(
                probe.Recognition.DetectedScript,
                ExpectedScript(probe.Family),
                StringComparison.OrdinalIgnoreCase)
            || probe.Recognition.MeanConfidence < 0.84
            || probe.Recognition.Text.Count(char.IsLetterOrDigit) < 24
            || MeasureGeometryConsistency(probe.Recognition) < 0.78)
            return false;
        double ninthDecimileConfidence = GetWordConfidencePercentile(probe.Recognition, 0.1);
        // A negative percentile is not treated as a failure, so the remaining checks decide.
        if (ninthDecimileConfidence is >= 0 and < 0.62)
            return false;
        return probe.Family != "Latin"
               || familyCodes.Max(code => LatinLanguageProfileScore(probe.Recognition.Text, code)) >= 0.09;
    }

    /// <summary>
    /// Scores how strongly the text matches a Latin-script language. Example for "fra" on "le café
    /// est pour": "é" gives 0.08; folded tokens le, est and pour give 3 × 0.045 = 0.135; the
    /// morpheme "pour" gives 0.035. The total is 0.25.
    /// </summary>
    private static double LatinLanguageProfileScore(string sourceText, string code)
    {
        string text = sourceText.Normalize(NormalizationForm.FormC).ToLowerInvariant();
        // The null separator splits on whitespace and non-letters are stripped, so "don't,"
        // becomes "dont". The set makes repeated words count once.
        HashSet<string> letterTokens = text
            .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
            .Select(token => new string(token.Where(char.IsLetter).ToArray()))
            .Where(token => token.Length > 0)
            .ToHashSet(StringComparer.Ordinal);
        // Folding lets the unaccented word and morpheme lists match accented text, such as "für"
        // against "fur".
        HashSet<string> foldedTokens = letterTokens
            .Select(FoldLatinToken)
            .Where(token => token.Length > 0)
            .ToHashSet(StringComparer.Ordinal);
        string diacritics = code.ToLowerInvariant() switch
        {
            "tur" => "ğüşçıöâîû",
            "deu" => "äöüß",
            "spa" => "ñáéíóúü¿¡",
            "fra" => "àâçéèêëîïôùûüÿœæ",
            "ita" => "àèéìòù",
            "por" => "ãõáâàçéêíóôú",
            "vie" => "ăâđêôơưáàảãạấầẩẫậắằẳẵặéèẻẽẹếềểễệíìỉĩịóòỏõọốồổỗộớờởỡợúùủũụứừửữựýỳỷỹỵ",
            _ => string.Empty,
        };
        string[] commonWords = code.ToLowerInvariant() switch
        {
            "eng" => ["the", "and", "of", "to", "in", "is", "that", "with", "for", "from", "this", "are"],
            "tur" => ["ve", "bir", "bu", "ile", "icin", "de", "da", "olan", "olarak", "daha", "gibi"],
            "deu" => ["der", "die", "das", "und", "ist", "von", "mit", "fur", "nicht", "eine", "den", "zu"],
            "spa" => ["el", "la", "de", "que", "y", "en", "los", "las", "una", "para", "con", "por"],
            "fra" => ["le", "la", "de", "et", "les", "des", "une", "pour", "avec", "dans", "est", "du"],
            "ita" => ["il", "la", "di", "e", "che", "un", "una", "per", "con", "del", "della", "nel"],
            "por" => ["o", "a", "de", "e", "que", "em", "uma", "para", "com", "os", "as", "por"],
            "ind" => ["dan", "yang", "di", "untuk", "dengan", "ini", "dari", "pada", "adalah", "dalam", "sebagai", "tidak"],
            "vie" => ["va", "cua", "la", "trong", "mot", "cho", "nay", "voi", "duoc", "cac", "khong", "tu"],
            _ => [],
        };
        string[] morphemes = code.ToLowerInvariant() switch
        {
            "eng" => ["ing", "tion", "ness", "ment", "able", "ough"],
            "tur" => ["lar", "ler", "imiz", "amiz", "umuz", "siniz", "den", "dan", "dir", "yor", "mek", "mak", "mis", "mus", "acak", "ecek", "cigim", "igim", "ligin", "lik", "lu"],
            "deu" => ["ung", "keit", "heit", "lich", "isch", "chen", "schaft", "ieren"],
            "spa" => ["cion", "ciones", "mente", "ando", "iendo", "ado", "ido", "dad", "para"],
            "fra" => ["tion", "ment", "ique", "euse", "eux", "ette", "aient", "pour"],
            "ita" => ["zione", "zioni", "mente", "ando", "endo", "ita", "etto", "della"],
            "por" => ["cao", "coes", "mente", "ando", "endo", "nh", "lh", "uma"],
            "ind" => ["ber", "ter", "men", "peng", "kan", "nya", "yang"],
            "vie" => ["nguoi", "nhung", "khong", "duoc", "trong", "chung", "thanh", "tieng"],
            _ => [],
        };
        // Each distinct diacritic counts once however often it appears. The diacritics are tested
        // against the unfolded text, because folding would remove them.
        double diacriticSignal = diacritics.Count(character => text.Contains(character)) * 0.08;
        double wordSignal = commonWords.Count(foldedTokens.Contains) * 0.045;
        // A morpheme counts once if any token contains it, not once per matching token.
        double morphemeSignal = morphemes.Count(marker => foldedTokens.Any(token => token.Contains(marker, StringComparison.Ordinal))) * 0.035;
        return diacriticSignal + wordSignal + morphemeSignal;
    }

    /// <summary>
    /// FormD decomposition plus dropping non-spacing marks turns "ü" into "u". Letters with no
    /// decomposition (ı, đ, ł) are mapped by hand. Ligatures ß, œ and æ are expanded, and the
    /// result is recomposed. The mappings cover lowercase only, which matches the lowered tokens
    /// passed in here.
    /// </summary>
    private static string FoldLatinToken(string value)
    {
        string normalized = value.Normalize(NormalizationForm.FormD);
        var folded = new StringBuilder(normalized.Length);
        foreach (char character in normalized)
            if (CharUnicodeInfo.GetUnicodeCategory(character) != UnicodeCategory.NonSpacingMark)
                folded.Append(character switch
                {
                    'ı' => 'i',
                    'đ' => 'd',
                    'ł' => 'l',
                    _ => character,
                });
        return folded.ToString()
            .Replace("ß", "ss", StringComparison.Ordinal)
            .Replace("œ", "oe", StringComparison.Ordinal)
            .Replace("æ", "ae", StringComparison.Ordinal)
            .Normalize(NormalizationForm.FormC);
    }

    /// <summary>
    /// Only a Latin-family first real code earns a bonus. The profile is clamped to [0, 0.4] and
    /// weighted by 0.45, so the bonus is at most 0.18. A profile of 0.25 adds 0.1125.
    /// </summary>
    private static double AutomaticRecognitionScore(OcrRecognitionResult recognition)
    {
        double score = RecognitionScore(recognition);
        string? recognizedCode = recognition.DetectedLanguageCodes.FirstOrDefault(IsRealLanguageCode);
        if (recognizedCode is null || GetLanguageFamily(recognizedCode) != "Latin")
            return score;
        double profileSignal = Math.Clamp(
            LatinLanguageProfileScore(recognition.Text, recognizedCode),
            0,
            0.4);
        return score + profileSignal * 0.45;
    }

    /// <summary>
    /// An empty list gives null, and a single recognition is returned untouched. Otherwise the
    /// highest-scoring recognition is pruned against all of them; the stable ordering keeps the
    /// earliest recognition on ties.
    /// </summary>
    private static OcrRecognitionResult? SelectPrimaryLayoutBackbone(IReadOnlyList<OcrRecognitionResult> recognitions)
    {
        if (recognitions.Count == 0)
            return null;
        OcrRecognitionResult best = recognitions
            .OrderByDescending(RecognitionScore)
            .First();
        return recognitions.Count == 1
            ? best
            : PruneRecognitionToLayoutConsensus(best, recognitions);
    }
}
