/*
 * Builds searchable PDF output from OCR results, along with the helpers the OCR service uses to
 * merge confidence, spot duplicate lines and choose output paths. WriteSearchablePdf picks a path
 * by source type. A complete PDF selection is modified in place through its catalogue, and any
 * other PDF selection is imported page by page into a new document. Image sources become A4-sized
 * pages holding an aspect-fit image. Every page then goes through DrawInvisibleTextLayerOnPage. It
 * builds positioned runs and drops those whose text the page already carries, judged by region
 * overlap or by text comparison. It draws the rest between appended q/Q streams and requires
 * ActualText injection to cover every drawn run.
 */
using System.Globalization;
using System.Text;
using BraroFen.Models;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;
using PdfSharp.Pdf.IO;

namespace BraroFen.Services;

public sealed partial class TesseractOcrService : IOcrService
{
    /// <summary>
    /// Merges the two mean confidences, weighting the primary by its word count (at least 1) and
    /// the supplement by its accepted words. A negative mean is treated as having no score.
    /// Example: primary 90 over 10 words and supplement 60 with 5 accepted gives (900 + 300) / 15 =
    /// 80.
    /// </summary>
    private static double WeightedConfidence(
        OcrRecognitionResult primary,
        OcrRecognitionResult supplement,
        int acceptedSupplementWords)
    {
        // With no primary score the supplement mean is returned as is, even if it is also
        // negative.
        if (primary.MeanConfidence < 0)
        {
            return supplement.MeanConfidence;
        }

        if (supplement.MeanConfidence < 0 || acceptedSupplementWords <= 0)
        {
            return primary.MeanConfidence;
        }

        // The weight is floored at 1 so an empty primary word list still takes part and the
        // divisor is never zero.
        var primaryWeight = Math.Max(1, primary.Words.Count);
        return ((primary.MeanConfidence * primaryWeight) + (supplement.MeanConfidence * acceptedSupplementWords))
            / (primaryWeight + acceptedSupplementWords);
    }

    /// <summary>
    /// Returns the fraction of the candidate's own area that the existing box covers, so the
    /// measure is asymmetric. Example: candidate 100x20 at (0,0) and existing 100x20 at (50,0)
    /// overlap in 50x20, and 1000 / 2000 = 0.5.
    /// </summary>
    private static double IntersectionCoverage(OcrRecognizedLine candidate, OcrRecognizedLine existing)
    {
        var intersectionLeft = Math.Max(candidate.Left, existing.Left);
        var intersectionTop = Math.Max(candidate.Top, existing.Top);
        var intersectionRight = Math.Min(candidate.Left + candidate.Width, existing.Left + existing.Width);
        var intersectionBottom = Math.Min(candidate.Top + candidate.Height, existing.Top + existing.Height);
        // Touching or disjoint boxes count as no overlap.
        if (intersectionRight <= intersectionLeft || intersectionBottom <= intersectionTop)
        {
            return 0;
        }

        // The divisor is floored at 1 so a zero-area candidate cannot divide by zero.
        return ((double)(intersectionRight - intersectionLeft) * (intersectionBottom - intersectionTop))
            / Math.Max(1d, (double)candidate.Width * candidate.Height);
    }

