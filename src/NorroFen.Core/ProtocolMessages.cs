/*
 * Enums shared across the protocol; the byte-backed ones are sized to fit one byte on the wire.
 */
namespace NorroFen.Core;

public enum AudioState : byte { Off, On, NoDevice, Failed }
public enum AgentLogStatus : byte { Ok, NotFound, Failed }
public enum SystemCommandResult : byte { Accepted, Failed }
/// <summary>
/// Starts at 1, so a zero byte matches no named action.
/// </summary>
public enum SystemAction : byte { Reboot = 1, Shutdown = 2 }
public enum ScreenWaitState : byte { Ready, WaitingForScreen }
public enum PeerRole { Host, Console }
public enum ConnectMode { None, Direct, Punch, Relay, Lan }
public enum SignalKind { Offer, Answer, IceCandidate, RelayAllocate, Bye }
/// <summary>
/// Each value is the channel tag a transport sends with a payload; the numbers are explicit and
/// shared by both peers.
/// </summary>
public enum ChannelType : byte { Control = 1, Screen = 2, Audio = 3, Input = 4, File = 5, Heartbeat = 6, Handshake = 7, Preview = 8, DirectSignal = 9, Clipboard = 10, Video = 11, SystemCommand = 12, Log = 13 }
public enum InputEventType : byte { MouseMove = 1, MouseButton = 2, MouseWheel = 3, Key = 4, LockState = 5 }
