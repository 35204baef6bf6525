/*
 * Drives the manager's session media classes with scripted parts and a clock the test sets.
 * VideoReceiver is checked for staying on JPEG when no decoder can be built, for asking for
 * keyframes, for moving from hardware to software decoding and for giving up after repeated
 * decoder failures. RemoteAudio is checked for its requests, status handling and reconnects, using
 * recording sinks and timers fired by hand. SessionUpgrade is checked for which link mode it
 * reports as direct candidates, punches and closures arrive.
 */
using NorroFen.Core;
using NorroFen.Manager;
using NorroFen.Media;

namespace NorroFen.Tests;

public class SessionMediaTests
{
    /// <summary>
    /// Every frame is 64 by 48 with the same four NAL bytes; only the keyframe flag and the
    /// timestamp vary.
    /// </summary>
    private static byte[] Frame(bool key, long ptsUs) => new VideoFrame(key, ptsUs, 64, 48, new byte[] { 0, 0, 1, 0x65 }).Serialize();

    [Fact]
    public void VideoWithTheProgramsDecoderFallsBackToJpeg()
    {
        // The receiver reads now through its clock callback, so setting it moves the receiver's
        // time.
        long now = 0;
        var control = new List<byte[]>();
        var log = new List<string>();
        var fallbacks = new List<string>();
#pragma warning disable CA1416 // Media Foundation's stand-in fails here, as the test means it to.
        var receiver = new VideoReceiver(hw => MfH264Decoder.Create(hw), c => control.Add(c.ToArray()), _ => { },
            fallbacks.Add, log.Add, () => now);
#pragma warning restore CA1416
        receiver.Begin(allowVideo: true);

        // No VideoCaps goes out, so the host keeps sending JPEG screen frames.
        Assert.Empty(control);
        Assert.Null(receiver.DecoderKind);
        Assert.Contains(log, l => l.Contains("JPEG"));
        receiver.Enqueue(Frame(true, 0));
        receiver.ProcessPending();
        // Twenty seconds later Tick still sends nothing and reports no fallback, since video never
        // started.
        now = 20_000_000;
        receiver.Tick();
        Assert.Empty(control);
        Assert.Empty(fallbacks);
    }

    [Fact]
    public void VideoWaitsForAKeyframeAndReplacesThenGivesUpAFailingDecoder()
    {
        long now = 0;
        var control = new List<byte[]>();
        var fallbacks = new List<string>();
        var asked = new List<bool>();
        var presented = 0;
        // Each Decode takes the next entry: the first decode succeeds, the second throws a
        // hardware failure and the next two throw plain errors.
        var faults = new Queue<Exception?>([null, new VideoDecodeException(VideoDecodeFailure.HardwareFailed, "hw"),
            new InvalidOperationException("dead"), new InvalidOperationException("dead")]);
        var receiver = new VideoReceiver(hw =>
            {
                asked.Add(hw);
                // The decoder's kind follows the hw flag the receiver passes, which the asked list
                // records.
                return new ScriptedDecoder(hw ? VideoDecoderKind.Hardware : VideoDecoderKind.Software, faults);
            },
            c => control.Add(c.ToArray()), _ => presented++, fallbacks.Add, _ => { }, () => now);
        void Receive(bool key, long ptsUs)
        {
            now = ptsUs;
            receiver.Enqueue(Frame(key, ptsUs));
            receiver.ProcessPending();
        }
        // Counts control messages equal byte for byte to a keyframe request.
        int KeyRequests() => control.Count(c => c.SequenceEqual(RequestKeyFrame.Serialize()));

        receiver.Begin(allowVideo: true);
        Assert.True(VideoCaps.TryParse(control[0], out var caps) && caps.MaxFps == 60);   // hardware asks for 60
        Receive(false, 100);             // not a keyframe: nothing decoded, a keyframe asked for
        Assert.Equal((0, 1), (presented, KeyRequests()));
        Receive(true, 2_000_000);
        Assert.True(receiver.VideoActive);
        Assert.Equal(1, presented);
        Receive(false, 2_100_000);       // hardware cannot: software takes over and asks for a keyframe
        Assert.Equal(VideoDecoderKind.Software, receiver.DecoderKind);
        // The 2 s keyframe decoded with hardware, and the hardware failure at 2.1 s moved to
        // software; the two plain errors then kill the decoder twice. The rebuild after the first
        // asks for hardware again, so asked ends true, false, true and three keyframe requests go
        // out in all.
        Receive(true, 4_000_000);        // the first death rebuilds, the second gives up once
        Receive(true, 6_000_000);
        Assert.Equal(new[] { true, false, true }, asked);
        Assert.Equal(3, KeyRequests());
        Assert.Single(fallbacks);
        // A Tick at 30 s reports no second fallback once the receiver has given up.
        now = 30_000_000;
        receiver.Tick();
        Assert.Single(fallbacks);
    }

