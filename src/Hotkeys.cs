/*
 * Converts a hotkey stored as a Keys value (modifier flag bits plus a key code) into display text,
 * into the modifier mask that RegisterHotKey takes, and into a settings string and back. Format
 * and Modifiers split the value into its Control, Shift and Alt flags and its KeyCode part.
 * Serialize and Parse store the whole value as its integer, with "none" standing for Keys.None.
 */
using System.Collections.Generic;
using System.Windows.Forms;

namespace GSnap {
    internal static class Hotkeys {
        /// <summary>Human-readable text such as "Ctrl+Shift+S", or "(none)".</summary>
        public static string Format(Keys k) {
            if (k == Keys.None) return "(none)";
            var parts = new List<string>();
            // Modifiers are always listed in the order Ctrl, Shift, Alt, whatever order they were
            // combined in; for example Keys.A | Keys.Control | Keys.Alt formats as "Ctrl+Alt+A".
            if ((k & Keys.Control) != 0) parts.Add("Ctrl");
            if ((k & Keys.Shift) != 0) parts.Add("Shift");
            if ((k & Keys.Alt) != 0) parts.Add("Alt");
            Keys key = k & Keys.KeyCode;
            // A modifier key used as the key code is left out so it isn't named twice, and a value
            // made only of flags ends at the last modifier, as in "Ctrl+Shift".
            if (key != Keys.None && !IsModifier(key)) parts.Add(KeyName(key));
            return string.Join("+", parts);
        }

        private static string KeyName(Keys c) {
            // D0 to D9 are consecutive enum values, so subtracting D0 gives the digit; for example
            // D7 yields "7" rather than the enum name "D7".
            if (c >= Keys.D0 && c <= Keys.D9) return (c - Keys.D0).ToString();
            switch (c) {
                case Keys.Snapshot: return "PrtScn";
                case Keys.Oemplus: return "=";
                case Keys.OemMinus: return "-";
                case Keys.Oemcomma: return ",";
                case Keys.OemPeriod: return ".";
                case Keys.OemQuestion: return "/";
                case Keys.OemSemicolon: return ";";
                case Keys.OemQuotes: return "'";
                case Keys.OemOpenBrackets: return "[";
                case Keys.OemCloseBrackets: return "]";
                case Keys.OemPipe: return "\\";
                case Keys.Oemtilde: return "`";
                // Keys without a special case use their enum name, for example F5 becomes "F5".
                default: return c.ToString();
            }
        }

        public static bool IsModifier(Keys c) {
            return c == Keys.ShiftKey || c == Keys.ControlKey || c == Keys.Menu
                || c == Keys.LShiftKey || c == Keys.RShiftKey || c == Keys.LControlKey
                || c == Keys.RControlKey || c == Keys.LMenu || c == Keys.RMenu
                || c == Keys.LWin || c == Keys.RWin;
        }

        /// <summary>Modifier bits in the form RegisterHotKey expects (no MOD_NOREPEAT).</summary>
        public static uint Modifiers(Keys k) {
            // Only the Control, Shift and Alt flags are mapped; any other bits in k are ignored.
            uint m = 0;
            if ((k & Keys.Control) != 0) m |= Native.MOD_CONTROL;
            if ((k & Keys.Shift) != 0) m |= Native.MOD_SHIFT;
            if ((k & Keys.Alt) != 0) m |= Native.MOD_ALT;
            return m;
        }

        public static string Serialize(Keys k) { return k == Keys.None ? "none" : ((int)k).ToString(); }

        /// <summary>
        /// Matching "none" is case-sensitive after trimming, so "None" fails TryParse and returns
        /// def. Any integer is cast without checks, and "0" also gives Keys.None. Settings.Load
        /// passes the current value as def, so an unreadable entry keeps the built-in default.
        /// </summary>
        public static Keys Parse(string s, Keys def) {
            s = s.Trim();
            if (s == "none") return Keys.None;
            int v;
            return int.TryParse(s, out v) ? (Keys)v : def;
        }
    }
}
