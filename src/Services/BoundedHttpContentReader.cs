/*
 * Reads an HTTP body as strictly validated UTF-8 text, capped at a byte limit. A declared
 * Content-Length above the limit fails before any body is read. The stream is then copied in 16
 * KiB chunks with a running total, so bodies without a length header, or with a wrong one, are
 * still cut off. Invalid UTF-8 surfaces as InvalidDataException instead of being replaced
 * silently.
 */
using System.IO;
using System.Net.Http;
using System.Text;

namespace BraroFen.Services;

internal static class BoundedHttpContentReader
{
    public static async Task<string> ReadUtf8StringAsync(
        HttpContent content,
        long maximumBytes,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(content);
        if (maximumBytes < 1) throw new ArgumentOutOfRangeException(nameof(maximumBytes));
        if (content.Headers.ContentLength is { } declaredLength && declaredLength > maximumBytes)
        {
            throw new InvalidDataException("The HTTP response exceeded the safe size limit.");
        }

        await using var source = await content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        using var destination = new MemoryStream();
        var buffer = new byte[16 * 1024];
        long totalBytes = 0;
        while (true)
        {
            var bytesRead = await source.ReadAsync(buffer, cancellationToken).ConfigureAwait(false);
            if (bytesRead == 0) break;
            totalBytes += bytesRead;
            if (totalBytes > maximumBytes)
            {
                throw new InvalidDataException("The HTTP response exceeded the safe size limit.");
            }

            destination.Write(buffer, 0, bytesRead);
        }

        try
        {
            // GetBuffer avoids a copy but may return spare capacity, so only Length bytes are
            // decoded. The decoder keeps a leading byte order mark as U+FEFF, which TrimStart then
            // drops.
            return new UTF8Encoding(false, throwOnInvalidBytes: true).GetString(destination.GetBuffer(), 0, checked((int)destination.Length)).TrimStart('\uFEFF');
        }
        catch (DecoderFallbackException exception)
        {
            throw new InvalidDataException("The HTTP response was not valid UTF-8.", exception);
        }
    }
}
