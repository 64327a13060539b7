/*
 * Splits one PDF into several PDFs using one of four request modes: page ranges, every N pages,
 * one file per page, or chosen pages. SplitAsync validates the request and the source file, then
 * builds a plan through CreatePlan. The plan holds each part's 1-based page list and an output
 * path that does not collide with the source or with other parts. ExecutePlan then runs on a
 * thread-pool thread. It copies each part's pages into a temporary file and moves that file to its
 * planned path through a commit journal. The temporary-file and created-output lists are shared
 * with SplitAsync, so its cancel and error branches can delete whatever was written; the journal
 * is marked complete only after every part succeeds.
 */
using BraroFen.Models;

namespace BraroFen.Services;

public sealed class PdfSplitService : IPdfSplitService
{
    private readonly IPdfFileValidationService validationService;
    private readonly IAppLogger logger;
    private readonly TimeProvider timeProvider;
    /// <summary>
    /// Optional; when null, SplitAsync runs without waiting for a lease.
    /// </summary>
    private readonly IProcessingConcurrencyGate? concurrencyGate;

    /// <summary>
    /// Every dependency is optional and falls back to a default, so the service can be built with
    /// no arguments.
    /// </summary>
    public PdfSplitService(
        IPdfFileValidationService? validationService = null,
        IAppLogger? logger = null,
        TimeProvider? timeProvider = null,
        IProcessingConcurrencyGate? concurrencyGate = null)
    {
        this.validationService = validationService ?? new PdfFileValidationService();
        this.logger = logger ?? NullAppLogger.Instance;
        this.timeProvider = timeProvider ?? TimeProvider.System;
        this.concurrencyGate = concurrencyGate;
    }

    /// <summary>
    /// Throws instead of returning a failure key, because SplitAsync has already validated the
    /// request by the time it calls this. Direct callers get an exception for bad input.
    /// </summary>
    public PdfSplitPlan CreatePlan(PdfSplitRequest request, PdfFileItem sourceFile)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(sourceFile);

        if (!sourceFile.IsValid || !sourceFile.PageCount.HasValue)
        {
            throw new InvalidOperationException("A valid source PDF with a page count is required.");
        }

        if (string.IsNullOrWhiteSpace(request.OutputFolder))
        {
            throw new ArgumentException("An output folder is required.", nameof(request));
        }

        if (string.IsNullOrWhiteSpace(request.NamingPattern))
        {
            throw new ArgumentException("A naming pattern is required.", nameof(request));
        }

