namespace NorroFen.Core;

/// <summary>호스트의 소리 상태 답장. [종류 8][상태 1] — 제어 채널.</summary>
public readonly record struct AudioStatus(AudioState State)
{
    private const byte Kind = 8;
    private const int Length = 2;

    public static bool TryParse(ReadOnlySpan<byte> data, out AudioStatus status)
    {
        status = default;
        // An undefined state is refused rather than shown as some other state.
        if (data.Length < Length || data[0] != Kind || !Enum.IsDefined((AudioState)data[1]))
            return false;
        status = new AudioStatus((AudioState)data[1]);
        return true;
    }
}