    /// <summary>
    /// Treats a candidate as a duplicate of any existing text that passes one of three tests,
    /// checked in order per pair. The tests are containment of the separator-free token string,
    /// coverage of distinct tokens, and a 3-gram Dice similarity.
    /// </summary>
    private static bool IsOcrTextSimilarDuplicate(string candidateText, IEnumerable<string> existingTexts)
    {
        // Tokens are joined with no separators, so spacing and punctuation differences between OCR
        // passes do not matter.
        var candidateTokens = NormalizeOcrComparisonTokens(candidateText);
        var candidate = string.Concat(candidateTokens);
        // Joined strings shorter than 8 characters are never called duplicates, because short
        // fragments match too easily.
        if (candidate.Length < 8)
        {
            return false;
        }

        foreach (var existingText in existingTexts)
        {
            var existingTokens = NormalizeOcrComparisonTokens(existingText);
            var existing = string.Concat(existingTokens);
            if (existing.Length < 8)
            {
                continue;
            }

            // Containment in either direction counts, so a line that is part of a longer line is a
            // duplicate too.
            if (candidate.Equals(existing, StringComparison.Ordinal) ||
                candidate.Contains(existing, StringComparison.Ordinal) ||
                existing.Contains(candidate, StringComparison.Ordinal))
            {
                return true;
            }

            // Require almost complete coverage of the shorter distinct token
            // sequence before treating the pair as a duplicate.
            if (candidateTokens.Count >= 2 && existingTokens.Count >= 2)
            {
                // Example: candidate tokens {INVOICE, NUMBER, 123, DATE} and existing {INVOICE,
                // NUMBER, 123} share 3, and min(4, 3) = 3 gives 1.0, so it is a duplicate.
                var existingTokenSet = existingTokens.ToHashSet(StringComparer.Ordinal);
                var candidateTokenSet = candidateTokens.Distinct(StringComparer.Ordinal);
                var sharedTokenCount = candidateTokenSet.Count(existingTokenSet.Contains);
                var comparableTokenCount = Math.Min(
                    candidateTokens.Distinct(StringComparer.Ordinal).Count(),
                    existingTokenSet.Count);
                if (comparableTokenCount >= 2 &&
                    sharedTokenCount / (double)comparableTokenCount >= 0.75)
                {
                    return true;
                }
            }

            // Falls back to character 3-grams for texts whose tokens were split differently.
            var candidateNgrams = CreateOcrComparisonNgrams(candidate, 3);
            var existingNgrams = CreateOcrComparisonNgrams(existing, 3);
            if (candidateNgrams.Count == 0 || existingNgrams.Count == 0)
            {
                continue;
            }

            var sharedCount = candidateNgrams.Count(existingNgrams.Contains);
            // Dice coefficient over the two 3-gram sets: twice the shared count over the sum of
            // the set sizes.
            var similarity = sharedCount * 2d / (candidateNgrams.Count + existingNgrams.Count);
            if (similarity >= 0.78)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Splits text into uppercase tokens at every rune that is not a letter or digit. Runs of
    /// separators never produce empty tokens.
    /// </summary>
    private static IReadOnlyList<string> NormalizeOcrComparisonTokens(string text)
    {
        var tokens = new List<string>();
        var current = new StringBuilder();
        // Composes characters first, so a letter with a combining accent is one rune and stays
        // inside its token.
        var normalized = text.Normalize(NormalizationForm.FormC);
        foreach (var rune in normalized.EnumerateRunes())
        {
            if (Rune.IsLetterOrDigit(rune))
            {
                current.Append(rune.ToString());
                continue;
            }

            if (current.Length > 0)
            {
                // Each finished token passes through FoldLatinToken before uppercasing, so both
                // sides of a comparison are folded the same way.
                tokens.Add(FoldLatinToken(current.ToString()).ToUpperInvariant());
                current.Clear();
            }
        }

        // Flushes the last token when the text ends without a separator.
        if (current.Length > 0)
        {
            tokens.Add(FoldLatinToken(current.ToString()).ToUpperInvariant());
        }

        return tokens;
    }

    /// <summary>
    /// Returns the distinct substrings of the given width, so repeated grams collapse. Example:
    /// "abcd" with width 3 gives {abc, bcd}. Text shorter than the width gives an empty set.
    /// </summary>
    private static HashSet<string> CreateOcrComparisonNgrams(string text, int width)
    {
        var grams = new HashSet<string>(StringComparer.Ordinal);
        for (var index = 0; index <= text.Length - width; index++)
        {
            grams.Add(text.Substring(index, width));
        }

        return grams;
    }

    /// <summary>
    /// The same four-part tuple is built for lines and for words, so words can be matched to their
    /// line by tuple equality.
    /// </summary>
    private static (int PageNumber, int BlockNumber, int ParagraphNumber, int LineNumber) GetLineIdentity(OcrRecognizedLine line) =>
        (line.PageNumber, line.BlockNumber, line.ParagraphNumber, line.LineNumber);

    private static (int PageNumber, int BlockNumber, int ParagraphNumber, int LineNumber) GetLineIdentity(OcrRecognizedWord word) =>
        (word.PageNumber, word.BlockNumber, word.ParagraphNumber, word.LineNumber);

    /// <summary>
    /// Formats a page label with {0} as the display name and {1} as the page number. A blank format
    /// uses the default pattern.
    /// </summary>
    private static string FormatPageLabel(string format, string displayName, int pageNumber)
    {
        var pattern = string.IsNullOrWhiteSpace(format) ? "{0} / Page {1}" : format;
        try
        {
            return string.Format(CultureInfo.CurrentCulture, pattern, displayName, pageNumber);
        }
        catch (FormatException)
        {
            return displayName + " / Page " + pageNumber.ToString(CultureInfo.CurrentCulture);
        }
    }

    /// <summary>
    /// Returns the desired path only when it is not protected and is either free or explicitly
    /// confirmed for replacement. A protected path is never returned, even when replacement is
    /// confirmed.
    /// </summary>
    private static string CreateSafeTextOutputPath(
        string outputFolder,
        string namingPattern,
        string sourcePath,
        string languageCode,
        ISet<string> protectedPaths,
        DateTimeOffset timestamp,
        OutputCollisionBehavior collisionBehavior)
    {
        var sourceName = Path.GetFileNameWithoutExtension(sourcePath);
        var formattedName = OcrOutputNameFormatter.FormatTextFileName(namingPattern, sourceName, languageCode, timestamp);
        var desiredPath = Path.GetFullPath(Path.Combine(outputFolder, formattedName));
        // Paths are compared in full form, so protectedPaths must hold full paths for the check to
        // match.
        if (!protectedPaths.Contains(desiredPath) &&
            (!File.Exists(desiredPath) || collisionBehavior == OutputCollisionBehavior.ReplaceExistingConfirmed))
        {
            return desiredPath;
        }

        var directory = Path.GetDirectoryName(desiredPath) ?? outputFolder;
        var stem = Path.GetFileNameWithoutExtension(desiredPath);
        var extension = Path.GetExtension(desiredPath);
        // Tries "name (1).ext", "name (2).ext" and so on, skipping existing files and protected
        // paths. Numbered candidates therefore never overwrite anything.
        for (var index = 1; index < int.MaxValue; index++)
        {
            var candidatePath = Path.GetFullPath(Path.Combine(directory, $"{stem} ({index}){extension}"));
            if (!File.Exists(candidatePath) && !protectedPaths.Contains(candidatePath))
            {
                return candidatePath;
            }
        }

        throw new InvalidOperationException("A safe non-overwriting OCR output path could not be created.");
    }

    /// <summary>
    /// Same as the text variant except that the PDF name formatter supplies the file name before
    /// the shared collision handling.
    /// </summary>
    private static string CreateSafePdfOutputPath(
        string outputFolder,
        string namingPattern,
        string sourcePath,
        string languageCode,
        ISet<string> protectedPaths,
        DateTimeOffset timestamp,
        OutputCollisionBehavior collisionBehavior)
    {
        var sourceName = Path.GetFileNameWithoutExtension(sourcePath);
        var formattedName = OcrOutputNameFormatter.FormatPdfFileName(namingPattern, sourceName, languageCode, timestamp);
        return CreateSafeOutputPath(outputFolder, formattedName, protectedPaths, collisionBehavior);
    }

    private static string CreateSafeOutputPath(
        string outputFolder,
        string fileName,
        ISet<string> protectedPaths,
        OutputCollisionBehavior collisionBehavior)
    {
        var desiredPath = Path.GetFullPath(Path.Combine(outputFolder, fileName));
        if (!protectedPaths.Contains(desiredPath) &&
            (!File.Exists(desiredPath) || collisionBehavior == OutputCollisionBehavior.ReplaceExistingConfirmed))
        {
            return desiredPath;
        }

        var directory = Path.GetDirectoryName(desiredPath) ?? outputFolder;
        var stem = Path.GetFileNameWithoutExtension(desiredPath);
        var extension = Path.GetExtension(desiredPath);
        for (var index = 1; index < int.MaxValue; index++)
        {
            var candidatePath = Path.GetFullPath(Path.Combine(directory, $"{stem} ({index}){extension}"));
            if (!File.Exists(candidatePath) && !protectedPaths.Contains(candidatePath))
            {
                return candidatePath;
            }
        }

        throw new InvalidOperationException("A safe non-overwriting OCR output path could not be created.");
    }

    /// <summary>
    /// Source PDFs keep their original pages and gain a text layer. Any other source is treated as
    /// a list of page images.
    /// </summary>
    private static void WriteSearchablePdf(
        string outputPath,
        string documentTitle,
        string sourcePath,
        bool isPdfSource,
        IReadOnlyList<OcrPageImageResult> pages,
        CancellationToken cancellationToken)
    {
        if (isPdfSource)
        {
            WriteSearchablePdfFromSourcePdf(outputPath, documentTitle, sourcePath, pages, cancellationToken);
            return;
        }

        WriteSearchablePdfFromImages(outputPath, documentTitle, pages, cancellationToken);
    }

    private static void WriteSearchablePdfFromSourcePdf(
        string outputPath,
        string documentTitle,
        string sourcePath,
        IReadOnlyList<OcrPageImageResult> pages,
        CancellationToken cancellationToken)
    {
        // Pages are sorted so the complete-selection check and the imported page order both follow
        // source page numbers.
        var orderedPages = pages.OrderBy(page => page.PageNumber).ToArray();
        using var sourceTextGeometry = ExistingPdfTextGeometry.Open(sourcePath);
        using (var sourceDocument = PdfReader.Open(sourcePath, PdfDocumentOpenMode.Import))
        {
            // The import-mode document is disposed at the end of this block, before the modify
            // path reopens the source.
            if (!IsCompleteSourceDocumentSelection(orderedPages, sourceDocument.PageCount))
            {
                using var replacementDocument = new PdfDocument();
                replacementDocument.Info.Title = documentTitle;
                replacementDocument.Info.Creator = "BraroFen";

                foreach (var page in orderedPages)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Out-of-range page numbers are clamped to the first or last source page
                    // instead of throwing.
                    var sourceIndex = Math.Clamp(page.PageNumber - 1, 0, sourceDocument.PageCount - 1);
                    var replacementPage = replacementDocument.AddPage(sourceDocument.Pages[sourceIndex]);
                    var pageText = ExtractPageTextContent(replacementPage);
                    // Regions are requested at the imported page's point size, so their
                    // coordinates match the text layer being drawn.
                    var existingTextRegions = sourceTextGeometry.GetRegions(
                        page.PageNumber,
                        replacementPage.Width.Point,
                        replacementPage.Height.Point);
                    DrawInvisibleTextLayerOnPage(
                        replacementPage,
                        page.Recognition,
                        replacementPage.Width.Point,
                        replacementPage.Height.Point,
                        pageText,
                        existingTextRegions,
                        SelectSearchablePdfTextLayerRunMode(
                            PageLikelyHasTextContent(replacementPage),
                            existingTextRegions.Count));
                }

                replacementDocument.Save(outputPath);
                return;
            }
        }

        // Updating the source catalogue preserves document-level attributes,
        // bookmarks, forms, annotations and accessibility objects. It is only
        // used when the selected pages are the complete source in page order.
        WriteSearchablePdfByModifyingCompleteSource(
            outputPath,
            documentTitle,
            sourcePath,
            orderedPages,
            sourceTextGeometry,
            cancellationToken);
    }

    /// <summary>
    /// True only when the pages are exactly 1..N for an N-page source. Gaps, duplicates and extra
    /// or missing pages fail. Example: [1, 2, 2] for a 3-page source returns false.
    /// </summary>
    private static bool IsCompleteSourceDocumentSelection(
        IReadOnlyList<OcrPageImageResult> orderedPages,
        int sourcePageCount)
    {
        if (sourcePageCount < 1 || orderedPages.Count != sourcePageCount)
        {
            return false;
        }

        for (var index = 0; index < sourcePageCount; index++)
        {
            if (orderedPages[index].PageNumber != index + 1)
            {
                return false;
            }
        }

        return true;
    }

    private static void WriteSearchablePdfByModifyingCompleteSource(
        string outputPath,
        string documentTitle,
        string sourcePath,
        IReadOnlyList<OcrPageImageResult> orderedPages,
        ExistingPdfTextGeometry sourceTextGeometry,
        CancellationToken cancellationToken)
    {
        // Opening in modify mode and saving to outputPath writes the edited catalogue as a new
        // file.
        using var document = PdfReader.Open(sourcePath, PdfDocumentOpenMode.Modify);
        document.Info.Title = documentTitle;
        document.Info.Creator = "BraroFen";

        foreach (var pageResult in orderedPages)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Page numbers index directly, which is safe because only a complete 1..N selection
            // reaches this method.
            var pdfPage = document.Pages[pageResult.PageNumber - 1];
            var pageText = ExtractPageTextContent(pdfPage);
            var existingTextRegions = sourceTextGeometry.GetRegions(
                pageResult.PageNumber,
                pdfPage.Width.Point,
                pdfPage.Height.Point);
            DrawInvisibleTextLayerOnPage(
                pdfPage,
                pageResult.Recognition,
                pdfPage.Width.Point,
                pdfPage.Height.Point,
                pageText,
                existingTextRegions,
                SelectSearchablePdfTextLayerRunMode(
                    PageLikelyHasTextContent(pdfPage),
                    existingTextRegions.Count));
        }

        // Checked again before saving so a late cancellation writes no output file.
        cancellationToken.ThrowIfCancellationRequested();
        document.Save(outputPath);
    }

