using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Belridex
{
    static class Native
    {
        struct FLASHWINFO { public uint cbSize; public IntPtr hwnd; public uint dwFlags, uCount, dwTimeout; }

        [DllImport("user32.dll")] static extern bool ReleaseCapture();
        [DllImport("user32.dll")] static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);
        [DllImport("user32.dll")] static extern bool SetWindowPos(IntPtr hWnd, IntPtr after, int x, int y, int cx, int cy, uint flags);
        [DllImport("user32.dll")] static extern bool FlashWindowEx(ref FLASHWINFO info);
        [DllImport("user32.dll")] public static extern bool ShowWindow(IntPtr hWnd, int cmd);

        // Moves the borderless window as if its title bar were dragged (WM_NCLBUTTONDOWN on HTCAPTION).
        public static void Drag(Form f)
        {
            ReleaseCapture();
            SendMessage(f.Handle, 0xA1, (IntPtr)2, IntPtr.Zero);
        }

        // HWND_TOPMOST with SWP_NOSIZE | SWP_NOMOVE | SWP_NOACTIVATE | SWP_SHOWWINDOW.
        public static void TopNoActivate(IntPtr h) => SetWindowPos(h, (IntPtr)(-1), 0, 0, 0, 0, 0x0001 | 0x0002 | 0x0010 | 0x0040);

        // FLASHW_ALL | FLASHW_TIMERNOFG flashes until the window comes to the front; FLASHW_STOP ends it.
        public static void Flash(IntPtr h, bool on)
        {
            var fi = new FLASHWINFO { hwnd = h, dwFlags = on ? 3u | 12u : 0u };
            fi.cbSize = (uint)Marshal.SizeOf(fi);
            FlashWindowEx(ref fi);
        }
    }
}
