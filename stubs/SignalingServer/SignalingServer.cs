// Stand-in for the signaling server, which cannot be had here: it carries the relay between a
// slot's host and its managers (Relay.cs) and the reflector that the address probes ask
// (Reflector.cs). It listens on loopback only. Tests start it in-process with
// StartAsync (port 0 takes free ports); Program.cs runs it on its own.
using System.Net;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Logging;

namespace NorroFen.Stubs;

public sealed class SignalingServer : IAsyncDisposable
{
    private readonly WebApplication _app;
    private readonly Reflector _reflector;

    private SignalingServer(WebApplication app, Reflector reflector)
    {
        _app = app;
        _reflector = reflector;
        Url = new Uri(app.Urls.First().Replace("http://", "ws://"));
    }

    /// <summary>The signaling URL (ws://127.0.0.1:port/) to hand to the links and the probes.</summary>
    public Uri Url { get; }

    /// <summary>The reflector's UDP and TCP port, for EVDEBEX_REFLECTOR_PORT.</summary>
    public int ReflectorPort => _reflector.Port;

    public static async Task<SignalingServer> StartAsync(int port = 0, int reflectorPort = 0)
    {
        var reflector = Reflector.Start(IPAddress.Loopback, reflectorPort);
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        var app = builder.Build();
        app.UseWebSockets();
        app.Run(new Relay(app.Lifetime.ApplicationStopping).HandleAsync);
        await app.StartAsync();
        return new SignalingServer(app, reflector);
    }

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
        await _reflector.DisposeAsync();
    }
}