    /// <summary>
    /// Pages are added in the given order, not sorted. Each image is placed on a page whose
    /// orientation follows its pixel shape.
    /// </summary>
    private static void WriteSearchablePdfFromImages(
        string outputPath,
        string documentTitle,
        IReadOnlyList<OcrPageImageResult> pages,
        CancellationToken cancellationToken)
    {
        using var document = new PdfDocument();
        document.Info.Title = documentTitle;
        document.Info.Creator = "BraroFen";

        foreach (var pageResult in pages)
        {
            cancellationToken.ThrowIfCancellationRequested();
            using var image = XImage.FromFile(pageResult.ImagePath);
            var pdfPage = document.AddPage();
            // Only strictly wider images get a landscape page, so square images are placed
            // portrait.
            var landscape = image.PixelWidth > image.PixelHeight;
            var pageWidth = landscape ? A4LongSidePoints : A4ShortSidePoints;
            var pageHeight = landscape ? A4ShortSidePoints : A4LongSidePoints;
            var imageBounds = GetAspectFitBounds(image.PixelWidth, image.PixelHeight, pageWidth, pageHeight);
            pdfPage.Width = XUnit.FromPoint(pageWidth);
            pdfPage.Height = XUnit.FromPoint(pageHeight);
            // The crop box is set to the full page so viewers show the same area the image and
            // text were laid out on.
            pdfPage.CropBox = new PdfRectangle(new XRect(0, 0, pageWidth, pageHeight));
            using (var graphics = XGraphics.FromPdfPage(pdfPage))
            {
                graphics.DrawImage(
                    image,
                    imageBounds.X,
                    imageBounds.Y,
                    imageBounds.Width,
                    imageBounds.Height);
            }
            // Passing the image bounds maps OCR coordinates onto the drawn image rather than the
            // whole page. With no source text or regions supplied, no run is filtered out.
            DrawInvisibleTextLayerOnPage(
                pdfPage,
                pageResult.Recognition,
                pageWidth,
                pageHeight,
                runMode: SearchablePdfTextLayerRunMode.PreserveLines,
                contentBounds: imageBounds);
        }

        document.Save(outputPath);
    }

