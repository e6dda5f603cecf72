/*
 * Wraps the user32 functions the program calls: DPI awareness, global hotkey registration, a poll
 * of the physical modifier keys, and a synthesized Ctrl+V. The hotkey modifier flags and WM_HOTKEY
 * are public for hotkey code elsewhere. The key codes and the raw keyboard calls stay private, so
 * other code reaches input only through AnyModifierDown and SendCtrlV.
 */
using System;
using System.Runtime.InteropServices;

namespace GSnap {
    /// <summary>The user32.dll calls and constants the program needs.</summary>
    internal static class Native {
        /// <summary>
        /// Flags for RegisterHotKey's fsModifiers that are OR'd together, e.g. MOD_CONTROL |
        /// MOD_ALT is 0x0003; MOD_NOREPEAT stops repeated WM_HOTKEY messages while the combination
        /// is held.
        /// </summary>
        public const uint MOD_ALT = 0x0001, MOD_CONTROL = 0x0002, MOD_SHIFT = 0x0004, MOD_NOREPEAT = 0x4000;
        public const int WM_HOTKEY = 0x0312;
        public static readonly IntPtr DPI_PER_MONITOR_AWARE_V2 = new IntPtr(-4);

        /// <summary>
        /// VK_MENU is the Alt key; both Windows keys are listed because either can be held.
        /// </summary>
        const int VK_SHIFT = 0x10, VK_CONTROL = 0x11, VK_MENU = 0x12, VK_LWIN = 0x5B, VK_RWIN = 0x5C, VK_V = 0x56;
        const uint KEYEVENTF_KEYUP = 0x0002;

        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool SetProcessDpiAwarenessContext(IntPtr value);

        [DllImport("user32.dll")]
        public static extern bool SetProcessDPIAware();

        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool UnregisterHotKey(IntPtr hWnd, int id);

        [DllImport("user32.dll")]
        static extern short GetAsyncKeyState(int vKey);

        [DllImport("user32.dll")]
        static extern void keybd_event(byte bVk, byte bScan, uint dwFlags, UIntPtr dwExtraInfo);

        /// <summary>True while Shift, Ctrl, Alt or a Windows key is physically down.</summary>
        public static bool AnyModifierDown() {
            // The high bit (0x8000) of GetAsyncKeyState's result is set while that key is down, so
            // the first key found down ends the loop with true.
            foreach (int vk in new[] { VK_SHIFT, VK_CONTROL, VK_MENU, VK_LWIN, VK_RWIN })
                if ((GetAsyncKeyState(vk) & 0x8000) != 0) return true;
            return false;
        }

        /// <summary>Synthesizes a Ctrl+V press and release in the focused window.</summary>
        public static void SendCtrlV() {
            // Ctrl goes down before V and comes up after it, so the focused window sees V only
            // while Ctrl is held.
            keybd_event(VK_CONTROL, 0, 0, UIntPtr.Zero);
            keybd_event(VK_V, 0, 0, UIntPtr.Zero);
            keybd_event(VK_V, 0, KEYEVENTF_KEYUP, UIntPtr.Zero);
            keybd_event(VK_CONTROL, 0, KEYEVENTF_KEYUP, UIntPtr.Zero);
        }
    }
}
