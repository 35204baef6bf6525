using System.Buffers.Binary;
using System.Collections.Concurrent;

namespace NorroFen.Transport;

/// <summary>
/// 데이터 프레임 조각화·재조립(ARCHITECTURE.md §5.3). 암호화된 프레임은 경로 MTU보다 큰
/// 경우가 있으며 IP 단편화는 유실 회복이 약하므로 애플리케이션이 분할한다. 유실된 조각은
/// 재전송하지 않고, 프레임째 버린다 — 오래된 것이 아니라 **최신본이 살아남는** 것이 1순위다.
/// </summary>
public static class UdpFragmenter
{
    /// <summary>frame_id u32 + index u16 + total u16(big-endian).</summary>
    public const int HeaderSize = 8;

    /// <summary>
    /// 흔한 경로 MTU 안에 헤더와 여유를 두고 들어가는 조각 크기 — 한 조각은 IP 단편화 없이
    /// 통째로 경로를 타야 한다. 더 작은 값이 필요하면 인자로 내린다.
    /// </summary>
    public const int DefaultMaxChunk = 1200;

    public static IReadOnlyList<byte[]> Split(uint frameId, ReadOnlySpan<byte> frame, int maxChunk = DefaultMaxChunk)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maxChunk);

        // Ceiling division; an empty frame still yields one header-only fragment. E.g. 2500 bytes
        // at 1200 gives 3 fragments of 1200, 1200 and 100.
        var count = Math.Max(1, (frame.Length + maxChunk - 1) / maxChunk);
        // Above 65535 fragments the count would not fit in the 16-bit total field.
        if (count > ushort.MaxValue)
        {
            // 조각 수가 헤더의 u16에 담기지 않으면 보내지 않는다.
            throw new ArgumentException("프레임이 너무 큽니다.", nameof(frame));
        }

        var fragments = new byte[count][];
        for (var index = 0; index < count; index++)
        {
            var offset = index * maxChunk;
            var length = Math.Min(maxChunk, frame.Length - offset);

            var fragment = new byte[HeaderSize + length];
            BinaryPrimitives.WriteUInt32BigEndian(fragment, frameId);
            BinaryPrimitives.WriteUInt16BigEndian(fragment.AsSpan(4), (ushort)index);
            BinaryPrimitives.WriteUInt16BigEndian(fragment.AsSpan(6), (ushort)count);
            frame.Slice(offset, length).CopyTo(fragment.AsSpan(HeaderSize));

            fragments[index] = fragment;
        }

        return fragments;
    }
}

/// <summary>
/// 조각 재조립기: 진행 중인 프레임 수·프레임당 조각 수·조각 크기를 상한으로 둔다
/// (ARCHITECTURE.md §5.3) — 적대적 입력이 재조립 메모리를 고갈시키지 못하게. 진행 중인
/// 프레임이 상한에 닿으면 가장 오래된 미완성 프레임부터 쫓아낸다.
/// </summary>
public sealed class UdpReassembler
{
    public const int DefaultMaxPending = 4;

    public const int DefaultMaxFragments = 4096;

    private readonly int _maxPending;
    private readonly int _maxFragments;
    private readonly int _maxChunk;
    private readonly Dictionary<uint, Pending> _pending = new();
    private readonly List<uint> _order = [];

    public UdpReassembler(int maxPending = DefaultMaxPending, int maxFragments = DefaultMaxFragments, int maxChunk = UdpFragmenter.DefaultMaxChunk)
    {
        _maxPending = maxPending;
        _maxFragments = maxFragments;
        _maxChunk = maxChunk;
    }

    /// <returns>프레임이 완성되면 암호문 프레임(SecureChannel 입력), 아니면 null.</returns>
    public byte[]? Add(ReadOnlySpan<byte> fragment)
    {
        if (fragment.Length < UdpFragmenter.HeaderSize)
        {
            return null;
        }

        var frameId = BinaryPrimitives.ReadUInt32BigEndian(fragment);
        var index = BinaryPrimitives.ReadUInt16BigEndian(fragment[4..]);
        var total = BinaryPrimitives.ReadUInt16BigEndian(fragment[6..]);
        var chunkLength = fragment.Length - UdpFragmenter.HeaderSize;

        if (total == 0
            || total > _maxFragments
            || index >= total
            // 조각 크기가 보낸 쪽의 분할 정책을 넘으면 적대적 입력이다 — 송신은 정책 상한
            // 이하만 보낸다.
            || chunkLength > _maxChunk)
        {
            return null;
        }

        if (!_pending.TryGetValue(frameId, out var pending))
        {
            if (_pending.Count >= _maxPending)
            {
                // Eviction is by arrival order of the first fragment, not by completeness.
                var oldest = _order[0];
                _order.RemoveAt(0);
                _pending.Remove(oldest);
            }

            pending = new Pending(total);
            _pending[frameId] = pending;
            _order.Add(frameId);
        }

        // A pending frame's total is fixed by its first fragment; later fragments claiming another
        // total are dropped.
        if (pending.Parts.Length != total || pending.Parts[index] is not null)
        {
            // 같은 frame_id의 총량 불일치는 적대적 입력이다. 중복 조각도 거부한다.
            return null;
        }

        var data = fragment[UdpFragmenter.HeaderSize..].ToArray();
        pending.Parts[index] = data;
        pending.Received++;
        // The running length sizes the output buffer without a second pass over the parts.
        pending.Length += data.Length;

        if (pending.Received < total)
        {
            return null;
        }

        var frame = new byte[pending.Length];
        var offset = 0;
        // Every slot is filled once Received equals total, because duplicates are rejected, so the
        // null-forgiving access holds.
        foreach (var part in pending.Parts)
        {
            part!.CopyTo(frame, offset);
            offset += part.Length;
        }

        _pending.Remove(frameId);
        // Removal from both collections keeps _order and _pending in step for the eviction above.
        _order.Remove(frameId);
        return frame;
    }

    private sealed class Pending(int count)
    {
        public byte[]?[] Parts { get; } = new byte[]?[count];

        public int Received { get; set; }

        public int Length { get; set; }
    }
}
