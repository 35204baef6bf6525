using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;
using System.Text;

namespace NorroFen.Core;

/// <summary>
/// 진단 로그 요청에 대한 답. [요청 ID 4][상태 1][잘림 1][UTF-8 본문…] 빅엔디언.
/// </summary>
/// <remarks>
/// Truncated is set when the agent cut the log to the request's MaxBytes.
/// </remarks>
public sealed record AgentLogReply(int RequestId, AgentLogStatus Status, string Text, bool Truncated)
{
    private const int HeaderLength = 6;

    public static bool TryParse(ReadOnlySpan<byte> data, [NotNullWhen(true)] out AgentLogReply? reply)
    {
        reply = null;
        // An undefined status or a truncation flag other than 0 or 1 marks the frame as not a
        // log reply.
        if (data.Length < HeaderLength || !Enum.IsDefined((AgentLogStatus)data[4]) || data[5] > 1)
            return false;
        reply = new AgentLogReply(
            BinaryPrimitives.ReadInt32BigEndian(data),
            (AgentLogStatus)data[4],
            Encoding.UTF8.GetString(data[HeaderLength..]),
            data[5] == 1);
        return true;
    }
}
