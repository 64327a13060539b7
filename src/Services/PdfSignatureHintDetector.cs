/*
 * Scans a file's raw bytes in chunks for any of a few ASCII signature markers, returning true at
 * the first hit and false at end of file or on common file errors. The synchronous and
 * asynchronous methods run the same loop. Each read fills the buffer after a carried tail. The
 * filled part goes to the shared marker search. The last few bytes then move to the front, so a
 * marker split across two reads is still found. Cancellation reaches the caller instead of
 * becoming false.
 */
using System.Buffers;
using System.IO;
using System.Text;

namespace BraroFen.Services;

/// <summary>
/// Cheaply detects common PDF signature markers. The markers use ASCII bytes because PDF
/// keywords and signature dictionary names are ASCII even when document text is compressed.
/// </summary>
internal static class PdfSignatureHintDetector
{
    /// <summary>
    /// Size of each read, also passed as the FileStream's internal buffer size.
    /// </summary>
    private const int BufferSize = 64 * 1024;
    /// <summary>
    /// Matching is by substring, so any longer name starting with "/Sig" also counts as a hit.
    /// </summary>
    private static readonly byte[][] Markers =
    {
        Encoding.ASCII.GetBytes("/ByteRange"),
        Encoding.ASCII.GetBytes("/Sig"),
        Encoding.ASCII.GetBytes("/DocMDP"),
    };

    public static bool HasLikelyDigitalSignature(
        string path,
        CancellationToken cancellationToken = default)
    {
        try
        {
            cancellationToken.ThrowIfCancellationRequested();

            // The longest marker, "/ByteRange", has 10 bytes, so 9 are carried. One byte fewer is
            // enough, because a complete marker inside the tail was already found in the previous
            // search.
            int overlapLength = Markers.Max(marker => marker.Length) - 1;
            // Sized for one full chunk plus the carried tail, so each read can request a full
            // chunk.
            var buffer = new byte[BufferSize + overlapLength];
            int carriedLength = 0;
            using var stream = new FileStream(
                path,
                FileMode.Open,
                FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete,
                BufferSize,
                FileOptions.SequentialScan);

            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();

                // Reads land after the carried bytes. A read may return fewer bytes than
                // requested.
                int bytesRead = stream.Read(
                    buffer,
                    carriedLength,
                    buffer.Length - carriedLength);
                // A zero-byte read means end of file with no marker seen.
                if (bytesRead == 0)
                {
                    return false;
                }

                int length = carriedLength + bytesRead;
                if (ContainsMarker(buffer, length))
                {
                    return true;
                }

                // Min covers short data. A first read of 5 bytes carries all 5, not 9.
                carriedLength = Math.Min(overlapLength, length);
                Buffer.BlockCopy(
                    buffer,
                    length - carriedLength,
                    buffer,
                    0,
                    carriedLength);
            }
        }
        catch (OperationCanceledException)
        {
            // Rethrown so the caller sees cancellation, not a false result.
            throw;
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            // Missing files, denied access, bad paths and similar failures are reported as no
            // signature.
            return false;
        }
    }

    public static async Task<bool> HasLikelyDigitalSignatureAsync(
        string path,
        CancellationToken cancellationToken = default)
    {
        try
        {
            byte[][] markers = Markers;
            int overlapLength = markers.Max(marker => marker.Length) - 1;
            // A rented array can be longer than requested. The read at ReadAsync therefore uses
            // the requested size, not the array length.
            byte[] buffer = ArrayPool<byte>.Shared.Rent(BufferSize + overlapLength);
            try
            {
                int carriedLength = 0;
                await using var stream = new FileStream(
                    path,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete,
                    BufferSize,
                    FileOptions.SequentialScan | FileOptions.Asynchronous);

                while (true)
                {
                    // Cancellation is checked only through this token, not before the file is
                    // opened.
                    int bytesRead = await stream.ReadAsync(
                        buffer.AsMemory(carriedLength, BufferSize + overlapLength - carriedLength),
                        cancellationToken).ConfigureAwait(false);
                    if (bytesRead == 0)
                    {
                        return false;
                    }

                    int length = carriedLength + bytesRead;
                    if (ContainsMarker(buffer, length))
                    {
                        return true;
                    }

                    carriedLength = Math.Min(overlapLength, length);
                    Buffer.BlockCopy(
                        buffer,
                        length - carriedLength,
                        buffer,
                        0,
                        carriedLength);
                }
            }
            finally
            {
                // Runs on every exit, including the early returns and exceptions.
                ArrayPool<byte>.Shared.Return(buffer);
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return false;
        }
    }

    /// <summary>
    /// Only the first length bytes are searched. Older bytes left past that point in a reused or
    /// rented buffer are ignored.
    /// </summary>
    private static bool ContainsMarker(byte[] buffer, int length)
    {
        ReadOnlySpan<byte> searchSpan = buffer.AsSpan(0, length);
        foreach (var marker in Markers)
        {
            if (searchSpan.IndexOf(marker) >= 0)
            {
                return true;
            }
        }

        return false;
    }
}
