/*
 * Shows a frozen bitmap in a borderless topmost window and lets the user drag out a selection,
 * draw freehand strokes inside it, and save the crop with its strokes as a PNG. The mouse handlers
 * share sel, selecting, drawing and strokes: a press outside the selection starts a new one, and a
 * press inside starts a stroke. Colour and width are read from and written back to the caller's
 * Settings object, so changes outlive the overlay. OnPaint and Save both go through DrawStrokes,
 * and Save shifts its coordinates so the file matches what was on screen.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;

namespace GSnap {
  /// <summary>
  /// Full-screen overlay over a frozen copy of every screen: drag to select a region, draw inside
  /// it, then save it as a PNG in the settings' folder (SavedPath) or cancel.
  /// </summary>
  class OverlayForm : Form {
    /// <summary>
    /// cfg.ColorIndex indexes this array; the C key wraps it, so from the last of the 8 colours it
    /// goes back to index 0.
    /// </summary>
    public static readonly Color[] Palette = {
      Color.Red, Color.Orange, Color.Gold, Color.LimeGreen, Color.DodgerBlue, Color.Magenta, Color.Black, Color.White
    };
    /// <summary>
    /// SetWidth keeps widths within 1 to MaxWidth.
    /// </summary>
    const int DefaultWidth = 4, MaxWidth = 30;

    /// <summary>Full path of the saved PNG, or null when the overlay was cancelled.</summary>
    public string SavedPath;

    /// <summary>
    /// Colour and width are copied when the stroke starts, so later changes don't alter strokes
    /// already drawn; points are in client coordinates.
    /// </summary>
    class Stroke { public Color Color; public int Width; public List<Point> Points = new List<Point>(); }

    readonly Bitmap shot;
    readonly Settings cfg;
    readonly List<Stroke> strokes = new List<Stroke>();
    /// <summary>
    /// A zero-size rectangle means no selection; painting and Save check for a positive width and
    /// height.
    /// </summary>
    Rectangle sel;
    Point dragStart;
    bool selecting;
    Stroke drawing;

    public OverlayForm(Bitmap shot, Rectangle bounds, Settings cfg) {
      this.shot = shot;
      this.cfg = cfg;
      Text = "gsnap";
      FormBorderStyle = FormBorderStyle.None;
      StartPosition = FormStartPosition.Manual;
      Bounds = bounds;
      TopMost = true;
      ShowInTaskbar = false;
      DoubleBuffered = true;
      Cursor = Cursors.Cross;
      // A width of 0 or one out of range means the default width.
      if (cfg.Width < 1 || cfg.Width > MaxWidth) cfg.Width = DefaultWidth;
    }

    protected override void OnShown(EventArgs e) {
      base.OnShown(e);
      // Without a window manager keyboard focus follows the pointer, so it is taken here.
      Activate();
      Focus();
    }

    protected override void OnMouseDown(MouseEventArgs e) {
      base.OnMouseDown(e);
      // The second click of a double-click is ignored, so the double-click that saves doesn't
      // first start a new selection or stroke.
      if (e.Button != MouseButtons.Left || e.Clicks > 1) return;
      // An empty sel contains no point, so the first press always starts a selection. A press
      // inside it starts a stroke that is added to the list at once, so it paints while being
      // dragged.
      if (sel.Contains(e.Location)) {
        drawing = new Stroke { Color = Palette[cfg.ColorIndex], Width = cfg.Width };
        drawing.Points.Add(e.Location);
        strokes.Add(drawing);
      } else {
        // A drag that starts outside the selection selects anew.
        selecting = true;
        dragStart = e.Location;
        // Earlier strokes stay in the list and show again wherever the new selection covers them.
        sel = Rectangle.Empty;
      }
      Invalidate();
    }

    protected override void OnMouseMove(MouseEventArgs e) {
      base.OnMouseMove(e);
      if (selecting) {
        // The corners are ordered so a drag works in any direction: a drag from (80,60) to (20,20)
        // gives a selection from (20,20) to (80,60), 60 wide and 40 high.
        sel = Rectangle.FromLTRB(Math.Min(dragStart.X, e.X), Math.Min(dragStart.Y, e.Y),
                                 Math.Max(dragStart.X, e.X), Math.Max(dragStart.Y, e.Y));
        Invalidate();
      } else if (drawing != null) {
        drawing.Points.Add(e.Location);
        Invalidate();
      }
    }

    protected override void OnMouseUp(MouseEventArgs e) {
      base.OnMouseUp(e);
      // A click without a move leaves no line to draw.
      if (drawing != null && drawing.Points.Count < 2) strokes.Remove(drawing);
      selecting = false;
      drawing = null;
      Invalidate();
    }

    protected override void OnDoubleClick(EventArgs e) { base.OnDoubleClick(e); Save(); }

    protected override void OnMouseWheel(MouseEventArgs e) {
      base.OnMouseWheel(e);
      // Each wheel event changes the width by one whatever its size, e.g. a delta of 120 gives +1.
      SetWidth(cfg.Width + Math.Sign(e.Delta));
    }

    protected override void OnKeyDown(KeyEventArgs e) {
      base.OnKeyDown(e);
      switch (e.KeyCode) {
        case Keys.Enter: Save(); break;
        case Keys.Escape: Close(); break;
        // Cycles the palette: index 7 becomes 0.
        case Keys.C: cfg.ColorIndex = (cfg.ColorIndex + 1) % Palette.Length; Invalidate(); break;
        case Keys.Oemplus: case Keys.Add: SetWidth(cfg.Width + 1); break;
        case Keys.OemMinus: case Keys.Subtract: SetWidth(cfg.Width - 1); break;
      }
    }

    void SetWidth(int w) {
      // Clamps, so 31 becomes 30 and 0 becomes 1.
      cfg.Width = Math.Max(1, Math.Min(MaxWidth, w));
      Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e) {
      Graphics g = e.Graphics;
      // Drawn at the origin unscaled, so client coordinates equal bitmap pixels; Save relies on
      // this when it copies sel out of shot.
      g.DrawImageUnscaled(shot, 0, 0);
      using (var dim = new Region(ClientRectangle))
      using (var shade = new SolidBrush(Color.FromArgb(110, Color.Black))) {
        // With no selection, excluding an empty rectangle leaves the whole screen dimmed.
        dim.Exclude(sel);
        g.FillRegion(shade, dim);
      }
      if (sel.Width > 0 && sel.Height > 0) {
        DrawStrokes(g);
        // One less than the width and height keeps the outline inside sel.
        using (var border = new Pen(Palette[cfg.ColorIndex])) g.DrawRectangle(border, sel.X, sel.Y, sel.Width - 1, sel.Height - 1);
      }
      // Puts the hint near the primary screen's top-left, converted to client coordinates. With
      // Bounds at (-1920,0) and the primary screen at (0,0), the hint lands at (1932,10).
      Point hintAt = Screen.PrimaryScreen.Bounds.Location - (Size)Bounds.Location + new Size(12, 10);
      string hint = "Drag to select, then draw inside it.  C: colour   + / - or wheel: width (" + cfg.Width +
                    ")   Enter or double-click: save   Esc: cancel";
      TextRenderer.DrawText(g, hint, Font, new Rectangle(hintAt, new Size(Width, 20)), Color.White, Color.FromArgb(40, 40, 40),
                            TextFormatFlags.SingleLine);
      // The swatch sits just left of the hint text and shows the current colour.
      using (var swatch = new SolidBrush(Palette[cfg.ColorIndex])) g.FillRectangle(swatch, hintAt.X - 8, hintAt.Y + 2, 6, 12);
    }

    void DrawStrokes(Graphics g) {
      // Strokes are clipped to the selection. Clip and smoothing are reset afterwards so the
      // border and hint drawn later are neither clipped nor antialiased.
      g.SetClip(sel);
      g.SmoothingMode = SmoothingMode.AntiAlias;
      foreach (Stroke s in strokes) {
        // DrawLines needs two points, and the stroke in progress has one until the pointer moves.
        if (s.Points.Count < 2) continue;
        using (var pen = new Pen(s.Color, s.Width) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
          g.DrawLines(pen, s.Points.ToArray());
      }
      g.ResetClip();
      g.SmoothingMode = SmoothingMode.None;
    }

    /// <summary>Writes the selection with its drawing to a new PNG file and closes; without a selection it does nothing.</summary>
    void Save() {
      // Returning here keeps the overlay open.
      if (sel.Width <= 0 || sel.Height <= 0) return;
      Directory.CreateDirectory(cfg.Folder);
      string name = "gsnap " + DateTime.Now.ToString("yyyy-MM-dd HH.mm.ss");
      string path = Path.Combine(cfg.Folder, name + ".png");
      // Names resolve only to the second, so a second save in the same second becomes "...
      // (2).png", then "(3)", and so on.
      for (int n = 2; File.Exists(path); n++) path = Path.Combine(cfg.Folder, name + " (" + n + ").png");
      using (var img = new Bitmap(sel.Width, sel.Height, PixelFormat.Format32bppArgb)) {
        using (Graphics g = Graphics.FromImage(img)) {
          // Shifts client coordinates so the selection's top-left lands on the image's origin;
          // DrawStrokes then uses the same points and clip as on screen.
          g.TranslateTransform(-sel.X, -sel.Y);
          // The source and destination are both sel, and the transform moves the destination to
          // (0,0), so exactly the selected pixels are copied.
          g.DrawImage(shot, sel, sel, GraphicsUnit.Pixel);
          DrawStrokes(g);
        }
        img.Save(path, ImageFormat.Png);
      }
      // Set only after the file is written, so it stays null on cancel or on a failed write.
      SavedPath = path;
      Close();
    }
  }
}
