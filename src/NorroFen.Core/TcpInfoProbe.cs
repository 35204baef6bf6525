/*
 * Builds a one-line Korean diagnostic of TCP statistics for a live socket on Windows by reading
 * TcpInfoV0 through a socket IOControl query. Each Describe call stores four
 * retransmission-related counters so the next call can report the change since then, so one probe
 * belongs to one socket and is meant to be polled repeatedly.
 */
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace NorroFen.Core;

/// <summary>연결 화면 진단용으로 Windows TCP_INFO(v0)를 소켓에서 읽는다.</summary>
public sealed class TcpInfoProbe
{
    private const int SioTcpInfo = unchecked((int)0xD8000027);
    private readonly Socket _socket;
    /// <summary>
    /// False until the first successful read; until then every delta below is reported as zero.
    /// </summary>
    private bool _hasPrevious;
    private uint _lastRetransBytes;
    private uint _lastTimeouts;
    private uint _lastFastRetrans;
    private uint _lastDupAcks;
    public TcpInfoProbe(Socket socket) => _socket = socket;

    public string Describe()
    {
        try
        {
            if (!OperatingSystem.IsWindows()) return "TCP 정보 없음";
            var command = BitConverter.GetBytes(0); // TCP_INFO_v0
            var raw = new byte[Marshal.SizeOf<TcpInfoV0>()];
            _socket.IOControl(SioTcpInfo, command, raw);
            var info = MemoryMarshal.Read<TcpInfoV0>(raw);
            // The counters are cumulative, so only the change since the previous call is shown,
            // and uint subtraction wraps instead of throwing. Example: BytesRetrans 2048 then 5120
            // gives 3072, printed as +3KB.
            uint retrans = _hasPrevious ? info.BytesRetrans - _lastRetransBytes : 0;
            uint timeouts = _hasPrevious ? info.TimeoutEpisodes - _lastTimeouts : 0;
            uint fast = _hasPrevious ? info.FastRetrans - _lastFastRetrans : 0;
            uint dupAcks = _hasPrevious ? info.DupAcksIn - _lastDupAcks : 0;
            _lastRetransBytes = info.BytesRetrans;
            _lastTimeouts = info.TimeoutEpisodes;
            _lastFastRetrans = info.FastRetrans;
            _lastDupAcks = info.DupAcksIn;
            _hasPrevious = true;
            return $"TCP RTT {info.RttUs / 1000.0:0.#}/최소 {info.MinRttUs / 1000.0:0.#}ms" +
                $" · 전송중 {info.BytesInFlight / 1024}KB/혼잡창 {info.Cwnd / 1024}KB·상대 수신창 {info.SndWnd / 1024}KB" +
                $" · 재전송 +{retrans / 1024.0:0.#}KB(빠른 +{fast}, 타임아웃 +{timeouts}, 중복ACK +{dupAcks})";
        }
        catch (Exception ex) when (ex is SocketException or ObjectDisposedException or PlatformNotSupportedException)
        {
            // Only these three exception types become the fallback text; any other exception
            // reaches the caller.
            return "TCP 정보 없음";
        }
    }

    /// <summary>
    /// MemoryMarshal.Read copies the raw bytes directly into this struct, so the field order and
    /// widths must stay exactly as they are.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct TcpInfoV0
    {
        public int State;
        public uint Mss;
        public ulong ConnectionTimeMs;
        public byte TimestampsEnabled;
        public uint RttUs;
        public uint MinRttUs;
        public uint BytesInFlight;
        public uint Cwnd;
        public uint SndWnd;
        public uint RcvWnd;
        public uint RcvBuf;
        public ulong BytesOut;
        public ulong BytesIn;
        public uint BytesReordered;
        public uint BytesRetrans;
        public uint FastRetrans;
        public uint DupAcksIn;
        public uint TimeoutEpisodes;
        public byte SynRetrans;
    }
}
