/*
 * Wires the main window's event handlers and does the custom layout and painting of its header
 * bar, progress card, information card and summary grid. A nested helper holds the controls and
 * delegates that these handlers share: thumb track, scroll range, repaint and fit callbacks.
 * Layout, paint and scroll events therefore all work from the same geometry, mirrored when the
 * layout is right-to-left. Button handlers check busy, adapterConnecting and AdapterReady, then
 * pass RunOperation a work body and a completion callback, and work-body results reach the
 * controls only through BeginInvoke. Get ID fills a running summary one field at a time and
 * switches the ECU combo once a family is diagnosed. Any summary row holding a 17-character VIN
 * opens the truck popup, copying from the grid strips bidi marks, and closing is refused while an
 * operation or adapter connection is running.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Linq;

namespace Welvetro
{
    /// <summary>
    /// Main window. The operator picks an ECU type, then runs Get ID / Identify and the binary read and
    /// write actions. Simulator mode stays available, and the layout mirrors itself for Hebrew.
    /// </summary>
    public sealed partial class EcuDashboard : Form
    {
        // Development option kept in code; set true to reveal the Simulator entry.
        private static readonly bool ShowSimulatorButton = false;

        // ── layout and paint state shared by the shell's handlers ──
        private sealed partial class ShellLayout
        {
            /// <summary>
            /// When true, every horizontal position computed below is mirrored from the right edge.
            /// </summary>
            public bool rtl;
            public PaintPanel topBar;
            public TableLayoutPanel root;
            public Panel progressCard;
            public Color comboBack;
            public Panel information;
            public Label truckTitle;
            public Label controlTitle;
            /// <summary>
            /// Written by LayoutInformation as the top of the gap between the truck card and the
            /// control section.
            /// </summary>
            public int dividerY;
            public VScrollBar nativeBar;
            /// <summary>
            /// Width of the native scroll bar that FitGridToClip pushes outside the clip panel.
            /// </summary>
            public int sbw;
            /// <summary>
            /// The delegates below let handlers reach each other's results, such as the track and
            /// range that ComputeThumbRect needs, without holding direct references.
            /// </summary>
            public Func<Rectangle> thumbTrack;
            public Func<int> scrollRange;
            public Func<Rectangle> thumbRect;
            public EventHandler repaintThumb;
            public EventHandler fitGrid;
            public bool dragThumb;
            public MouseEventHandler dragTo;
            public EcuDashboard owner;

            /// <summary>
            /// Scales the emblem to 80% of the root's height, then shrinks it to 90% of the width
            /// if it is too wide, keeping the aspect ratio. For example, a root of 600x500 with an
            /// emblem ratio of 2 gives 400x800, which is clamped to 540x270 and centred; the 0.06
            /// factor goes to Brand.Draw.
            /// </summary>
            public void PaintBackdrop(object s, PaintEventArgs e)
            {
                if (!owner.brandBackdrop || Brand.Emblem == null) return;
                int w = root.ClientSize.Width, h = root.ClientSize.Height;
                if (w <= 0 || h <= 0) return;
                float ar = (float)Brand.Emblem.Width / Brand.Emblem.Height;
                int eh = (int)(h * 0.80f), ew = (int)(eh * ar);
                int maxW = (int)(w * 0.90f);
                if (ew > maxW) { ew = maxW; eh = (int)(ew / ar); }
                Brand.Draw(e.Graphics, Brand.Emblem, new Rectangle((w - ew) / 2, (h - eh) / 2, ew, eh), 0.06f);
            }

            /// <summary>
            /// Forces a layout pass on the progress card so the stage and status row is measured
            /// again.
            /// </summary>
            public void ProgressCardChanged(object sender, EventArgs e) { progressCard.PerformLayout(); }

            public void LayoutProgressCard(object sender, LayoutEventArgs e)
            {
                int w = progressCard.ClientSize.Width, h = progressCard.ClientSize.Height;
                if (w <= 0 || h <= 0) return;
                int pad = Dpi.S(18), top = Dpi.S(16), bandH = Dpi.S(34);
                int rowTop = top + bandH + Dpi.S(12), rowH = Dpi.S(24);
                int cardW = Math.Max(Dpi.S(80), w - 2 * pad), gap = Dpi.S(10);
                // The stage label gets its measured text width plus 6, capped at 45% of the card,
                // and the status label takes the rest. For example, cardW 400 and text width 100
                // at unit scale give stageW = min(180, 106) = 106 and statusW = 400 - 106 - 10 =
                // 284.
                int stageW = Math.Min(cardW * 45 / 100, TextRenderer.MeasureText(owner.stageLabel.Text, owner.stageLabel.Font).Width + Dpi.S(6));
                int statusW = Math.Max(Dpi.S(40), cardW - stageW - gap);
                // In RTL the stage label sits against the right padding and the status fills from
                // the left padding.
                if (rtl)
                {
                    owner.stageLabel.SetBounds(w - pad - stageW, rowTop, stageW, rowH);
                    owner.status.SetBounds(pad, rowTop, statusW, rowH);
                }
                else
                {
                    owner.stageLabel.SetBounds(pad, rowTop, stageW, rowH);
                    owner.status.SetBounds(pad + stageW + gap, rowTop, statusW, rowH);
                }
                // The progress strip spans the full card width, 6 units under the label row.
                owner.progress.SetBounds(pad, rowTop + rowH + Dpi.S(6), cardW, Dpi.S(4));
            }

            public void DrawEcuModeItem(object s, DrawItemEventArgs e)
            {
                // The combo's edit portion is never painted as selected, so the closed box keeps
                // comboBack while only drop-down rows take the accent.
                bool editBox = (e.State & DrawItemState.ComboBoxEdit) != 0;
                bool selected = !editBox && (e.State & DrawItemState.Selected) != 0;
                using (SolidBrush sb = new SolidBrush(selected ? owner.accent : comboBack)) e.Graphics.FillRectangle(sb, e.Bounds);
                // With no item (index -1) only the background is painted.
                if (e.Index < 0) return;
                // Disabled text uses Theme.Dim; otherwise the text colour comes from Theme.On for
                // whichever background was just filled.
                Color fg = !owner.ecuMode.Enabled ? Theme.Dim : selected ? Theme.On(owner.accent) : Theme.On(comboBack);
                TextRenderer.DrawText(e.Graphics, owner.ecuMode.GetItemText(owner.ecuMode.Items[e.Index]), owner.ecuMode.Font,
                    new Rectangle(e.Bounds.X + 4, e.Bounds.Y, e.Bounds.Width - 4, e.Bounds.Height), fg,
                    TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
            }

            /// <summary>
            /// Lays out the header: brand column, divider, title, lamp bar, then the button stack
            /// and ECU combo along one edge, all measured from w and mirrored for RTL.
            /// </summary>
            public void LayoutTopBar(object sender, LayoutEventArgs e)
            {
                int w = topBar.ClientSize.Width, h = topBar.ClientSize.Height;
                if (w <= 0 || h <= 0) return;
                int gap = Dpi.S(8), x = Dpi.S(16);
                int btnRoom = EcuDashboard.ShowSimulatorButton ? owner.simulator.Width + gap : 0;
                int right = w - x - btnRoom;
                // Mode 0 is wide (at least 1100 scaled units), mode 1 compact, and mode 2 is
                // chosen when fewer than 190 units would remain between the brand column allowance
                // of 124 and the buttons.
                int mode = w >= Dpi.S(1100) ? 0 : 1;
                if (mode == 1 && right - x - Dpi.S(124) < Dpi.S(190)) mode = 2;   // very narrow: emblem only, no wordmark
                owner.hdrMode = mode;
                // The last 3 units of the bar's height are kept below barY, and every item is
                // centred above it.
                int barY = h - Dpi.S(3);
                // Fallback aspect ratios keep the sizes defined when an image is missing.
                float arE = Brand.Emblem != null ? (float)Brand.Emblem.Width / Brand.Emblem.Height : 1.85f;
                float arW = Brand.Wordmark != null ? (float)Brand.Wordmark.Width / Brand.Wordmark.Height : 6.0f;
                int eHpx = Dpi.S(mode == 1 ? 40 : 44);
                int eWpx = (int)Math.Round(eHpx * arE);
                int wWpx = mode == 2 ? 0 : Dpi.S(mode == 0 ? 84 : 74);
                int wHpx = wWpx == 0 ? 0 : (int)Math.Round(wWpx / arW);
                int gapV = wWpx == 0 ? 0 : Dpi.S(3);
                // The emblem, gap and wordmark are centred vertically as one stack, never starting
                // above 4 units.
                int top = Math.Max(Dpi.S(4), (barY - (eHpx + gapV + wHpx)) / 2);
                int x0 = Dpi.S(18);
                // Emblem and wordmark are both centred on a column as wide as the wider of the
                // two, and the divider goes 16 units past that column.
                int col = Math.Max(eWpx, wWpx), cx = x0 + col / 2;
                owner.hdrEmblem = new Rectangle(cx - eWpx / 2, top, eWpx, eHpx);
                owner.hdrWordmark = (wWpx == 0) ? Rectangle.Empty : new Rectangle(cx - wWpx / 2, top + eHpx + gapV, wWpx, wHpx);
                owner.hdrDivider = x0 + col + Dpi.S(16);
                // With the brand backdrop on, the header logos are cleared and the divider moves
                // to the column's left edge.
                if (owner.brandBackdrop) { owner.hdrEmblem = Rectangle.Empty; owner.hdrWordmark = Rectangle.Empty; owner.hdrDivider = x0; }
                if (owner.eagle != null) owner.eagle.Bounds = EcuDashboard.MirrorX(owner.hdrEmblem, w, rtl);  // the headliner rides the logo's spot
                Font tf = owner.hdrMode == 0 ? EcuDashboard.headerTitleFont : EcuDashboard.headerTitleFontCompact;
                // The font is assigned only when the mode changed it, so a layout pass does not
                // reassign the same font.
                if (!ReferenceEquals(owner.headerTitle.Font, tf)) owner.headerTitle.Font = tf;
                int ttlLeft = owner.hdrDivider + Dpi.S(16);
                // The title spans from 16 units past the divider to the button edge, and is never
                // narrower than 100 units.
                int ttlW = Math.Max(Dpi.S(100), right - x - ttlLeft);
                int ttlH = Dpi.S(30);
                Rectangle ttlRect = new Rectangle(ttlLeft, (barY - ttlH) / 2, ttlW, ttlH);
                // buttons then mode come off one edge stack; each rides its own formula so RTL stays the mirror of LTR
                Control[] order = { owner.infoBtn, owner.faultBtn, owner.simulator };
                for (int i = 0; i < order.Length; i++) { Control c = order[i]; c.Top = (barY - c.Height) / 2; }
                // The lamp bar is at most 440 units wide, centred within the title's span, and
                // mirrored by w - x - width in RTL.
                if (owner.lampBar != null) { int ab = Dpi.S(34), bw = Math.Min(ttlW, Dpi.S(440)), bTop = (barY - ab) / 2, bx = ttlLeft + (ttlW - bw) / 2;
                 owner.lampBar.SetBounds(rtl ? w - bx - bw : bx, bTop, bw, ab); }
                // RTL stacks from the left edge: simulator, then the fault button after btnRoom (0
                // when the simulator entry is off), then the info button after fault width plus
                // gap, with the combo 12 units past the info button.
                if (rtl)
                {
                    int bx = x;
                    owner.simulator.Left = bx; bx += btnRoom;
                    owner.faultBtn.Left = bx; bx += order[1].Width + gap;
                    owner.infoBtn.Left = bx; bx += order[0].Width;
                    // The title rectangle is mirrored by placing its right edge at the same
                    // distance from the left.
                    owner.headerTitle.SetBounds(w - ttlRect.Right, ttlRect.Y, ttlRect.Width, ttlRect.Height);
                    owner.ecuMode.Left = bx + Dpi.S(12);
                }
                else
                {
                    // LTR stacks inward from the right edge. For example, at unit scale with w
                    // 1200, x 16, btnRoom 0 and buttons 100 wide, the fault button gets Left 1084,
                    // the info button 976, and the combo ends 12 units before 976.
                    int bx = w - x;
                    owner.simulator.Left = bx - owner.simulator.Width; bx -= btnRoom;
                    owner.faultBtn.Left = bx - owner.faultBtn.Width; bx -= order[1].Width + gap;
                    owner.infoBtn.Left = bx - order[0].Width;
                    owner.headerTitle.SetBounds(ttlRect.X, ttlRect.Y, ttlRect.Width, ttlRect.Height);
                    owner.ecuMode.Left = owner.infoBtn.Left - Dpi.S(12) - owner.ecuMode.Width;
                }
                // The painted header (logos and divider) depends on the rectangles just computed,
                // so it is repainted.
                topBar.Invalidate();
            }

            public void PaintTopBar(object sender, PaintEventArgs e) { owner.PaintHeader(e.Graphics, topBar.ClientRectangle, rtl); }

            /// <summary>
            /// Stacks the truck title, a 118-unit truck card, the divider gap, the control title,
            /// then ecuType and the grid clip from the same top. The clip fills down to 14 units
            /// above the bottom, with a minimum of 40.
            /// </summary>
            public void LayoutInformation(object sender, LayoutEventArgs e)
            {
                int w = information.ClientSize.Width, h = information.ClientSize.Height;
                int pad = Dpi.S(18), cw = Math.Max(Dpi.S(120), w - Dpi.S(36));
                int yy = Dpi.S(16);
                truckTitle.SetBounds(pad, yy, cw, Dpi.S(18)); yy += Dpi.S(24);
                int truckH = Dpi.S(118);
                owner.truckCard.SetBounds(pad, yy, cw, truckH); yy += truckH + Dpi.S(14);
                dividerY = yy;                // gap between the truck card and the control section
                yy += Dpi.S(15);
                controlTitle.SetBounds(pad, yy, cw, Dpi.S(18)); yy += Dpi.S(28);
                owner.ecuType.SetBounds(pad, yy, cw, Dpi.S(22));
                if (owner.gridClip != null) owner.gridClip.SetBounds(pad, yy, cw, Math.Max(Dpi.S(40), h - yy - Dpi.S(14)));
            }

            /// <summary>
            /// Draws the "No ECU data yet" placeholder only while the grid has no rows.
            /// </summary>
            public void PaintEmptyGrid(object sender, PaintEventArgs e)
            {
                if (owner.ecuInformation.Rows.Count > 0) return;   // real data: the grid's own paint takes over
                int headerH = owner.ecuInformation.ColumnHeadersVisible ? owner.ecuInformation.ColumnHeadersHeight : 0;
                Rectangle emptyArea = new Rectangle(0, headerH, owner.gridClip.ClientSize.Width,
                    Math.Max(0, owner.ecuInformation.ClientSize.Height - headerH));
                // In RTL the grid is shifted left by the scroll bar width (see FitGridToClip), so
                // the visible part begins at the grid width minus the clip width.
                if (rtl) emptyArea.X = owner.ecuInformation.Width - owner.gridClip.ClientSize.Width;
                // Below 28 units there is no room even for the text line, so nothing is drawn.
                if (emptyArea.Height < Dpi.S(28)) return;
                TextFormatFlags f = TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine
                    | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis | (rtl ? TextFormatFlags.RightToLeft : 0);
                int pad = Dpi.S(8);
                if (emptyArea.Height < Dpi.S(90) || EcuDashboard.emptyGlyphFont == null)
                {   // a short window keeps the plain line: no glyph, no offset
                    TextRenderer.DrawText(e.Graphics, L.T("No ECU data yet"), EcuDashboard.emptyTextFont,
                        new Rectangle(emptyArea.Left + pad, emptyArea.Top, emptyArea.Width - 2 * pad, emptyArea.Height), owner.muted, f);
                    return;
                }
                // For example, an empty area 200 high puts cy at 90: the glyph box spans 56 to 100
                // and the text starts at 106.
                int cy = emptyArea.Top + (int)(emptyArea.Height * 0.45f);   // optical, above true centre
                TextRenderer.DrawText(e.Graphics, "\uE964", EcuDashboard.emptyGlyphFont,
                    new Rectangle(emptyArea.Left, cy - Dpi.S(34), emptyArea.Width, Dpi.S(44)), Color.FromArgb(52, 66, 96), TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                TextRenderer.DrawText(e.Graphics, L.T("No ECU data yet"), EcuDashboard.emptyTextFont,
                    new Rectangle(emptyArea.Left + pad, cy + Dpi.S(16), emptyArea.Width - 2 * pad, Dpi.S(24)), owner.muted, f);
            }

            /// <summary>
            /// A 4-unit strip, 7 units in from the left in RTL or 11 in from the right in LTR. It
            /// runs from 2 units under the column headers to 2 units above the clip bottom.
            /// </summary>
            public Rectangle ComputeThumbTrack()
            {
                // the card strip behind the grid's own scroll bar, inset from both card edges
                Rectangle r = owner.gridClip.Bounds;
                int x = rtl ? Dpi.S(7) : information.ClientSize.Width - Dpi.S(11);   // inset from the card's edge either way
                int y0 = r.Top + owner.ecuInformation.ColumnHeadersHeight + Dpi.S(2);
                return new Rectangle(x, y0, Dpi.S(4), Math.Max(0, r.Bottom - Dpi.S(2) - y0));
            }

            /// <summary>
            /// The thumb height is the shown/rows share of the track, at least 24 units, and its
            /// offset is the first displayed row over the range. For example, 50 rows with 10 shown
            /// gives range 40 and, on a 200 track, h 40; row 20 puts it 160 * 20 / 40 = 80 down.
            /// </summary>
            public Rectangle ComputeThumbRect()
            {
                Rectangle track = thumbTrack();
                int range = scrollRange();
                // This early return must stay ahead of the division by rows below.
                if (range <= 0 || track.Height < Dpi.S(20)) return Rectangle.Empty;   // nothing to scroll: no thumb
                int rows = owner.ecuInformation.RowCount;
                int shown = owner.ecuInformation.DisplayedRowCount(false);
                int h = Math.Max(Dpi.S(24), track.Height * shown / rows);
                // The first displayed row is clamped into 0..range so the thumb never leaves the
                // track.
                int first = Math.Max(0, Math.Min(range, owner.ecuInformation.FirstDisplayedScrollingRowIndex));
                return new Rectangle(track.X, track.Y + (track.Height - h) * first / range, track.Width, h);
            }

            public void RepaintThumbArea(object sender, EventArgs e)
            {
                Rectangle r = thumbTrack(); r.Inflate(Dpi.S(4), Dpi.S(4));   // the pill plus its soft shadow
                information.Invalidate(r);                  // the thumb lives on the card, outside the grid's client area
            }

            /// <summary>
            /// When the native bar is visible, the grid is made sbw wider than the clip so that
            /// strip falls outside the clip's client area; in RTL the bar is on the left, hence the
            /// -w offset. The custom thumb is then repainted to match.
            /// </summary>
            public void FitGridToClip(object sender, EventArgs e)
            {
                bool vis = nativeBar != null && nativeBar.Visible; int w = vis ? sbw : 0;
                owner.ecuInformation.SetBounds(rtl && vis ? -w : 0, 0, owner.gridClip.ClientSize.Width + w, owner.gridClip.ClientSize.Height);
                repaintThumb(null, System.EventArgs.Empty);
            }

            /// <summary>
            /// Adapts the layout event to the fitGrid delegate.
            /// </summary>
            public void FitGridOnLayout(object sender, LayoutEventArgs e) { fitGrid(null, System.EventArgs.Empty); }

            /// <summary>
            /// Without a window handle BeginInvoke cannot post, so the fit runs at once instead.
            /// </summary>
            public void FitGridLater(object sender, EventArgs e)
            {
                if (!owner.ecuInformation.IsHandleCreated) { fitGrid(null, System.EventArgs.Empty); return; }
                // one post after the last change so the sheet has its final width before the columns are fitted
                try { owner.ecuInformation.BeginInvoke((Action)(() => { fitGrid(null, System.EventArgs.Empty); owner.ecuInformation.PerformLayout(); })); }
                catch { }
            }

            /// <summary>
            /// Scrolling and row changes alter the thumb's size or position, so its area is
            /// repainted each time.
            /// </summary>
            public void RepaintOnScroll(object sender, ScrollEventArgs e) { repaintThumb(null, System.EventArgs.Empty); }

            public void RepaintOnRowsAdded(object sender, DataGridViewRowsAddedEventArgs e) { repaintThumb(null, System.EventArgs.Empty); }

            public void RepaintOnRowsRemoved(object sender, DataGridViewRowsRemovedEventArgs e) { repaintThumb(null, System.EventArgs.Empty); }
        }

        /// <summary>
        /// PaintEmptyGrid treats a null icon font as no glyph and draws the text line only.
        /// </summary>
        private static readonly Font emptyGlyphFont = Theme.MakeIconFont(26f);
        private static readonly Font emptyTextFont = new Font("Segoe UI Semibold", 10f);
        private static readonly Font headerTitleFont = new Font("Segoe UI Semibold", 12.5f);
        private static readonly Font headerTitleFontCompact = new Font("Segoe UI Semibold", 11.0f);
        // I, O and Q never appear in a VIN
        private static readonly char[] VinExcludedChars = { 'I', 'O', 'Q' };

        private static readonly int SizeMicroKt = FlashMap.Ems23IntFl;

        /// <summary>
        /// Clears the previous find, shows a "detecting" summary, closes any open non-simulated
        /// transport inside the work body, and runs the guided auto-identify.
        /// </summary>
        private void OnGetIdClick(object sender, EventArgs e)
        {
            if (busy || adapterConnecting || !AdapterReady()) return;
            // Turns automatic connecting off before this manual read takes over the adapter.
            autoConnectEnabled = false;
            detected = false; lastVin = null; lastChassis = null;        // a new read starts with no finds behind it
            ecuInformation.Rows.Clear();
            ShowFamily(); RefreshActions();
            // The one summary object is updated by every later callback and shown again after each
            // change.
            BenchIdSummary summary = new BenchIdSummary("detecting ...", "", "");
            try { if (!IsDisposed) BeginInvoke((Action)(() => { ShowSummary(summary); ShowDetected(null); })); } catch { }
            RunOperation("Get ID · auto-detect", () => DetectEcu(summary), () => { Append(""); status.Text = L.Bidi(detected ? L.T("Get ID complete") + "  ·  " + family.Name + " " + L.T("detected") : L.T("Get ID: ECU type not recognised")); });
            // Runs after RunOperation returns, so it applies to the operation window that call
            // left in opWin.
            if (opWin != null) opWin.AutoCloseOnSuccess = true;   // success passes close the window themselves; a failure keeps it open with the result behind it
        }

        /// <summary>
        /// Get ID's work body: closes an open non-simulated transport and runs the guided
        /// auto-identify, posting each field and the diagnosed family to the window.
        /// </summary>
        private void DetectEcu(BenchIdSummary summary)
        {
            if (transport != null && !(transport is SimTransport)) { try { transport.Dispose(); } catch { } transport = null; }  // any open diagnostic session is closed first
            Append(""); Append("=== GET ID - wire VOCOM CAN to ECU pins 52 (CAN-H) and 56 (CAN-L). ===");
            BenchRead probe = new BenchRead { Log = Append };
            activeBenchRead = probe;
            // Called from the probe as each field arrives, so every change to the summary is
            // posted to the UI thread, and none is posted once the form is disposed.
            probe.InfoField = (field, value) =>     // each field lands the moment its pass succeeds
            {
                try
                {
                    if (IsDisposed) return;
                    BeginInvoke((Action)(() =>
                    {
                        if (field == "VIN") lastVin = value; else if (field == "Chassis number") lastChassis = value;   // real value for the Truck info popup
                        summary.Add(field, value); ShowSummary(summary);
                    }));
                }
                catch { }
            };
            // The probe is stored in activeBenchRead before RefreshActions is posted, so the
            // button state refresh happens after the probe is recorded.
            try { if (!IsDisposed) BeginInvoke((Action)RefreshActions); } catch { }
            probe.DeviceId = 16;
            probe.Channel = 1;
            probe.AutoDetect = false;
            probe.BootWaitSeconds = 1;
            probe.Guided = true;
            probe.GuidedCycles = 8;
            probe.GuidedOffSeconds = 4;
            probe.GuidedOnWindow = 10;
            probe.FamilyDetected = id =>   // the combo adopts the diagnosed ECU mid-run
            {
                EcuFamily found = EcuFamily.ById(id);
                try { if (!IsDisposed) BeginInvoke((Action)(() => { UseDetectedFamily(found); summary.SetFamily(found.Name, found.Micro, found.FlashSizeText); ShowSummary(summary); })); }
                catch { }
            };
            // Blocks the work body until the run ends; InfoField and FamilyDetected fire
            // during it, and the completion callback then reports from detected and family.
            probe.AutoIdentify();
        }

        /// <summary>
        /// An Ems24 family with reading implemented must pass Family24Ready(false) before the area
        /// prompt; other families go straight to it. A cancelled prompt (null) does nothing.
        /// </summary>
        private void OnReadClick(object sender, EventArgs e)
        {
            if (busy || adapterConnecting || !AdapterReady()) return;
            if (family.Id == EcuFamilyId.Ems24 && family.ReadImplemented)
            {
                if (!Family24Ready(false)) return;
                EcuArea? area = AskArea(false);
                if (area.HasValue) BenchReadArea24(area.Value);
            }
            else
            {
                EcuArea? area = AskArea(false);
                if (area.HasValue) BenchReadArea(area.Value);
            }
        }

        private void OnWriteClick(object sender, EventArgs e)
        {
            if (busy || adapterConnecting || !AdapterReady()) return;
            // An Ems24 family with writing implemented uses its own picker and skips the area
            // prompt.
            if (family.Id == EcuFamilyId.Ems24 && family.WriteImplemented)
            {
                PickAndRunEms24Write();
                return;
            }
            EcuArea? area = AskArea(true);
            if (area.HasValue) PickAndRunWriteArea(area.Value);
        }

        private void OnOpenReadsFolder(object sender, EventArgs e)
        {
            // The path is quoted so a folder with spaces reaches explorer as one argument; a
            // failure is both logged and shown.
            try { Process.Start("explorer.exe", "\"" + family.ReadsFolder + "\""); }
            catch (Exception ex) { Append("  (could not open the folder: " + ex.Message + ")"); Say(ex.Message, MessageBoxIcon.Exclamation); }
        }

        private void OnDisposeEagle(object sender, EventArgs e) { eagle.Dispose(); }

        private static void FormatEcuItem(object s, ListControlConvertEventArgs e) { e.Value = "ECU:  " + e.ListItem; }
        private void ClipEcuMode(object sender, EventArgs e)
        {
            // Clips 2 pixels from every side, which hides the combo's border. Math.Max keeps the
            // region at least 1x1 when the combo is tiny.
            ecuMode.Region = new Region(new Rectangle(2, 2, Math.Max(1, ecuMode.Width - 4), Math.Max(1, ecuMode.Height - 4)));
        }
        /// <summary>
        /// Picking the current family only refreshes the buttons. A new family is saved as the last
        /// selection, the grid is cleared and both identification flags are reset, because the
        /// previous ECU's results no longer apply.
        /// </summary>
        private void OnEcuModeChanged(object sender, EventArgs e)
        {
            EcuFamily next = ecuMode.SelectedItem as EcuFamily;
            if (next == null || ReferenceEquals(next, family)) { RefreshActions(); return; }
            family = next;
            EcuFamily.SaveLastSelected(next);
            ecuInformation.Rows.Clear();
            legacyIdentified = false; modernIdentified = false;
            Append("ECU type selected: " + next.Name + (next.Implemented ? "  (" + next.Micro + ")" : "  - not available yet: all ECU buttons are blocked, nothing is sent."));
            ShowFamily();
            RefreshActions();
        }

        // Truck info popup for the last VIN read.
        private void ShowLastVinInfo(object sender, EventArgs e)
        {
            using (VinInfoDialog dlg = new VinInfoDialog(lastVin))
                dlg.ShowDialog(this);
        }

        // Fault search popup: the truck from the VIN and the identified ECU family.
        private void OnFaultSearchClick(object sender, EventArgs e)
        {
            // A VIN found in the grid takes priority over the last read VIN, and the ECU family
            // name is passed only after a detection, otherwise an empty string.
            using (FaultSearchDialog dlg = new FaultSearchDialog(VinInfoDialog.TruckOf(VinInTable() ?? lastVin), detected ? family.Name : ""))
            {
                dlg.Log = Append;
                dlg.ShowDialog(this);
            }
        }

        // Simulator: a simulated transport with a sample address range.
        private void OnSimulatorClick(object sender, EventArgs e)
        {
            // Runs only when idle and no transport is open; the simulated transport connects at
            // once, and the address and length fields get sample values.
            if (busy || adapterConnecting || transport != null) return;
            autoConnectEnabled = false;
            transport = new SimTransport(0);
            transport.Connect();
            address.Text = "0x00001000"; length.Text = "0x00000100";
            RefreshActions();
        }

        private void OnTruckInfoClick(object sender, EventArgs e)
        {
            if (busy) return;
            // A VIN shown in the grid takes priority over the last read one.
            string vin = VinInTable() ?? lastVin;
            if (String.IsNullOrEmpty(vin)) return;                 // nothing to decode without a VIN
            using (VinInfoDialog dlg = new VinInfoDialog(vin)) dlg.ShowDialog(this);
        }

        // Double-click a VIN row: open the same truck-info popup as the Truck info button.
        private void OnSummaryCellDoubleClick(object sender, DataGridViewCellEventArgs e)
        {
            if (busy) return;
            if (e.RowIndex < 0 || e.RowIndex >= ecuInformation.Rows.Count) return;
            // Column 1 holds the value. A row counts as a VIN only if the normalized value is 17
            // characters long, and that normalized form is what gets decoded.
            string value = Convert.ToString(ecuInformation.Rows[e.RowIndex].Cells[1].Value);
            if (VinDecoder.Normalize(value).Length != 17) return;  // only a VIN row has a truck to look up
            using (VinInfoDialog dlg = new VinInfoDialog(VinDecoder.Normalize(value))) dlg.ShowDialog(this);
        }

        /// <summary>
        /// The Truck info button state follows every change to the grid's rows.
        /// </summary>
        private void OnSummaryRowsAdded(object sender, DataGridViewRowsAddedEventArgs e) { UpdateTruckInfoButton(); }

        private void OnSummaryRowsRemoved(object sender, DataGridViewRowsRemovedEventArgs e) { UpdateTruckInfoButton(); }

        private void OnSummaryCellMouseEnter(object sender, DataGridViewCellEventArgs e)
        {
            // a truncated cell explains itself in place; never over a VIN row, which has its own instruction
            string text = "";
            if (e.RowIndex >= 0 && e.RowIndex < ecuInformation.Rows.Count && e.ColumnIndex >= 0)
            {
                var cell = ecuInformation.Rows[e.RowIndex].Cells[e.ColumnIndex];
                if (VinDecoder.Normalize(Convert.ToString(ecuInformation.Rows[e.RowIndex].Cells[1].Value)).Length == 17)
                    text = L.T("Double-click to see the truck information");
                else
                {
                    Size want = cell.PreferredSize;          // its natural width, margins and all — never clipped
                    // The tooltip shows the formatted text only when the cell's preferred width
                    // exceeds its actual width.
                    if (want.Width > cell.Size.Width) text = Convert.ToString(cell.FormattedValue);
                }
            }
            tip.SetToolTip(ecuInformation, text);             // "" hides whatever was up, so a short cell carries none
        }
        private void OnSummaryCellMouseLeave(object sender, DataGridViewCellEventArgs e) { tip.SetToolTip(ecuInformation, ""); }

        // Hebrew: only the displayed copy gets the bidi reordering; the cell value stays raw logical text.
        private static void FormatSummaryCell(object sender, DataGridViewCellFormattingEventArgs e)
        {
            string raw = e.Value as String;
            if (String.IsNullOrEmpty(raw)) return;
            // Left-to-right text is shown as stored.
            if (!L.RightToLeft) return;
            e.Value = L.Bidi(raw); e.FormattingApplied = true;
        }

        // Ctrl+C / Ctrl+Insert copies the selected cells without the bidi control marks.
        private void OnSummaryKeyDown(object sender, KeyEventArgs k)
        {
            // Returns unless Control is held together with C or Insert.
            if (!k.Control || k.KeyCode != Keys.C && k.KeyCode != Keys.Insert) return;
            try
            {
                DataObject data = ecuInformation.GetClipboardContent();
                if (data != null)
                {
                    // Removes the LRM and RLM marks and the U+202A to U+202E embedding and
                    // override marks that FormatSummaryCell's bidi reordering may have added to
                    // the displayed text.
                    string text = Regex.Replace(data.GetText(), "[\u200E\u200F\u202A-\u202E]", "");
                    if (text.Length > 0) Clipboard.SetText(text);
                }
            }
            catch { }
            // Marked handled even if the copy failed, so the grid's own copy of the formatted text
            // does not also run.
            k.Handled = true;
        }

        /// <summary>
        /// The number of rows that are out of view, 0 when all rows fit. For example, 30 rows with
        /// 12 displayed gives 18.
        /// </summary>
        private int SummaryScrollRange()
        {
            int rows = ecuInformation.RowCount;
            int shown = ecuInformation.DisplayedRowCount(false);
            if (rows <= 0 || shown <= 0 || shown >= rows) return 0;
            return rows - shown;
        }

        private void OnIdentifyClick(object sender, EventArgs e)
        {
            EcuIdentification result = null;
            LegacyIdentification legacy = null;
            // The family is captured before the run, so changing the combo mid-run cannot switch
            // the path taken.
            EcuFamily fam = family;
            ecuInformation.Rows.Clear();
            RunOperation("Identifying ECU", () =>
            {
                Rp1210Transport rp = transport as Rp1210Transport;
                // Ems22 over an Rp1210Transport uses the legacy identify and skips the modern one;
                // every other case calls Ecu().Identify().
                if (fam.Id == EcuFamilyId.Ems22 && rp != null) { legacy = rp.IdentifyLegacy(Append); return; }
                result = Ecu().Identify();
            }, () =>
            {
                // Each flag records which kind of result arrived; a legacy result is shown in
                // preference to the modern one.
                legacyIdentified = legacy != null;
                modernIdentified = result != null;
                if (legacy != null) ShowLegacyInformation(legacy); else ShowEcuInformation(result);
                status.Text = L.T("ECU information received");
            });
        }

        private void OnReadBinaryClick(object sender, EventArgs e) { ReadBinary(); }

        private void OnWriteBinaryClick(object sender, EventArgs e) { WriteBinary(); }

        /// <summary>
        /// Acts only when the state changes and posts RefreshActions, so it can be called from a
        /// non-UI thread.
        /// </summary>
        private void SetAdapterSeen(bool open)
        {
            if (adapterSeen == open) return;
            adapterSeen = open;
            try { if (!IsDisposed && IsHandleCreated) BeginInvoke((Action)RefreshActions); } catch { }
        }

        /// <summary>
        /// Replaces the static BenchRead.AdapterUi callback with a no-op, so later adapter events
        /// no longer reach this window.
        /// </summary>
        private static void ResetAdapterUi(object sender, EventArgs e) { BenchRead.AdapterUi = open => { }; }

        private void OnAdapterTimerTick(object sender, EventArgs e) { FindAdapterQuietly(); }

        private void OnClosingGuard(object sender, FormClosingEventArgs e)
        {
            // During an adapter connection the close is refused and closePending is set, and both
            // auto-connect and the timer are stopped.
            if (adapterConnecting)
            {
                e.Cancel = true;
                closePending = true;
                autoConnectEnabled = false;
                adapterTimer.Stop();
                return;
            }
            // While busy, the close is refused and logged; the message box appears only when the
            // user closed the window.
            if (busy)
            {
                e.Cancel = true;
                Append("Wait for the current operation to finish before closing.");
                if (e.CloseReason == CloseReason.UserClosing)
                    Say(L.T("Wait for the current operation to finish before closing."), MessageBoxIcon.Asterisk);
            }
            else
            {
                // When idle, the timer and any open transport are disposed as the window closes.
                adapterTimer.Stop();
                adapterTimer.Dispose();
                if (transport != null) transport.Dispose();
            }
        }
    }
}
