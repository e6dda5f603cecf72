/*
 * Turns starting at login on or off by adding or removing a "gsnap" value under the current user's
 * Run registry key.
 */
using Microsoft.Win32;
using System.Windows.Forms;

namespace GSnap {
    internal static class Startup {
        const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

        public static bool IsEnabled() {
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RunKey))
                return k != null && k.GetValue("gsnap") != null;
        }

        public static void Set(bool on) {
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(RunKey)) {
                // Quoting keeps a path with spaces as a single command.
                if (on) k.SetValue("gsnap", "\"" + Application.ExecutablePath + "\"");
                else k.DeleteValue("gsnap", false);
            }
        }
    }
}