    /// <summary>
    /// Pages that already carry text, by content test or by region geometry, get compact word runs,
    /// and text-free pages keep whole lines.
    /// </summary>
    internal static SearchablePdfTextLayerRunMode SelectSearchablePdfTextLayerRunMode(
        bool pageHasNativeText,
        int existingTextRegionCount)
    {
        if (pageHasNativeText || existingTextRegionCount != 0)
        {
            return SearchablePdfTextLayerRunMode.CompactWords;
        }

        return SearchablePdfTextLayerRunMode.PreserveLines;
    }

    private static void DrawInvisibleTextLayerOnPage(
        PdfPage page,
        OcrRecognitionResult recognition,
        double pageWidth,
        double pageHeight,
        string? sourceTextToAvoid = null,
        IReadOnlyList<ExistingPdfTextRegion>? existingTextRegions = null,
        SearchablePdfTextLayerRunMode runMode = SearchablePdfTextLayerRunMode.CompactWords,
        XRect? contentBounds = null)
    {
        var drawableRuns = CreateDrawableTextRuns(
            recognition,
            pageWidth,
            pageHeight,
            sourceTextToAvoid,
            existingTextRegions,
            runMode,
            contentBounds);
        // Returning before any stream is appended leaves the page content untouched when nothing
        // needs drawing.
        if (drawableRuns.Count == 0)
        {
            return;
        }

        var textLayerStream = page.Contents.AppendContent();
        // Opens a saved graphics state and sets text rendering mode 0 before the drawn runs. The
        // matching Q stream closes the state after injection.
        textLayerStream.CreateStream(Encoding.ASCII.GetBytes("q\n0 Tr\n"));
        // The element count here marks where the text-layer content begins, so the injector only
        // edits streams added after this point.
        var actualTextStartContentIndex = page.Contents.Elements.Count;

        // Append mode adds the run drawing after the existing page content instead of replacing
        // it.
        using (var graphics = XGraphics.FromPdfPage(page, XGraphicsPdfPageOptions.Append))
        {
            foreach (var run in drawableRuns)
            {
                DrawTextRun(graphics, run, SearchablePdfTextBrush);
            }
        }

        var injectedActualTextRunCount = PdfActualTextContentInjector.Inject(
            page,
            actualTextStartContentIndex,
            drawableRuns);
        // A count mismatch throws before the caller saves, so no partly tagged text layer is
        // written.
        if (injectedActualTextRunCount != drawableRuns.Count)
        {
            throw new InvalidDataException(
                "The searchable PDF text layer could not preserve every Unicode text run.");
        }

        var closeStream = page.Contents.AppendContent();
        closeStream.CreateStream(Encoding.ASCII.GetBytes("Q\n"));
    }

