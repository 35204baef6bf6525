using System.Buffers.Binary;

namespace NorroFen.Core;

/// <summary>
/// Agent의 진단 로그 하루치를 요청한다. [요청 ID 4][최대 바이트 4][며칠 전 1] 빅엔디언 — Log 채널.
/// </summary>
public readonly record struct AgentLogRequest(int RequestId, int MaxBytes, byte DaysAgo)
{
    private const int Length = 9;

    public byte[] Serialize()
    {
        var bytes = new byte[Length];
        BinaryPrimitives.WriteInt32BigEndian(bytes.AsSpan(0), RequestId);
        BinaryPrimitives.WriteInt32BigEndian(bytes.AsSpan(4), MaxBytes);
        bytes[8] = DaysAgo;
        return bytes;
    }
}
