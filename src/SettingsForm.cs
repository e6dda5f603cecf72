/*
 * Shows the current hotkeys, clipboard mode and update option from a Settings object as editable
 * controls. Edited values go back to the settings only when asked. The constructor reads every
 * value from the passed settings once. Save runs ValidateHotkeys, which rejects any chord bound to
 * two actions, and only then sets DialogResult to OK and closes. ApplyTo writes the controls back
 * into a Settings object, so an owner should call it only after seeing OK. Cancel closes without
 * touching the settings.
 */
using System.Drawing;
using System.Windows.Forms;

namespace GSnap {
  class SettingsForm : Form {
    readonly HotkeyBox capture1, capture2, pastePath;
    readonly RadioButton copyImage, copyPath;
    readonly CheckBox autoUpdate;

    public SettingsForm(Settings cfg) {
      Text = "gsnap — Settings";
      Icon = TrayApp.LoadIcon(SystemInformation.SmallIconSize);
      Font = new Font("Segoe UI", 9f);
      AutoScaleMode = AutoScaleMode.Font;
      FormBorderStyle = FormBorderStyle.FixedDialog;
      MaximizeBox = MinimizeBox = false;
      StartPosition = FormStartPosition.CenterScreen;
      // GrowAndShrink lets the window size itself to the table, so adding a row needs no size
      // changes here.
      AutoSize = true;
      AutoSizeMode = AutoSizeMode.GrowAndShrink;
      Padding = new Padding(14);
      TopMost = true;

      // Two columns: AddRow fills a label cell and then a box cell, and every full-width item
      // spans both columns with SetColumnSpan, which keeps the label/box pairs aligned.
      var table = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Dock = DockStyle.Fill };

      capture1 = new HotkeyBox(cfg.HotkeyCapture);
      capture2 = new HotkeyBox(cfg.HotkeyCapture2);
      pastePath = new HotkeyBox(cfg.HotkeyPastePath);
      AddRow(table, "Capture:", capture1);
      AddRow(table, "Capture (alternate):", capture2);
      AddRow(table, "Paste latest screenshot path:", pastePath);

      var hint = new Label {
        Text = "Click a box, then press the new key or combination. Backspace / Delete clears it.",
        AutoSize = true, ForeColor = SystemColors.GrayText, Margin = new Padding(3, 2, 3, 12)
      };
      table.Controls.Add(hint); table.SetColumnSpan(hint, 2);

      var after = new Label { Text = "After capturing, copy to the clipboard:", AutoSize = true, Margin = new Padding(3, 4, 3, 2) };
      table.Controls.Add(after); table.SetColumnSpan(after, 2);
      // Both radios share one parent panel, so they exclude each other, and seeding them with
      // opposite values of CopyPath makes exactly one start checked.
      copyImage = new RadioButton { Text = "Image (paste straight into chats, docs...)", AutoSize = true, Checked = !cfg.CopyPath };
      copyPath = new RadioButton { Text = "File path", AutoSize = true, Checked = cfg.CopyPath };
      var radios = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, Margin = new Padding(12, 0, 3, 12) };
      radios.Controls.Add(copyImage); radios.Controls.Add(copyPath);
      table.Controls.Add(radios); table.SetColumnSpan(radios, 2);

      autoUpdate = new CheckBox { Text = "Check for updates automatically", AutoSize = true,
        Checked = cfg.AutoUpdate, Margin = new Padding(3, 0, 3, 12) };
      table.Controls.Add(autoUpdate); table.SetColumnSpan(autoUpdate, 2);

      var save = new Button { Text = "Save", AutoSize = true, MinimumSize = new Size(80, 0) };
      var cancel = new Button { Text = "Cancel", AutoSize = true, MinimumSize = new Size(80, 0) };
      cancel.Click += delegate { Close(); };
      save.Click += delegate {
        // DialogResult becomes OK only when validation passes; a duplicate leaves the dialog open
        // with focus on the offending box.
        if (ValidateHotkeys()) { DialogResult = DialogResult.OK; Close(); }
      };
      var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Dock = DockStyle.Fill };
      buttons.Controls.Add(cancel); buttons.Controls.Add(save);
      table.Controls.Add(buttons); table.SetColumnSpan(buttons, 2);

      Controls.Add(table);
      // HotkeyBox passes unmodified Enter and Escape through to base processing, which is how they
      // still reach these Accept and Cancel buttons while a box has focus.
      AcceptButton = save; CancelButton = cancel;
    }

    static void AddRow(TableLayoutPanel table, string label, Control box) {
      table.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(3, 6, 12, 6) });
      box.Margin = new Padding(3, 4, 3, 4);
      table.Controls.Add(box);
    }

    bool ValidateHotkeys() {
      // Empty boxes (Keys.None) are skipped, so several actions may be unbound. Boxes are checked
      // in the order capture1, capture2, pastePath; if capture1 and pastePath hold the same chord,
      // Add fails at pastePath and that box gets the warning and focus.
      var used = new System.Collections.Generic.HashSet<Keys>();
      foreach (var b in new HotkeyBox[] { capture1, capture2, pastePath }) {
        if (b.Value != Keys.None && !used.Add(b.Value)) {
          MessageBox.Show(this, Hotkeys.Format(b.Value) + " is assigned to more than one action.", "gsnap", MessageBoxButtons.OK, MessageBoxIcon.Warning);
          b.Focus(); return false;
        }
      }
      return true;
    }

    /// <summary>
    /// Copies every control into cfg without checking anything, relying on Save having already
    /// passed ValidateHotkeys.
    /// </summary>
    public void ApplyTo(Settings cfg) {
      cfg.HotkeyCapture = capture1.Value;
      cfg.HotkeyCapture2 = capture2.Value;
      cfg.HotkeyPastePath = pastePath.Value;
      cfg.CopyPath = copyPath.Checked;
      cfg.AutoUpdate = autoUpdate.Checked;
    }
  }
}
