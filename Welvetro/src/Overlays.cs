/*
 * Custom-drawn dark controls that share one paint pattern. Each clears to its parent's BackColor
 * when that colour is fully opaque, or to Theme.Surface otherwise. It then turns on anti-aliasing,
 * fills a Theme.RoundRect path and strokes a 1px rim on a rectangle inset by half a pixel.
 * DarkMenuColors and DarkTip only feed colours, sizing and text drawing into the stock ToolStrip
 * and ToolTip machinery. PillPanel, PillLabel, LampBar and RoundButton hold their state in fields
 * or properties and invalidate on change where they override the change handler. Right-to-left
 * layouts follow L.RightToLeft and mirror x positions by arithmetic rather than by transforming
 * the Graphics.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Welvetro {

    // ProfessionalColorTable mapping the menu strip and the combo drop downs onto the dark surfaces.
    internal sealed class DarkMenuColors : ProfessionalColorTable {
        /// <summary>
        /// One colour for the selected-item fill and both gradient ends, so a selected menu item
        /// draws flat with no visible gradient.
        /// </summary>
        static readonly Color Hot = Color.FromArgb(30, 58, 104);

        public override Color ToolStripDropDownBackground { get { return Theme.Surface; } }
        public override Color MenuBorder { get { return Theme.Border; } }
        public override Color MenuItemBorder { get { return Theme.Accent; } }
        public override Color MenuItemSelected { get { return Hot; } }
        public override Color MenuItemSelectedGradientBegin { get { return Hot; } }
        public override Color MenuItemSelectedGradientEnd { get { return Hot; } }
        public override Color ImageMarginGradientBegin { get { return Theme.Surface; } }
        public override Color ImageMarginGradientMiddle { get { return Theme.Surface; } }
        public override Color ImageMarginGradientEnd { get { return Theme.Surface; } }
        /// <summary>
        /// Unselected checks get a fixed dark blue; selected and pressed checks switch to
        /// Theme.Accent.
        /// </summary>
        public override Color CheckBackground { get { return Color.FromArgb(24, 52, 100); } }
        public override Color CheckSelectedBackground { get { return Theme.Accent; } }
        public override Color CheckPressedBackground { get { return Theme.Accent; } }
        /// <summary>
        /// Both separator edges use Border, giving a single-colour line instead of a two-tone
        /// etched one.
        /// </summary>
        public override Color SeparatorDark { get { return Theme.Border; } }
        public override Color SeparatorLight { get { return Theme.Border; } }
    }

    // Tooltips drawn in the same surface/border palette as the flyouts: no native pale-yellow balloon.
    internal sealed class DarkTip : ToolTip {
        /// <summary>
        /// Shared by measuring and drawing so the measured size matches the painted text; NoPrefix
        /// keeps '&amp;' literal and WordBreak lets long tips wrap.
        /// </summary>
        const TextFormatFlags Flags = TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding;

        public DarkTip() {
            // Without OwnerDraw the Draw handler below is never raised and the native tooltip is
            // shown.
            OwnerDraw = true;
            Popup += (s, e) => {
                // With no associated control or empty text the handler returns early, leaving the
                // size ToolTip computed itself.
                string t = e.AssociatedControl == null ? "" : GetToolTip(e.AssociatedControl);
                if (string.IsNullOrEmpty(t)) return;
                // Width is capped at Dpi.S(440) with height up to 4000, so long text wraps into
                // several lines instead of one wide tip.
                Size m = TextRenderer.MeasureText(t, Fonts.Body9, new Size(Dpi.S(440), 4000), Flags | Theme.TextSide(t));
                // The padding added here is exactly twice the Dpi.S(11) and Dpi.S(7) insets used
                // in Draw, so the wrapped block fits inside the inset rectangle.
                e.ToolTipSize = new Size(m.Width + Dpi.S(22), m.Height + Dpi.S(14));
            };
            Draw += (s, e) => {
                using (var b = new SolidBrush(Theme.SurfaceHi)) e.Graphics.FillRectangle(b, e.Bounds);
                // The rectangle is Width-1 by Height-1 because a 1px pen's DrawRectangle covers
                // one extra pixel on the right and bottom.
                using (var p = new Pen(Theme.ButtonEdge)) e.Graphics.DrawRectangle(p, 0, 0, e.Bounds.Width - 1, e.Bounds.Height - 1);
                TextRenderer.DrawText(e.Graphics, e.ToolTipText, Fonts.Body9,
                    Rectangle.Inflate(e.Bounds, -Dpi.S(11), -Dpi.S(7)), Theme.Text,
                    Flags | Theme.TextSide(e.ToolTipText));
            };
        }
    }

    // Base for everything that owns its own surface. Double buffered with painting confined to
    // WM_PAINT, so the background is never cleared as a bare colour ahead of our paint code.
    internal class PaintPanel : Panel {
        public PaintPanel() {
            // ResizeRedraw repaints the whole surface on every resize; derived drawing depends on
            // Width and Height.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }
    }

    // The log frame: a rounded recessed panel with a 1px border; the area outside the rounded
    // corners is filled with the parent's colour.
    internal class LogFrame : PaintPanel {
        public LogFrame() {
            // The interior shows this BackColor from the standard background pass; OnPaint only
            // overwrites the corners and draws the rim.
            BackColor = Theme.LogBg;
            // Padding keeps docked child controls clear of the rounded border.
            Padding = Dpi.Pad(10, 8, 4, 8);
        }
        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // Uniform radius on all four corners: a single rounded rect, no side masks.
            Color bg = Parent != null && Parent.BackColor.A == 255 ? Parent.BackColor : Theme.Surface;
            // The 0.5 offset and the 1.5 shrink keep the 1px stroke fully inside the client area,
            // with corner radius Dpi.S(10f).
            using (var outer = Theme.RoundRect(new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f), Dpi.S(10f))) {
                // Background first (only outside the rounded rect), then the border on top.
                using (var region = new Region(new Rectangle(0, 0, Width, Height))) {
                    using (var bgBrush = new SolidBrush(bg)) {
                        // The full client rectangle minus the rounded path leaves only the four
                        // corner slivers, painted in the parent colour so the frame looks rounded.
                        region.Exclude(outer);
                        g.FillRegion(bgBrush, region);
                    }
                }
                // The border is stroked after the corner fill so the fill cannot cover its
                // anti-aliased edge pixels.
                using (var pen = new Pen(Theme.Border, 1f)) g.DrawPath(pen, outer);
            }
            // Calls base so Paint handlers attached to the frame still run after the custom
            // drawing.
            base.OnPaint(e);
        }
    }

    /// <summary>Capsule background for a header status pill, filled with its own <c>BackColor</c> and
    /// repainted whenever that colour changes. In Dot mode it draws a soft round halo with a small solid
    /// dot in the middle instead of the capsule.</summary>
    internal sealed class PillPanel : Panel {
        /// <summary>
        /// Plain field: changing it does not repaint by itself, so the caller must invalidate.
        /// </summary>
        public bool Dot;
        /// <summary>The control drawn next to this pill; when set, the capsule rim is blended towards its
        /// BackColor, otherwise the rim is a slightly lighter tint of the pill's own fill.</summary>
        public Control EdgeFrom;
        public PillPanel() {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }
        protected override void OnBackColorChanged(EventArgs e) {
            base.OnBackColorChanged(e);
            // Passing true also invalidates child controls, so anything placed over the capsule
            // redraws with it.
            Invalidate(true);
        }
        protected override void OnPaintBackground(PaintEventArgs e) {
            Graphics g = e.Graphics;
            // Clearing first makes everything outside the capsule or halo match the parent.
            g.Clear(Parent != null && Parent.BackColor.A == 255 ? Parent.BackColor : Theme.Surface);
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
            if (Dot) {
                // Translucent halo over the whole control, then a solid dot centred inside it.
                using (var halo = new SolidBrush(Color.FromArgb(60, BackColor))) g.FillEllipse(halo, 0, 0, Width - 1, Height - 1);
                // The dot is centred on the control; for example a 24x24 control with d = 10 gives
                // x = y = 7.
                float d = Dpi.S(10f), x = (Width - d) / 2f, y = (Height - d) / 2f;
                using (var dot = new SolidBrush(BackColor)) g.FillEllipse(dot, x, y, d, d);
                return;
            }
            // Capsule flush to the control edges, radius = half the height.
            using (var cap = Theme.RoundRect(new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f), (Height - 1.5f) / 2f)) {
                using (var brush = new SolidBrush(BackColor)) g.FillPath(brush, cap);
                // The rim is a 40% blend towards EdgeFrom.BackColor, or a 12% blend towards white
                // when no EdgeFrom is set.
                using (var rim = new Pen(EdgeFrom != null
                        ? Theme.Mix(BackColor, EdgeFrom.BackColor, 0.4f)
                        : Theme.Mix(BackColor, Color.White, 0.12f), 1f)) g.DrawPath(rim, cap);
            }
        }
        /// <summary>
        /// Not calling base also means Paint event handlers attached to this panel never run.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e) {
            // Intentionally empty: OnPaintBackground does all the drawing.
        }
    }

    /// <summary>A status label drawn as a capsule: the fill and rim are blends of a dark base with the
    /// current ForeColor, with an optional icon-font glyph at the leading edge and the text on top.</summary>
    internal sealed class PillLabel : Label {
        static readonly Color Base = Color.FromArgb(22, 30, 48);

        /// <summary>
        /// Icon-font text for the leading cell; skipped when null or when Theme.IconFont is
        /// missing.
        /// </summary>
        public string Glyph;

        public PillLabel() {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }
        protected override void OnForeColorChanged(EventArgs e) {
            base.OnForeColorChanged(e);
            // Fill, rim, glyph and text all derive from ForeColor, so any colour change needs a
            // full repaint.
            Invalidate();
        }
        protected override void OnPaintBackground(PaintEventArgs e) {
            Graphics g = e.Graphics;
            g.Clear(Parent != null && Parent.BackColor.A == 255 ? Parent.BackColor : Theme.Surface);
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
            using (var cap = Theme.RoundRect(
                new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f),     // flush to the control edges
                (Height - 1.5f) / 2f)) {
                using (var brush = new SolidBrush(Theme.Mix(Base, ForeColor, 0.10f))) g.FillPath(brush, cap);   // fill = 10% status over the base
                using (var rim = new Pen(Theme.Mix(Base, ForeColor, 0.32f), 1f)) g.DrawPath(rim, cap);           // rim = 32% status
            }
            // Optional glyph in a fixed cell at the leading edge (mirrored for right-to-left).
            if (Glyph != null && Theme.IconFont != null) {
                // The glyph cell is Dpi.S(20) wide, starting Dpi.S(10) from the left, or placed at
                // Width - Dpi.S(30) on the mirrored side.
                Rectangle gr = L.RightToLeft
                    ? new Rectangle(Width - Dpi.S(30), 0, Dpi.S(20), Height)
                    : new Rectangle(Dpi.S(10), 0, Dpi.S(20), Height);
                TextRenderer.DrawText(g, Glyph, Theme.IconFont, gr, ForeColor,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix
                    | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            }
        }
        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            // The text rectangle comes only from Padding, so the caller's Padding is what keeps
            // the caption clear of the glyph cell.
            Rectangle r = new Rectangle(Padding.Left, 0, Width - Padding.Horizontal, Height);
            // SingleLine with EndEllipsis cuts an overlong status with an ellipsis instead of
            // wrapping or overflowing the capsule.
            TextRenderer.DrawText(g, Text, Font, r, ForeColor,
                TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | Theme.TextSide(Text));
        }
    }

    // Header strip: a rounded bar with a status lamp and status word at the leading edge, a separator,
    // then an icon glyph and the ECU identity text. The whole layout mirrors for right-to-left.
    internal sealed class LampBar : Control {
        static readonly Color Base = Color.FromArgb(22, 30, 48);
        /// <summary>
        /// Backing fields start empty or grey; the setters store null as "" so measuring and
        /// drawing never see null.
        /// </summary>
        string stateText = "";
        Color stateColor = Color.FromArgb(148, 163, 184);
        string ecuText = "";    // ECU identity
        Color ecuColor = Color.FromArgb(170, 182, 206);
        /// <summary>
        /// Public field read at paint time; assigning it does not invalidate, and null hides the
        /// glyph.
        /// </summary>
        public string Glyph = "\uE950"; // icon-font glyph drawn ahead of the ECU identity text
        public LampBar() {
            // Transparent back colours are allowed, but OnPaint still clears to the parent
            // colour or Theme.Surface.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            // The bar never takes focus through the Tab key.
            TabStop = false;
        }
        /// <summary>The status word drawn beside the lamp at the leading edge; setting it repaints.</summary>
        public string StateText {
            get { return stateText; }
            // Repaints only when the value differs; a null value is stored as "".
            set { if (value != stateText) { stateText = value ?? ""; Invalidate(); } }
        }
        /// <summary>
        /// Colours the lamp halo, the lamp core and the status word.
        /// </summary>
        public Color StateColor {
            get { return stateColor; }
            set { if (value != stateColor) { stateColor = value; Invalidate(); } }
        }
        /// <summary>ECU identity text drawn after the separator; setting it repaints.</summary>
        public string EcuText {
            get { return ecuText; }
            set { if (value != ecuText) { ecuText = value ?? ""; Invalidate(); } }
        }
        /// <summary>
        /// Colours both the icon glyph and the identity text.
        /// </summary>
        public Color EcuColor {
            get { return ecuColor; }
            set { if (value != ecuColor) { ecuColor = value; Invalidate(); } }
        }

        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            int W = Width, H = Height;
            g.Clear(Parent != null && Parent.BackColor.A == 255 ? Parent.BackColor : Theme.Surface);
            // Returns after clearing when the bar is two pixels or less in either direction, so
            // the rounded path is never built from non-positive sizes.
            if (W <= 2 || H <= 2) return;

            bool rtl = L.RightToLeft;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;

            // Outer rounded bar, flush to the bounds, with a faint rim.
            using (var outer = Theme.RoundRect(new RectangleF(0.5f, 0.5f, W - 1.5f, H - 1.5f), Dpi.S(8f))) {
                // The bar fill is Base moved 3% towards white and the rim 13%, so the rim reads
                // slightly lighter than the fill.
                using (var back = new SolidBrush(Theme.Mix(Base, Color.White, 0.03f))) g.FillPath(back, outer);
                using (var rim = new Pen(Theme.Mix(Base, Color.White, 0.13f), 1f))
                    g.DrawPath(rim, outer);
            }

            // --- status lamp + word at the leading edge (mirrors in RTL) ----
            int edge = Dpi.S(14);
            // Lamp, status word, glyph and identity text are all vertically centred on this line.
            int cy = H / 2;
            float dia = Dpi.S(14f);       // lamp halo diameter
            float core = Dpi.S(8f);       // lamp core diameter
            // Left to right, the lamp starts edge pixels from the left; mirrored, it ends edge
            // pixels from the right at W - edge - dia.
            float lampX = rtl ? W - edge - dia : edge;
            // The halo is stateColor at alpha 55; the core is offset by (dia - core) / 2 so both
            // circles share a centre.
            using (var halo = new SolidBrush(Color.FromArgb(55, stateColor)))
                g.FillEllipse(halo, lampX, cy - dia / 2f, dia, dia);
            using (var dot = new SolidBrush(stateColor))
                g.FillEllipse(dot, lampX + (dia - core) / 2f, cy - core / 2f, core, core);

            TextFormatFlags chipFmt = TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding;
            // Measured with unbounded width, so wordW is the full word and the status word is
            // never truncated.
            int wordW = TextRenderer.MeasureText(g, stateText, Fonts.Semi9, new Size(int.MaxValue, H), chipFmt).Width;
            int wordGap = Dpi.S(8);
            // The word starts wordGap past the lamp's right side, or ends wordGap before its left
            // side when mirrored.
            int wordX = rtl ? (int)lampX - wordGap - wordW : (int)(lampX + dia) + wordGap;
            // The draw rectangle is one pixel wider than the measured width.
            TextRenderer.DrawText(g, stateText, Fonts.Semi9, new Rectangle(wordX, 0, wordW + 1, H), stateColor, chipFmt);

            // --- separator ----
            int gap = rtl ? wordX - Dpi.S(14) : wordX + wordW + Dpi.S(14);
            // Anti-aliasing is switched off so the 1px vertical line on integer coordinates stays
            // crisp.
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;
            using (var sep = new Pen(Theme.Mix(Base, Color.White, 0.16f), 1f))
                g.DrawLine(sep, gap, H / 4, gap, H - H / 4);

            // --- ECU glyph + identity text after the separator ----
            int glyphBox = Dpi.S(18);
            // The Dpi.S(18) glyph box sits Dpi.S(14) past the separator, on the left of it when
            // mirrored.
            int glyphX = rtl ? gap - Dpi.S(14) - glyphBox : gap + Dpi.S(14);
            if (Glyph != null && Theme.IconFont != null)
                TextRenderer.DrawText(g, Glyph, Theme.IconFont, new Rectangle(glyphX, 0, glyphBox, H), ecuColor,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            // The identity text runs from wordGap after the glyph to edge before the right border;
            // mirrored, it runs from edge to wordGap before the glyph.
            int idX = rtl ? edge : glyphX + glyphBox + wordGap;
            int idW = rtl ? glyphX - wordGap - edge : W - edge - idX;
            // The text is skipped when Dpi.S(20) or less remains, so a narrow bar shows no
            // squeezed ellipsis.
            if (idW > Dpi.S(20))
                TextRenderer.DrawText(g, ecuText, Fonts.Body9, new Rectangle(idX, 0, idW, H), ecuColor,
                    chipFmt | TextFormatFlags.EndEllipsis | (rtl ? TextFormatFlags.Right : TextFormatFlags.Default));
        }
    }

    /// <summary>
    /// Flat rounded button drawn on its parent's backdrop: hover/press tints, optional 1px border,
    /// optional top sheen, keyboard focus ring and an optional leading icon-font glyph.
    /// </summary>
    internal sealed class RoundButton : Button {
        public string Glyph;
        /// <summary>
        /// Enables the sheen hairline under the top rim.
        /// </summary>
        public bool Highlight;
        public bool OutlineWhenDisabled;
        /// <summary>
        /// Set by the mouse handlers below and read only in OnPaint.
        /// </summary>
        bool hover;
        bool down;

        /// <summary>Button width that never clips: at least <paramref name="min"/>, else the longest
        /// candidate caption measured in THIS button's font, plus the glyph slot and side padding.</summary>
        public int FitWidth(int min, params string[] texts) {
            // Holds the widest caption in pixels; null candidates measure as "".
            int widest = 0;
            foreach (string s in texts) widest = Math.Max(widest,
                TextRenderer.MeasureText(s ?? "", Font, Size.Empty,
                    TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width);
            // For example, with min 80, a widest caption of 60 and a glyph, the result is max(80,
            // 60 + Dpi.S(28) + Dpi.S(28)).
            return Math.Max(min, widest + (Glyph != null ? Dpi.S(28) : 0) + Dpi.S(28));
        }
        /// <summary>
        /// Initialised before the constructor body runs; the border and focus ring use Radius - 0.5
        /// and Radius - 1.
        /// </summary>
        public int Radius = Dpi.S(8);
        /// <summary>
        /// When left empty, the parent's opaque BackColor or Theme.Surface is used; BorderColor and
        /// GlyphColor likewise mean no border and the caption colour.
        /// </summary>
        public Color Backdrop = Color.Empty;
        public Color BorderColor = Color.Empty;
        public Color GlyphColor = Color.Empty;
        public RoundButton() {
            FlatStyle = FlatStyle.Flat;
            // Flat style with zero border keeps the base from drawing a frame; OnPaint below draws
            // everything without calling base.
            FlatAppearance.BorderSize = 0;
            Cursor = Cursors.Hand;
            SetStyle(ControlStyles.ResizeRedraw | ControlStyles.OptimizedDoubleBuffer, true);
        }
        protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
        /// <summary>
        /// Leaving also clears down, so dragging off a pressed button does not keep the pressed
        /// tint.
        /// </summary>
        protected override void OnMouseLeave(EventArgs e) { hover = false; down = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnMouseDown(MouseEventArgs e) { down = true; Invalidate(); base.OnMouseDown(e); }
        protected override void OnMouseUp(MouseEventArgs e) { down = false; Invalidate(); base.OnMouseUp(e); }
        /// <summary>
        /// The enabled state changes the fill, text colour and border, so the button repaints.
        /// </summary>
        protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }

        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            Color bg = Backdrop.IsEmpty
                ? (Parent != null && Parent.BackColor.A == 255 ? Parent.BackColor : Theme.Surface)
                : Backdrop;
            // Clearing the whole control makes the corners outside the rounded fill match the
            // backdrop.
            g.Clear(bg);
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;

            // A disabled button with OutlineWhenDisabled and a border keeps the backdrop as its fill,
            // leaving just the outline.
            bool outlineOnly = !Enabled && OutlineWhenDisabled && !BorderColor.IsEmpty;
            // Order of precedence: outline-only disabled, disabled (bg 45% towards Theme.Button),
            // pressed (18% towards black), hover (10% towards white), then BackColor.
            Color fill = outlineOnly ? bg
                : !Enabled ? Theme.Mix(bg, Theme.Button, 0.45f)
                : down ? Theme.Mix(BackColor, Color.Black, 0.18f)
                : hover ? Theme.Mix(BackColor, Color.White, 0.10f)
                : BackColor;
            // The caption colour is chosen from the final fill, so it follows hover and press
            // tints.
            Color fg = Enabled ? Theme.On(fill) : Theme.Dim;

            using (var path = Theme.RoundRect(new RectangleF(0, 0, Width, Height), Radius))
            using (var bf = new SolidBrush(fill)) g.FillPath(bf, path);

            // Optional 1px border, inset by half a pixel.
            if (!BorderColor.IsEmpty) {
                // The border is inset half a pixel with the radius reduced by 0.5 so its curve
                // follows the fill edge.
                using (var bord = Theme.RoundRect(new RectangleF(0.5f, 0.5f, Width - 1, Height - 1), Radius - 0.5f))
                using (var bc = new Pen(outlineOnly ? BorderColor
                        : Enabled ? (hover ? Theme.Mix(BorderColor, Color.White, 0.18f) : BorderColor)
                        : Theme.Mix(bg, BorderColor, 0.5f), 1f))
                    g.DrawPath(bc, bord);
            }
            // Sheen hairline under the top rim.
            if (Highlight && Enabled && !down) {
                // The hairline spans Radius to Width - Radius at y = 1, stopping before the
                // corners curve, and is hidden while pressed.
                using (var glow = new Pen(Color.FromArgb(40, 255, 255, 255), 1f))
                    g.DrawLine(glow, Radius, 1, Width - Radius, 1);
            }

            // Keyboard focus ring just inside the fill edge, only while focus cues are shown.
            if (Focused && ShowFocusCues && Enabled) {
                // The ring is inset one pixel and is the fill moved 45% towards white, so it stays
                // visible on any fill.
                using (var ring = Theme.RoundRect(new RectangleF(1, 1, Width - 2, Height - 2), Radius - 1))
                using (var rc = new Pen(Theme.Mix(fill, Color.White, 0.45f), 1f)) g.DrawPath(rc, ring);
            }

            // Optional leading glyph: glyph and caption are centred together as one group when they fit.
            bool rtl = L.RightToLeft;
            bool icon = Glyph != null && Theme.IconFont != null;
            TextFormatFlags fmt = TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter;
            Color content = !Enabled ? Theme.Dim : GlyphColor.IsEmpty ? fg : GlyphColor;
            TextFormatFlags center = TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding;
            // ly shifts the glyph down by Dpi.S(1); the mirrored caption rectangle is moved left
            // by the same amount.
            int ly = Dpi.S(1);
            int slot = Dpi.S(8);
            int glyphBox = Dpi.S(20);
            if (icon) {
                // Measured without padding or ellipsis to size the glyph-and-caption group
                // exactly.
                int captionW = TextRenderer.MeasureText(g, Text, Font, Size.Empty, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width;
                int groupW = glyphBox + slot + captionW;
                // The group is centred only if at least glyphBox of total margin remains; for
                // example, glyphBox 20, slot 8, caption 60 and Width 120 give groupW 88 <= 100 and
                // rowStart 16.
                if (groupW <= Width - glyphBox) {
                    int rowStart = (Width - groupW) / 2;
                    // Mirrored, the glyph moves to the right of the caption and the caption starts
                    // at rowStart.
                    Rectangle gr = rtl
                        ? new Rectangle(rowStart + captionW + slot, ly, glyphBox, Height)
                        : new Rectangle(rowStart, ly, glyphBox, Height);
                    Rectangle tr = rtl
                        ? new Rectangle(rowStart - ly, 0, captionW + Dpi.S(3), Height)
                        : new Rectangle(rowStart + glyphBox + slot, 0, captionW + Dpi.S(3), Height);
                    // Passing fill as the background colour lets the text renderer blend edges
                    // against the button fill.
                    TextRenderer.DrawText(g, Glyph, Theme.IconFont, gr, content, fill, center);
                    TextRenderer.DrawText(g, Text, Font, tr, fg, fill, fmt | TextFormatFlags.NoPadding
                        | (rtl ? TextFormatFlags.Right
                               | (L.HasRtl(Text) ? TextFormatFlags.RightToLeft : TextFormatFlags.Default)
                             : TextFormatFlags.Default));
                    // Returns so the general caption path below does not draw the text a second
                    // time.
                    return;
                }
                // Caption too wide: keep the glyph alone on its own leading edge.
                TextRenderer.DrawText(g, Glyph, Theme.IconFont, rtl
                    ? new Rectangle(Width - Dpi.S(34), ly, Dpi.S(26), Height)
                    : new Rectangle(slot, ly, Dpi.S(26), Height), content, fill, center);
            }
            // A glyph forces leading layout, as does MiddleLeft; every other TextAlign value is
            // drawn centred.
            bool leading = icon || this.TextAlign == ContentAlignment.MiddleLeft;
            Rectangle r;
            int cTrail = Dpi.S(6);        // text keeps clear of the rounded corner on the trailing side
            int cLead = Dpi.S(36);        // leading inset when a glyph is present
            int cPlain = Dpi.S(10);       // leading inset without a glyph
            if (!leading) {
                // A centred caption uses nearly the full width, starting Dpi.S(4) in.
                r = new Rectangle(Dpi.S(4), 0, Width - slot, Height);
            } else if (rtl) {
                // Mirrored leading captions start at cTrail and stop short of the right side,
                // leaving Dpi.S(42) for the glyph or Dpi.S(16) without one.
                r = icon ? new Rectangle(cTrail, 0, Width - Dpi.S(42), Height)
                         : new Rectangle(cTrail, 0, Width - Dpi.S(16), Height);
            } else {
                // Left to right, the caption starts after the glyph inset (cLead) or the plain
                // inset (cPlain) and ends cTrail before the right edge.
                r = new Rectangle(icon ? cLead : cPlain, 0, Width - (icon ? cLead : cPlain) - cTrail, Height);
            }

            // Leading captions follow the text's reading side; others are centred, reading right-to-left
            // when the caption holds right-to-left script in a mirrored layout.
            var tf = leading ? Theme.TextSide(Text)
                : TextFormatFlags.HorizontalCenter | (rtl && L.HasRtl(Text) ? TextFormatFlags.RightToLeft : TextFormatFlags.Default);
            // Drawn with fill as background, like the grouped glyph path.
            TextRenderer.DrawText(g, Text, Font, r, fg, fill, fmt | tf);
        }
    }
}
