using System.Windows.Input;
namespace NorroFen.Manager;

// 원격 조종 창의 키 입력 전달 판단. 창/IME 상태를 보지 않고 키만 보고
// 조종할 PC로 보낼 가상 키와 동작을 정한다.
internal static class KeyForwarding
{
    // 낮은 키 훅이 원격으로 보내는 키. LWIN·RWIN은 로컬 OS 동작 전에 막고,
    // PRINTSCREEN은 원격 PrtSc로 보낸다.
    private static readonly int[] Hooked =
    {
        KeyInterop.VirtualKeyFromKey(Key.LWin),
        KeyInterop.VirtualKeyFromKey(Key.RWin),
        KeyInterop.VirtualKeyFromKey(Key.PrintScreen),
    };

    // 한/영·한자 키의 가상 키 VK_HANGUL(21)·VK_HANJA(25).
    private const int VkHangul = 0x15;
    private const int VkHanja = 0x19;
    // 숫자패드 숫자와 소수점. 원격에는 일반 숫자 키와 마침표 키로 바꿔 보낸다.
    private const int VkNumPad0 = 0x60;
    private const int VkNumPad9 = 0x69;
    private const int VkDecimal = 0x6E;
    private const int VkPeriod = 0xBE;
    // 왼쪽·오른쪽 Alt 키.
    private const int VkLeftAlt = 0xA4;
    private const int VkRightAlt = 0xA5;

    // 눌린 키를 원격으로 보낼 결정으로 바꾼다. IME가 처리한 키와 시스템 키는
    // 실제 키로 풀어서 본다.
    internal static Decision Classify(Key key, Key systemKey, Key imeProcessedKey)
    {
        // IME and system keys are resolved to the real key first, so the numpad and IME mappings
        // below apply to the actual key pressed.
        var actual = key switch
        {
            Key.ImeProcessed => imeProcessedKey,
            Key.System => systemKey,
            _ => key,
        };
        if (actual is Key.None or Key.ImeProcessed or Key.System)
            return new Decision(Action.Ignore, 0);

        var virtualKey = KeyInterop.VirtualKeyFromKey(actual);
        return virtualKey switch
        {
            >= VkNumPad0 and <= VkNumPad9 => new Decision(Action.Forward, virtualKey - VkNumPad0 + '0'),
            VkDecimal => new Decision(Action.Forward, VkPeriod),
            0 => new Decision(Action.Ignore, 0),
            VkHangul or VkHanja => new Decision(Action.Tap, virtualKey),
            _ => new Decision(Action.Forward, virtualKey),
        };
    }

    // 이 훅이 맡은 키인지 판단한다. 주입된 키는 맡지 않고, Alt는 forwardAlt일
    // 때만 맡는다.
    internal static bool ShouldHook(int virtualKey, bool injected, bool forwardAlt)
    {
        // Injected keys are checked first, so they are never hooked, even when they are Win, PrtSc
        // or Alt.
        if (injected) return false;
        if (Array.IndexOf(Hooked, virtualKey) >= 0) return true;
        // This reads as forwardAlt && (key is LeftAlt or RightAlt), so Alt is never hooked when
        // forwardAlt is false.
        return forwardAlt && virtualKey is VkLeftAlt or VkRightAlt;
    }

    // 원격으로 보낼 가상 키와 그 동작.
    internal readonly record struct Decision(Action Kind, int VirtualKey);

    internal enum Action
    {
        Ignore,  // 처리하지 않음
        Forward, // 원격으로 전달
        Tap,     // 한/영·한자처럼 한 번 누름으로 전달
    }
}
