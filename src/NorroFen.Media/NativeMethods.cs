using System.Runtime.InteropServices;

namespace NorroFen.Media;

/// <summary>Media 가 부르는 Win32 함수.</summary>
internal static class NativeMethods
{
    [StructLayout(LayoutKind.Sequential)]
    public struct CursorInfo
    {
        public int Size;
        public int Flags;
        public nint Cursor;
        public int X;
        public int Y;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct IconInfo
    {
        public int IsIcon;
        public int HotspotX;
        public int HotspotY;
        public nint Mask;
        public nint Color;
    }

    [DllImport("ole32.dll")]
    public static extern int CoCreateInstance(in Guid clsid, nint outer, int context, in Guid iid, out nint instance);

    [DllImport("user32.dll")]
    public static extern bool GetCursorInfo(ref CursorInfo info);

    [DllImport("user32.dll")]
    public static extern bool GetIconInfo(nint icon, out IconInfo info);

    [DllImport("user32.dll")]
    public static extern bool DrawIconEx(nint dc, int x, int y, nint icon, int width, int height, int step,
                                         nint flickerBrush, int flags);

    [DllImport("gdi32.dll")]
    public static extern bool DeleteObject(nint gdiObject);

    [DllImport("user32.dll")]
    public static extern nint OpenInputDesktop(int flags, bool inherit, uint access);

    [DllImport("user32.dll")]
    public static extern bool SetThreadDesktop(nint desktop);

    [DllImport("user32.dll")]
    public static extern bool CloseDesktop(nint desktop);
}

/// <summary>입력 데스크톱 — 사용자가 지금 보고 있는 데스크톱이다(로그온·UAC 화면일 수도 있다).</summary>
internal static class InputDesktop
{
    private const uint GenericAll = 0x10000000;

    /// <summary>
    /// 지금 스레드를 입력 데스크톱에 붙인다. 열 권한이 없거나 스레드가 이미 창을 가졌으면 지금 데스크톱에 남는다.
    /// </summary>
    public static void FollowOnCurrentThread()
    {
        nint desktop = NativeMethods.OpenInputDesktop(0, false, GenericAll);
        if (desktop == 0)
            return;
        // The handle stays open while the thread is attached to it; it is closed only when the
        // attach fails.
        if (!NativeMethods.SetThreadDesktop(desktop))
            NativeMethods.CloseDesktop(desktop);
    }
}
