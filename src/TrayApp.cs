/*
 * Runs a tray-resident app that loads settings, builds the tray menu, and registers global hotkeys
 * and a named wait handle. Each trigger is routed either to a screen capture or to pasting the
 * latest screenshot's path. Capture grabs the whole virtual screen into one bitmap and hands it to
 * a single overlay form. When that form closes with a saved file, OnSaved records it and puts the
 * image or the path on the clipboard. The settings, overlay and about windows each have one field
 * that is non-null only while the window is open. An hourly timer drives update checks, and paths
 * that change cfg call Save right away.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace GSnap {
  class TrayApp : ApplicationContext {
    /// <summary>
    /// Ids passed to HotkeyWindow.Register; the Pressed handler singles out only HK_PASTE_PATH, so
    /// both capture ids and any other id start a capture.
    /// </summary>
    const int HK_CAPTURE = 1, HK_CAPTURE2 = 2, HK_PASTE_PATH = 3;
    readonly NotifyIcon tray;
    readonly HotkeyWindow hotkeys;
    readonly Settings cfg;
    /// <summary>
    /// These three fields are non-null only while their window is open, and the Show and Capture
    /// methods use that to activate the existing window instead of opening a second one.
    /// </summary>
    OverlayForm overlay;
    SettingsForm settingsForm;
    AboutForm aboutForm;

    // Everything that touches the UI has to happen on this thread.
    readonly SynchronizationContext ui;
    readonly ToolStripMenuItem updateItem;
    readonly System.Windows.Forms.Timer updateTimer;
    UpdateInfo update;
    bool checkingUpdate;

    public TrayApp() {
      cfg = Settings.Load();
      // If the creating thread has no context yet, a WinForms one is made, so Posts from the
      // thread-pool wait callback and the update fetch can still be marshalled back here.
      ui = SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext();

      var menu = new ContextMenuStrip();
      menu.Font = new Font("Segoe UI", 9f);   // avoid the odd system font
      // Delayed through CaptureAfter so the click handler returns and the menu can close before
      // the screen is copied.
      menu.Items.Add("Capture", null, delegate { CaptureAfter(250); });
      menu.Items.Add("Capture in 3 seconds", null, delegate { CaptureAfter(3000); });
      menu.Items.Add(new ToolStripSeparator());
      menu.Items.Add("Settings...", null, delegate { ShowSettings(); });
      menu.Items.Add("Open screenshots folder", null, delegate { OpenFolder(); });
      menu.Items.Add("Change save folder...", null, delegate { ChangeFolder(); });
      var startup = new ToolStripMenuItem("Start with Windows");
      startup.Checked = Startup.IsEnabled();
      startup.Click += delegate {
        // Toggles from the current check state, then re-reads IsEnabled instead of trusting the
        // toggle, so the tick shows what actually took effect.
        try { Startup.Set(!startup.Checked); startup.Checked = Startup.IsEnabled(); }
        catch (Exception ex) { MessageBox.Show(ex.Message, "gsnap"); }
      };
      menu.Items.Add(startup);
      menu.Items.Add(new ToolStripSeparator());
      // Serves two roles: before an update is found it runs a manual check, and once
      // CheckForUpdates has stored update, the same item opens the download.
      updateItem = new ToolStripMenuItem("Check for updates", null, delegate {
        if (update != null) OpenUpdate(); else CheckForUpdates(true);
      });
      menu.Items.Add(updateItem);
      menu.Items.Add("About gsnap", null, delegate { ShowAbout(); });
      menu.Items.Add("Exit", null, delegate { Exit(); });

      tray = new NotifyIcon();
      tray.Icon = LoadIcon(SystemInformation.SmallIconSize);
      tray.ContextMenuStrip = menu;
      tray.MouseClick += delegate(object s, MouseEventArgs e) {
        if (e.Button == MouseButtons.Left) CaptureAfter(150);
      };
      // Invokes whatever action the most recent Notify stored, so a click acts on the latest
      // balloon only.
      tray.BalloonTipClicked += delegate { if (balloonClick != null) balloonClick(); };

      hotkeys = new HotkeyWindow();
      hotkeys.Pressed += delegate(int id) {
        if (id == HK_PASTE_PATH) PastePath(); else Capture();
      };
      // Failures come back as formatted key names and replace the usual greeting balloon below.
      var failed = RegisterHotkeys();

      // Other processes can trigger a capture by pulsing this named event.
      var evt = new EventWaitHandle(false, EventResetMode.AutoReset,
                                    Program.CaptureEventName);
      // The auto-reset event releases one wait per pulse, and with timeout -1 and executeOnlyOnce
      // false the wait repeats indefinitely on a pool thread, which is why Capture is posted to
      // the UI thread instead of called directly.
      ThreadPool.RegisterWaitForSingleObject(evt, delegate { ui.Post(delegate { Capture(); }, null); },
                                             null, -1, false);

      tray.Visible = true;
      if (failed.Count > 0)
        Notify(4000, "Some hotkeys are used by another app",
          string.Join(", ", failed.ToArray()) + "\nChange them in the tray menu → Settings.",
          ToolTipIcon.Warning);
      else
        Notify(3000, "gsnap is running", "Press " + CaptureKeysText() + " to take a screenshot.",
               ToolTipIcon.Info);

      // Check for a new version shortly after startup, then once a day.
      updateTimer = new System.Windows.Forms.Timer();
      // The first tick comes 30 s after start, and the handler then switches to hourly ticks. A
      // check runs only when auto-update is on and more than 24 hours have passed since
      // LastUpdateCheck.
      updateTimer.Interval = 30 * 1000;
      updateTimer.Tick += delegate {
        updateTimer.Interval = 60 * 60 * 1000;
        if (cfg.AutoUpdate && DateTime.UtcNow - cfg.LastUpdateCheck > TimeSpan.FromHours(24))
          CheckForUpdates(false);
      };
      updateTimer.Start();
    }

    string CaptureKeysText() {
      var keys = new System.Collections.Generic.List<string>();
      if (cfg.HotkeyCapture != Keys.None) keys.Add(Hotkeys.Format(cfg.HotkeyCapture));
      if (cfg.HotkeyCapture2 != Keys.None) keys.Add(Hotkeys.Format(cfg.HotkeyCapture2));
      // With neither capture key set, the text points to the tray icon, since a left click there
      // also captures.
      return keys.Count == 0 ? "click the tray icon" : string.Join(" / ", keys.ToArray());
    }

    System.Collections.Generic.List<string> RegisterHotkeys() {
      // Unregisters first so the repeated calls, at startup and after Settings closes, never leave
      // stale bindings; unset keys are skipped and do not count as failures.
      hotkeys.UnregisterAll();
      var failed = new System.Collections.Generic.List<string>();
      var pairs = new Tuple<int, Keys>[] {
        Tuple.Create(HK_CAPTURE, cfg.HotkeyCapture),
        Tuple.Create(HK_CAPTURE2, cfg.HotkeyCapture2),
        Tuple.Create(HK_PASTE_PATH, cfg.HotkeyPastePath) };
      foreach (var p in pairs) {
        if (p.Item2 != Keys.None && !hotkeys.Register(p.Item1, p.Item2))
          failed.Add(Hotkeys.Format(p.Item2));
      }
      string tip = "gsnap — " + CaptureKeysText();
      // NotifyIcon limits tooltip text to 63 characters, so longer text is cut to fit.
      tray.Text = tip.Length > 63 ? tip.Substring(0, 63) : tip;
      return failed;
    }

    void ShowSettings() {
      if (settingsForm != null) { settingsForm.Activate(); return; }
      // Global hotkeys would swallow the chords typed into the HotkeyBoxes, so they stay off while
      // the dialog is open and are re-registered in FormClosed whether the user saved or
      // cancelled.
      hotkeys.UnregisterAll();   // let the dialog capture key presses
      settingsForm = new SettingsForm(cfg);
      settingsForm.FormClosed += delegate {
        // DialogResult is read before Dispose and before the field is cleared, because the closure
        // reaches the form only through settingsForm.
        bool ok = settingsForm.DialogResult == DialogResult.OK;
        if (ok) { settingsForm.ApplyTo(cfg); cfg.Save(); }
        settingsForm.Dispose();
        settingsForm = null;
        var failed = RegisterHotkeys();
        if (failed.Count > 0)
          MessageBox.Show("Could not register: " + string.Join(", ", failed.ToArray()) +
            "\nAnother app is already using it. Please pick a different combination.",
            "gsnap", MessageBoxButtons.OK, MessageBoxIcon.Warning);
      };
      settingsForm.Show();
      settingsForm.Activate();
    }

    // Copy the path of the most recent screenshot to the clipboard, then paste it.
    // If a modifier is still physically down when the timer fires, wait for the
    // user to release it (up to ~3 s) so the synthesized Ctrl+V doesn't combine
    // with that key and land as a different chord in the target app.
    void PastePath() {
      // Beeps and does nothing when no screenshot has been recorded or the file has since been
      // deleted.
      string path = cfg.LastFile;
      if (string.IsNullOrEmpty(path) || !File.Exists(path)) { System.Media.SystemSounds.Beep.Play(); return; }
      var t = new System.Windows.Forms.Timer(); t.Interval = 15;
      int waited = 0;
      t.Tick += delegate {
        waited += t.Interval;
        // Each tick adds 15 ms, so after 200 ticks waited reaches 3000 and the paste goes ahead
        // even if a modifier is still down.
        if (Native.AnyModifierDown() && waited < 3000) return;   // user still holding the hotkey
        t.Stop(); t.Dispose();
        // Snapshot the user's clipboard before overwriting it with the path, so
        // the original can be put back after the paste.
        var backup = BackupClipboard();
        // Keeps the data after exit and retries 10 times at 50 ms intervals if the clipboard is
        // busy; on failure nothing is pasted and no restore is scheduled.
        try { Clipboard.SetDataObject(path, true, 10, 50); }
        catch (Exception ex) { Program.Log(ex); return; }
        Native.SendCtrlV();
        // Give the target app ~600ms to read the path from the clipboard before
        // we put the user's original back.
        var restore = new System.Windows.Forms.Timer();
        restore.Interval = 600;
        restore.Tick += delegate {
          restore.Stop(); restore.Dispose();
          // A null backup means the clipboard was empty or unreadable, so the path is simply left
          // on it.
          if (backup == null) return;
          try { Clipboard.SetDataObject(backup, true, 10, 50); }
          catch (Exception ex) { Program.Log(ex); }
        };
        restore.Start();
      };
      t.Start();
    }

    // Snapshots every native (not auto-converted) clipboard format that can be
    // read. Returns null when the clipboard is empty or every GetData call fails,
    // so the caller can skip the restore.
    static DataObject BackupClipboard() {
      try {
        var live = Clipboard.GetDataObject();
        if (live == null) return null;
        var snap = new DataObject();
        int copied = 0;
        // GetFormats(false) lists only formats actually placed on the clipboard, so the restore
        // puts back what the previous owner set rather than converted copies.
        foreach (string fmt in live.GetFormats(false)) {
          try {
            object data = live.GetData(fmt, false);
            if (data != null) { snap.SetData(fmt, false, data); copied++; }
          } catch { /* format not readable — skip */ }
        }
        // A snapshot with no readable format is treated like an empty clipboard.
        return copied > 0 ? snap : null;
      } catch { return null; }   // Clipboard not accessible from this context
    }

    // --- capturing -------------------------------------------------------

    void CaptureAfter(int ms) {
      var t = new System.Windows.Forms.Timer();
      t.Interval = ms;
      // One-shot timer: it stops and disposes itself on the first tick, so each call schedules an
      // independent capture on the UI thread.
      t.Tick += delegate { t.Stop(); t.Dispose(); Capture(); };
      t.Start();
    }

    void Capture() {
      // A second trigger while an overlay is open only brings that overlay forward.
      if (overlay != null) { overlay.Activate(); return; }
      Bitmap shot = null;
      try {
        Rectangle vs = SystemInformation.VirtualScreen;
        // VirtualScreen spans all monitors and may start at a negative Left or Top; copying from
        // (Left, Top) to (0, 0) puts that corner at the bitmap origin, so with a monitor at x =
        // -1920, screen x -1920 lands at bitmap x 0.
        shot = new Bitmap(vs.Width, vs.Height, PixelFormat.Format32bppPArgb);
        using (Graphics g = Graphics.FromImage(shot))
          g.CopyFromScreen(vs.Left, vs.Top, 0, 0, vs.Size, CopyPixelOperation.SourceCopy);

        var f = new OverlayForm(shot, vs, cfg);
        overlay = f;
        // The bitmap belongs to this capture and is released only after the overlay is disposed;
        // SavedPath is read before that Dispose.
        f.FormClosed += delegate {
          overlay = null;
          cfg.Save();
          string saved = f.SavedPath;
          f.Dispose();
          shot.Dispose();
          if (saved != null) OnSaved(saved);
        };
        f.Show();
      } catch (Exception ex) {
        // On any failure both the overlay field and the bitmap are released, so the next trigger
        // starts fresh.
        overlay = null;
        if (shot != null) shot.Dispose();
        Program.Log(ex);
        Notify(3000, "Screen capture failed", ex.Message, ToolTipIcon.Error);
      }
    }

    void OnSaved(string path) {
      // LastFile is saved before the clipboard work, so the paste-path hotkey finds this file even
      // if copying fails.
      cfg.LastFile = path;
      cfg.Save();
      try {
        if (cfg.CopyPath) {
          Clipboard.SetDataObject(path, true, 10, 100);
          Notify(2500, "Saved — path copied", path, ToolTipIcon.Info, delegate { RevealLastFile(); });
        } else {
          // The file is read once; the Bitmap is decoded from one stream, and a separate
          // MemoryStream over the same bytes goes under the "PNG" format, so the clipboard data
          // never holds the file open.
          byte[] png = File.ReadAllBytes(path);
          using (var ms = new MemoryStream(png))
          using (var img = new Bitmap(ms)) {
            var data = new DataObject();
            data.SetImage(img);                       // CF_BITMAP: pastes as a plain image
            data.SetData("PNG", false, new MemoryStream(png));   // richer formats for Word, docs
            Clipboard.SetDataObject(data, true, 10, 100);
          }
          // The paste-path hint is added only when that hotkey is bound.
          string hint = cfg.HotkeyPastePath != Keys.None
            ? "\nPress " + Hotkeys.Format(cfg.HotkeyPastePath) + " to paste the file path." : "";
          Notify(2500, "Saved — image copied", path + hint, ToolTipIcon.Info, delegate { RevealLastFile(); });
        }
      } catch (Exception ex) {
        Program.Log(ex);
        Notify(3000, "Saved, but copying to the clipboard failed", path + "\n" + ex.Message,
               ToolTipIcon.Warning, delegate { RevealLastFile(); });
      }
    }

    void OpenFolder() {
      // Creating the folder first lets Explorer open it even before any screenshot has been saved.
      Directory.CreateDirectory(cfg.Folder);
      System.Diagnostics.Process.Start("explorer.exe", "\"" + cfg.Folder + "\"");
    }

    void ChangeFolder() {
      using (var dlg = new FolderBrowserDialog()) {
        dlg.Description = "Choose where screenshots are saved";
        dlg.SelectedPath = cfg.Folder;
        if (dlg.ShowDialog() == DialogResult.OK) {
          cfg.Folder = dlg.SelectedPath;
          cfg.Save();
        }
      }
    }

    Action balloonClick;

    /// <summary>
    /// Stores the action even when null, which clears the previous balloon's action so a click on a
    /// plain notice does nothing.
    /// </summary>
    void Notify(int ms, string title, string text, ToolTipIcon icon, Action onClick) {
      balloonClick = onClick;
      tray.ShowBalloonTip(ms, title, text, icon);
    }
    void Notify(int ms, string title, string text, ToolTipIcon icon) {
      Notify(ms, title, text, icon, null);
    }

    void RevealLastFile() {
      // The /select, switch opens the folder with the file highlighted; nothing happens if the
      // file is gone.
      if (cfg.LastFile != null && File.Exists(cfg.LastFile))
        System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + cfg.LastFile + "\"");
    }

    void CheckForUpdates(bool manual) {
      // The flag blocks overlapping fetches from the timer and the menu, and it is cleared first
      // thing in the callback on both success and failure.
      if (checkingUpdate) return;
      checkingUpdate = true;
      // All UI work (notify banner, icon/font creation) is marshalled back to the
      // main thread via ui.
      Updates.FetchAsync(ui, delegate(UpdateInfo info, Exception error) {
        checkingUpdate = false;
        if (info == null) {
          if (manual) Notify(4000, "Couldn't check for updates", error.Message, ToolTipIcon.Warning);
          return;
        }
        // LastUpdateCheck advances only when a result arrived, so after a failed fetch the timer's
        // 24-hour gate stays open and the next hourly tick tries again.
        cfg.LastUpdateCheck = DateTime.UtcNow;
        if (!Updates.IsNewer(info.Version, Updates.Current)) {
          cfg.Save();
          if (manual) Notify(3000, "gsnap is up to date", "You have the latest version (" + Updates.Current + ").", ToolTipIcon.Info);
          return;
        }
        update = info;
        updateItem.Text = "Download gsnap " + info.Version + "...";
        updateItem.Font = new Font(updateItem.Font, FontStyle.Bold);
        // Automatic checks announce a given version only once, tracked in UpdateNotified, while a
        // manual check always shows the balloon.
        if (manual || cfg.UpdateNotified != info.Version) {    // notify once per version
          cfg.UpdateNotified = info.Version;
          string note = string.IsNullOrEmpty(info.Notes) ? "" : info.Notes + "\n";
          Notify(10000, "gsnap " + info.Version + " is available", note + "Click here to download it.",
                 ToolTipIcon.Info, delegate { OpenUpdate(); });
        }
        cfg.Save();
      });
    }

    void OpenUpdate() {
      if (update == null) return;
      try {
        // Uses the download link, else the release page, else the home URL, whichever is first
        // non-null.
        System.Diagnostics.Process.Start(update.Download ?? update.Page ?? AboutForm.HomeUrl);
      } catch (Exception ex) { Program.Log(ex); }
    }

    void ShowAbout() {
      if (aboutForm != null) { aboutForm.Activate(); return; }
      aboutForm = new AboutForm(update, delegate { OpenUpdate(); });
      aboutForm.FormClosed += delegate { aboutForm = null; };
      aboutForm.Show();
      aboutForm.Activate();
    }

    void Exit() {
      updateTimer.Stop();
      // Hiding the icon before disposing it keeps it from lingering in the notification area after
      // exit.
      tray.Visible = false;
      tray.Dispose();
      hotkeys.Dispose();
      // Ends the message loop this context runs, which lets the application shut down.
      ExitThread();
    }

    // Loads the nearest-size icon frame from the embedded .ico resource.
    public static Icon LoadIcon(Size size) {
      using (Stream s = typeof(TrayApp).Assembly.GetManifestResourceStream("gsnap.ico")) {
        return new Icon(s, size);
      }
    }

    // Loads the smallest frame at least px wide (or else the largest frame)
    // from the embedded .ico resource.
    public static Image LoadIconImage(int px) {
      byte[] bytes;
      using (Stream s = typeof(TrayApp).Assembly.GetManifestResourceStream("gsnap.ico"))
      using (var ms = new MemoryStream()) {
        s.CopyTo(ms);
        bytes = ms.ToArray();
      }
      // ICO format: reserved(2) + type(2) + count(2), then 16-byte entries.
      int count = BitConverter.ToUInt16(bytes, 4);
      int best = -1, bestSize = 0;
      for (int i = 0; i < count; i++) {
        int w = bytes[6 + 16 * i];
        if (w == 0) w = 256;
        // Once a frame at least px wide is held, only a smaller qualifying frame replaces it;
        // until then, a qualifying frame or a wider too-small one does. For px 32 and widths 16,
        // 48, 24, 32: 16 is taken first, 48 replaces it, 24 is ignored, and 32 replaces 48.
        if (best < 0 || (w >= px ? bestSize < px || w < bestSize : w > bestSize)) { best = i; bestSize = w; }
      }
      // Bytes 8 and 12 of the chosen entry hold the image data's length and its offset from the
      // start of the file, and only that slice is decoded.
      int imgSize = BitConverter.ToInt32(bytes, 6 + 16 * best + 8);
      int imgOff  = BitConverter.ToInt32(bytes, 6 + 16 * best + 12);
      using (var ms = new MemoryStream(bytes, imgOff, imgSize))
      using (Image frame = Image.FromStream(ms))
        return new Bitmap(frame);
    }
  }
}
