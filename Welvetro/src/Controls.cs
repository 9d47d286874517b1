/*
 * The painted building blocks of the dialogs and the work window: the dialog header band
 * (DialogHead), the bottom button bar (DialogBar), a rounded card (RoundPanel), the thin accent
 * progress bar (AccentProgressBar), the big action tile (TileButton) and the brand emblem painted
 * onto a host control (EagleEmblem). They follow the pattern of Overlays.cs: colours from Theme,
 * sizes through Dpi, and right-to-left layouts mirrored by arithmetic.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Welvetro {

    // The header band of a dialog: an icon-font glyph in the accent colour, the title and an
    // optional second line, with a rule along the foot.
    internal sealed class DialogHead : PaintPanel {
        static readonly Font TitleFont = new Font("Segoe UI Semibold", 14f);
        readonly string glyph, title, subtitle;
        readonly Color accent;

        public DialogHead(string glyph, Color accent, string title, string subtitle) {
            this.glyph = glyph; this.accent = accent; this.title = title ?? ""; this.subtitle = subtitle;
            BackColor = Theme.Surface;
        }

        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            bool rtl = L.RightToLeft;
            int pad = Dpi.S(26), box = Dpi.S(44), x = pad;
            if (!string.IsNullOrEmpty(glyph) && Theme.IconFont != null) {
                Rectangle b = new Rectangle(rtl ? Width - pad - box : pad, (Height - box) / 2, box, box);
                using (var path = Theme.RoundRect(b, Dpi.S(10f)))
                using (var fill = new SolidBrush(Color.FromArgb(40, accent))) g.FillPath(fill, path);
                TextRenderer.DrawText(g, glyph, Theme.IconFont, b, accent, TextFormatFlags.HorizontalCenter
                    | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
                x += box + Dpi.S(16);
            }
            int w = Math.Max(1, Width - x - pad), th = TitleFont.Height, sh = subtitle == null ? 0 : Fonts.Body95.Height + Dpi.S(4);
            int top = (Height - th - sh) / 2;
            TextFormatFlags one = TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding;
            TextRenderer.DrawText(g, title, TitleFont, new Rectangle(rtl ? pad : x, top, w, th), Theme.Text, one | Theme.TextSide(title));
            if (subtitle != null)
                TextRenderer.DrawText(g, subtitle, Fonts.Body95, new Rectangle(rtl ? pad : x, top + th + Dpi.S(4), w, sh), Theme.Muted, one | Theme.TextSide(subtitle));
            using (var rule = new Pen(Theme.Border, 1f)) g.DrawLine(rule, 0, Height - 1, Width, Height - 1);
        }
    }

    // The bottom button bar: an opaque strip (RoundButton paints its corners in the parent's
    // colour) with a rule along the top.
    internal sealed class DialogBar : PaintPanel {
        public DialogBar() { BackColor = Theme.Bg; }

        protected override void OnPaint(PaintEventArgs e) {
            using (var rule = new Pen(Theme.Border, 1f)) e.Graphics.DrawLine(rule, 0, 0, Width, 0);
            base.OnPaint(e);
        }
    }

    // A rounded card: the log frame's rounded rim around the card's own BackColor.
    internal sealed class RoundPanel : LogFrame {
        public RoundPanel() { Padding = Padding.Empty; }
    }

    // A thin rounded progress bar. Value runs 0..100; Marquee runs a moving segment. Changed is
    // raised whenever Value or Style changes.
    internal sealed class AccentProgressBar : Control {
        int value, phase;
        ProgressBarStyle style = ProgressBarStyle.Continuous;
        readonly Timer tick = new Timer { Interval = 30 };
        public Color Backdrop = Color.Empty;
        public event EventHandler Changed;

        public AccentProgressBar() {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            tick.Tick += delegate { phase = (phase + 2) % 130; Invalidate(); };
        }

        public int Value {
            get { return value; }
            set { int v = Math.Max(0, Math.Min(100, value)); if (v == this.value) return; this.value = v; Invalidate(); Raise(); }
        }

        public ProgressBarStyle Style {
            get { return style; }
            set { if (value == style) return; style = value; Run(); Invalidate(); Raise(); }
        }

        void Raise() { if (Changed != null) Changed(this, EventArgs.Empty); }
        void Run() { tick.Enabled = Visible && style == ProgressBarStyle.Marquee; }
        protected override void OnVisibleChanged(EventArgs e) { Run(); base.OnVisibleChanged(e); }
        protected override void Dispose(bool disposing) { if (disposing) tick.Dispose(); base.Dispose(disposing); }

        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            Color bg = !Backdrop.IsEmpty ? Backdrop : Parent != null && Parent.BackColor.A == 255 ? Parent.BackColor : Theme.Surface;
            g.Clear(bg);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            float r = Height / 2f;
            using (var track = Theme.RoundRect(new RectangleF(0, 0, Width, Height), r))
            using (var b = new SolidBrush(Theme.Mix(bg, Theme.Border, 0.8f))) g.FillPath(b, track);
            // Marquee: a segment of 30% of the width sliding across; otherwise the filled share.
            float x = 0, w = Width * value / 100f;
            if (style == ProgressBarStyle.Marquee) { w = Width * 0.3f; x = (Width + w) * phase / 130f - w; }
            if (w <= 0) return;
            if (L.RightToLeft) x = Width - x - w;
            g.SetClip(new RectangleF(0, 0, Width, Height));
            using (var fill = Theme.RoundRect(new RectangleF(x, 0, w, Height), r))
            using (var b = new SolidBrush(Theme.Accent)) g.FillPath(b, fill);
        }
    }

    // A big action tile: the glyph in the tile's tone, the title and an optional second line.
    // Emphasis lifts the tile with a tint of its tone.
    internal sealed class TileButton : Button {
        static readonly Font TitleFont = new Font("Segoe UI Semibold", 13f), GlyphFont = Theme.MakeIconFont(26f);
        public Color Tone = Theme.Accent;
        public bool Emphasis;
        public string Glyph, Subtitle;
        bool hover;

        public TileButton() {
            FlatStyle = FlatStyle.Flat;
            FlatAppearance.BorderSize = 0;
            Cursor = Cursors.Hand;
            SetStyle(ControlStyles.ResizeRedraw | ControlStyles.OptimizedDoubleBuffer, true);
        }

        protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { hover = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }

        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            g.Clear(Parent != null && Parent.BackColor.A == 255 ? Parent.BackColor : Theme.Bg);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            Color tone = Enabled ? Tone : Theme.Dim;
            Color fill = Theme.Mix(Theme.Surface, tone, Emphasis ? 0.16f : 0.04f);
            if (hover && Enabled) fill = Theme.Mix(fill, tone, 0.08f);
            using (var path = Theme.RoundRect(new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f), Dpi.S(12f))) {
                using (var b = new SolidBrush(fill)) g.FillPath(b, path);
                using (var p = new Pen(Focused && ShowFocusCues ? tone : Theme.Mix(Theme.Border, tone, hover ? 0.5f : 0.2f), 1f)) g.DrawPath(p, path);
            }
            bool rtl = L.RightToLeft;
            int pad = Dpi.S(20), y = Dpi.S(18);
            TextFormatFlags one = TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding;
            if (Glyph != null && GlyphFont != null) {
                TextRenderer.DrawText(g, Glyph, GlyphFont, new Rectangle(rtl ? Width - pad - Dpi.S(40) : pad, y, Dpi.S(40), Dpi.S(40)), tone, one);
                y += Dpi.S(50);
            }
            Rectangle t = new Rectangle(pad, y, Math.Max(1, Width - 2 * pad), TitleFont.Height);
            TextRenderer.DrawText(g, Text, TitleFont, t, Enabled ? Theme.Text : Theme.Dim, one | Theme.TextSide(Text));
            if (Subtitle != null)
                TextRenderer.DrawText(g, Subtitle, Fonts.Body95, new Rectangle(t.X, t.Bottom + Dpi.S(4), t.Width, Fonts.Body95.Height),
                    Theme.Muted, one | Theme.TextSide(Subtitle));
        }
    }

    // Paints the brand emblem onto its host inside Bounds; Dispose detaches it from the host.
    internal sealed class EagleEmblem : IDisposable {
        readonly Control host;
        Rectangle bounds;

        public EagleEmblem(Control host) { this.host = host; host.Paint += Paint; }

        public Rectangle Bounds {
            get { return bounds; }
            set { if (value == bounds) return; host.Invalidate(bounds); bounds = value; host.Invalidate(bounds); }
        }

        void Paint(object sender, PaintEventArgs e) {
            e.Graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
            Brand.Draw(e.Graphics, Brand.Emblem, bounds, 1f);
        }

        public void Dispose() { host.Paint -= Paint; }
    }
}
