// Runs the signaling server's stand-in (SignalingServer.cs) on its own, on loopback:
// NORROFEN_SIGNALING_PORT (default 8765) for the signaling WebSocket, EVDEBEX_REFLECTOR_PORT
// (default 3479) for the reflector. Ctrl+C or TERM stops it.
using System.Runtime.InteropServices;
using NorroFen.Stubs;

static int Setting(string name, int fallback) =>
    int.TryParse(Environment.GetEnvironmentVariable(name), out var value) && value is > 0 and <= 65_535 ? value : fallback;

await using var server = await SignalingServer.StartAsync(
    Setting("NORROFEN_SIGNALING_PORT", 8765), Setting("EVDEBEX_REFLECTOR_PORT", 3479));
Console.WriteLine($"signaling {server.Url} · reflector udp/tcp 127.0.0.1:{server.ReflectorPort}");
var stop = new TaskCompletionSource();
using var interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, Stop);
using var terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, Stop);
await stop.Task;

void Stop(PosixSignalContext context) { context.Cancel = true; stop.TrySetResult(); }
