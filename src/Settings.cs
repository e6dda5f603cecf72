/*
 * Holds the user's options and their defaults, and reads and writes them as key=value lines in a
 * UTF-8 file. Load starts from defaults, overrides each recognized key, skips unknown or malformed
 * lines and then clamps the color index to the palette. Save rewrites every key each time. Both
 * swallow I/O errors, so Load can return a mix of defaults and values read before a failure.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace GSnap {
    /// <summary>Small INI file in %APPDATA%\gsnap\settings.ini.</summary>
    internal class Settings {
        public string Folder;
        public int ColorIndex;
        public int Width;
        public Keys HotkeyCapture = Keys.Snapshot;
        public Keys HotkeyCapture2 = Keys.A | Keys.Control | Keys.Alt;
        public Keys HotkeyPastePath = Keys.V | Keys.Shift | Keys.Control;
        public bool CopyPath;               // false = image on clipboard, true = file path
        public string LastFile;
        public bool AutoUpdate = true;
        public string UpdateNotified;
        public DateTime LastUpdateCheck;

        static string FilePath {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "gsnap", "settings.ini"); }
        }

        public static Settings Load() {
            var s = new Settings();
            s.Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "gsnap");
            try {
                if (File.Exists(FilePath)) {
                    foreach (var line in File.ReadAllLines(FilePath, Encoding.UTF8)) {
                        // Splitting at the first '=' only keeps values that contain '=', such as
                        // paths, whole; lines without '=' are skipped.
                        var kv = line.Split(new[] { '=' }, 2);
                        if (kv.Length != 2) continue;
                        int n;
                        // Keys are trimmed and case-sensitive; when a key appears twice, the later
                        // line wins.
                        switch (kv[0].Trim()) {
                            // A blank folder keeps the default folder under My Pictures.
                            case "folder": if (kv[1].Trim().Length > 0) s.Folder = kv[1].Trim(); break;
                            case "color": if (int.TryParse(kv[1], out n)) s.ColorIndex = n; break;
                            // Width gets no range check here or below.
                            case "width": if (int.TryParse(kv[1], out n)) s.Width = n; break;
                            case "hotkey_capture": s.HotkeyCapture = Hotkeys.Parse(kv[1], s.HotkeyCapture); break;
                            case "hotkey_capture2": s.HotkeyCapture2 = Hotkeys.Parse(kv[1], s.HotkeyCapture2); break;
                            case "hotkey_paste_path": s.HotkeyPastePath = Hotkeys.Parse(kv[1], s.HotkeyPastePath); break;
                            // Any value other than "path" means the image is copied.
                            case "copy": s.CopyPath = kv[1].Trim() == "path"; break;
                            case "last_file": s.LastFile = kv[1].Trim(); break;
                            // Only "0" turns updates off; any other value keeps them on.
                            case "check_updates": s.AutoUpdate = kv[1].Trim() != "0"; break;
                            case "update_notified": s.UpdateNotified = kv[1].Trim(); break;
                            case "last_update_check":
                                DateTime d;
                                // RoundtripKind reads back the "o" format that Save writes and
                                // keeps the DateTime's Kind.
                                if (DateTime.TryParse(kv[1].Trim(), null, DateTimeStyles.RoundtripKind, out d)) s.LastUpdateCheck = d;
                                break;
                        }
                    }
                }
            } catch {}
            // An index out of range, for example after the palette shrank, falls back to the first
            // color.
            if (s.ColorIndex < 0 || s.ColorIndex >= OverlayForm.Palette.Length) s.ColorIndex = 0;
            return s;
        }

        public void Save() {
            try {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                // A null LastFile or UpdateNotified is written as an empty value and comes back
                // from Load as "" rather than null.
                File.WriteAllLines(FilePath, new[] {
                    "folder=" + Folder,
                    "color=" + ColorIndex,
                    "width=" + Width,
                    "hotkey_capture=" + Hotkeys.Serialize(HotkeyCapture),
                    "hotkey_capture2=" + Hotkeys.Serialize(HotkeyCapture2),
                    "hotkey_paste_path=" + Hotkeys.Serialize(HotkeyPastePath),
                    "copy=" + (CopyPath ? "path" : "image"),
                    "last_file=" + LastFile,
                    "check_updates=" + (AutoUpdate ? "1" : "0"),
                    "update_notified=" + UpdateNotified,
                    "last_update_check=" + LastUpdateCheck.ToString("o"),
                }, Encoding.UTF8);
            } catch {}
        }
    }
}
