namespace NorroFen.Media;

/// <summary>시작 코드로 구획한 NAL 단위 — Type 은 nal_unit_type.</summary>
public readonly record struct NalUnit(int Type, int Start, int End);

/// <summary>H.264 Annex-B NAL 을 분해한다.</summary>
public static class H264Nal
{
    public const int Idr = 5;
    public const int Sps = 7;
    public const int Pps = 8;
    public const int Aud = 9;

    /// <summary>시작 코드(00 00 01) 위치로 NAL 단위를 나눈다 — 4바이트 코드(00 00 00 01) 앞자리 0 은 해당 단위의 시작에 포함된다.</summary>
    public static List<NalUnit> Split(ReadOnlySpan<byte> data)
    {
        var starts = new List<int>();
        // Stops two bytes short of the end so data[i + 2] stays in range; input shorter than three
        // bytes yields no units.
        for (var i = 0; i + 3 <= data.Length; i++)
        {
            if (data[i] != 0 || data[i + 1] != 0 || data[i + 2] != 1) continue;
            // A zero just before 00 00 01 is taken as the lead byte of a four-byte code, so that
            // unit starts one byte earlier.
            starts.Add(i > 0 && data[i - 1] == 0 ? i - 1 : i);
            // Skips past the code so its own 01 byte is not scanned again as a start.
            i += 2;
        }

        var units = new List<NalUnit>(starts.Count);
        for (var k = 0; k < starts.Count; k++)
        {
            var start = starts[k];
            // The header byte follows the three- or four-byte code; a start with a lead zero
            // always matched 00 00 01 one byte later, so adding 4 lands just after it.
            var header = data[start] == 0 && data[start + 1] == 0 && data[start + 2] == 1 ? start + 3 : start + 4;
            // A start code at the very end has no header byte and is dropped.
            if (header >= data.Length) continue;
            // Each unit runs up to the next start, so any trailing zeros stay inside the unit
            // before it.
            var end = k + 1 < starts.Count ? starts[k + 1] : data.Length;
            // The low five bits of the header byte hold nal_unit_type.
            units.Add(new NalUnit(data[header] & 0x1F, start, end));
        }

        return units;
    }

    public static bool ContainsIdr(ReadOnlySpan<byte> data) => Split(data).Any(u => u.Type == Idr);

    public static bool ContainsParameterSets(ReadOnlySpan<byte> data)
    {
        var units = Split(data);
        return units.Any(u => u.Type == Sps) && units.Any(u => u.Type == Pps);
    }

    /// <summary>SPS·PPS NAL 을 시작 코드 그대로 모아 돌려준다.</summary>
    public static byte[]? ExtractParameterSets(ReadOnlySpan<byte> data)
    {
        var parameterSets = new List<byte>();
        foreach (var unit in Split(data))
        {
            if (unit.Type is not (Sps or Pps)) continue;
            // Slices keep the start code so the collected sets can be inserted straight into an
            // Annex-B stream.
            parameterSets.AddRange(data.Slice(unit.Start, unit.End - unit.Start).ToArray());
        }

        return parameterSets.Count == 0 ? null : parameterSets.ToArray();
    }

    /// <summary>
    /// 키프레임에 SPS·PPS 가 없으면 캐시한 파라미터 셋을 AUD 뒤에 끼운 새 패킷으로 돌려준다.
    /// 셋을 함께 보냈으면 그것을 캐시에 기억한다. 키프레임이 아니면 패킷을 그대로 돌려준다.
    /// </summary>
    public static byte[] EnsureParameterSets(byte[] packet, ref byte[]? cache)
    {
        // A packet carrying both SPS and PPS replaces the cache, even when it is not a keyframe.
        if (ContainsParameterSets(packet))
        {
            cache = ExtractParameterSets(packet);
            return packet;
        }

        if (cache is null || !ContainsIdr(packet)) return packet;
        var units = Split(packet);
        // An AUD has to come first in the access unit, so the sets go after it; otherwise they go
        // at offset 0.
        var insertAt = units.Count > 0 && units[0].Type == Aud ? units[0].End : 0;
        var result = new byte[packet.Length + cache.Length];
        Buffer.BlockCopy(packet, 0, result, 0, insertAt);
        Buffer.BlockCopy(cache, 0, result, insertAt, cache.Length);
        Buffer.BlockCopy(packet, insertAt, result, insertAt + cache.Length, packet.Length - insertAt);
        return result;
    }

    /// <summary>시퀀스 헤더에 든 파라미터 셋을 캐시 시드로 돌려준다.</summary>
    public static byte[]? SeedParameterSets(ReadOnlySpan<byte> sequenceHeader)
        => ContainsParameterSets(sequenceHeader) ? ExtractParameterSets(sequenceHeader) : null;

    /// <summary>
    /// 키프레임에 파라미터 셋이 있는지 확인한다. 없으면 예외를 던진다.
    /// </summary>
    public static void RequireParameterSets(ReadOnlySpan<byte> packet)
    {
        if (ContainsIdr(packet) && !ContainsParameterSets(packet))
            throw new NotSupportedException("인코더가 키프레임에 SPS·PPS 를 넣지 않았고 출력 형식에서도 얻지 못했습니다.");
    }
}
