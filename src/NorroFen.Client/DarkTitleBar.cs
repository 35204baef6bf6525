/*
 * Colors the native title bar of a WPF window through DwmSetWindowAttribute, using colors looked
 * up in the window's resources. Apply stores the caption resource key on the window and paints at
 * once if the window handle exists, or else once when SourceInitialized fires. RefreshAll repaints
 * every open window that Apply has marked, for example after theme resources change. Paint turns
 * on dark mode unless the caption color is light, then sets the caption, text and border colors
 * and skips any resource that is missing.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace NorroFen.Client
{
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public static class DarkTitleBar
    {
        private const int UseImmersiveDarkMode = 20;
        private const int BorderColorAttribute = 34;
        private const int CaptionColorAttribute = 35;
        private const int TextColorAttribute = 36;

        /// <summary>
        /// Marks windows passed to Apply and remembers their caption key, so RefreshAll can find
        /// them.
        /// </summary>
        private static readonly DependencyProperty CaptionColorKeyProperty =
            DependencyProperty.RegisterAttached("CaptionColorKey", typeof(string), typeof(DarkTitleBar));

        [DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);

        public static void Apply(Window window, string captionColorKey = "BgColor")
        {
            ArgumentNullException.ThrowIfNull(window);

            window.SetValue(CaptionColorKeyProperty, captionColorKey);
            var handle = new WindowInteropHelper(window).Handle;
            if (handle != IntPtr.Zero)
            {
                Paint(window, handle, captionColorKey);
                return;
            }

            void OnSourceInitialized(object? sender, EventArgs e)
            {
                // Unsubscribes itself so the window is painted only once on initialization.
                window.SourceInitialized -= OnSourceInitialized;
                Paint(window, new WindowInteropHelper(window).Handle, captionColorKey);
            }

            window.SourceInitialized += OnSourceInitialized;
        }

        public static void RefreshAll()
        {
            var app = Application.Current;
            if (app == null) return;

            foreach (Window window in app.Windows)
            {
                if (window.GetValue(CaptionColorKeyProperty) is not string key) continue;
                Paint(window, new WindowInteropHelper(window).Handle, key);
            }
        }

        private static void Paint(Window window, IntPtr handle, string captionColorKey)
        {
            if (handle == IntPtr.Zero) return;
            var caption = FindColor(window, captionColorKey);
            // Luminance decides the mode: white (255,255,255) scores 255, above 127.5, so dark
            // mode is 0; a missing caption color gives 1.
            var darkMode = caption is { } c && IsLight(c) ? 0 : 1;
            DwmSetWindowAttribute(handle, UseImmersiveDarkMode, ref darkMode, sizeof(int));
            SetColor(handle, CaptionColorAttribute, caption);
            SetColor(handle, TextColorAttribute, FindColor(window, "TextColor"));
            SetColor(handle, BorderColorAttribute, FindColor(window, "LineColor"));
        }

        private static bool IsLight(Color c) => 0.299 * c.R + 0.587 * c.G + 0.114 * c.B > 127.5;

        /// <summary>
        /// Yields null when the key is missing or the resource is not a Color, such as a brush.
        /// </summary>
        private static Color? FindColor(Window window, string key)
            => window.TryFindResource(key) as Color?;

        private static void SetColor(IntPtr handle, int attribute, Color? color)
        {
            if (!color.HasValue) return;
            var c = color.Value;

            // Packs the color as 0x00BBGGRR and drops alpha; R=0x12, G=0x34, B=0x56 gives
            // 0x563412.
            int value = c.R | c.G << 8 | c.B << 16;
            DwmSetWindowAttribute(handle, attribute, ref value, sizeof(int));
        }
    }
}
