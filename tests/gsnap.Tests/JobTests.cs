using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace GSnap.Tests {
  /// <summary>One test a job of JOBS.md, through the program's own classes.</summary>
  public class JobTests {
    const byte VK_SHIFT = 0x10, VK_CONTROL = 0x11, VK_SNAPSHOT = 0x2C, VK_V = 0x56;

    // Jobs 1, 3 and 11: the tray starts with its hotkeys, Print Screen opens the overlay, Exit
    // releases the hotkeys.
    [Fact]
    public void TrayStartsCapturesOnHotkeyAndExitReleasesHotkeys() {
      Env.WriteSettings("check_updates=0");
      var app = new TrayApp();
      try {
        Env.Keys(VK_SNAPSHOT);
        Assert.True(Env.Pump(() => Application.OpenForms.OfType<OverlayForm>().Any()));
        var overlay = Application.OpenForms.OfType<OverlayForm>().First();
        Assert.Equal(SystemInformation.VirtualScreen, overlay.Bounds);
        overlay.Close();
      } finally { Env.Call(app, "Exit"); }
      using (var other = new HotkeyWindow()) Assert.True(other.Register(1, Keys.Snapshot));
    }

    // Job 3: select a region of the frozen screen, draw in it and save it as a PNG.
    [Fact]
    public void OverlaySavesSelectionWithDrawing() {
      var cfg = new Settings { Folder = Path.Combine(Env.NewFolder(), "shots") };
      using (var shot = new Bitmap(200, 150))
      using (var f = new Overlay(shot, cfg)) {
        using (Graphics g = Graphics.FromImage(shot)) g.Clear(Color.Blue);
        f.Show();
        f.Drag(new Point(20, 20), new Point(80, 60), new Point(120, 100));
        f.Drag(new Point(30, 50), new Point(70, 50), new Point(110, 50));
        f.Key(Keys.Enter);
        Assert.True(f.IsDisposed || !f.Visible);
        Assert.Equal(cfg.Folder, Path.GetDirectoryName(f.SavedPath));
        using (var png = new Bitmap(f.SavedPath)) {
          Assert.Equal(new Size(100, 80), png.Size);
          Assert.Equal(Color.Blue.ToArgb(), png.GetPixel(5, 5).ToArgb());
          Assert.Equal(OverlayForm.Palette[0].ToArgb(), png.GetPixel(50, 30).ToArgb());
        }
      }
    }

    // Job 4: the latest screenshot's path is pasted, then the earlier clipboard comes back.
    [Fact]
    public void PasteHotkeyPastesPathThenRestoresClipboard() {
      string file = Path.Combine(Env.NewFolder(), "shot.png");
      File.WriteAllText(file, "png");
      Env.WriteSettings("check_updates=0", "last_file=" + file);
      Clipboard.SetText("earlier");
      var app = new TrayApp();
      try {
        Env.Keys(VK_CONTROL, VK_SHIFT, VK_V);
        Assert.True(Env.Pump(() => Clipboard.GetText() == file));
        Assert.True(Env.Pump(() => Clipboard.GetText() == "earlier"));
      } finally { Env.Call(app, "Exit"); }
    }

    // Job 5: a recorded hotkey is saved; a combination used twice is refused.
    [Fact]
    public void SettingsDialogRecordsAndRefusesDuplicates() {
      var cfg = new Settings();
      using (var form = new SettingsForm(cfg)) {
        form.Show();
        var boxes = new[] { "capture1", "capture2", "pastePath" }.Select(n =>
          (HotkeyBox)typeof(SettingsForm).GetField(n, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(form)).ToArray();
        var save = (Button)form.AcceptButton;

        boxes[1].Value = Keys.Snapshot;   // the same as the capture key
        var dismiss = new System.Windows.Forms.Timer { Interval = 300 };
        dismiss.Tick += delegate { foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f != form).ToArray()) f.Close(); };
        dismiss.Start();
        save.PerformClick();
        dismiss.Stop();
        Assert.NotEqual(DialogResult.OK, form.DialogResult);

        var msg = new Message();
        Env.Call(boxes[1], "ProcessCmdKey", msg, Keys.X | Keys.Control | Keys.Shift);
        save.PerformClick();
        Assert.Equal(DialogResult.OK, form.DialogResult);
        form.ApplyTo(cfg);
        Assert.Equal(Keys.X | Keys.Control | Keys.Shift, cfg.HotkeyCapture2);
      }
    }

    // Job 8: Start with Windows sets and clears the per-user Run value.
    [Fact]
    public void StartupSetsAndClearsRunValue() {
      Assert.StartsWith(Path.GetTempPath(), Environment.GetFolderPath(Environment.SpecialFolder.Personal));   // see tests/run
      Startup.Set(true);
      Assert.True(Startup.IsEnabled());
      using (var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
        Assert.Equal("\"" + Application.ExecutablePath + "\"", k.GetValue("gsnap"));
      Startup.Set(false);
      Assert.False(Startup.IsEnabled());
    }

    // Job 9: the manifest is read from the update server.
    [Fact]
    public void UpdateCheckReadsManifest() {
      var r = UpdateTests.Fetch("{\"version\": \"9.1.0\", \"notes\": \"Faster \\\"saves\\\"\\nand more\", \"windows\": \"http://x/setup.exe\", \"page\": \"http://x/\"}");
      Assert.Null(r.Item2);
      Assert.Equal("9.1.0", r.Item1.Version);
      Assert.Equal("Faster \"saves\"\nand more", r.Item1.Notes);
      Assert.Equal("http://x/setup.exe", r.Item1.Download);
      Assert.True(Updates.IsNewer(r.Item1.Version, Updates.Current));
    }

    // Job 10: About offers a known newer version, and its link opens the download.
    [Fact]
    public void AboutOffersNewerVersion() {
      bool opened = false;
      using (var about = new AboutForm(new UpdateInfo { Version = "9.1.0" }, delegate { opened = true; })) {
        about.Show();
        var offer = about.Controls[0].Controls.OfType<LinkLabel>().First();
        Assert.Equal("Version 9.1.0 is available. Download it", offer.Text);
        Env.Call(offer, "OnLinkClicked", new LinkLabelLinkClickedEventArgs(offer.Links[0]));
        Assert.True(opened);
      }
    }
  }
}
