using System.Windows.Input;

namespace NorroFen.Manager;

/// <summary>
/// 뷰어에서 누른 Ctrl+V 를 원격 붙여넣기로 바꿀지 정합니다.
/// </summary>
internal static class PasteKeyPolicy
{
    internal const int VkV = 0x56;
    internal const int VkLControl = 0xA2;
    internal const int VkRControl = 0xA3;

    /// <summary>원격에서 눌려 있으면 붙여넣기로 바꾸지 않는 다른 보조키 (Shift·Alt·Win).</summary>
    private static readonly int[] OtherModifiers = [0x10, 0xA0, 0xA1, 0x12, 0xA4, 0xA5, 0x5B, 0x5C];

    internal enum Verdict
    {
        /// <summary>평소의 키 전달 — KeyForwarding 이 정한 대로</summary>
        PassThrough,
        /// <summary>전달하지 않음 — 붙여넣기 보내는 중인데 V 를 더 누른 것</summary>
        Swallow,
        /// <summary>붙여넣기를 시작한다</summary>
        Paste,
    }

    /// <summary>이 V 가 붙여넣기를 건드리는가. 조건이 어긋나면 평소대로 넘긴다.</summary>
    internal static Verdict Decide(KeyForwarding.Decision key, ModifierKeys modifiers,
        IReadOnlySet<int> remoteHeld, bool isRepeat, bool isPasting, bool filesReady)
    {
        ArgumentNullException.ThrowIfNull(remoteHeld);
        // Only an exact Ctrl-only V that would be forwarded qualifies. Any extra local modifier
        // leaves the key to normal forwarding.
        if (key.Kind != KeyForwarding.Action.Forward || key.VirtualKey != VkV || modifiers != ModifierKeys.Control)
        {
            return Verdict.PassThrough;
        }
        // Ctrl+Shift+V 같은 다른 조합은 원래 뜻대로 전달된다.
        foreach (var held in OtherModifiers)
        {
            // Modifiers still held on the remote side would turn the injected V into another
            // chord, so the key passes through unchanged.
            if (remoteHeld.Contains(held))
            {
                return Verdict.PassThrough;
            }
        }
        if (isPasting)
        {
            // 보내는 중에 또 누른 V 는 삼킨다.
            return Verdict.Swallow;
        }
        // Auto-repeat never starts a paste, and without ready files the V is sent as a normal
        // keystroke.
        return !isRepeat && filesReady ? Verdict.Paste : Verdict.PassThrough;
    }

    /// <summary>
    /// 붙여넣기를 시작할 때 원격으로 보낼 키 순서. 원격에서 Ctrl 이 눌려 있지 않으면 왼쪽 Ctrl 을 먼저 누릅니다.
    /// </summary>
    internal static (int VirtualKey, bool IsDown)[] ChordStart(IReadOnlySet<int> remoteHeld)
    {
        ArgumentNullException.ThrowIfNull(remoteHeld);
        // If either Ctrl is already down remotely, only V is tapped. Otherwise left Ctrl is
        // pressed first and left down, to be released later via NeedsCtrlRelease.
        return remoteHeld.Contains(VkLControl) || remoteHeld.Contains(VkRControl)
            ? [(VkV, true), (VkV, false)]
            : [(VkLControl, true), (VkV, true), (VkV, false)];
    }

    /// <summary>시작 순서에서 왼쪽 Ctrl 을 우리가 눌렀고 지금 원격에서 붙들고 있지 않으면, 남은 Ctrl 을 떼야 한다.</summary>
    internal static bool NeedsCtrlRelease(
        IReadOnlyList<(int VirtualKey, bool IsDown)> chord, IReadOnlySet<int> remoteHeldNow)
    {
        ArgumentNullException.ThrowIfNull(chord);
        ArgumentNullException.ThrowIfNull(remoteHeldNow);
        // Release is needed only when this chord pressed left Ctrl. If the remote now holds it
        // itself, releasing it would cancel the user's own press.
        return chord.Count > 0
            && chord[0] is (VkLControl, true)
            && !remoteHeldNow.Contains(VkLControl);
    }

    /// <summary>붙여넣기를 보낼 수 있는가. 준비·세대·창·회선 중 하나라도 어긋나면 보내지 않는다.</summary>
    internal static bool ShouldSendPaste(bool ready, int epochAtStart, int epochNow,
        bool windowActive, bool linkActive, bool closed)
    {
        // An epoch change since the start means the paste belongs to an earlier session and must
        // not be sent.
        return ready && !closed && linkActive && windowActive && epochAtStart == epochNow;
    }
}
