using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// Every test shares one X display, its keyboard and its clipboard.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GSnap.Tests {
  /// <summary>
  /// Points %APPDATA% (XDG_CONFIG_HOME) at a new temporary folder. Mono reads HOME, and so its
  /// registry's place, once at start, so tests/run gives the whole run a temporary HOME.
  /// </summary>
  static class Env {
    public static readonly string Home = Path.Combine(Path.GetTempPath(), "gsnap-tests-" + Guid.NewGuid().ToString("N"));

    static Env() {
      Directory.CreateDirectory(Home);
      Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Home, ".config"));
    }

    public static string AppDir {
      get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "gsnap"); }
    }

    public static void WriteSettings(params string[] lines) {
      Directory.CreateDirectory(AppDir);
      File.WriteAllLines(Path.Combine(AppDir, "settings.ini"), lines);
    }

    public static string NewFolder() {
      string dir = Path.Combine(Home, Guid.NewGuid().ToString("N"));
      Directory.CreateDirectory(dir);
      return dir;
    }

    /// <summary>Runs the message loop until done() holds, for at most ms milliseconds.</summary>
    public static bool Pump(Func<bool> done, int ms = 5000) {
      DateTime until = DateTime.Now.AddMilliseconds(ms);
      while (!done()) {
        if (DateTime.Now > until) return false;
        Application.DoEvents();
        Thread.Sleep(10);
      }
      return true;
    }

    /// <summary>Presses the virtual keys in order and releases them in reverse, through Native's keybd_event.</summary>
    public static void Keys(params byte[] vks) {
      MethodInfo keybd = typeof(Native).GetMethod("keybd_event", BindingFlags.NonPublic | BindingFlags.Static);
      foreach (byte vk in vks) keybd.Invoke(null, new object[] { vk, (byte)0, 0u, UIntPtr.Zero });
      foreach (byte vk in vks.Reverse()) keybd.Invoke(null, new object[] { vk, (byte)0, 2u, UIntPtr.Zero });
    }

    public static object Call(object target, string method, params object[] args) {
      return target.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(target, args);
    }
  }

  /// <summary>The overlay with its mouse and keyboard handlers reachable from a test.</summary>
  class Overlay : OverlayForm {
    public Overlay(Bitmap shot, Settings cfg) : base(shot, new Rectangle(Point.Empty, shot.Size), cfg) {}

    public void Drag(params Point[] path) {
      OnMouseDown(new MouseEventArgs(MouseButtons.Left, 1, path[0].X, path[0].Y, 0));
      foreach (Point p in path.Skip(1)) OnMouseMove(new MouseEventArgs(MouseButtons.Left, 1, p.X, p.Y, 0));
      Point end = path[path.Length - 1];
      OnMouseUp(new MouseEventArgs(MouseButtons.Left, 1, end.X, end.Y, 0));
    }

    public void Key(Keys k) { OnKeyDown(new KeyEventArgs(k)); }
    public void Wheel(int delta) { OnMouseWheel(new MouseEventArgs(MouseButtons.None, 0, 0, 0, delta)); }
  }
}
