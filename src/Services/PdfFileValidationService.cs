/*
 * Sorts a single file path into a PdfFileItem carrying a validation state and a message key. The
 * checks run in a fixed order: existence, a .pdf extension, non-zero length, a "%PDF-" marker in
 * the first 1024 bytes, and finally a read-only open with PdfSharp. A failed check returns at once
 * through CreateInvalidItem, so the costlier steps only see files that passed the cheaper ones.
 * I/O and access errors in the metadata and header steps become Locked, and listed PdfSharp
 * failures become Encrypted, Unsupported or Corrupt. Only a successful open yields Valid with a
 * page count.
 */
using BraroFen.Models;
using PdfSharp.Pdf.IO;
using System.IO;

namespace BraroFen.Services;

public sealed class PdfFileValidationService : IPdfFileValidationService
{
    /// <summary>
    /// Size of the leading window scanned for the signature; the marker may sit anywhere inside it,
    /// not only at offset 0.
    /// </summary>
    private const int PdfHeaderSearchLength = 1024;

    private static readonly byte[] PdfSignature = "%PDF-"u8.ToArray();

    public async Task<PdfFileItem> ValidateAsync(string path, CancellationToken cancellationToken = default)
    {
        // A null or blank path is reported as Missing before any FileInfo is built.
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            return CreateInvalidItem(path, PdfValidationState.Missing, "Validation.Pdf.Missing");
        }

        var fileInfo = new FileInfo(path);
        var displayName = fileInfo.Name;
        long fileLength;
        DateTime lastWriteTimeUtc;

        try
        {
            // Re-reads the metadata so that a file removed since the File.Exists check is still
            // reported as Missing.
            fileInfo.Refresh();
            if (!fileInfo.Exists)
            {
                return CreateInvalidItem(path, PdfValidationState.Missing, "Validation.Pdf.Missing");
            }

            // The extension check ignores case, so "Report.PDF" passes; the content is only
            // checked later.
            if (!fileInfo.Extension.Equals(".pdf", StringComparison.OrdinalIgnoreCase))
            {
                return CreateInvalidItem(path, PdfValidationState.NonPdf, "Validation.Pdf.NonPdfExtension", fileInfo);
            }

            // Length and timestamp are read inside the try so that an access error here maps to
            // Locked.
            fileLength = fileInfo.Length;
            lastWriteTimeUtc = fileInfo.LastWriteTimeUtc;
        }
        catch (IOException)
        {
            // No FileInfo is passed, so the item gets its name from the path, a size of 0 and no
            // timestamp.
            return CreateInvalidItem(path, PdfValidationState.Locked, "Validation.Pdf.Locked");
        }
        catch (UnauthorizedAccessException)
        {
            return CreateInvalidItem(path, PdfValidationState.Locked, "Validation.Pdf.Locked");
        }

        // Empty files are rejected before any stream is opened.
        if (fileLength == 0)
        {
            return CreateInvalidItem(path, PdfValidationState.ZeroByte, "Validation.Pdf.ZeroByte", fileInfo);
        }

        try
        {
            // FileShare.Read lets other readers keep the file open, but a process holding it for
            // writing makes Open throw, which is reported as Locked below.
            await using var stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            var hasPdfSignature = await HasPdfSignatureAsync(stream, cancellationToken).ConfigureAwait(false);
            if (!hasPdfSignature)
            {
                return CreateInvalidItem(path, PdfValidationState.NonPdf, "Validation.Pdf.InvalidSignature", fileInfo);
            }
        }
        catch (IOException)
        {
            return CreateInvalidItem(path, PdfValidationState.Locked, "Validation.Pdf.Locked", fileInfo);
        }
        catch (UnauthorizedAccessException)
        {
            return CreateInvalidItem(path, PdfValidationState.Locked, "Validation.Pdf.Locked", fileInfo);
        }