    /// <summary>
    /// Runs are created in the coordinate space of the drawing bounds and then shifted onto the
    /// page. Precise existing regions filter by geometry, and otherwise runs are filtered by
    /// comparing text with the page's extracted text.
    /// </summary>
    private static IReadOnlyList<SearchablePdfTextRun> CreateDrawableTextRuns(
        OcrRecognitionResult recognition,
        double pageWidth,
        double pageHeight,
        string? sourceTextToAvoid = null,
        IReadOnlyList<ExistingPdfTextRegion>? existingTextRegions = null,
        SearchablePdfTextLayerRunMode runMode = SearchablePdfTextLayerRunMode.PreserveLines,
        XRect? contentBounds = null)
    {
        var drawableRuns = new List<SearchablePdfTextRun>();
        var hasPreciseExistingTextRegions = existingTextRegions is { Count: > 0 };
        var drawingBounds = contentBounds ?? new XRect(0, 0, pageWidth, pageHeight);
        foreach (var run in SearchablePdfTextLayerBuilder.CreateRuns(
                     recognition,
                     drawingBounds.Width,
                     drawingBounds.Height,
                     runMode))
        {
            var placedRun = PlaceTextRunInContentBounds(run, drawingBounds);
            if (hasPreciseExistingTextRegions
                    ? OverlapsExistingTextRegion(placedRun, existingTextRegions!)
                    : IsAlreadyPresentInSourceText(placedRun.Text, sourceTextToAvoid))
            {
                continue;
            }

            drawableRuns.Add(placedRun);
        }
        return drawableRuns;
    }