    private sealed class ScriptedDecoder(VideoDecoderKind kind, Queue<Exception?> faults) : IVideoDecoder
    {
        public VideoDecoderKind Kind => kind;

        /// <summary>
        /// Returns a picture, or throws the next queued fault when one is queued.
        /// </summary>
        public DecodedFrame? Decode(ReadOnlyMemory<byte> annexB, long ptsUs, bool keyFrame, bool wantPicture = true) =>
            faults.Dequeue() is { } fault ? throw fault : new DecodedFrame(64, 48, 256, new byte[256 * 48], ptsUs);

        public void Dispose() { }
    }

    [Fact]
    public void AudioRequestsPlaysAndTurnsOff()
    {
        var (audio, sent, sinks, timers) = NewAudio();
        // A Toggle before OnControlReady sends nothing, as the next test shows, so the control
        // link is made ready first.
        audio.OnControlReady();
        audio.Toggle();
        Assert.Equal(new AudioRequest(true, 1).Serialize(), sent.Single());
        Assert.Equal(RemoteAudioView.Waiting, audio.View);

        audio.OnStatus(new AudioStatus(AudioState.On));
        Assert.Equal(RemoteAudioView.On, audio.View);
        // An On status disposes the reply timer, which TestTimer records as Cancelled.
        Assert.True(timers.Single().Cancelled);
        // An audio frame is a 4-byte big-endian sequence number followed by Opus bytes: 0, 0, 0, 7
        // gives sequence 7 and pushes AA BB.
        audio.OnFrame(new byte[] { 0, 0, 0, 7, 0xAA, 0xBB });
        audio.OnFrame(new byte[] { 0, 0, 0, 8 });               // no Opus bytes: dropped
        Assert.Equal("7:AABB", sinks[0].Pushed.Single());

        // Turning off sends the off request, disposes the sink and drops every frame that arrives
        // afterwards.
        audio.Toggle();
        Assert.Equal(new AudioRequest(false, 1).Serialize(), sent[^1]);
        Assert.True(sinks[0].Disposed);
        Assert.Equal(RemoteAudioView.Off, audio.View);
        audio.OnFrame(new byte[] { 0, 0, 0, 9, 0xCC });
        Assert.Single(sinks[0].Pushed);
    }

    [Fact]
    public void AudioJudgesSilenceAndMissingDevicesAndKeepsTheSwitchAcrossReconnects()
    {
        var (audio, sent, sinks, timers) = NewAudio();
        audio.Toggle();                                          // not ready: nothing happens
        Assert.Empty(sent);

        audio.OnControlReady();
        audio.Toggle();
        audio.OnStatus(new AudioStatus(AudioState.Off));        // Off is no answer to a start
        Assert.False(timers[0].Cancelled);
        audio.OnControlLost();                                   // the device goes, the switch stays on
        Assert.True(sinks[0].Disposed && audio.Enabled);
        audio.OnControlReady();
        // Reconnecting with the switch still on sends a fresh start request, the second in all,
        // and starts a new timer.
        Assert.Equal(2, sent.Count);
        timers[0].Fire();                                        // a stale timer does nothing
        Assert.Equal(RemoteAudioView.Waiting, audio.View);
        audio.OnStatus(new AudioStatus(AudioState.NoDevice));
        Assert.Equal(RemoteAudioView.NoRemoteDevice, audio.View);

        audio.OnControlLost();
        audio.OnControlReady();
        // timers[2] comes from the start request after the second reconnect.
        timers[2].Fire();                                        // no answer in time: unsupported, switched off
        Assert.Equal(RemoteAudioView.Unsupported, audio.View);
        Assert.False(audio.Enabled);
        Assert.True(sinks[2].Disposed);

        // Opening the local sink throws here, and since nothing is sent the audio stays off with
        // no request made.
        var (noDevice, noDeviceSent, _, _) = NewAudio(openFails: true);
        noDevice.OnControlReady();
        noDevice.Toggle();
        Assert.Equal(RemoteAudioView.NoLocalDevice, noDevice.View);
        Assert.False(noDevice.Enabled);
        Assert.Empty(noDeviceSent);
    }