        var sourceName = Path.GetFileNameWithoutExtension(sourceFile.Path);
        // Starts with the source's full path, so no output can ever be planned over the source
        // file, even when replacement is confirmed.
        var protectedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            Path.GetFullPath(sourceFile.Path)
        };
        // Read once, so every part's name uses the same timestamp.
        var operationTimestamp = timeProvider.GetLocalNow();
        var parts = CreatePartDefinitions(request, sourceFile.PageCount.Value);
        // The lambda has a side effect, adding each chosen path to protectedPaths. ToArray forces
        // the parts to run in order, so a later part whose name formats to the same string gets a
        // numbered path instead.
        var plannedParts = parts.Select((part, index) =>
        {
            var fileName = PdfSplitOutputNameFormatter.Format(
                request.NamingPattern,
                sourceName,
                index + 1,
                part.RangeLabel,
                operationTimestamp);
            var outputPath = CreateOutputPath(
                request.OutputFolder,
                fileName,
                protectedPaths,
                request.CollisionBehavior);
            protectedPaths.Add(outputPath);
            return new PdfSplitPartPlan(index + 1, part.RangeLabel, part.PageNumbers, outputPath);
        }).ToArray();

        // Reached, for example, in SinglePagePdfs mode on a document with a page count of zero.
        if (plannedParts.Length == 0)
        {
            throw new ArgumentException("At least one split output part is required.", nameof(request));
        }

        return new PdfSplitPlan(sourceFile.Path, sourceName, plannedParts);
    }

    /// <summary>
    /// Validation problems are returned as failure results with message keys, not thrown.
    /// Cancellation and other exceptions are also turned into results by the catch blocks.
    /// </summary>
    public async Task<PdfSplitResult> SplitAsync(
        PdfSplitRequest request,
        IProgress<ProgressInfo>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        var operationId = Guid.NewGuid();
        var temporaryFiles = new List<string>();
        var createdOutputs = new List<string>();
        // Complete is called only on the success path. The journal is disposed when the method
        // returns, whichever way it exits.
        using var outputJournal = new OutputCommitJournal();

        try
        {
            // Acquired inside the try block, so a cancellation while waiting for the gate ends in
            // the UserCancelled result. The lease is released when the try block exits.
            using var gateLease = concurrencyGate is null
                ? null
                : await concurrencyGate.EnterAsync(cancellationToken).ConfigureAwait(false);
            progress?.Report(new ProgressInfo(operationId, "Split PDF", 0, string.Empty, false));

            if (string.IsNullOrWhiteSpace(request.SourcePath))
            {
                return PdfSplitResult.ValidationFailure("Validation.SelectAtLeastOnePdf", stopwatch.Elapsed);
            }

            if (string.IsNullOrWhiteSpace(request.OutputFolder))
            {
                return PdfSplitResult.ValidationFailure("Validation.ChooseOutputFolder", stopwatch.Elapsed);
            }

            if (string.IsNullOrWhiteSpace(request.NamingPattern))
            {
                return PdfSplitResult.ValidationFailure("Split.Validation.NamingPatternRequired", stopwatch.Elapsed);
            }

            cancellationToken.ThrowIfCancellationRequested();
            // The source is opened here to confirm it is a readable PDF and to get its page count.
            // Later checks depend on that count.
            var sourceFile = await validationService.ValidateAsync(request.SourcePath, cancellationToken).ConfigureAwait(false);
            if (!sourceFile.IsValid || !sourceFile.PageCount.HasValue)
            {
                return PdfSplitResult.ValidationFailure(
                    sourceFile.ValidationMessageKey,
                    stopwatch.Elapsed);
            }

            // Catches mode-specific problems as failure keys before CreatePlan, which would
            // otherwise throw an ArgumentException. That exception would land in the generic error
            // branch and be logged as unexpected.
            var requestValidationKey = ValidateRequestShape(request, sourceFile.PageCount.Value);
            if (requestValidationKey is not null)
            {
                return PdfSplitResult.ValidationFailure(requestValidationKey, stopwatch.Elapsed);
            }

            var plan = CreatePlan(request, sourceFile);
            Directory.CreateDirectory(request.OutputFolder);

            // The PdfSharp work is synchronous, so it is moved off the caller's thread. The two
            // lists are passed by reference, so the catch blocks see every path added before a
            // failure.
            var executionResult = await Task.Run(
                () => ExecutePlan(
                    plan,
                    temporaryFiles,
                    createdOutputs,
                    outputJournal,
                    request.CollisionBehavior,
                    sourceFile.FileSize,
                    operationId,
                    progress,
                    cancellationToken),
                cancellationToken).ConfigureAwait(false);

            stopwatch.Stop();
            outputJournal.Complete();
            return PdfSplitResult.Success(
                executionResult.OutputPaths,
                plan.TotalPageReferences,
                sourceFile.FileSize,
                executionResult.OutputTotalSize,
                stopwatch.Elapsed);
        }
        catch (OperationCanceledException)
        {
            DeleteTemporaryOutputs(temporaryFiles);
            DeleteTemporaryOutputs(createdOutputs);
            stopwatch.Stop();
            return PdfSplitResult.UserCancelled(stopwatch.Elapsed);
        }
        catch (Exception exception)
        {
            DeleteTemporaryOutputs(temporaryFiles);
            DeleteTemporaryOutputs(createdOutputs);
            stopwatch.Stop();
            // Uses CancellationToken.None so the error is still logged when the caller's token has
            // fired.
            var logPath = await logger.WriteAsync(
                AppLogLevel.Error,
                "PDF split operation failed.",
                exception,
                new Dictionary<string, string>
                {
                    ["SourcePath"] = request.SourcePath,
                    ["OutputFolder"] = request.OutputFolder,
                    ["Mode"] = request.Mode.ToString()
                },
                CancellationToken.None).ConfigureAwait(false);
            return PdfSplitResult.UnexpectedError(logPath, stopwatch.Elapsed);
        }
    }

    /// <summary>
    /// Opens the source once in Import mode and reuses it for every part. Page numbers in the plan
    /// are 1-based and are shifted to the 0-based Pages index.
    /// </summary>
    private static SplitExecutionResult ExecutePlan(
        PdfSplitPlan plan,
        ICollection<string> temporaryFiles,
        ICollection<string> createdOutputs,
        OutputCommitJournal outputJournal,
        OutputCollisionBehavior collisionBehavior,
        long sourceSize,
        Guid operationId,
        IProgress<ProgressInfo>? progress,
        CancellationToken cancellationToken)
    {
        var outputPaths = new List<string>();
        long outputTotalSize = 0;

        using var sourceDocument = PdfSharp.Pdf.IO.PdfReader.Open(
            plan.SourcePath,
            PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import);

        for (var index = 0; index < plan.Parts.Count; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var partPlan = plan.Parts[index];
            var temporaryPath = TemporaryOutputFile.CreatePdfPath("split");
            // Recorded before Save, so a file left by a failed or cancelled save is still cleaned
            // up.
            temporaryFiles.Add(temporaryPath);

            using (var partDocument = new PdfSharp.Pdf.PdfDocument())
            {
                foreach (var pageNumber in partPlan.PageNumbers)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    partDocument.AddPage(sourceDocument.Pages[pageNumber - 1]);
                }

                partDocument.Save(temporaryPath);
            }

            cancellationToken.ThrowIfCancellationRequested();
            // Overwriting an existing file is allowed only when replacement was confirmed. The
            // path returned by the journal is the one recorded and reported.
            var finalPath = outputJournal.MoveToFinal(
                temporaryPath,
                partPlan.OutputPath,
                collisionBehavior == OutputCollisionBehavior.ReplaceExistingConfirmed);
            // After the move, the file is tracked as a created output instead of a temporary file,
            // so cleanup targets its final location.
            temporaryFiles.Remove(temporaryPath);
            outputPaths.Add(finalPath);
            createdOutputs.Add(finalPath);
            var outputInfo = new FileInfo(finalPath);
            outputTotalSize += outputInfo.Length;
            // Progress is the fraction of parts finished. With 3 parts, the second part reports (2
            // / 3) × 100 ≈ 66.67.
            progress?.Report(new ProgressInfo(
                operationId,
                "Split PDF",
                ((index + 1d) / plan.Parts.Count) * 100d,
                string.Empty,
                false));
        }

        return new SplitExecutionResult(outputPaths, outputTotalSize);
    }

    /// <summary>
    /// Returns null when the request fits the mode. SinglePagePdfs has no extra checks here. For
    /// SelectedPages, the empty-list check comes before the bounds check. With a page count of 10,
    /// selecting page 0 or page 11 yields the out-of-bounds key.
    /// </summary>
    private static string? ValidateRequestShape(PdfSplitRequest request, int pageCount)
    {
        return request.Mode switch
        {
            PdfSplitMode.ExtractRanges => PageRangeSpec.Parse(request.RangeText, pageCount).ValidationMessageKey,
            PdfSplitMode.EveryNPages when request.EveryNPages < 1 => "Split.Validation.EveryNRequired",
            PdfSplitMode.SelectedPages when request.SelectedPageNumbers.Count == 0 => "Split.Validation.SelectPreviewPages",
            PdfSplitMode.SelectedPages when request.SelectedPageNumbers.Any(page => page < 1 || page > pageCount) => "Validation.PageRange.OutOfBounds",
            _ => null
        };
    }

    private static IReadOnlyList<SplitPartDefinition> CreatePartDefinitions(PdfSplitRequest request, int pageCount)
    {
        return request.Mode switch
        {
            PdfSplitMode.ExtractRanges => CreateRangeParts(request.RangeText, pageCount),
            PdfSplitMode.EveryNPages => CreateEveryNParts(request.EveryNPages, pageCount),
            PdfSplitMode.SinglePagePdfs => Enumerable.Range(1, pageCount)
                .Select(page => new SplitPartDefinition(page.ToString(System.Globalization.CultureInfo.InvariantCulture), [page]))
                .ToArray(),
            PdfSplitMode.SelectedPages => request.SelectedPageNumbers
                .Distinct()
                .Order()
                .Select(page => new SplitPartDefinition(page.ToString(System.Globalization.CultureInfo.InvariantCulture), [page]))
                .ToArray(),
            _ => throw new ArgumentOutOfRangeException(nameof(request), "Unsupported split mode.")
        };
    }

    /// <summary>
    /// Labels depend on the segment. A single page gives "3". A segment with no end page gives
    /// "4-end", which covers pages 4 to 10 in a 10-page file. Any other range gives "2-5". Because
    /// the single-page case is checked first, "10-end" in a 10-page file is labelled "10".
    /// </summary>
    private static IReadOnlyList<SplitPartDefinition> CreateRangeParts(string rangeText, int pageCount)
    {
        var parseResult = PageRangeSpec.Parse(rangeText, pageCount);
        if (!parseResult.IsSuccess || parseResult.Spec is null)
        {
            throw new ArgumentException(parseResult.ValidationMessageKey ?? "Validation.PageRange.Invalid", nameof(rangeText));
        }

        return parseResult.Spec.Segments.Select(segment =>
        {
            var endPage = segment.ResolveEndPage(pageCount);
            var label = segment.StartPage == endPage
                ? segment.StartPage.ToString(System.Globalization.CultureInfo.InvariantCulture)
                : segment.EndsAtLastPage
                    ? $"{segment.StartPage}-end"
                    : $"{segment.StartPage}-{endPage}";
            var pages = Enumerable.Range(segment.StartPage, endPage - segment.StartPage + 1).ToArray();
            return new SplitPartDefinition(label, pages);
        }).ToArray();
    }

    /// <summary>
    /// With 7 pages and N = 3, this yields "1-3", "4-6" and "7", and the last part holds only the
    /// leftover page. The guard matters because CreatePlan is public and can be called without
    /// SplitAsync's validation.
    /// </summary>
    private static IReadOnlyList<SplitPartDefinition> CreateEveryNParts(int everyNPages, int pageCount)
    {
        if (everyNPages < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(everyNPages), "Pages per part must be positive.");
        }

        var parts = new List<SplitPartDefinition>();
        for (var start = 1; start <= pageCount; start += everyNPages)
        {
            var end = Math.Min(pageCount, start + everyNPages - 1);
            var label = start == end
                ? start.ToString(System.Globalization.CultureInfo.InvariantCulture)
                : $"{start}-{end}";
            parts.Add(new SplitPartDefinition(label, Enumerable.Range(start, end - start + 1).ToArray()));
        }

        return parts;
    }

    /// <summary>
    /// The sanitized name always ends in ".pdf". It is used as is when it is not protected and is
    /// either free on disk or replacement was confirmed. Otherwise " (n)" is appended, with n
    /// counting up from 1. "Report.pdf" becomes "Report (1).pdf", then "Report (2).pdf", skipping
    /// both existing files and paths already planned.
    /// </summary>
    private static string CreateOutputPath(
        string outputFolder,
        string requestedFileName,
        ISet<string> protectedPaths,
        OutputCollisionBehavior collisionBehavior)
    {
        var sanitizedName = EnsurePdfExtension(SanitizeFileName(requestedFileName));
        var requestedPath = Path.GetFullPath(Path.Combine(outputFolder, sanitizedName));

        if (!protectedPaths.Contains(requestedPath) &&
            (!File.Exists(requestedPath) || collisionBehavior == OutputCollisionBehavior.ReplaceExistingConfirmed))
        {
            return requestedPath;
        }

        // Falls back to the requested folder if the full path has no directory part.
        var directory = Path.GetDirectoryName(requestedPath) ?? outputFolder;
        var baseName = Path.GetFileNameWithoutExtension(requestedPath);
        var extension = Path.GetExtension(requestedPath);
        for (var index = 1; index < int.MaxValue; index++)
        {
            var candidatePath = Path.GetFullPath(Path.Combine(
                directory,
                $"{baseName} ({index}){extension}"));

            if (!File.Exists(candidatePath) && !protectedPaths.Contains(candidatePath))
            {
                return candidatePath;
            }
        }

        throw new InvalidOperationException("A safe non-overwriting split output path could not be created.");
    }

    /// <summary>
    /// Gives the sanitizer a fixed fallback file name.
    /// </summary>
    private static string SanitizeFileName(string fileName)
    {
        return SafeFileNameSanitizer.Sanitize(fileName, "Taldetix Split.pdf");
    }

    /// <summary>
    /// "report.txt" becomes "report.pdf", "report" becomes "report.pdf", and "Report.PDF" is kept
    /// as is, because the extension compare ignores case.
    /// </summary>
    private static string EnsurePdfExtension(string fileName)
    {
        return Path.GetExtension(fileName).Equals(".pdf", StringComparison.OrdinalIgnoreCase)
            ? fileName
            : Path.GetFileNameWithoutExtension(fileName) + ".pdf";
    }

    /// <summary>
    /// Works on a snapshot of the list and skips files that are already gone. IO and access errors
    /// are ignored, so one locked file does not stop cleanup of the rest or replace the result
    /// being returned.
    /// </summary>
    private static void DeleteTemporaryOutputs(IEnumerable<string> temporaryFiles)
    {
        foreach (var temporaryFile in temporaryFiles.ToArray())
        {
            if (!File.Exists(temporaryFile))
            {
                continue;
            }

            try
            {
                TemporaryOutputFile.DeleteQuietly(temporaryFile);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }

    /// <summary>
    /// One planned output part: a label used in the file name, and the 1-based source pages in
    /// output order.
    /// </summary>
    private sealed record SplitPartDefinition(
        string RangeLabel,
        IReadOnlyList<int> PageNumbers);

    /// <summary>
    /// Final paths in part order, plus the sum of their sizes on disk.
    /// </summary>
    private sealed record SplitExecutionResult(
        IReadOnlyList<string> OutputPaths,
        long OutputTotalSize);
}