    /// <summary>
    /// Moves a run by the bounds origin, leaving its size and direction vectors as they are.
    /// Example: X 10 in bounds at X 20 becomes 30.
    /// </summary>
    internal static SearchablePdfTextRun PlaceTextRunInContentBounds(
        SearchablePdfTextRun sourceRun,
        XRect bounds)
    {
        return sourceRun with
        {
            X = sourceRun.X + bounds.X,
            Top = sourceRun.Top + bounds.Y,
            BaselineX = double.IsFinite(sourceRun.BaselineX)
                ? sourceRun.BaselineX + bounds.X
                : double.NaN,
            BaselineY = double.IsFinite(sourceRun.BaselineY)
                ? sourceRun.BaselineY + bounds.Y
                : double.NaN
        };
    }

    /// <summary>
    /// Scales the image uniformly to the largest size that fits and centres it. Example: a
    /// 2000x1000 image on an 800x600 page has scale min(0.4, 0.6) = 0.4, giving 800x400 at (0,
    /// 100).
    /// </summary>
    internal static XRect GetAspectFitBounds(
        int imageWidth,
        int imageHeight,
        double pageWidth,
        double pageHeight)
    {
        if (imageWidth <= 0 || imageHeight <= 0 ||
            !double.IsFinite(pageWidth) || !double.IsFinite(pageHeight) ||
            pageWidth <= 0 || pageHeight <= 0)
        {
            // Any invalid size throws, always naming imageWidth as the parameter.
            throw new ArgumentOutOfRangeException(nameof(imageWidth));
        }

        var scale = Math.Min(pageWidth / imageWidth, pageHeight / imageHeight);
        var drawnWidth = imageWidth * scale;
        var drawnHeight = imageHeight * scale;
        return new XRect(
            (pageWidth - drawnWidth) / 2d,
            (pageHeight - drawnHeight) / 2d,
            drawnWidth,
            drawnHeight);
    }

    /// <summary>
    /// Draws one run so that its glyphs span the run's width and follow its along and down
    /// direction vectors.
    /// </summary>
    internal static void DrawTextRun(XGraphics graphics, SearchablePdfTextRun run, XBrush brush)
    {
        if (string.IsNullOrWhiteSpace(run.Text) || run.Width <= 0 || run.Height <= 0)
        {
            return;
        }

        // A trailing space is drawn when ActualText ends with one, so word breaks between runs
        // survive text extraction.
        var layerText = run.Text + (run.ActualText?.EndsWith(' ') == true ? " " : string.Empty);
        // The font size is 82% of the run height, kept between 1.4 points and PointsPerInch.
        var fontSize = Math.Clamp(run.Height * 0.82, 1.4, PointsPerInch);
        var font = CreateEmbeddedTextLayerFont(layerText, fontSize);
        // Width is measured without the added space, so stretching fits only the visible text to
        // the run width.
        var measured = graphics.MeasureString(run.Text, font);
        if (measured.Width <= 0)
        {
            return;
        }

        var alongLength = Math.Sqrt(run.AlongX * run.AlongX + run.AlongY * run.AlongY);
        var downLength = Math.Sqrt(run.DownX * run.DownX + run.DownY * run.DownY);
        // A determinant near zero means the along and down vectors are nearly parallel, so the
        // down axis is rebuilt perpendicular to the along axis.
        var determinant = run.AlongX * run.DownY - run.AlongY * run.DownX;
        var horizontalScale = alongLength > 0.0001 ? run.AlongX / alongLength : 1;
        var verticalShear = alongLength > 0.0001 ? run.AlongY / alongLength : 0;
        // With no usable down vector the down axis is also set perpendicular to the along axis.
        var horizontalShear = downLength > 0.0001 ? run.DownX / downLength : -verticalShear;
        var verticalScale = downLength > 0.0001 ? run.DownY / downLength : horizontalScale;
        if (!double.IsFinite(determinant) || Math.Abs(determinant) < 0.08)
        {
            horizontalShear = -verticalShear;
            verticalScale = horizontalScale;
        }
        var usesExplicitBaseline = double.IsFinite(run.BaselineX) && double.IsFinite(run.BaselineY);
        // Without an explicit baseline the origin is moved 0.84 of the run height along the down
        // axis from the top-left corner.
        var x = usesExplicitBaseline ? run.BaselineX : run.X + horizontalShear * run.Height * 0.84;
        var top = usesExplicitBaseline ? run.BaselineY : run.Top + verticalScale * run.Height * 0.84;
        // Example: run width 100 and measured width 80 give a glyph stretch of 1.25. The stretch
        // is clamped to 0.2..6.
        var horizontalGlyphScale = Math.Clamp(run.Width / measured.Width, 0.2, 6);

        // The transform is saved and restored so it does not reach the next run.
        var state = graphics.Save();
        // Put the whole run into its physical content-stream coordinates.
        graphics.MultiplyTransform(new XMatrix(
            horizontalScale * horizontalGlyphScale,
            verticalShear * horizontalGlyphScale,
            horizontalShear,
            verticalScale,
            x,
            top));

        graphics.DrawString(
            layerText,
            font,
            brush,
            new XPoint(0, 0));
        graphics.Restore(state);
    }

