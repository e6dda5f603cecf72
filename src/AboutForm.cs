// Small dialog showing the version, credit, and links for gsnap.
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace GSnap {
  /// <summary>
  /// Dialog built entirely in the constructor: controls are stacked top to bottom in a single flow
  /// column, with the optional update offer placed between the version line and the credit.
  /// </summary>
  class AboutForm : Form {
    public AboutForm(UpdateInfo update, Action openUpdate) {
      Text = "About gsnap";
      Icon = TrayApp.LoadIcon(SystemInformation.SmallIconSize);
      Font = new Font("Segoe UI", 9);
      AutoScaleMode = AutoScaleMode.Font;
      FormBorderStyle = FormBorderStyle.FixedDialog;
      MaximizeBox = false; MinimizeBox = false;
      StartPosition = FormStartPosition.CenterScreen;
      AutoSize = true; AutoSizeMode = AutoSizeMode.GrowAndShrink;
      Padding = new Padding(18, 14, 18, 14);
      TopMost = true;

      var column = new FlowLayoutPanel {
        FlowDirection = FlowDirection.TopDown,
        AutoSize = true,
        Dock = DockStyle.Fill
      };

      // Scales the 48 px logo from the 96 DPI baseline, so at 144 DPI it becomes Math.Round(48 *
      // 144 / 96) = 72 px square.
      int iconPx;
      using (Graphics graphics = CreateGraphics())
        iconPx = (int)Math.Round(48f * graphics.DpiX / 96f);
      var logo = new PictureBox {
        Image = TrayApp.LoadIconImage(iconPx),
        SizeMode = PictureBoxSizeMode.Zoom,
        Size = new Size(iconPx, iconPx),
        Margin = new Padding(3, 3, 3, 8)
      };

      var title = new Label {
        Text = "gsnap",
        AutoSize = true,
        Font = new Font("Segoe UI", 14, FontStyle.Bold)
      };

      var version = new Label {
        Text = "Version " + Updates.Current,
        AutoSize = true,
        ForeColor = SystemColors.GrayText,
        Margin = new Padding(3, 0, 3, 10)
      };

      var credit = new LinkLabel {
        Text = "gsnap is free software from garlano.net.",
        AutoSize = true
      };
      // Only the "garlano.net" substring is clickable; IndexOf gives its start, and the URL stored
      // as LinkData is what the shared click handler opens.
      credit.Links.Add(credit.Text.IndexOf("garlano.net"), "garlano.net".Length, "https://garlano.net");

      var home = new LinkLabel {
        Text = HomeUrl,
        AutoSize = true,
        Margin = new Padding(3, 3, 3, 12)
      };
      home.Links.Add(0, HomeUrl.Length, HomeUrl);

      // One handler serves both labels by opening whatever string the clicked link carries as
      // LinkData, so any link it is attached to must store a URL there.
      LinkLabelLinkClickedEventHandler open =
          (s, e) => Process.Start((string)e.Link.LinkData);
      credit.LinkClicked += open;
      home.LinkClicked += open;

      var ok = new Button {
        Text = "OK",
        AutoSize = true,
        MinimumSize = new Size(80, 0),
        Anchor = AnchorStyles.Right
      };
      ok.Click += (s, e) => Close();

      column.Controls.Add(logo);
      column.Controls.Add(title);
      column.Controls.Add(version);
      // The offer line appears only when update info was passed in.
      if (update != null) {
        var offer = new LinkLabel {
          Text = "Version " + update.Version + " is available. Download it",
          AutoSize = true,
          Margin = new Padding(3, 0, 3, 10)
        };
        // This link has no LinkData, so it uses its own handler calling openUpdate rather than the
        // shared URL opener.
        offer.Links.Add(offer.Text.IndexOf("Download"), "Download it".Length);
        offer.LinkClicked += (s, e) => openUpdate();
        column.Controls.Add(offer);
      }
      column.Controls.Add(credit);
      column.Controls.Add(home);
      column.Controls.Add(ok);

      Controls.Add(column);
      // OK is both the accept and cancel button, so Enter and Escape each close the dialog.
      AcceptButton = ok;
      CancelButton = ok;
    }

    /// <summary>
    /// Used both as the displayed text and as the link target.
    /// </summary>
    public const string HomeUrl = "https://garlano.net/gsnap";
  }
}
