/*
 * Shows a decoded VIN as a short list of facts. SetVin normalizes and decodes the VIN, stores four
 * cleaned fact strings and a filled flag, then calls Invalidate. OnPaint rebuilds the key/value
 * rows from those fields on every paint. Mouse enter and leave toggle a hover flag, which tints
 * the rows and brightens the accent bar. Left/right layout is chosen by rtl, which is read once
 * when the card is constructed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Welvetro {
    /// <summary>Card showing the truck's identity decoded from the VIN: model, engine,
    /// axle/brake layout and model year, painted as a key column and a value column.
    /// Mirrors its layout when the interface reads right to left.</summary>
    sealed class TruckInfoCard : Panel {
        static readonly Font modelFont = new Font("Segoe UI Semibold", 15f);
        static readonly Font factFont = new Font("Segoe UI Semibold", 10.5f);
        static readonly Font vinFont = new Font("Consolas", 10f);
        static readonly Font bigIcon = Theme.MakeIconFont(46f);
        static readonly Font chevIcon = Theme.MakeIconFont(15f);
        const string Vehicle = "\uE804";
        const string Chevron = "\uE76C";            // ChevronRight, for the LTR reading order
        const string ChevronRtl = "\uE76B";         // ChevronLeft, for the RTL one
        /// <summary>
        /// One is used for every key and value cell: single-line, ellipsized and vertically
        /// centred. Each string's horizontal side is added per call through Theme.TextSide.
        /// </summary>
        const TextFormatFlags One = TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix |
                                    TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding;
        const TextFormatFlags Mid = TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix |
                                    TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding;

        string model, engine, axles, year, vinText;
        bool filled, hover;
        // Fixed at construction.
        readonly bool rtl = L.RightToLeft;

        public TruckInfoCard() {
            DoubleBuffered = true;
            // Column widths come from Width, so ResizeRedraw is needed to repaint them after a
            // resize. All drawing happens in OnPaint on a double buffer.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }

        /// <summary>Decode the VIN and fill the fact rows. Anything but a full 17-character VIN
        /// that decodes without error to at least 8 rows clears the card.</summary>
        public void SetVin(string vin) {
            var v = VinDecoder.Normalize(vin ?? "");
            string err = null;
            // Decode runs only for exactly 17 characters. Any other length leaves rows null, so the
            // card clears.
            List<VinDecoder.Row> rows = v.Length == 17 ? VinDecoder.Decode(v, out err) : null;
            if (rows == null || err != null || rows.Count < 8) { filled = false;
                model = engine = axles = year = vinText = null; Cursor = Cursors.Default; Invalidate(); return; }
            var none = L.T("not in the table");
            // Empty values and the localized "not in the table" placeholder become null, so
            // OnPaint leaves those rows out. Widely spaced separators collapse to " · ".
            Func<string, string> clean = s => (string.IsNullOrEmpty(s) || s == none) ? null : s.Replace("   ·   ", " · ");
            model = clean(rows[1].Meaning);
            engine = clean(rows[2].Meaning);
            axles = clean(rows[3].Meaning);
            // Only the first word of row 5 is shown as the model year.
            string yearText = rows[5].Meaning; int cut = yearText.IndexOf(' ');
            // The first word is kept, so "2019 xyz" becomes "2019". Text with no space, or one at
            // index 0, stays whole. The placeholder is left untouched so clean can still drop it.
            if (cut > 0 && yearText != none) yearText = yearText.Substring(0, cut);
            year = clean(yearText);
            vinText = v; filled = true; Cursor = Cursors.Hand; Invalidate();
        }

        /// <summary>
        /// Hover is set only while filled, so an empty card never shows the wash.
        /// </summary>
        protected override void OnMouseEnter(EventArgs e) { if (filled && !hover) { hover = true; Invalidate(); } base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { if (hover) { hover = false; Invalidate(); } base.OnMouseLeave(e); }

        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias; g.PixelOffsetMode = PixelOffsetMode.HighQuality;
            g.Clear(BackColor);
            var items = new List<KeyValuePair<string, string>>();
            Action<string, string> add = (k, v) => { if (!string.IsNullOrEmpty(v)) items.Add(new KeyValuePair<string, string>(L.T(k), v)); };
            if (filled) { add("Model", model); add("Engine", engine); add("Axles / brakes", axles); add("Model year", year); }
            // With no rows to show, only the centred placeholder is drawn, with no wash and no
            // accent bar.
            if (items.Count == 0) { TextRenderer.DrawText(g, L.T("No ECU data yet"), factFont, new Rectangle(0, 0, Width, Height),
                Theme.Muted, Mid); return; }
            // Sizes are scaled by Dpi.S, and the key column takes 37% of the width. For example, a
            // width of 300 gives keyW = 111.
            int row = Dpi.S(29), pad = Dpi.S(12), keyW = (int)(Width * 0.37f);
            // total is the painted height of the rows. Four rows of 29 give 116, capped at Height.
            int total = Math.Min(Height, items.Count * row);
            if (hover) using (var wash = new SolidBrush(Color.FromArgb(16, Theme.Gold))) g.FillRectangle(wash, 0, 0, Width, total);
            // Accent bar on the card's leading edge, spanning the painted rows.
            using (var bar = new SolidBrush(Color.FromArgb(hover ? 230 : 150, Theme.Gold)))
                g.FillRectangle(bar, rtl ? Width - Dpi.S(3) : 0, Dpi.S(2), Dpi.S(3), Math.Max(1, total - Dpi.S(4)));
            for (int i = 0; i < items.Count; i++) {
                // A row that would only partly fit is not drawn, and neither is any row after it.
                int y = i * row; if (y + row > Height) break;            // stop at the last row that fits
                if (i > 0) using (var ln = new Pen(Color.FromArgb(33, 44, 68))) g.DrawLine(ln, pad, y, Width - pad, y);
                string key = L.Bidi(items[i].Key), val = L.Bidi(items[i].Value);
                // In left-to-right layout the key starts 6 scaled pixels past pad to clear the
                // accent bar. For example, at width 300 without scaling, the key spans 18–129 and
                // the value spans 129–288, which is Width minus pad. In right-to-left layout the
                // two columns are mirrored.
                Rectangle cKey = rtl ? new Rectangle(Width - pad - keyW, y, keyW, row) : new Rectangle(pad + Dpi.S(6), y, keyW, row);
                Rectangle cVal = rtl ? new Rectangle(pad, y, Width - 2 * pad - keyW, row)
                                     : new Rectangle(pad + Dpi.S(6) + keyW, y, Width - 2 * pad - keyW - Dpi.S(6), row);
                TextRenderer.DrawText(g, key, factFont, cKey, Theme.Muted, One | Theme.TextSide(key));
                TextRenderer.DrawText(g, val, factFont, cVal, Theme.Text, One | Theme.TextSide(val));
            }
        }
    }
}
