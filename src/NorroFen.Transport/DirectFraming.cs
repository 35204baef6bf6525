using System.Buffers.Binary;

namespace NorroFen.Transport;

/// <summary>
/// 직접연결 데이터 전송을 위한 length-prefix 프레이밍.
/// [4바이트 길이(big-endian)][본문] — TCP의 스트림→메시지.
/// </summary>
public static class DirectFraming
{
    /// <summary>프레임 본문 길이 상한.</summary>
    public const int MaxFrame = 16 * 1024 * 1024;

    /// <summary>프레임 한 개 송신. 길이 프리픽스 + 본문.</summary>
    public static async Task WriteAsync(Stream s, ReadOnlyMemory<byte> payload, CancellationToken ct)
    {
        // Enforces the same limit the reader checks, so a sent frame is never rejected as
        // oversized by the peer.
        if (payload.Length > MaxFrame)
            throw new InvalidOperationException("프레임이 너무 큽니다.");

        var header = new byte[4];
        BinaryPrimitives.WriteInt32BigEndian(header, payload.Length);
        // Header and body go out as two writes without a lock, so callers must serialize frames on
        // a stream or the frames interleave.
        await s.WriteAsync(header, ct).ConfigureAwait(false);
        await s.WriteAsync(payload, ct).ConfigureAwait(false);
        await s.FlushAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// 프레임 한 개 수신. 프레임 경계에서 스트림이 닫히면 <c>null</c>,
    /// 헤더/본문 중간에 닫히면 예외.
    /// </summary>
    public static async Task<byte[]?> ReadAsync(Stream s, CancellationToken ct)
    {
        var header = await ReadExactAsync(s, 4, ct).ConfigureAwait(false);
        if (header is null)
            return null; // 정상 종료

        int length = BinaryPrimitives.ReadInt32BigEndian(header);
        // Rejects negative or oversized lengths before allocating, so a corrupt header cannot
        // force a buffer of up to 2 GB.
        if (length < 0 || length > MaxFrame)
            throw new InvalidOperationException("프레임 길이 이상.");

        var body = await ReadExactAsync(s, length, ct).ConfigureAwait(false);
        if (body is null)
            throw new EndOfStreamException("본문 중 연결 종료.");
        return body;
    }

    /// <summary>정확히 <paramref name="count"/> 바이트 읽기. 시작부터 종료면 <c>null</c>,
    /// 중간 종료면 예외.</summary>
    private static async Task<byte[]?> ReadExactAsync(Stream s, int count, CancellationToken ct)
    {
        // A zero-length body is a valid empty frame; returning an empty array keeps it distinct
        // from the null end-of-stream result.
        if (count == 0)
            return []; // 빈 프레임
        var buf = new byte[count];
        int read = 0;
        while (read < count)
        {
            int n = await s.ReadAsync(buf.AsMemory(read, count - read), ct).ConfigureAwait(false);
            if (n == 0)
            {
                // End of stream before any byte is a clean close at a frame boundary; a partial
                // read means a truncated frame.
                if (read == 0)
                    return null; // 시작부터 종료
                throw new EndOfStreamException();
            }
            read += n;
        }
        return buf;
    }
}
