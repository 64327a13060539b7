/*
 * Reads a whole file into a byte array while refusing files larger than a caller-supplied limit.
 * The limit is checked against the reported length before reading and again against the running
 * byte count while copying, so a file that grows during the read is still rejected. A pooled
 * buffer carries each chunk into a memory stream, and the buffer is returned in every case.
 */
using System.Buffers;
using System.IO;

namespace BraroFen.Services;

internal static class BoundedFileReader
{
    private const int BufferSize = 16 * 1024;

    public static async Task<byte[]> ReadAllBytesAsync(string path, long maximumBytes, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("A file path is required.", nameof(path));
        // The upper bound keeps the limit within what a single array or memory stream can hold and
        // makes the int cast below safe.
        if (maximumBytes <= 0 || maximumBytes > int.MaxValue) throw new ArgumentOutOfRangeException(nameof(maximumBytes));

        await using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, BufferSize, FileOptions.Asynchronous | FileOptions.SequentialScan);
        if (input.Length > maximumBytes) throw new InvalidDataException("The file exceeds the " + maximumBytes + " byte safety limit.");

        // Presizes the stream to the reported length, so a typical read never reallocates.
        using var output = new MemoryStream((int)Math.Min(input.Length, maximumBytes));
        var buffer = ArrayPool<byte>.Shared.Rent(BufferSize);
        try
        {
            long total = 0;
            while (true)
            {
                // A rented array may be longer than requested, so every read is sliced to
                // BufferSize.
                var read = await input.ReadAsync(buffer.AsMemory(0, BufferSize), cancellationToken).ConfigureAwait(false);
                if (read == 0) break;
                total += read;
                if (total > maximumBytes) throw new InvalidDataException("The file exceeds the " + maximumBytes + " byte safety limit.");
                await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
            }
            return output.ToArray();
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(buffer);
        }
    }
}