        try
        {
            // PageCount is read while the parsed document is still open; IsEncrypted is false on
            // this path.
            using var document = PdfReader.Open(path, PdfDocumentOpenMode.ReadOnly);
            return new PdfFileItem(
                path,
                displayName,
                fileLength,
                document.PageCount,
                false,
                lastWriteTimeUtc,
                PdfValidationState.Valid,
                "Validation.Pdf.Valid");
        }
        catch (Exception exception) when (IsEncryptedException(exception))
        {
            // This filter runs first, so any exception whose message matches is reported as
            // Encrypted even if its type is listed in the Corrupt branch.
            return CreateInvalidItem(path, PdfValidationState.Encrypted, "Validation.Pdf.Encrypted", fileInfo, isEncrypted: true);
        }
        catch (NotSupportedException)
        {
            return CreateInvalidItem(path, PdfValidationState.Unsupported, "Validation.Pdf.Unsupported", fileInfo);
        }
        catch (Exception exception) when (exception is PdfReaderException or InvalidOperationException or IOException or ArgumentOutOfRangeException)
        {
            // Exceptions of any other type propagate to the caller.
            return CreateInvalidItem(path, PdfValidationState.Corrupt, "Validation.Pdf.Corrupt", fileInfo);
        }
    }

    private static async Task<bool> HasPdfSignatureAsync(Stream stream, CancellationToken cancellationToken)
    {
        var buffer = new byte[PdfHeaderSearchLength];
        var totalRead = 0;
        // Loops because ReadAsync may return fewer bytes than requested; it stops once 1024 bytes
        // are read or at end of stream.
        while (totalRead < buffer.Length)
        {
            var bytesRead = await stream
                .ReadAsync(buffer.AsMemory(totalRead, buffer.Length - totalRead), cancellationToken)
                .ConfigureAwait(false);
            if (bytesRead == 0)
            {
                break;
            }

            totalRead += bytesRead;
        }

        // Only the bytes actually read are searched, so a 300-byte file is searched over 300 bytes
        // and the unused zeros are ignored.
        var headerSpan = buffer.AsSpan(0, totalRead);
        return headerSpan.IndexOf(PdfSignature) >= 0;
    }

    /// <summary>
    /// Detects encryption from the message text alone, matching "password", "encrypt" or "owner"
    /// without regard to case.
    /// </summary>
    private static bool IsEncryptedException(Exception exception)
    {
        var message = exception.Message;
        return message.Contains("password", StringComparison.OrdinalIgnoreCase)
            || message.Contains("encrypt", StringComparison.OrdinalIgnoreCase)
            || message.Contains("owner", StringComparison.OrdinalIgnoreCase);
    }

    private static PdfFileItem CreateInvalidItem(
        string path,
        PdfValidationState state,
        string validationMessageKey,
        FileInfo? fileInfo = null,
        bool isEncrypted = false)
    {
        // A null path becomes an empty string, and without a FileInfo the display name falls back
        // to the file name in the path.
        return new PdfFileItem(
            path ?? string.Empty,
            fileInfo?.Name ?? (string.IsNullOrWhiteSpace(path) ? string.Empty : Path.GetFileName(path)),
            TryGetLength(fileInfo),
            PageCount: null,
            isEncrypted,
            TryGetLastWriteTimeUtc(fileInfo),
            state,
            validationMessageKey);
    }

    /// <summary>
    /// Returns 0 when there is no FileInfo, when it reports the file as absent, or when reading the
    /// length fails.
    /// </summary>
    private static long TryGetLength(FileInfo? fileInfo)
    {
        try
        {
            return fileInfo is not null && fileInfo.Exists ? fileInfo.Length : 0;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return 0;
        }
    }

    private static DateTime? TryGetLastWriteTimeUtc(FileInfo? fileInfo)
    {
        try
        {
            return fileInfo is not null && fileInfo.Exists ? fileInfo.LastWriteTimeUtc : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
