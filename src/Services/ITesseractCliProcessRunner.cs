/*
 * Runs a process from start info and returns its result; the token is required.
 */
using System.Diagnostics;

namespace BraroFen.Services;

internal interface ITesseractCliProcessRunner
{
    Task<TesseractCliProcessResult> RunAsync(ProcessStartInfo startInfo, CancellationToken cancellationToken);
}
