/*
 * Runs a minimal HTTP file server on the loopback address for download tests. The constructor
 * finds a free port by briefly opening a TCP listener on port 0, then registers that address with
 * an HttpListener. A background loop answers one request at a time, matching the exact path, until
 * Dispose closes the listener.
 */
using System.Net;
using System.Net.Sockets;

namespace BraroFen.Tests;

/// <summary>Serves the given files by path on 127.0.0.1 until disposed and answers 404 for any other path.</summary>
public sealed class LocalFileServer : IDisposable
{
    private readonly HttpListener listener = new();
    private readonly Dictionary<string, byte[]> files;

    public LocalFileServer(Dictionary<string, byte[]> files)
    {
        this.files = files;
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        this.BaseUrl = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        this.listener.Prefixes.Add(this.BaseUrl);
        this.listener.Start();
        _ = Task.Run(this.ServeAsync);
    }

    public string BaseUrl { get; }

    public void Dispose() => this.listener.Close();

    private async Task ServeAsync()
    {
        while (this.listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await this.listener.GetContextAsync();
            }
            catch (Exception exception) when (exception is HttpListenerException or ObjectDisposedException or InvalidOperationException)
            {
                return;
            }

            if (this.files.TryGetValue(context.Request.Url!.AbsolutePath, out var body))
            {
                context.Response.ContentLength64 = body.Length;
                await context.Response.OutputStream.WriteAsync(body);
            }
            else
            {
                // Unknown paths get status 404 and an empty body.
                context.Response.StatusCode = 404;
            }

            context.Response.Close();
        }
    }
}