    /// <summary>
    /// Tests a possibly rotated run against known text regions using the run's axis-aligned
    /// bounding box and a margin around each region.
    /// </summary>
    private static bool OverlapsExistingTextRegion(
        SearchablePdfTextRun run,
        IReadOnlyList<ExistingPdfTextRegion> existingTextRegions)
    {
        if (existingTextRegions.Count == 0 || run.Width <= 0 || run.Height <= 0)
        {
            return false;
        }

        var alongX = run.AlongX;
        var alongY = run.AlongY;
        var downX = run.DownX;
        var downY = run.DownY;
        // The four corners follow the along and down vectors, so rotated or skewed runs get a
        // correct bounding box.
        var corners = new[]
        {
            (run.X, run.Top),
            (run.X + alongX * run.Width, run.Top + alongY * run.Width),
            (run.X + downX * run.Height, run.Top + downY * run.Height),
            (run.X + alongX * run.Width + downX * run.Height,
                run.Top + alongY * run.Width + downY * run.Height)
        };
        var ocrLeft = corners.Min(point => point.Item1);
        var ocrTop = corners.Min(point => point.Item2);
        var ocrRight = corners.Max(point => point.Item1);
        var ocrBottom = corners.Max(point => point.Item2);
        var ocrWidth = Math.Max(1, ocrRight - ocrLeft);
        var ocrHeight = Math.Max(1, ocrBottom - ocrTop);

        foreach (var existingRegion in existingTextRegions)
        {
            // The margin is 35% of the region's smaller side, clamped to 1.5..5. Example: a 100x10
            // region gets 3.5.
            var margin = Math.Clamp(Math.Min(existingRegion.Width, existingRegion.Height) * 0.35, 1.5, 5);
            var existingLeft = existingRegion.Left - margin;
            var existingTop = existingRegion.Top - margin;
            var existingRight = existingRegion.Left + existingRegion.Width + margin;
            var existingBottom = existingRegion.Top + existingRegion.Height + margin;
            var left = Math.Max(ocrLeft, existingLeft);
            var top = Math.Max(ocrTop, existingTop);
            var right = Math.Min(ocrRight, existingRight);
            var bottom = Math.Min(ocrBottom, existingBottom);
            if (right <= left || bottom <= top)
            {
                continue;
            }

            var intersectionHeight = bottom - top;
            var heightCoverageOfExisting = intersectionHeight / Math.Max(
                1,
                Math.Min(ocrHeight, existingRegion.Height + margin * 2));
            var widthCoverageOfExisting = (right - left) / Math.Max(
                1,
                existingRegion.Width + margin * 2);
            var widthCoverageOfOcr = (right - left) / ocrWidth;
            var intersectionArea = (right - left) * (bottom - top);
            var ocrArea = ocrWidth * ocrHeight;

            // Any one of three tests is enough: the intersection covers most of the padded region
            // in both directions, or it covers nearly the full height and some of the run's width,
            // or it covers 18% of the run's area.
            if (heightCoverageOfExisting >= 0.45 && widthCoverageOfExisting >= 0.45)
            {
                return true;
            }

            if (heightCoverageOfExisting >= 0.68 && widthCoverageOfOcr >= 0.08)
            {
                return true;
            }

            if (intersectionArea / ocrArea >= 0.18)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Collects shown strings from the parsed content. When parsing fails or finds no text, raw
    /// stream bytes are used instead.
    /// </summary>
    private static string ExtractPageTextContent(PdfPage page)
    {
        var builder = new StringBuilder();
        try
        {
            var content = ContentReader.ReadContent(page);
            AppendTextContent(content, builder);
        }
        catch
        {
            // Unreadable content falls back to the raw content streams below.
        }

        if (builder.Length == 0)
        {
            // The raw fallback includes operators and other content-stream bytes decoded as UTF-8,
            // so the result is only a loose text for comparison.
            AppendRawPageContentText(page, builder);
        }

        return builder.ToString();
    }

    /// <summary>
    /// Recurses through sequences and appends the string operands of the four text-showing
    /// operators, each preceded by a space.
    /// </summary>
    private static void AppendTextContent(CObject contentObject, StringBuilder builder)
    {
        if (contentObject is CString cString)
        {
            builder.Append(' ').Append(cString.Value);
            return;
        }

        if (contentObject is COperator cOperator)
        {
            var name = cOperator.Name.ToString();
            // Strings under other operators are skipped so that names or marked-content values are
            // not taken as page text.
            if (name is "Tj" or "TJ" or "'" or "\"")
            {
                foreach (var operand in cOperator.Operands)
                {
                    AppendTextContent(operand, builder);
                }
            }

            return;
        }

        if (contentObject is CSequence cSequence)
        {
            foreach (var item in cSequence)
            {
                AppendTextContent(item, builder);
            }
        }
    }

    private static void AppendRawPageContentText(PdfPage page, StringBuilder builder)
    {
        foreach (var item in page.Contents.Elements)
        {
            var stream = (item as PdfDictionary) ?? (item as PdfReference)?.Value as PdfDictionary;
            var bytes = stream?.Stream?.UnfilteredValue;
            if (bytes is not { Length: > 0 })
            {
                continue;
            }

            builder.Append(' ').Append(Encoding.UTF8.GetString(bytes));
        }
    }

    /// <summary>
    /// Counts OCR text as already present when its normalized form occurs in the source text, or
    /// when enough of its longer tokens do.
    /// </summary>
    private static bool IsAlreadyPresentInSourceText(string ocrText, string? sourceText)
    {
        var source = NormalizeForTextLayerComparison(sourceText);
        var candidate = NormalizeForTextLayerComparison(ocrText);
        // A missing source or a candidate under 3 characters is never counted as present.
        if (source.Length == 0 || candidate.Length < 3)
        {
            return false;
        }

        if (source.Contains(candidate, StringComparison.Ordinal))
        {
            return true;
        }

        var candidateTokens = candidate.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Where(token => token.Length >= 3)
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        if (candidateTokens.Length == 0)
        {
            return false;
        }

        var matchedTokenCount = candidateTokens.Count(token => source.Contains(token, StringComparison.Ordinal));
        // One or two tokens must all match. Longer lists need 72% rounded up, for example 4 of 5.
        var requiredTokenCount = candidateTokens.Length <= 2
            ? candidateTokens.Length
            : (int)Math.Ceiling(candidateTokens.Length * 0.72);
        // The token route also needs a candidate of at least 8 characters.
        return matchedTokenCount >= requiredTokenCount && candidate.Length >= 8;
    }

    /// <summary>
    /// Folds text by compatibility, lowercases it and collapses each run of non-alphanumeric
    /// characters into one space. Example: "  Hello,   World!" becomes "hello world".
    /// </summary>
    private static string NormalizeForTextLayerComparison(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return string.Empty;
        }

        var builder = new StringBuilder(text.Length);
        // Starting as if a space was just written drops separators at the very start.
        bool lastWasSpace = true;
        var compatibilityNormalized = text.Normalize(NormalizationForm.FormKC).ToLowerInvariant();

        for (int i = 0; i < compatibilityNormalized.Length; i++)
        {
            char value = compatibilityNormalized[i];
            // Works per UTF-16 char, so surrogate pairs count as separators.
            if (char.IsLetterOrDigit(value))
            {
                builder.Append(value);
                lastWasSpace = false;
            }
            else if (!lastWasSpace)
            {
                builder.Append(' ');
                lastWasSpace = true;
            }
        }

        return builder.ToString().Trim();
    }

    /// <summary>
    /// Parses the content and checks it for text output. When parsing throws, a scan of the raw
    /// content bytes decides instead.
    /// </summary>
    private static bool PageLikelyHasTextContent(PdfPage page)
    {
        try
        {
            var content = ContentReader.ReadContent(page);
            return ContainsTextOutput(content);
        }
        catch
        {
            return PageContentBytesLikelyContainText(page);
        }
    }
}
