using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace GSnap {
    /// <summary>Invisible window that owns global hotkeys and turns WM_HOTKEY into an event.</summary>
    internal class HotkeyWindow : NativeWindow, IDisposable {
        readonly List<int> ids = new List<int>();
        public event Action<int> Pressed;

        /// <summary>
        /// A default CreateParams gives a hidden window that exists only to receive WM_HOTKEY.
        /// </summary>
        public HotkeyWindow() { CreateHandle(new CreateParams { Caption = "" }); }

        public bool Register(int id, Keys hotkey) {
            // MOD_NOREPEAT stops a held key from firing repeatedly; Keys.KeyCode masks off the
            // modifier flags, leaving the virtual-key code.
            bool ok = Native.RegisterHotKey(Handle, id, Hotkeys.Modifiers(hotkey) | Native.MOD_NOREPEAT, (uint)(hotkey & Keys.KeyCode));
            // Only ids registered successfully are kept, so UnregisterAll releases nothing it does
            // not own.
            if (ok) ids.Add(id);
            return ok;
        }

        public void UnregisterAll() {
            foreach (int id in ids) Native.UnregisterHotKey(Handle, id);
            ids.Clear();
        }

        protected override void WndProc(ref Message m) {
            if (m.Msg == Native.WM_HOTKEY) {
                var p = Pressed;
                // WParam carries the id given to Register, letting listeners tell hotkeys apart.
                if (p != null) p(m.WParam.ToInt32());
            }
            base.WndProc(ref m);
        }

        public void Dispose() {
            UnregisterAll();
            // Mono's X11 driver throws InvalidCastException when destroying a window that no
            // control owns; the window then ends with the process.
            try { DestroyHandle(); } catch (InvalidCastException) {}
        }
    }
}
