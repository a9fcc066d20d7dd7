/*
 * Asks the Desktop Window Manager to draw a window's title bar in dark mode once the window has a
 * native handle.
 */
using System.Runtime.InteropServices;

namespace Evravex.Windows
{
    internal static class WindowChromeHelper
    {
        private const int DwmwaUseImmersiveDarkModeBefore20H1 = 19;
        private const int DwmwaUseImmersiveDarkMode = 20;

        [DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute")]
        private static extern int DwmSetWindowAttribute(IntPtr window, int attribute, ref int value, int valueSize);

        public static void EnableDarkTitleBar(System.Windows.Window window)
        {
            // The handle exists only from SourceInitialized onward, so the call is deferred to
            // that event.
            window.SourceInitialized += (_, _) =>
            {
                var handle = new System.Windows.Interop.WindowInteropHelper(window).Handle;
                var enabled = 1;
                // A nonzero HRESULT from attribute 20 leads to a second attempt with attribute 19;
                // the value passed is a 4-byte int set to 1.
                var result = DwmSetWindowAttribute(handle, DwmwaUseImmersiveDarkMode, ref enabled, Marshal.SizeOf<int>());
                if (result != 0)
                    DwmSetWindowAttribute(handle, DwmwaUseImmersiveDarkModeBefore20H1, ref enabled, Marshal.SizeOf<int>());
            };
        }
    }
}
