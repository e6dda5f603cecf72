using System;
using System.Drawing;
using System.Windows.Forms;

namespace GSnap {
  /// <summary>
  /// Read-only text box that records a key combination instead of text; Value is the recorded
  /// combination and Text may show a preview.
  /// </summary>
  class HotkeyBox : TextBox {
    Keys value;
    public Keys Value {
      get { return value; }
      set { this.value = value; Text = Hotkeys.Format(value); }
    }

    public HotkeyBox(Keys v) {
      ReadOnly = true;
      BackColor = SystemColors.Window;
      ShortcutsEnabled = false;
      Width = 220;
      Value = v;
    }

    // Tab, Enter and Escape keep their usual meaning, Backspace / Delete clear
    // the box, and a bare modifier only shows a preview until a real key is
    // pressed together with it.
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData) {
      Keys key = keyData & Keys.KeyCode, mods = keyData & Keys.Modifiers;
      bool plainTab = mods == Keys.None || mods == Keys.Shift;
      // Tab and Shift+Tab keep moving focus, so they cannot be recorded as hotkeys.
      if (plainTab && key == Keys.Tab) return base.ProcessCmdKey(ref msg, keyData);
      if (mods == Keys.None && (key == Keys.Return || key == Keys.Escape))
        return base.ProcessCmdKey(ref msg, keyData);
      if (mods == Keys.None && (key == Keys.Back || key == Keys.Delete)) Value = Keys.None;
      else if (Hotkeys.IsModifier(key)) Text = Hotkeys.Format(mods) + "+…";
      else Value = key | mods;
      return true;
    }

    // Print Screen is recorded on key-up, together with the modifiers still held.
    protected override void OnKeyUp(KeyEventArgs e) {
      // Print Screen does not reach ProcessCmdKey on key-down, so it is recorded here.
      if (e.KeyCode == Keys.Snapshot) Value = Keys.Snapshot | e.Modifiers;
      else if (Control.ModifierKeys == Keys.None) Text = Hotkeys.Format(value);   // bare modifier key left alone
      e.Handled = true;
    }

    protected override void OnLeave(EventArgs e) { Text = Hotkeys.Format(value); base.OnLeave(e); }
  }
}
