/*
 * Hosts an HttpListener on a loopback port and serves each request on a pool thread. The method,
 * path with query, Authorization header and body of each request are queued in Requests before the
 * test's answer function runs. The answer's status and optional JSON are then written back.
 * Disposing closes the listener, which ends the accept loop.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace NorroFen.Tests;

/// <summary>
/// The web server the Client talks to, played on loopback: each request is recorded and answered
/// with a status and an optional JSON body chosen by the test.
/// </summary>
internal sealed class FakeWebServer : IDisposable
{
    internal sealed record Request(string Method, string Path, string? Authorization, string Body);

    private readonly HttpListener _listener = new();
    private readonly Func<Request, (int Status, string? Json)> _answer;

    public FakeWebServer(Func<Request, (int Status, string? Json)> answer)
    {
        _answer = answer;
        // The port comes from FreePort, whose probe is closed before this listener binds it.
        Url = $"http://127.0.0.1:{FreePort()}/";
        _listener.Prefixes.Add(Url);
        _listener.Start();
        _ = Task.Run(AcceptAsync);
    }

    public string Url { get; }

    public ConcurrentQueue<Request> Requests { get; } = new();

    /// <summary>A loopback port nothing listens on.</summary>
    public static int FreePort()
    {
        // Port 0 lets the operating system pick an unused port, and stopping the probe releases
        // it, so the number names a port with no listener.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private async Task AcceptAsync()
    {
        while (true)
        {
            HttpListenerContext context;
            // GetContextAsync throws once the listener is closed, which ends the loop; any other
            // failure ends it as well.
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            // Each request gets its own task, so a slow answer function, such as a test's Sleep,
            // does not hold up the next accept.
            _ = Task.Run(() => Serve(context));
        }
    }

    private void Serve(HttpListenerContext context)
    {
        using var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8);
        // PathAndQuery keeps the escaped form, which lets tests assert on %2F.
        var request = new Request(context.Request.HttpMethod, context.Request.Url!.PathAndQuery,
            context.Request.Headers["Authorization"], reader.ReadToEnd());
        // Enqueued before the answer runs, so an answer function that reads Requests already sees
        // this request.
        Requests.Enqueue(request);
        var (status, json) = _answer(request);
        context.Response.StatusCode = status;
        // With a null body only the status goes out, with no content type and no bytes.
        if (json is not null)
        {
            var bytes = Encoding.UTF8.GetBytes(json);
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(bytes);
        }
        // Closing the response sends it and completes the client's request.
        context.Response.Close();
    }

    public void Dispose() => _listener.Close();
}
