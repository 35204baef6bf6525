using System.ComponentModel;
using System.Runtime.InteropServices;

namespace NorroFen.Manager;

/// <summary>
/// 시스템 전체의 낮은 수준 키보드 훅(WH_KEYBOARD_LL). 키마다 onKey(가상 키, 눌림, 주입됨)를 부르고,
/// true 가 돌아오면 그 키를 삼켜 로컬 OS 가 보지 못하게 한다. 설치한 스레드의 메시지 루프에서 불린다.
/// </summary>
internal sealed class LowLevelKeyboardHook : IDisposable
{
    private const int WhKeyboardLl = 13;
    private const int WmKeyDown = 0x0100;
    private const int WmSysKeyDown = 0x0104;
    private const uint LlkhfInjected = 0x10;

    private readonly Func<int, bool, bool, bool> _onKey;
    // Held in a field so the collector does not free the delegate Windows still calls.
    private readonly HookProc _proc;
    private IntPtr _hook;

    /// <exception cref="Win32Exception">훅을 걸지 못했다.</exception>
    public LowLevelKeyboardHook(Func<int, bool, bool, bool> onKey)
    {
        _onKey = onKey;
        _proc = OnHook;
        _hook = SetWindowsHookEx(WhKeyboardLl, _proc, GetModuleHandle(null), 0);
        if (_hook == IntPtr.Zero) throw new Win32Exception(Marshal.GetLastWin32Error());
    }

    private IntPtr OnHook(int code, IntPtr message, IntPtr data)
    {
        if (code >= 0)
        {
            var key = Marshal.PtrToStructure<KeyboardInfo>(data);
            var pressed = (int)message is WmKeyDown or WmSysKeyDown;
            var injected = (key.Flags & LlkhfInjected) != 0;
            if (_onKey((int)key.VirtualKey, pressed, injected)) return 1;
        }
        return CallNextHookEx(_hook, code, message, data);
    }

    public void Dispose()
    {
        if (_hook == IntPtr.Zero) return;
        UnhookWindowsHookEx(_hook);
        _hook = IntPtr.Zero;
    }

    private delegate IntPtr HookProc(int code, IntPtr message, IntPtr data);

    [StructLayout(LayoutKind.Sequential)]
    private struct KeyboardInfo
    {
        public uint VirtualKey;
        public uint ScanCode;
        public uint Flags;
        public uint Time;
        public UIntPtr ExtraInfo;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr SetWindowsHookEx(int hookId, HookProc proc, IntPtr module, uint threadId);

    [DllImport("user32.dll")]
    private static extern bool UnhookWindowsHookEx(IntPtr hook);

    [DllImport("user32.dll")]
    private static extern IntPtr CallNextHookEx(IntPtr hook, int code, IntPtr message, IntPtr data);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr GetModuleHandle(string? moduleName);
}
