/*
 * Starts one Tesseract process with both output streams redirected as UTF-8 and waits for it to
 * exit. A failure to launch becomes a runtime validation error. Both streams are drained from the
 * moment the process starts. On cancellation the process tree is killed and awaited before the
 * cancellation is rethrown.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Text;

namespace BraroFen.Services;

/// <summary>Exit code and captured output of one Tesseract command-line run.</summary>
internal sealed record TesseractCliProcessResult(int ExitCode, string StandardOutput, string StandardError);

/// <summary>
/// Runs the Tesseract command-line program with redirected output. Cancelling ends the whole
/// process tree before the cancellation is passed on.
/// </summary>
internal sealed class TesseractCliProcessRunner : ITesseractCliProcessRunner
{
    public static TesseractCliProcessRunner Instance { get; } = new();

    public async Task<TesseractCliProcessResult> RunAsync(ProcessStartInfo startInfo, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(startInfo);
        // Checking before the start means an already cancelled call never spawns a process.
        cancellationToken.ThrowIfCancellationRequested();
        // Redirecting the streams requires UseShellExecute to be false. These settings overwrite
        // whatever the caller put on the same ProcessStartInfo.
        startInfo.UseShellExecute = false;
        startInfo.CreateNoWindow = true;
        startInfo.RedirectStandardOutput = true;
        startInfo.RedirectStandardError = true;
        startInfo.StandardOutputEncoding = Encoding.UTF8;
        startInfo.StandardErrorEncoding = Encoding.UTF8;

        using var process = new Process { StartInfo = startInfo };
        try
        {
            process.Start();
        }
        catch (Win32Exception exception)
        {
            throw new TesseractCliRuntimeValidationException(
                "The Tesseract runtime could not be started: " + startInfo.FileName,
                exception);
        }

        // Both reads begin before the wait so that neither pipe buffer can fill and stall the
        // child. They take no token, so they finish when the streams close.
        var standardOutput = process.StandardOutput.ReadToEndAsync(CancellationToken.None);
        var standardError = process.StandardError.ReadToEndAsync(CancellationToken.None);
        try
        {
            await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            try
            {
                // The whole tree is killed so that any processes Tesseract started end too.
                process.Kill(entireProcessTree: true);
            }
            catch (InvalidOperationException)
            {
                // The process ended on its own in the meantime.
            }

            // Waits without a token so the process has really exited before the rethrow and before
            // the using block disposes it.
            await process.WaitForExitAsync(CancellationToken.None).ConfigureAwait(false);
            throw;
        }

        // The exit code is read only after the exit. The stream tasks complete once the process
        // has closed its output.
        return new TesseractCliProcessResult(
            process.ExitCode,
            await standardOutput.ConfigureAwait(false),
            await standardError.ConfigureAwait(false));
    }
}
