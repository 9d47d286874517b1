/*
 * The read/write area choice (AreaDialog) and the painted views of the VIN and fault dialogs:
 * the numbered chassis-number strip (VinStrip), the decoded rows (TruckView) and the fault
 * answer (FaultView). The views keep their data in fields and repaint on change; FaultView lays
 * its text out by one routine that both measures (HeightFor) and draws.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Welvetro {

    // The area a read or write covers. Each area is a tile; a click closes with OK and Area set.
    internal sealed class AreaDialog : Form {
        static readonly EcuArea[] Areas = { EcuArea.Micro, EcuArea.Eeprom, EcuArea.Ecu, EcuArea.Tuning };

        public EcuArea Area { get; private set; }

        public AreaDialog(EcuFamily fam, bool write) {
            bool rtl = L.RightToLeft;
            string title = fam.Name + " · " + L.T(write ? "Write" : "Read");
            Text = L.Caption(title);
            FormBorderStyle = FormBorderStyle.FixedDialog; StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false; MaximizeBox = false; ShowInTaskbar = false; ShowIcon = false;
            BackColor = Theme.Surface; ForeColor = Theme.Text;
            Font = new Font("Segoe UI", 10f);
            Theme.DarkTitle(this);
            ClientSize = Dpi.Sz(660, 104 + 20 + 2 * 96 + 12 + 20 + 64);
            Controls.Add(new DialogHead(write ? "\uE898" : "\uE896", Theme.Accent, L.Bidi(title),
                L.Bidi(L.T("Choose the area") + "  ·  " + fam.Micro)) { Bounds = Dpi.R(0, 0, 660, 104) });
            for (int i = 0; i < Areas.Length; i++) {
                EcuArea a = Areas[i];
                int x = 26 + (i % 2) * 310;
                TileButton t = new TileButton { Text = L.T(SaveReadDialog.AreaKey(a)), Glyph = a == EcuArea.Tuning ? "\uE9E9" : "\uE950",
                    Tone = a == EcuArea.Ecu ? Theme.Gold : Theme.Accent, Bounds = Dpi.R(rtl ? 660 - x - 298 : x, 124 + (i / 2) * 108, 298, 96) };
                t.Click += delegate { Area = a; DialogResult = DialogResult.OK; };
                Controls.Add(t);
            }
            DialogBar bar = new DialogBar { Bounds = new Rectangle(0, ClientSize.Height - Dpi.S(64), ClientSize.Width, Dpi.S(64)) };
            RoundButton cancel = new RoundButton { Text = L.T("Cancel"), DialogResult = DialogResult.Cancel, Font = Fonts.Button10,
                BackColor = Theme.Button, BorderColor = Theme.ButtonEdge, Bounds = Dpi.R(rtl ? 26 : 510, 13, 124, 38) };
            bar.Controls.Add(cancel);
            Controls.Add(bar);
            CancelButton = cancel;
        }
    }

    // The 17 positions of a chassis number, numbered, each cell tinted in the colour of its group
    // with the group's short caption underneath.
    internal sealed class VinStrip : PaintPanel {
        static readonly Font CharFont = new Font("Consolas", 17f, FontStyle.Bold);
        string vin = "";

        public VinStrip() { BackColor = Theme.Bg; }

        public string Vin { get { return vin; } set { vin = value ?? ""; Invalidate(); } }

        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            int gap = Dpi.S(4), cw = Math.Max(1, (Width - 16 * gap) / 17), top = Dpi.S(20), ch = Dpi.S(48);
            TextFormatFlags mid = TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix
                | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis;
            for (int n = 0; n < VinInfoDialog.Groups.Length; n++) {
                int first = VinInfoDialog.Groups[n][0], count = VinInfoDialog.Groups[n][1];
                Color c = VinInfoDialog.GroupColors[n];
                for (int i = first; i < first + count; i++) {
                    Rectangle cell = new Rectangle(i * (cw + gap), top, cw, ch);
                    using (var path = Theme.RoundRect(cell, Dpi.S(6f))) {
                        using (var b = new SolidBrush(Theme.Mix(Theme.SurfaceHi, c, 0.18f))) g.FillPath(b, path);
                        using (var p = new Pen(Theme.Mix(Theme.SurfaceHi, c, 0.6f), 1f)) g.DrawPath(p, path);
                    }
                    TextRenderer.DrawText(g, (i + 1).ToString(), Fonts.Body9, new Rectangle(cell.X, 0, cw, top), Theme.Muted, mid);
                    if (i < vin.Length) TextRenderer.DrawText(g, vin[i].ToString(), CharFont, cell, Theme.Text, mid);
                }
                Rectangle under = new Rectangle(first * (cw + gap), top + ch + Dpi.S(4), count * (cw + gap) - gap, Dpi.S(22));
                TextRenderer.DrawText(g, L.T(VinInfoDialog.GroupShort[n]), Fonts.Semi9, under, c, mid);
            }
        }
    }

    // The decoded rows: the group's colour, its caption, the characters and their meaning.
    internal sealed class TruckView : PaintPanel {
        static readonly Font CodeFont = new Font("Consolas", 13f, FontStyle.Bold), MeaningFont = new Font("Segoe UI", 11.5f);
        List<VinDecoder.Row> rows;

        public TruckView() { BackColor = Theme.Bg; }

        public void SetData(List<VinDecoder.Row> rows) { this.rows = rows; Invalidate(); }

        protected override void OnPaint(PaintEventArgs e) {
            if (rows == null) return;
            Graphics g = e.Graphics;
            bool rtl = L.RightToLeft;
            int n = Math.Min(rows.Count, VinInfoDialog.Captions.Length), h = Math.Max(Dpi.S(36), Height / Math.Max(1, n));
            int cap = Dpi.S(190), code = Dpi.S(110), bar = Dpi.S(5);
            TextFormatFlags one = TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter
                | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding;
            Func<int, int, int> X = (x, w) => rtl ? Width - x - w : x;
            for (int i = 0; i < n; i++) {
                int y = i * h;
                string main, arabic;
                VinInfoDialog.SplitMeaning(rows[i].Meaning, out main, out arabic);
                using (var b = new SolidBrush(VinInfoDialog.GroupColors[i])) g.FillRectangle(b, X(0, bar), y + Dpi.S(6), bar, h - Dpi.S(12));
                string caption = L.T(VinInfoDialog.Captions[i]);
                TextRenderer.DrawText(g, caption, Fonts.Semi9, new Rectangle(X(Dpi.S(16), cap), y, cap, h), Theme.Muted, one | Theme.TextSide(caption));
                TextRenderer.DrawText(g, rows[i].Code, CodeFont, new Rectangle(X(Dpi.S(16) + cap, code), y, code, h), VinInfoDialog.GroupColors[i], one | Theme.TextSide(""));
                int mx = Dpi.S(16) + cap + code, mw = Math.Max(1, Width - mx);
                TextRenderer.DrawText(g, L.Bidi(main), MeaningFont, new Rectangle(X(mx, mw), y, mw, h), Theme.Text, one | Theme.TextSide(main));
                using (var p = new Pen(Theme.Border, 1f)) g.DrawLine(p, 0, y + h - 1, Width, y + h - 1);
            }
        }
    }

    // The fault answer: a title line, then each filled part under its heading; or one line while
    // waiting or when there is a problem.
    internal sealed class FaultView : PaintPanel {
        static readonly Font TitleFont = new Font("Segoe UI Semibold", 15f), TextFont = new Font("Segoe UI", 10.5f);
        // Heading (null for the title) and text of each block, and the text colour of one-line states.
        readonly List<string[]> blocks = new List<string[]>();
        Color single = Theme.Text;

        public FaultView() { BackColor = Theme.Bg; }

        public void Wait() { Set(Theme.Muted, L.T("Searching ...")); }

        public void Problem(string text) { Set(Theme.Bad, text); }

        public void Show(FaultAnswer a) {
            Set(Theme.Text, null);
            blocks.Add(new[] { null, (a.Code + "  ·  " + a.Title).Trim(' ', '·') });
            Action<string, string> add = (h, t) => { if (!string.IsNullOrEmpty(t)) blocks.Add(new[] { h, t }); };
            Func<List<string>, string> list = l => l.Count == 0 ? null : "•  " + string.Join("\n•  ", l.ToArray());
            add("Severity", a.Severity); add("Can the truck be driven?", a.Drive); add("What it means", a.What);
            add("Where to look", a.Where); add("Symptoms", list(a.Symptoms)); add("Possible causes", list(a.Causes));
            add("Checks", list(a.Checks)); add("How to repair", list(a.Fix)); add("How sure", a.Sure); add("Note", a.Note);
            Invalidate();
        }

        void Set(Color color, string text) {
            single = color; blocks.Clear();
            if (text != null) blocks.Add(new[] { null, text });
            Invalidate();
        }

        public int HeightFor(int width) {
            using (Graphics g = CreateGraphics()) return Lay(g, width, false);
        }

        protected override void OnPaint(PaintEventArgs e) { Lay(e.Graphics, Width, true); }

        // Lays the blocks out at the given width and returns the height they take.
        int Lay(Graphics g, int width, bool draw) {
            int side = Dpi.S(24), y = Dpi.S(20), w = Math.Max(10, width - 2 * side);
            foreach (string[] b in blocks) {
                string text = L.Bidi(b[1]);
                if (b[0] != null) {
                    string head = L.T(b[0]);
                    if (draw) TextRenderer.DrawText(g, head, Fonts.Semi9, new Rectangle(side, y, w, Fonts.Semi9.Height), Theme.Gold,
                        TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding | Theme.TextSide(head));
                    y += Fonts.Semi9.Height + Dpi.S(4);
                }
                Font f = b[0] == null && blocks.Count > 1 ? TitleFont : TextFont;
                TextFormatFlags flags = TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding | Theme.TextSide(text);
                int h = TextRenderer.MeasureText(g, text, f, new Size(w, int.MaxValue), flags).Height;
                if (draw) TextRenderer.DrawText(g, text, f, new Rectangle(side, y, w, h), b[0] == null && blocks.Count == 1 ? single : Theme.Text, flags);
                y += h + Dpi.S(18);
            }
            return y;
        }
    }
}