    /// <summary>
    /// Builds a RemoteAudio whose sent payloads, opened sinks and created timers are kept in lists,
    /// so tests can inspect them and fire timers by index.
    /// </summary>
    private static (RemoteAudio, List<byte[]>, List<TestSink>, List<TestTimer>) NewAudio(bool openFails = false)
    {
        var sent = new List<byte[]>();
        var sinks = new List<TestSink>();
        var timers = new List<TestTimer>();
        var audio = new RemoteAudio(
            payload =>
            {
                sent.Add(payload.ToArray());
                return Task.CompletedTask;
            },
            () =>
            {
                if (openFails) throw new InvalidOperationException("no device");
                sinks.Add(new TestSink());
                return sinks[^1];
            },
            (_, action) =>
            {
                // The delay is ignored; tests fire the timer by hand.
                timers.Add(new TestTimer(action));
                return timers[^1];
            },
            _ => { });
        return (audio, sent, sinks, timers);
    }

    private sealed class TestSink : IAudioSink
    {
        public List<string> Pushed { get; } = new();
        public bool Disposed { get; private set; }
        public void Push(uint seq, ReadOnlySpan<byte> opus) => Pushed.Add($"{seq}:{Convert.ToHexString(opus)}");
        public void Dispose() => Disposed = true;
    }

    private sealed class TestTimer(Action action) : IDisposable
    {
        public bool Cancelled { get; private set; }
        public void Fire() => action();
        public void Dispose() => Cancelled = true;
    }

    [Fact]
    public async Task UpgradeChoosesTheLink()
    {
        var reported = new List<ConnectMode>();
        var attempts = 0;
        var reachable = false;
        // Each reachability check counts one attempt and answers with the current value of
        // reachable.
        var upgrade = new SessionUpgrade((_, _) =>
        {
            attempts++;
            return Task.FromResult(reachable);
        }, reported.Add);

        await upgrade.OnCandidatesAsync("n1", ["127.0.0.1:1"]);      // unreachable: stays on the relay, said again
        upgrade.OnPunched();
        upgrade.OnPunched();                                          // a repeat is not said twice
        reachable = true;
        await upgrade.OnCandidatesAsync("n2", ["127.0.0.1:2"]);
        upgrade.OnPunched();                                          // direct outranks a punch
        await upgrade.OnCandidatesAsync("n3", ["127.0.0.1:3"]);      // already direct: not tried
        upgrade.OnPunchClosed();
        Assert.Equal(ConnectMode.Direct, upgrade.Mode);
        // Closing the direct link drops back to relay, which is reported last; the punch closing
        // while direct changed nothing.
        upgrade.OnDirectClosed();
        // The attempts are for n1 and n2; n3 was skipped while the link was direct.
        Assert.Equal(2, attempts);
        Assert.Equal(new[] { ConnectMode.Relay, ConnectMode.Punch, ConnectMode.Direct, ConnectMode.Relay }, reported);

        // Back on relay, a punch and its closing leave the mode at relay again.
        upgrade.OnPunched();
        upgrade.OnPunchClosed();
        Assert.Equal(ConnectMode.Relay, upgrade.Mode);
    }
}
