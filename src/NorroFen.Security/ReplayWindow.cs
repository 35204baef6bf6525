using System.Numerics;

namespace NorroFen.Security;

/// <summary>
/// 수신측 재전송 방지 슬라이딩 윈도우(64개). 시퀀스는 0부터 시작해 증가하며,
/// 비트맵으로 최근 64개 시퀀스의 수신 여부를 기록한다.
/// </summary>
public sealed class ReplayWindow
{
    public const int Size = 64;

    private readonly object _lock = new();
    private long _highest = -1; // 아직 수신 없음
    private ulong _bitmap;      // bit 0 = _highest, bit i = _highest - i

    public bool TryAccept(long sequence)
    {
        if (sequence < 0) return false;
        lock (_lock)
        {
            if (sequence > _highest)
            {
                long shift = sequence - _highest;
                // The explicit check is needed because C# masks a ulong shift count to 6 bits, so
                // shifting by 64 would leave the bitmap unchanged. Example: highest 10, then seq
                // 12 gives shift 2, and old bit 0 moves to bit 2.
                _bitmap = shift >= Size ? 0UL : _bitmap << (int)shift;
                _bitmap |= 1UL;
                _highest = sequence;
                return true;
            }

            long back = _highest - sequence;
            // Example: with highest 100, seq 36 gives back 64 and is rejected, while seq 37 is
            // still inside the window.
            if (back >= Size) return false;    // 윈도우 이전 = 재전송 의심
            ulong mask = 1UL << (int)back;
            if ((_bitmap & mask) != 0) return false; // 중복 = 재전송
            _bitmap |= mask;
            return true;
        }
    }
}
