using System.IO.Pipes;
using System.Text.Json;

namespace BraroFen.Launching;

/// <summary>
/// Keeps the program to one instance per user: a second launch forwards its command-line arguments
/// over a named pipe to the running instance, which hands them to its window.
/// </summary>
public sealed class AppActivationBroker(string? pipeName = null) : IDisposable
{
    private readonly string pipeName = pipeName ?? "BraroFen.Activation." + Environment.UserName;
    private readonly CancellationTokenSource listening = new();

    /// <summary>
    /// Sends the request's full file paths to a running instance, so that its own working folder
    /// does not change them; false when none answered in time.
    /// </summary>
    public async Task<bool> TryForwardAsync(LaunchRequest request, TimeSpan timeout)
    {
        var arguments = request.Files.Select(file => file.Path).ToArray();
        try
        {
            await using var client = new NamedPipeClientStream(".", pipeName, PipeDirection.Out, PipeOptions.Asynchronous);
            using var timeoutSource = new CancellationTokenSource(timeout);
            await client.ConnectAsync(timeoutSource.Token).ConfigureAwait(false);
            await JsonSerializer.SerializeAsync(client, arguments, cancellationToken: timeoutSource.Token).ConfigureAwait(false);
            await client.FlushAsync(timeoutSource.Token).ConfigureAwait(false);
            return true;
        }
        catch (Exception exception) when (exception is OperationCanceledException or TimeoutException or IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>Accepts forwarded launches until disposed and passes each one's arguments on.</summary>
    public void StartListening(Func<string[], Task> onActivation)
    {
        ArgumentNullException.ThrowIfNull(onActivation);
        var token = listening.Token;
        _ = Task.Run(async () =>
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    await using var server = new NamedPipeServerStream(pipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                    await server.WaitForConnectionAsync(token).ConfigureAwait(false);
                    var arguments = await JsonSerializer.DeserializeAsync<string[]>(server, cancellationToken: token).ConfigureAwait(false);
                    await onActivation(arguments ?? []).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                catch (UnauthorizedAccessException)
                {
                    // Another window already listens under this name; this one stays without a listener.
                    return;
                }
                catch (Exception exception) when (exception is IOException or JsonException)
                {
                    // A broken or malformed forward is dropped; the next launch connects anew.
                }
            }
        }, token);
    }

    public void Dispose()
    {
        listening.Cancel();
        listening.Dispose();
    }
}
