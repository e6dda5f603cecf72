/*
 * Tests the rules the jobs rest on: settings parsing and round-tripping, the error log, hotkey
 * text and storage, the HotkeyBox recorder, exclusive hotkey registration, and the overlay's edge
 * cases. They use Env's temporary config folder and run one at a time on the shared display and
 * keyboard.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace GSnap.Tests {
  /// <summary>The rules and error paths that the jobs rest on.</summary>
  public class RuleTests {
    [Fact]
    public void SettingsFileRoundTripsAndToleratesBadLines() {
      // Each line is empty, out of range or unreadable, and Load is expected to fall back per key
      // rather than fail. An empty folder gives Pictures\gsnap and colour 99 gives 0. An
      // unreadable width gives 0, which the overlay later turns into its default width.
      Env.WriteSettings("folder=", "color=99", "width=x", "hotkey_capture=junk", "hotkey_capture2=none",
                        "copy=path", "check_updates=", "no equals sign", "unknown=1", "last_update_check=bad");
      Settings s = Settings.Load();
      Assert.Equal(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "gsnap"), s.Folder);
      Assert.Equal(0, s.ColorIndex);
      Assert.Equal(0, s.Width);
      Assert.Equal(Keys.Snapshot, s.HotkeyCapture);
      Assert.Equal(Keys.None, s.HotkeyCapture2);
      Assert.True(s.CopyPath);
      Assert.True(s.AutoUpdate);
      Assert.Equal(default(DateTime), s.LastUpdateCheck);

      // The folder value holds an '=', so the round trip expects the value to keep everything
      // after the first '='.
      s.Folder = @"C:\shots=new"; s.ColorIndex = 2; s.Width = 7; s.AutoUpdate = false; s.UpdateNotified = "1.1.0";
      s.LastUpdateCheck = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc);
      s.Save();
      Settings t = Settings.Load();
      Assert.Equal(s.Folder, t.Folder);
      Assert.Equal(2, t.ColorIndex);
      Assert.Equal(7, t.Width);
      Assert.False(t.AutoUpdate);
      Assert.Equal("1.1.0", t.UpdateNotified);
      Assert.Equal(s.LastUpdateCheck, t.LastUpdateCheck);
      // The Kind must survive too, not only the ticks.
      Assert.Equal(DateTimeKind.Utc, t.LastUpdateCheck.Kind);
    }

    [Fact]
    public void ErrorsAreAppendedToErrorLog() {
      // Two calls with the first message found earlier in the file show the log is appended, not
      // overwritten.
      Program.Log(new InvalidOperationException("first"));
      Program.Log(new InvalidOperationException("second"));
      string log = File.ReadAllText(Path.Combine(Env.AppDir, "error.log"));
      Assert.True(log.IndexOf("first") < log.IndexOf("second"));
    }

    [Fact]
    public void HotkeyTextAndStorage() {
      Assert.Equal("Ctrl+Shift+S", Hotkeys.Format(Keys.S | Keys.Control | Keys.Shift));
      Assert.Equal("Alt+7", Hotkeys.Format(Keys.D7 | Keys.Alt));
      Assert.Equal("Ctrl+PrtScn", Hotkeys.Format(Keys.Snapshot | Keys.Control));
      // A lone modifier key formats as its modifier name only.
      Assert.Equal("Ctrl", Hotkeys.Format(Keys.ControlKey | Keys.Control));
      Assert.Equal("(none)", Hotkeys.Format(Keys.None));
      Assert.Equal(Native.MOD_CONTROL | Native.MOD_ALT, Hotkeys.Modifiers(Keys.A | Keys.Control | Keys.Alt));
      Keys k = Keys.OemMinus | Keys.Control | Keys.Alt;
      // None must round-trip as None; the fallback applies only to unreadable text such as "junk".
      Assert.Equal(k, Hotkeys.Parse(Hotkeys.Serialize(k), Keys.None));
      Assert.Equal(Keys.None, Hotkeys.Parse(Hotkeys.Serialize(Keys.None), Keys.A));
      Assert.Equal(Keys.A, Hotkeys.Parse("junk", Keys.A));
    }

    /// <summary>
    /// Exposes the protected ProcessCmdKey and OnKeyUp; the box starts holding F2.
    /// </summary>
    class Box : HotkeyBox {
      public Box() : base(Keys.F2) {}
      public bool Press(Keys k) { var m = new Message(); return ProcessCmdKey(ref m, k); }
      public void Release(Keys k) { OnKeyUp(new KeyEventArgs(k)); }
    }

    [Fact]
    public void HotkeyBoxRecordsClearsAndPassesTab() {
      using (var box = new Box()) {
        // A modifier alone is consumed but not recorded: the value stays F2 and the text shows the
        // pending modifier.
        Assert.True(box.Press(Keys.ControlKey | Keys.Control));
        Assert.Equal(Keys.F2, box.Value);
        Assert.Equal("Ctrl+…", box.Text);
        box.Press(Keys.S | Keys.Control | Keys.Shift);
        Assert.Equal(Keys.S | Keys.Control | Keys.Shift, box.Value);
        // Tab and Shift+Tab are not recorded, while Ctrl+Tab is.
        box.Press(Keys.Tab);
        box.Press(Keys.Tab | Keys.Shift);
        Assert.Equal(Keys.S | Keys.Control | Keys.Shift, box.Value);
        box.Press(Keys.Tab | Keys.Control);
        Assert.Equal(Keys.Tab | Keys.Control, box.Value);
        // Backspace clears the hotkey to None.
        box.Press(Keys.Back);
        Assert.Equal(Keys.None, box.Value);
        // Print Screen is recorded from its key-up, and the box text follows the new value.
        box.Release(Keys.Snapshot | Keys.Alt);
        Assert.Equal(Keys.Snapshot | Keys.Alt, box.Value);
        Assert.Equal("Alt+PrtScn", box.Text);
      }
    }

    [Fact]
    public void HotkeyCannotBeTakenTwiceAndFiresWithItsId() {
      // A combination held by one window can't be registered by another until the first releases
      // it.
      using (var a = new HotkeyWindow())
      using (var b = new HotkeyWindow()) {
        int fired = 0;
        a.Pressed += id => fired = id;
        Assert.True(a.Register(7, Keys.F9 | Keys.Control));
        Assert.False(b.Register(1, Keys.F9 | Keys.Control));
        // Ctrl (0x11) and F9 (0x78) pressed as real keys must reach the owner's Pressed event with
        // id 7.
        Env.Keys(0x11, 0x78);
        Assert.True(Env.Pump(() => fired == 7));
        a.UnregisterAll();
        Assert.True(b.Register(1, Keys.F9 | Keys.Control));
      }
    }

    [Fact]
    public void OverlayCancelsKeepsOpenWithoutRegionAndNeverOverwrites() {
      // A width of 999 is out of range, so the constructor resets it to the default.
      var cfg = new Settings { Folder = Env.NewFolder(), Width = 999 };
      using (var shot = new Bitmap(100, 100)) {
        using (var f = new Overlay(shot, cfg)) {
          f.Show();
          Assert.Equal(4, cfg.Width);                  // out of range: the default width
          f.Key(Keys.Enter);                            // no region: stays open
          Assert.True(f.Visible);
          // C moves colour 0 to 1; a wheel step takes width 4 to 5, then Add to 6.
          f.Key(Keys.C); f.Wheel(120); f.Key(Keys.Add);
          Assert.Equal(1, cfg.ColorIndex);
          Assert.Equal(6, cfg.Width);
          f.Key(Keys.Escape);
          Assert.Null(f.SavedPath);
        }
        // Neither the Enter with no region nor Escape wrote a file.
        Assert.Empty(Directory.GetFiles(cfg.Folder));
        var saved = Enumerable.Range(0, 2).Select(i => {
          using (var f = new Overlay(shot, cfg)) {
            f.Show();
            f.Drag(new Point(10, 10), new Point(50, 50));
            // The second drag starts outside (10,10)-(50,50), so it replaces it with a 20 by 20
            // selection.
            f.Drag(new Point(70, 70), new Point(90, 90));   // outside: selects anew
            f.Key(Keys.Enter);
            using (var png = new Bitmap(f.SavedPath)) Assert.Equal(new Size(20, 20), png.Size);
            return f.SavedPath;
          }
        }).ToArray();
        // Both saves likely fall in the same second, and the counted suffix still keeps the names
        // apart.
        Assert.NotEqual(saved[0], saved[1]);
      }
    }
  }
}
