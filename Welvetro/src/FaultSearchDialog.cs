/*
 * Takes a fault code from the technician and sends it, with the truck and ECU, to AiClient.Fault
 * on a background thread. The result comes back through BeginInvoke to Answered, which shows it in
 * a FaultView held inside a scrolling panel. Search opens the AI settings dialog first when the
 * client is not configured or when the previous failure pointed at the settings. The asking flag
 * blocks a second request until Answered clears it. Fit sizes the view to the viewport; it runs on
 * resize, when the form is shown and through ScrollToTop after every change of state.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Threading;
using System.Windows.Forms;

namespace Welvetro {
  // Fault search: type the code and get what it means, where to look and how
  // it is cleared. The truck and the ECU it is on right now travel with the
  // question.
  internal sealed class FaultSearchDialog : Form {
    /// <summary>
    /// Never null, because the constructor turns null into an empty string; an empty truck hides
    /// the hint line and gives a shorter bar.
    /// </summary>
    private readonly string truck;
    private readonly string ecu;
    private readonly SearchBox input;
    private readonly RoundButton go;
    private readonly Panel scroll;
    private readonly FaultView view;
    private bool asking;
    /// <summary>
    /// Stops Fit from re-entering itself while it is changing the view's bounds.
    /// </summary>
    private bool fitting;
    /// <summary>
    /// Set by Answered when the last failure suggests bad settings, so that the next Search opens
    /// the settings dialog even if AiClient reports it is configured.
    /// </summary>
    private bool wrongSettings;

    /// <summary>
    /// Defaults to a no-op, so callers need no null check; note that Search calls it from the
    /// worker thread.
    /// </summary>
    public Action<string> Log = delegate { };

    public FaultSearchDialog(string truck, string ecu) {
      this.truck = truck ?? "";
      this.ecu = ecu ?? "";
      bool rtl = L.RightToLeft;
      Text = L.Caption(L.T("Fault search"));
      try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
      StartPosition = FormStartPosition.CenterParent;
      ShowInTaskbar = false;
      MinimizeBox = false;
      Rectangle work = Screen.PrimaryScreen.WorkingArea;
      ClientSize = new Size(Math.Min(Dpi.S(1000), work.Width - Dpi.S(40)),
        Math.Min(Dpi.S(760), work.Height - Dpi.S(70)));
      MinimumSize = new Size(Math.Min(Dpi.S(640), work.Width), Math.Min(Dpi.S(520), work.Height));
      BackColor = Theme.Bg; ForeColor = Theme.Text;
      Font = new Font("Segoe UI", 10F); DoubleBuffered = true;
      Theme.DarkTitle(this);

      DialogHead head = new DialogHead("\uE721", Theme.Accent, L.Bidi(L.T("Fault search")),
        L.Bidi(L.T("Type a fault code: the AI says what the fault is, where it is and how to repair it")));
      head.Dock = DockStyle.Top; head.Height = Dpi.S(96);

      // With a truck name the bar is taller to make room for the hint line under the search box.
      bool hasTruck = this.truck.Length > 0;
      PaintPanel bar = new PaintPanel();
      bar.Dock = DockStyle.Top; bar.Height = Dpi.S(hasTruck ? 110 : 86); bar.BackColor = Theme.Bg;

      input = new SearchBox();
      input.TabIndex = 0;
      go = new RoundButton();
      go.Text = L.T("Search"); go.Glyph = "\uE721";
      go.BackColor = Theme.Accent; go.ForeColor = Color.White;
      go.Font = Fonts.Button10; go.Highlight = true; go.Radius = Dpi.S(10);
      go.Width = go.FitWidth(Dpi.S(150), go.Text);
      go.TabIndex = 1;
      Label hint = new Label();
      hint.Text = L.Bidi(this.truck); hint.ForeColor = Theme.Gold; hint.BackColor = Theme.Bg;
      hint.Font = Fonts.Body95; hint.AutoEllipsis = true;
      hint.Visible = hasTruck; hint.RightToLeft = rtl ? RightToLeft.Yes : RightToLeft.No;
      hint.TextAlign = ContentAlignment.MiddleLeft;
      bar.Controls.Add(input); bar.Controls.Add(go); bar.Controls.Add(hint);
      // The button keeps its own width at the right edge (the left edge for right-to-left) and the
      // box takes the rest, but never less than 120 scaled pixels; at a scale of one, a 1000-pixel
      // bar with a 150-pixel button gives 1000-24-24-12-150 = 790.
      bar.Layout += delegate {
        int side = Dpi.S(24), top = Dpi.S(18), h = Dpi.S(50), gap = Dpi.S(12), w = bar.ClientSize.Width;
        int tw = Math.Max(Dpi.S(120), w - side - side - gap - go.Width);
        go.SetBounds(rtl ? side : w - side - go.Width, top, go.Width, h);
        input.SetBounds(rtl ? w - side - tw : side, top, tw, h);
        hint.SetBounds(side, top + h + Dpi.S(8), Math.Max(10, w - side - side), Dpi.S(22));
      };

      scroll = new Panel(); scroll.Dock = DockStyle.Fill; scroll.BackColor = Theme.Bg;
      scroll.AutoScroll = true;
      view = new FaultView();
      scroll.Controls.Add(view);
      Theme.DarkScroll(scroll);
      // No fixed width: the view is laid out to the width it actually has
      // right now, filling the window.
      scroll.Resize += delegate { Fit(); };

      // Docked controls added later are placed first, so head takes the top, bar sits under it and
      // scroll fills what is left.
      Controls.Add(scroll);
      Controls.Add(bar);
      Controls.Add(head);

      go.Click += delegate { Search(); };
      // Enter in the text box clicks go and so runs Search.
      AcceptButton = go;
      // Runs once the form is on screen, so the view gets the viewport's real size; focus goes to
      // the text box.
      Shown += delegate { Fit(); input.Box.Focus(); };
    }

    // Fills the width the viewport has; a long answer grows the height
    // instead, and the viewport scrolls vertically.
    private void Fit() {
      if (fitting || scroll.Width <= 0) return;
      fitting = true;
      try {
        int outer = scroll.Width;
        // If the view laid out at full width is taller than the viewport, it is measured again
        // without the scrollbar's width, because the text wraps differently.
        int height = view.HeightFor(outer);
        if (height > scroll.Height) {
          // A vertical scrollbar appears; the text knows about it so nothing
          // is cut off at the right edge.
          outer -= SystemInformation.VerticalScrollBarWidth;
          height = view.HeightFor(outer);
        } else {
          // A short answer is stretched to the viewport height so the view covers the whole area.
          height = scroll.Height;
        }
        // The view is placed at the current scroll offset.
        view.Bounds = new Rectangle(0, scroll.AutoScrollPosition.Y, outer, height);
        view.Invalidate();
      } finally {
        fitting = false;
      }
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys key) {
      if (key == Keys.Escape) { Close(); return true; }
      // Arrows scroll 60 scaled pixels; page keys scroll four fifths of the viewport, so a
      // 500-pixel viewport moves 400.
      int step = key == Keys.Down ? Dpi.S(60) : key == Keys.Up ? -Dpi.S(60) :
        key == Keys.PageDown ? scroll.Height * 4 / 5 : key == Keys.PageUp ? -scroll.Height * 4 / 5 : 0;
      if (step != 0) {
        // The position reads back negative but is set with positive values, hence the sign flip.
        scroll.AutoScrollPosition = new Point(0, -scroll.AutoScrollPosition.Y + step);
        return true;
      }
      return base.ProcessCmdKey(ref msg, key);
    }

    private void Search() {
      string question = input.Box.Text.Trim();
      if (asking) return;
      if (question.Length == 0) { input.Box.Focus(); return; }
      // wrongSettings is cleared here, so a failure forces the dialog only once; if the client is
      // still not configured afterwards, nothing is sent.
      if (!AiClient.Configured || wrongSettings) {
        wrongSettings = false;
        using (AiSettingsDialog dlg = new AiSettingsDialog()) { dlg.ShowDialog(this); }
        if (!AiClient.Configured) return;
      }
      asking = true;
      go.Enabled = false;
      view.Wait();
      ScrollToTop();
      // The request runs off the UI thread; IsBackground lets the process exit while a request is
      // still pending.
      new Thread(delegate() {
        FaultAnswer answer = null;
        string problem = null;
        try { answer = AiClient.Fault(question, truck, ecu); }
        catch (AiException ex) { problem = ex.UserKey; Log("  (fault search: " + ex.Message + ")"); }
        catch (Exception ex) { problem = "The AI service did not answer. Try again in a moment."; Log("  (fault search: " + ex.Message + ")"); }
        // Hands the result back to the UI thread; the empty catch covers a form that closed in the
        // meantime.
        try { BeginInvoke((Action)delegate { Answered(answer, problem); }); }
        catch { }
      }) { IsBackground = true }.Start();
    }

    private void Answered(FaultAnswer answer, string problem) {
      // The dialog may have been closed while the request was running.
      if (IsDisposed) return;
      asking = false;
      go.Enabled = true;
      // Compares against the untranslated keys, because translation happens only when the text is
      // shown. An unreachable service counts as a settings problem only while AiClient.Worked is
      // false.
      wrongSettings = problem == "This licence is not active for the AI service." ||
                      (problem == "The AI service cannot be reached. Check the internet connection and try again." && !AiClient.Worked);
      if (problem != null) view.Problem(L.T(problem));
      else if (!answer.Understood)
        view.Problem(answer.Note.Length > 0 ? answer.Note
          : L.T("This is not a fault code. Type the code as the truck shows it."));
      else view.Show(answer);
      ScrollToTop();
      input.Box.Focus();
      input.Box.SelectAll();
    }

    /// <summary>
    /// Resets the scroll, refits, then resets again, since Fit can change the scrollable height and
    /// move the offset off the top.
    /// </summary>
    private void ScrollToTop() {
      scroll.AutoScrollPosition = Point.Empty;
      Fit();
      scroll.AutoScrollPosition = Point.Empty;
    }

    // Draws the dialog in a given state.
    internal void Preview(string typed, FaultAnswer answer, string problem, int down) {
      input.Box.Text = typed;
      if (problem != null) view.Problem(problem);
      else if (answer != null) view.Show(answer);
      else view.Wait();
      ScrollToTop();
      // down is a positive distance from the top, applied after the reset.
      if (down > 0) scroll.AutoScrollPosition = new Point(0, down);
    }

    /// <summary>
    /// A borderless text box, centred vertically in a painted rounded frame; focus changes repaint
    /// the frame, and a click on the padding focuses the box.
    /// </summary>
    private sealed class SearchBox : PaintPanel {
      public readonly TextBox Box;

      public SearchBox() {
        BackColor = Theme.Bg; Cursor = Cursors.IBeam;
        Box = new TextBox();
        Box.BorderStyle = BorderStyle.None;
        Box.BackColor = Theme.LogBg; Box.ForeColor = Theme.Text;
        Box.Font = new Font("Segoe UI Semibold", 14F);
        Box.MaxLength = 400;
        Box.RightToLeft = L.RightToLeft ? RightToLeft.Yes : RightToLeft.No;
        Controls.Add(Box);
        Box.GotFocus += delegate { Invalidate(); };
        Box.LostFocus += delegate { Invalidate(); };
        MouseDown += delegate { Box.Focus(); };
      }

      protected override void OnLayout(LayoutEventArgs e) {
        base.OnLayout(e);
        // Layout can run before the constructor has created Box.
        if (Box == null) return;
        int side = Dpi.S(18);
        Box.SetBounds(side, (Height - Box.PreferredHeight) / 2,
          Math.Max(10, Width - side - side), Box.PreferredHeight);
      }

      protected override void OnPaint(PaintEventArgs e) {
        base.OnPaint(e);
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.PixelOffsetMode = PixelOffsetMode.HighQuality;
        using (GraphicsPath path = Theme.RoundRect(
            new RectangleF(1, 1, Width - 2.5f, Height - 2.5f), Dpi.S(10F))) {
          using (SolidBrush fill = new SolidBrush(Theme.LogBg)) g.FillPath(fill, path);
          bool focused = Box.Focused;
          // The focused frame is drawn in the accent colour with a thicker line.
          using (Pen line = new Pen(focused ? Theme.Accent : Theme.Border, focused ? Dpi.S(1.6F) : 1F))
            g.DrawPath(line, path);
        }
      }
    }
  }
}
