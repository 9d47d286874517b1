/*
 * Builds the whole main window in one constructor: a branded header, a tile grid for identify,
 * read, write and saved reads, a hidden progress card, and a truck and control information card
 * with a custom-scrolled grid. Tile clicks check the shared busy, adapterConnecting and
 * AdapterReady state, then pass work to RunOperation or to the area pickers, and the results are
 * written back into ecuInformation and the status labels. Layout handlers place the header,
 * progress card and information card by hand, and mirror every position when L.RightToLeft is set.
 * The grid's native scrollbar is pushed outside a clipping panel, and a slim thumb is painted and
 * dragged in its place. Closing is refused while an adapter connection or an operation is in
 * progress, and otherwise the timer and transport are released.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace Welvetro
{
    public sealed partial class EcuDashboard : Form
    {
        /// <summary>
        /// automaticAdapter chooses between watching for an adapter at startup and showing the
        /// adapter as absent. The theme colours, family, collections and header rectangles are set
        /// first, because the handlers wired below read these fields.
        /// </summary>
        public EcuDashboard(bool automaticAdapter)
        {
            background = Theme.Bg;
            surface = Theme.Surface;
            muted = Theme.Muted;
            accent = Theme.Accent;
            // The last ECU family the user picked is restored, so the combo box and the tiles
            // start on that family.
            family = EcuFamily.LoadLastSelected();
            adapterTimer = new Timer();
            tip = new DarkTip();
            allTiles = new List<TileButton>();
            hdrDivider = Dpi.S(126);
            hdrEmblem = Dpi.R(18, 8, 89, 48);
            hdrWordmark = Dpi.R(20, 60, 84, 14);
            // damagedAddress starts at -1 and damagedAreas starts empty.
            damagedAddress = -1;
            damagedAreas = new List<int>();

            autoConnectEnabled = false;
            Text = "Teldevo Pro Tool";
            // If the icon cannot be extracted from the executable, the exception is swallowed and
            // the form keeps its default icon.
            try
            {
                Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            }
            catch
            {
            }
            AutoScaleMode = AutoScaleMode.Dpi;
            Rectangle workArea = Screen.PrimaryScreen.WorkingArea;
            // Each size is the smaller of the design size and the work area minus a margin, so the
            // window fits on small screens. For example, on a work area 1024 pixels wide, the
            // width becomes 1024 minus Dpi.S(40) whenever that is less than Dpi.S(1180).
            ClientSize = new Size(Math.Min(Dpi.S(1180), workArea.Width - Dpi.S(40)), Math.Min(Dpi.S(680), workArea.Height - Dpi.S(70)));
            MinimumSize = new Size(Math.Min(Dpi.S(980), workArea.Width), Math.Min(Dpi.S(600), workArea.Height));
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = background;
            ForeColor = Theme.Text;
            Font = new Font("Segoe UI", 10f);
            Theme.DarkTitle(this);
            // rtl is read once here, and every closure below keeps this value. A language change
            // after construction does not re-mirror this window.
            bool rtl = L.RightToLeft;

            PaintPanel topBar = new PaintPanel { Dock = DockStyle.Top, Height = Dpi.S(82), BackColor = Theme.Ink };
            TableLayoutPanel root = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = Dpi.Pad(16, 14, 16, 16), ColumnCount = 2, RowCount = 1, BackColor = background };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, rtl ? 42f : 58f));
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, rtl ? 58f : 42f));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            // The faint backdrop emblem is drawn only when brandBackdrop is set and an emblem
            // image exists. It is scaled to 80% of the height, then limited to 90% of the width.
            // For example, a 1000x600 panel with a 2:1 emblem gives 480 high and 960 wide; that
            // exceeds 900, so the size becomes 900x450, centred at (50, 75), drawn with opacity
            // 0.06.
            root.Paint += (s, e) =>
            {
                if (!brandBackdrop || Brand.Emblem == null)
                {
                    return;
                }
                int width = root.ClientSize.Width;
                int height = root.ClientSize.Height;
                if (width <= 0 || height <= 0)
                {
                    return;
                }
                float aspect = (float)Brand.Emblem.Width / Brand.Emblem.Height;
                int drawHeight = (int)(height * 0.8f);
                int drawWidth = (int)(drawHeight * aspect);
                int maxWidth = (int)(width * 0.9f);
                if (drawWidth > maxWidth)
                {
                    drawWidth = maxWidth;
                    drawHeight = (int)(drawWidth / aspect);
                }
                Brand.Draw(e.Graphics, Brand.Emblem, new Rectangle((width - drawWidth) / 2, (height - drawHeight) / 2, drawWidth, drawHeight), 0.06f);
            };
            // root is added before topBar, which makes root the first docking target. topBar
            // therefore takes the top strip and root fills the remaining space below it.
            Controls.Add(root);
            Controls.Add(topBar);
            root.ContextMenuStrip = ActionMenu();

            TableLayoutPanel infoColumn = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 1, Margin = Padding.Empty, BackColor = background };
            infoColumn.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            infoColumn.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            root.Controls.Add(infoColumn, rtl ? 0 : 1, 0);

            // The inner margin sits on the side that faces the info column, and it flips in
            // right-to-left mode.
            TableLayoutPanel tiles = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 4, Margin = rtl ? Dpi.Pad(14, 0, 0, 0) : Dpi.Pad(0, 0, 14, 0), BackColor = background };
            for (int column = 0; column < 3; column++)
            {
                tiles.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.333332f));
            }
            // Rows 0 and 2 are fixed-height group captions. Rows 1 and 3 share the remaining
            // height equally and hold the tiles.
            tiles.RowStyles.Add(new RowStyle(SizeType.Absolute, Dpi.S(26)));
            tiles.RowStyles.Add(new RowStyle(SizeType.Percent, 50f));
            tiles.RowStyles.Add(new RowStyle(SizeType.Absolute, Dpi.S(26)));
            tiles.RowStyles.Add(new RowStyle(SizeType.Percent, 50f));
            root.Controls.Add(tiles, rtl ? 1 : 0, 0);
            GroupCaption(tiles, "IDENTIFY · READ · WRITE", 0, 0, 3);
            GroupCaption(tiles, "FILES", 0, 2, 3);

            // The progress card is built but stays hidden. Its labels and bar still feed the
            // operation window through the Changed handler below.
            Panel progressCard = CardPanel(Theme.Border, true);
            progressCard.Visible = false;
            stageLabel = AddLabel(progressCard, "Ready", Dpi.S(18), Dpi.S(60), Dpi.S(120), Dpi.S(24), 10.5f, Theme.Text);
            stageLabel.Font = new Font("Segoe UI Semibold", 10.5f);
            stageLabel.AutoEllipsis = true;
            stageLabel.TextAlign = ContentAlignment.MiddleLeft;
            status = AddLabel(progressCard, "Waiting for Get ID", Dpi.S(150), Dpi.S(60), Dpi.S(240), Dpi.S(24), 9.5f, muted);
            status.Font = Fonts.Body95;
            status.AutoEllipsis = true;
            status.TextAlign = ContentAlignment.MiddleLeft;
            progress = new AccentProgressBar { Left = Dpi.S(18), Top = Dpi.S(90), Width = Dpi.S(200), Height = Dpi.S(4), Style = ProgressBarStyle.Marquee, Backdrop = surface, Visible = false };
            progressCard.Controls.Add(progress);
            // The stage label's width is measured from its text in the card's Layout handler, so
            // every text change asks for a new layout.
            stageLabel.TextChanged += (s, e) => progressCard.PerformLayout();
            // Each progress change is forwarded to the operation window, if one exists. The
            // Marquee style is passed on as an indeterminate flag.
            progress.Changed += (s, e) =>
            {
                if (opWin != null)
                {
                    opWin.SetProgress(progress.Value, progress.Style == ProgressBarStyle.Marquee);
                }
            };

            // Get ID clears all detection state before it starts, so a failed detection cannot
            // leave a previous VIN, chassis or family result on screen.
            Button getId = Tile(tiles, 0, 1, "Get ID", "Identify the unit", "\uE946", 0);
            getId.Click += (s, e) =>
            {
                // The same guard is used by the read and write tiles. Clicks are ignored while an
                // operation runs, while an adapter is connecting, or when AdapterReady reports
                // that the adapter is not usable.
                if (busy || adapterConnecting || !AdapterReady())
                {
                    return;
                }
                autoConnectEnabled = false;
                detected = false;
                lastVin = null;
                lastChassis = null;
                ecuInformation.Rows.Clear();
                ShowFamily();
                RefreshActions();
                GetIdRun run = new GetIdRun();
                run.owner = this;
                // A placeholder summary is posted with BeginInvoke, so it is shown after this
                // click handler returns. Failures are ignored, for example when the form is being
                // torn down.
                run.summary = new BenchIdSummary("detecting ...", "", "");
                try
                {
                    if (!IsDisposed)
                    {
                        BeginInvoke(new Action(run.ShowSummary));
                    }
                }
                catch
                {
                }
                // run.Detect runs as the operation. The completion step then reports either the
                // detected family name or a not-recognised message, depending on the detected
                // flag.
                RunOperation("Get ID · auto-detect", new Action(run.Detect), () =>
                {
                    Append("");
                    status.Text = L.Bidi(detected
                        ? L.T("Get ID complete") + "  ·  " + family.Name + " " + L.T("detected")
                        : L.T("Get ID: ECU type not recognised"));
                });
                // If an operation window exists after RunOperation returns, it is set to close by
                // itself when Get ID succeeds.
                if (opWin != null)
                {
                    opWin.AutoCloseOnSuccess = true;
                }
            };

            benchRead = Tile(tiles, 1, 1, "Read", "ECU · MICRO · EEPROM", "\uE896", 1);
            benchRead.Click += (s, e) =>
            {
                if (busy || adapterConnecting || !AdapterReady())
                {
                    return;
                }
                // An EMS24-family unit whose read is implemented takes its own path.
                // Family24Ready(false) must pass before the area is asked for. Every other family
                // goes straight to the generic area picker. A cancelled picker (a null area) does
                // nothing in either path.
                if (family.Id == EcuFamilyId.Ems24 && family.ReadImplemented)
                {
                    if (!Family24Ready(false))
                    {
                        return;
                    }
                    EcuArea? area24 = AskArea(false);
                    if (area24.HasValue)
                    {
                        BenchReadArea24(area24.Value);
                    }
                    return;
                }
                EcuArea? area = AskArea(false);
                if (area.HasValue)
                {
                    BenchReadArea(area.Value);
                }
            };
            benchReadEeprom = null;
            benchReadMicro = null;
            stopReadBtn = null;

            // Write follows the same split as Read. An EMS24-family unit with write implemented
            // uses its own picker, and every other family asks for an area in write mode
            // (AskArea(true)).
            Button writeTile = Tile(tiles, 2, 1, "Write", "ECU · MICRO · EEPROM", "\uE898", 2);
            writeTile.Click += (s, e) =>
            {
                if (busy || adapterConnecting || !AdapterReady())
                {
                    return;
                }
                if (family.Id == EcuFamilyId.Ems24 && family.WriteImplemented)
                {
                    PickAndRunEms24Write();
                    return;
                }
                EcuArea? area = AskArea(true);
                if (area.HasValue)
                {
                    PickAndRunWriteArea(area.Value);
                }
            };

            Button savedReads = Tile(tiles, 0, 3, "Saved reads", "Open the reads folder", "\uE838", 0);
            savedReads.Click += (s, e) =>
            {
                try
                {
                    // The folder path is quoted so that spaces in it survive the explorer command
                    // line. A failure is both logged and shown to the user.
                    Process.Start("explorer.exe", "\"" + family.ReadsFolder + "\"");
                }
                catch (Exception ex)
                {
                    Append("  (could not open the folder: " + ex.Message + ")");
                    Say(ex.Message, MessageBoxIcon.Exclamation);
                }
            };
            // Saved reads fills the whole row 3 across all three columns with no margin, unlike
            // the three tiles in row 1.
            savedReads.Margin = Padding.Empty;
            tiles.SetCellPosition(savedReads, new TableLayoutPanelCellPosition(0, 3));
            tiles.SetColumnSpan(savedReads, 3);
            getIdBtn = getId;
            safeWriteBtn = writeTile;

            int tabIndex = 0;
            // Tab order follows the visual order: the three action tiles first, then Saved reads.
            foreach (Button tile in new Button[] { getId, benchRead, writeTile, savedReads })
            {
                tile.TabIndex = tabIndex++;
            }
            ((TileButton)getId).Tone = Theme.Cyan;
            ((TileButton)getId).Emphasis = true;
            ((TileButton)savedReads).Tone = Theme.Gold;

            // Positions are computed by hand below an icon area at the top. The stage label gets
            // its measured text width, up to 45% of the inner width, and the status label takes
            // the rest, never less than Dpi.S(40). For example, with width 400, pad 18 and gap 10,
            // inner is 364, the stage label is capped at 163, and the status label gets at least
            // 191. In right-to-left mode the stage label moves to the right edge.
            progressCard.Layout += (s, e) =>
            {
                int width = progressCard.ClientSize.Width;
                int height = progressCard.ClientSize.Height;
                if (width <= 0 || height <= 0)
                {
                    return;
                }
                int pad = Dpi.S(18);
                int iconTop = Dpi.S(16);
                int iconSize = Dpi.S(34);
                int rowTop = iconTop + iconSize + Dpi.S(12);
                int rowHeight = Dpi.S(24);
                int inner = Math.Max(Dpi.S(80), width - 2 * pad);
                int gap = Dpi.S(10);
                int stageWidth = Math.Min(inner * 45 / 100, TextRenderer.MeasureText(stageLabel.Text, stageLabel.Font).Width + Dpi.S(6));
                int statusWidth = Math.Max(Dpi.S(40), inner - stageWidth - gap);
                if (rtl)
                {
                    stageLabel.SetBounds(width - pad - stageWidth, rowTop, stageWidth, rowHeight);
                    status.SetBounds(pad, rowTop, statusWidth, rowHeight);
                }
                else
                {
                    stageLabel.SetBounds(pad, rowTop, stageWidth, rowHeight);
                    status.SetBounds(pad + stageWidth + gap, rowTop, statusWidth, rowHeight);
                }
                progress.SetBounds(pad, rowTop + rowHeight + Dpi.S(6), inner, Dpi.S(4));
            };

            // The header title label is created and positioned by the header layout, but it stays
            // hidden.
            headerTitle = AddLabel(topBar, "Volvo EMS – ECU Workspace", Dpi.S(140), Dpi.S(26), Dpi.S(300), Dpi.S(28), 12.5f, Color.White);
            headerTitle.Font = headerTitleFont;
            headerTitle.AutoEllipsis = true;
            headerTitle.TextAlign = ContentAlignment.MiddleLeft;
            headerTitle.Visible = false;
            headerSub = null;
            eagle = new EagleEmblem(topBar);
            // The emblem helper is disposed together with the form.
            Disposed += (s, e) => eagle.Dispose();
            lampBar = new LampBar { StateText = L.T("OFFLINE"), Height = Dpi.S(34) };
            topBar.Controls.Add(lampBar);
            lampBar.BringToFront();

            // In the light theme the combo box uses the raised surface colour. Otherwise it uses a
            // fixed dark fill, and its text colour is derived from whichever fill is used.
            Color comboBack = Theme.Day ? Theme.SurfaceHi : Color.FromArgb(36, 42, 60);
            ecuMode = new ComboBox { Top = 19, Width = 236, DropDownWidth = 430, DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Flat, BackColor = comboBack, ForeColor = Theme.On(comboBack), FormattingEnabled = true };
            ecuMode.Format += (s, e) => e.Value = "ECU:  " + e.ListItem;
            ecuMode.DrawMode = DrawMode.OwnerDrawFixed;
            ecuMode.ItemHeight = 20;
            // Owner drawing paints the accent highlight only for items in the open list. The
            // closed edit part (ComboBoxEdit) always keeps the plain fill. Index -1, meaning no
            // item, gets only the background. Text is dimmed while the control is disabled.
            ecuMode.DrawItem += (s, e) =>
            {
                bool inList = (e.State & DrawItemState.ComboBoxEdit) == 0;
                bool highlighted = inList && (e.State & DrawItemState.Selected) != 0;
                using (SolidBrush brush = new SolidBrush(highlighted ? accent : comboBack))
                {
                    e.Graphics.FillRectangle(brush, e.Bounds);
                }
                if (e.Index < 0)
                {
                    return;
                }
                TextRenderer.DrawText(e.Graphics, ecuMode.GetItemText(ecuMode.Items[e.Index]), ecuMode.Font,
                    new Rectangle(e.Bounds.X + 4, e.Bounds.Y, e.Bounds.Width - 4, e.Bounds.Height),
                    !ecuMode.Enabled ? Theme.Dim : highlighted ? Theme.On(accent) : Theme.On(comboBack),
                    TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
            };
            // The region is recomputed on every resize and on handle creation, and it trims 2
            // pixels from each edge of the flat combo box. Math.Max keeps the region at least 1
            // pixel wide and high.
            EventHandler clipCombo = (s, e) =>
            {
                ecuMode.Region = new Region(new Rectangle(2, 2, Math.Max(1, ecuMode.Width - 4), Math.Max(1, ecuMode.Height - 4)));
            };
            ecuMode.Resize += clipCombo;
            ecuMode.HandleCreated += clipCombo;
            ecuMode.Items.AddRange(EcuFamily.All);
            // The saved family is selected before the SelectedIndexChanged handler is attached, so
            // this first selection does not log or clear anything.
            ecuMode.SelectedItem = family;
            topBar.Controls.Add(ecuMode);
            ecuMode.Visible = false;
            ShowDetected(null);
            ecuMode.SelectedIndexChanged += (s, e) =>
            {
                EcuFamily selected = ecuMode.SelectedItem as EcuFamily;
                // The check compares references. Picking the family that is already current only
                // refreshes the buttons and keeps the identification state.
                if (selected == null || selected == family)
                {
                    RefreshActions();
                    return;
                }
                // A real change saves the choice and clears the grid and both identification
                // flags, because the old results belonged to the previous family. An unimplemented
                // family is logged as blocked.
                family = selected;
                EcuFamily.SaveLastSelected(selected);
                ecuInformation.Rows.Clear();
                legacyIdentified = false;
                modernIdentified = false;
                Append("ECU type selected: " + selected.Name + (selected.Implemented
                    ? "  (" + selected.Micro + ")"
                    : "  - not available yet: all ECU buttons are blocked, nothing is sent."));
                ShowFamily();
                RefreshActions();
            };

            infoBtn = ActionButton(topBar, "Information", 0, Dpi.S(20), Dpi.S(128), Theme.Button, "\uE804");
            infoBtn.Height = Dpi.S(36);
            infoBtn.Click += (s, e) =>
            {
                using (VinInfoDialog dialog = new VinInfoDialog(lastVin))
                {
                    dialog.ShowDialog(this);
                }
            };
            infoBtn.Visible = false;

            faultBtn = ActionButton(topBar, "Fault search", 0, Dpi.S(20), Dpi.S(128), Theme.Button, "\uE721");
            faultBtn.Height = Dpi.S(36);
            faultBtn.Click += (s, e) =>
            {
                // The fault search uses the VIN from the grid first and falls back to the last
                // known VIN. The family name is passed only when a detection succeeded, and
                // otherwise an empty string is passed.
                using (FaultSearchDialog dialog = new FaultSearchDialog(VinInfoDialog.TruckOf(VinInTable() ?? lastVin), detected ? family.Name : "") { Log = Append })
                {
                    dialog.ShowDialog(this);
                }
            };
            faultBtn.Visible = false;

            simulator = ActionButton(topBar, "Simulator", 0, Dpi.S(20), Dpi.S(116), Theme.Button, "\uE768");
            simulator.Height = Dpi.S(36);
            simulator.Visible = ShowSimulatorButton;
            simulator.Click += (s, e) =>
            {
                // The simulator is refused while any transport exists, so it never replaces a real
                // connection. It fills the manual address and length fields with their default hex
                // values.
                if (busy || adapterConnecting || transport != null)
                {
                    return;
                }
                autoConnectEnabled = false;
                transport = new SimTransport(0u);
                transport.Connect();
                address.Text = "0x00001000";
                length.Text = "0x00000100";
                RefreshActions();
            };

            // The casts require ActionButton to return RoundButton instances; otherwise an
            // InvalidCastException is thrown here. Each width is fitted to the button's own text,
            // with a minimum of Dpi.S(96).
            foreach (Button headerButton in new Button[] { infoBtn, faultBtn, simulator })
            {
                RoundButton round = (RoundButton)headerButton;
                round.BorderColor = Theme.ButtonEdge;
                round.GlyphColor = Theme.HeaderGlyph;
                round.Radius = Dpi.S(8);
                round.Font = Fonts.Button10;
                round.Width = round.FitWidth(Dpi.S(96), new string[] { round.Text });
            }

            // The header chooses among three density modes. Mode 0 is used when the width is at
            // least Dpi.S(1100). Otherwise mode 1 is used, and it falls to mode 2, which drops the
            // wordmark, when less than Dpi.S(190) would remain for text. The emblem and wordmark
            // share one centre line. hdrDivider marks where the text area begins.
            topBar.Layout += (s, e) =>
            {
                int width = topBar.ClientSize.Width;
                int height = topBar.ClientSize.Height;
                if (width <= 0 || height <= 0)
                {
                    return;
                }
                int gap = Dpi.S(8);
                int pad = Dpi.S(16);
                // When the simulator button is hidden it reserves no space, so the fault button
                // moves to the edge.
                int simulatorSpace = ShowSimulatorButton ? simulator.Width + gap : 0;
                int right = width - pad - simulatorSpace;
                int mode = width >= Dpi.S(1100) ? 0 : 1;
                if (mode == 1 && right - pad - Dpi.S(124) < Dpi.S(190))
                {
                    mode = 2;
                }
                hdrMode = mode;
                int barHeight = height - Dpi.S(3);
                // If an image is missing, fixed aspect ratios are used instead, so the layout does
                // not depend on the images being loaded.
                float emblemAspect = Brand.Emblem != null ? (float)Brand.Emblem.Width / Brand.Emblem.Height : 1.85f;
                float wordAspect = Brand.Wordmark != null ? (float)Brand.Wordmark.Width / Brand.Wordmark.Height : 6f;
                int emblemHeight = Dpi.S(mode == 1 ? 40 : 44);
                int emblemWidth = (int)Math.Round(emblemHeight * emblemAspect);
                int wordWidth = mode == 2 ? 0 : Dpi.S(mode == 0 ? 84 : 74);
                int wordHeight = wordWidth == 0 ? 0 : (int)Math.Round(wordWidth / wordAspect);
                int wordGap = wordWidth == 0 ? 0 : Dpi.S(3);
                int brandTop = Math.Max(Dpi.S(4), (barHeight - (emblemHeight + wordGap + wordHeight)) / 2);
                int brandLeft = Dpi.S(18);
                int brandWidth = Math.Max(emblemWidth, wordWidth);
                int brandCenter = brandLeft + brandWidth / 2;
                hdrEmblem = new Rectangle(brandCenter - emblemWidth / 2, brandTop, emblemWidth, emblemHeight);
                hdrWordmark = wordWidth == 0 ? Rectangle.Empty : new Rectangle(brandCenter - wordWidth / 2, brandTop + emblemHeight + wordGap, wordWidth, wordHeight);
                hdrDivider = brandLeft + brandWidth + Dpi.S(16);
                // In backdrop mode the header draws no emblem or wordmark, because the emblem is
                // painted behind root instead, and the text area starts at the brand's left edge.
                if (brandBackdrop)
                {
                    hdrEmblem = Rectangle.Empty;
                    hdrWordmark = Rectangle.Empty;
                    hdrDivider = brandLeft;
                }
                if (eagle != null)
                {
                    eagle.Bounds = MirrorX(hdrEmblem, width, rtl);
                }
                Font titleFont = mode == 0 ? headerTitleFont : headerTitleFontCompact;
                // The font is assigned only when it actually changes, to avoid extra relayouts on
                // every header layout pass.
                if (headerTitle.Font != titleFont)
                {
                    headerTitle.Font = titleFont;
                }
                int textLeft = hdrDivider + Dpi.S(16);
                int textWidth = Math.Max(Dpi.S(100), right - pad - textLeft);
                int titleHeight = Dpi.S(30);
                Rectangle titleRect = new Rectangle(textLeft, (barHeight - titleHeight) / 2, textWidth, titleHeight);
                foreach (Control button in new Control[] { infoBtn, faultBtn, simulator })
                {
                    button.Top = (barHeight - button.Height) / 2;
                }
                if (lampBar != null)
                {
                    int lampHeight = Dpi.S(34);
                    // The lamp bar is at most Dpi.S(440) wide and is centred inside the text area.
                    // In right-to-left mode its x position is mirrored across the header width.
                    int lampWidth = Math.Min(textWidth, Dpi.S(440));
                    int lampTop = (barHeight - lampHeight) / 2;
                    int lampLeft = textLeft + (textWidth - lampWidth) / 2;
                    lampBar.SetBounds(rtl ? width - lampLeft - lampWidth : lampLeft, lampTop, lampWidth, lampHeight);
                }
                // In right-to-left mode the buttons stack from the left edge: simulator, then
                // fault, then information, with the combo box after them. Otherwise they stack
                // from the right edge in the same order, and the combo box sits to the left of the
                // information button.
                if (rtl)
                {
                    int x = pad;
                    simulator.Left = x;
                    x += simulatorSpace;
                    faultBtn.Left = x;
                    x += faultBtn.Width + gap;
                    infoBtn.Left = x;
                    x += infoBtn.Width;
                    headerTitle.SetBounds(width - titleRect.Right, titleRect.Y, titleRect.Width, titleRect.Height);
                    ecuMode.Left = x + Dpi.S(12);
                }
                else
                {
                    int x = width - pad;
                    simulator.Left = x - simulator.Width;
                    x -= simulatorSpace;
                    faultBtn.Left = x - faultBtn.Width;
                    x -= faultBtn.Width + gap;
                    infoBtn.Left = x - infoBtn.Width;
                    headerTitle.SetBounds(titleRect.X, titleRect.Y, titleRect.Width, titleRect.Height);
                    ecuMode.Left = infoBtn.Left - Dpi.S(12) - ecuMode.Width;
                }
                topBar.Invalidate();
            };
            topBar.Paint += (sender, e) => PaintHeader(e.Graphics, topBar.ClientRectangle, rtl);

            Panel information = CardPanel(Theme.Border, true);
            information.Dock = DockStyle.Fill;
            information.Padding = Dpi.Pad(18, 62, 18, 16);
            information.Margin = Padding.Empty;
            infoColumn.Controls.Add(information, 0, 0);
            Label truckTitle = CardTitle(information, "Truck information", Dpi.S(14));
            truckTitle.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            // Clicking the truck card opens the VIN dialog. It uses the VIN from the grid, or the
            // last known VIN, and does nothing while busy or when no VIN is known.
            truckCard = new TruckInfoCard { BackColor = surface, RightToLeft = rtl ? RightToLeft.Yes : RightToLeft.No };
            truckCard.Click += (s, e) =>
            {
                if (busy)
                {
                    return;
                }
                string vin = VinInTable() ?? lastVin;
                if (string.IsNullOrEmpty(vin))
                {
                    return;
                }
                using (VinInfoDialog dialog = new VinInfoDialog(vin))
                {
                    dialog.ShowDialog(this);
                }
            };
            information.Controls.Add(truckCard);
            Label controlTitle = CardTitle(information, "Control information", Dpi.S(14));
            controlTitle.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            ecuType = AddLabel(information, "Identify ECU to load local descriptions", Dpi.S(18), Dpi.S(34), Dpi.S(480), Dpi.S(22), 11f, Theme.Text);
            ecuType.Font = new Font("Segoe UI Semibold", 11f);
            ecuType.AutoEllipsis = true;
            ecuType.Visible = false;
            truckInfoBtn = null;

            int dividerY = 0;
            // The card stacks its contents top-down: truck title, truck card, a gap that holds the
            // gold divider line, control title, then the grid area. ecuType and gridClip share the
            // same top, because ecuType is hidden. dividerY is kept so the Paint handler can draw
            // the line.
            information.Layout += (s, e) =>
            {
                int width = information.ClientSize.Width;
                int height = information.ClientSize.Height;
                int left = Dpi.S(18);
                int innerWidth = Math.Max(Dpi.S(120), width - Dpi.S(36));
                int y = Dpi.S(16);
                truckTitle.SetBounds(left, y, innerWidth, Dpi.S(18));
                y += Dpi.S(24);
                int cardHeight = Dpi.S(118);
                truckCard.SetBounds(left, y, innerWidth, cardHeight);
                y += cardHeight + Dpi.S(14);
                dividerY = y;
                y += Dpi.S(15);
                controlTitle.SetBounds(left, y, innerWidth, Dpi.S(18));
                y += Dpi.S(28);
                ecuType.SetBounds(left, y, innerWidth, Dpi.S(22));
                // gridClip does not exist yet during the first layouts that construction triggers,
                // because it is created further down.
                if (gridClip != null)
                {
                    gridClip.SetBounds(left, y, innerWidth, Math.Max(Dpi.S(40), height - y - Dpi.S(14)));
                }
            };

            ecuInformation = new DataGridView
            {
                ReadOnly = true,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AllowUserToResizeRows = false,
                RowHeadersVisible = false,
                BackgroundColor = surface,
                BorderStyle = BorderStyle.None,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = false,
                EnableHeadersVisualStyles = false,
                RowTemplate = { Height = Dpi.S(29) },
                Font = Fonts.Body95,
                ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
                ColumnHeadersHeight = Dpi.S(28),
                ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.None,
                CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal,
                GridColor = Color.FromArgb(33, 44, 68),
                RightToLeft = rtl ? RightToLeft.Yes : RightToLeft.No
            };
            ecuInformation.DefaultCellStyle.BackColor = surface;
            ecuInformation.DefaultCellStyle.ForeColor = Theme.Text;
            ecuInformation.DefaultCellStyle.Font = new Font("Segoe UI Semibold", 10.5f);
            ecuInformation.DefaultCellStyle.SelectionBackColor = Color.FromArgb(30, 58, 104);
            ecuInformation.DefaultCellStyle.SelectionForeColor = Color.White;
            ecuInformation.AlternatingRowsDefaultCellStyle.BackColor = surface;
            ecuInformation.ColumnHeadersDefaultCellStyle.BackColor = surface;
            ecuInformation.ColumnHeadersDefaultCellStyle.SelectionBackColor = surface;
            ecuInformation.ColumnHeadersDefaultCellStyle.ForeColor = muted;
            ecuInformation.ColumnHeadersDefaultCellStyle.SelectionForeColor = muted;
            ecuInformation.ColumnHeadersDefaultCellStyle.Font = Fonts.Semi85;
            ecuInformation.ColumnHeadersDefaultCellStyle.WrapMode = DataGridViewTriState.False;
            ecuInformation.ColumnHeadersDefaultCellStyle.Padding = Dpi.Pad(8, 0, 8, 0);
            ecuInformation.Columns.Add("Field", L.T("Field"));
            ecuInformation.Columns.Add("Value", L.T("Value"));
            ecuInformation.Columns.Add("Revision", L.T("Rev."));
            ecuInformation.Columns.Add("Description", L.T("ECU / description"));
            // Columns 0, 1 and 3 share the width that is left over after the fixed-width revision
            // column, in a 29:28:43 ratio.
            ecuInformation.Columns[0].FillWeight = 29f;
            ecuInformation.Columns[1].FillWeight = 28f;
            ecuInformation.Columns[3].FillWeight = 43f;
            ecuInformation.Columns[2].AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
            ecuInformation.Columns[2].Width = Dpi.S(72);
            ecuInformation.Columns[0].DefaultCellStyle.ForeColor = muted;
            ecuInformation.Columns[1].DefaultCellStyle.ForeColor = Theme.Text;
            ecuInformation.Columns[2].DefaultCellStyle.ForeColor = Theme.Text;
            SetGridColumns(true);
            ecuInformation.DefaultCellStyle.Padding = Dpi.Pad(8, 0, 8, 0);
            Theme.DarkScroll(ecuInformation);
            // Only a row whose Value cell normalises to exactly 17 characters opens the VIN
            // dialog. Header clicks (row -1) and double-clicks while busy are ignored.
            ecuInformation.CellDoubleClick += (sender, e) =>
            {
                if (busy)
                {
                    return;
                }
                if (e.RowIndex < 0 || e.RowIndex >= ecuInformation.Rows.Count)
                {
                    return;
                }
                string value = Convert.ToString(ecuInformation.Rows[e.RowIndex].Cells[1].Value);
                if (VinDecoder.Normalize(value).Length != 17)
                {
                    return;
                }
                using (VinInfoDialog dialog = new VinInfoDialog(VinDecoder.Normalize(value)))
                {
                    dialog.ShowDialog(this);
                }
            };
            ecuInformation.RowsAdded += (s, e) => UpdateTruckInfoButton();
            ecuInformation.RowsRemoved += (s, e) => UpdateTruckInfoButton();
            ecuInformation.ShowCellToolTips = false;
            // The tooltip has two jobs. On a row with a 17-character VIN it gives the double-click
            // hint, and on other rows it shows the full cell text only when that text is wider
            // than the cell. Otherwise it is cleared with an empty string.
            ecuInformation.CellMouseEnter += (sender, e) =>
            {
                string text = "";
                if (e.RowIndex >= 0 && e.RowIndex < ecuInformation.Rows.Count && e.ColumnIndex >= 0)
                {
                    DataGridViewCell cell = ecuInformation.Rows[e.RowIndex].Cells[e.ColumnIndex];
                    if (VinDecoder.Normalize(Convert.ToString(ecuInformation.Rows[e.RowIndex].Cells[1].Value)).Length == 17)
                    {
                        text = L.T("Double-click to see the truck information");
                    }
                    else if (cell.PreferredSize.Width > cell.Size.Width)
                    {
                        text = Convert.ToString(cell.FormattedValue);
                    }
                }
                tip.SetToolTip(ecuInformation, text);
            };
            ecuInformation.CellMouseLeave += (s, e) => tip.SetToolTip(ecuInformation, "");
            // Only non-empty strings in right-to-left mode are rewritten through L.Bidi. Setting
            // FormattingApplied stops the grid from formatting the value again.
            ecuInformation.CellFormatting += (sender, e) =>
            {
                string text = e.Value as string;
                if (string.IsNullOrEmpty(text))
                {
                    return;
                }
                if (!L.RightToLeft)
                {
                    return;
                }
                e.Value = L.Bidi(text);
                e.FormattingApplied = true;
            };
            if (rtl)
            {
                // Ctrl+C and Ctrl+Insert are handled here only when the window is right to left.
                // The copied text has its Unicode directional control characters removed before it
                // is put on the clipboard. The key is marked handled even if the copy fails, so
                // the grid's own copy never runs.
                ecuInformation.KeyDown += (sender, k) =>
                {
                    if (!k.Control || k.KeyCode != Keys.C && k.KeyCode != Keys.Insert)
                    {
                        return;
                    }
                    try
                    {
                        DataObject content = ecuInformation.GetClipboardContent();
                        if (content != null)
                        {
                            string plain = Regex.Replace(content.GetText(), "[\u200E\u200F\u202A-\u202E]", "");
                            if (plain.Length > 0)
                            {
                                Clipboard.SetText(plain);
                            }
                        }
                    }
                    catch
                    {
                    }
                    k.Handled = true;
                };
            }
            // The empty-state message is painted only when there are no rows. Its width comes from
            // gridClip, because the grid itself may be wider than the visible clip. In
            // right-to-left mode it is shifted right, because the grid is then offset to the left.
            ecuInformation.Paint += (sender, e) =>
            {
                if (ecuInformation.Rows.Count > 0)
                {
                    return;
                }
                int headerHeight = ecuInformation.ColumnHeadersVisible ? ecuInformation.ColumnHeadersHeight : 0;
                Rectangle area = new Rectangle(0, headerHeight, gridClip.ClientSize.Width, Math.Max(0, ecuInformation.ClientSize.Height - headerHeight));
                if (rtl)
                {
                    area.X = ecuInformation.Width - gridClip.ClientSize.Width;
                }
                if (area.Height < Dpi.S(28))
                {
                    return;
                }
                TextFormatFlags flags = TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine
                    | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis | (rtl ? TextFormatFlags.RightToLeft : TextFormatFlags.Default);
                int inset = Dpi.S(8);
                // Below Dpi.S(28) nothing is drawn. Below Dpi.S(90), or when no glyph font is
                // available, only the text line is drawn. Above that, a glyph is drawn near 45% of
                // the height with the text underneath.
                if (area.Height < Dpi.S(90) || emptyGlyphFont == null)
                {
                    TextRenderer.DrawText(e.Graphics, L.T("No ECU data yet"), emptyTextFont, new Rectangle(area.Left + inset, area.Top, area.Width - 2 * inset, area.Height), muted, flags);
                    return;
                }
                int center = area.Top + (int)(area.Height * 0.45f);
                TextRenderer.DrawText(e.Graphics, "\uE964", emptyGlyphFont, new Rectangle(area.Left, center - Dpi.S(34), area.Width, Dpi.S(44)), Color.FromArgb(52, 66, 96),
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                TextRenderer.DrawText(e.Graphics, L.T("No ECU data yet"), emptyTextFont, new Rectangle(area.Left + inset, center + Dpi.S(16), area.Width - 2 * inset, Dpi.S(24)), muted, flags);
            };

            // gridClip holds the grid, so any part of the grid that extends past the panel,
            // including the native scrollbar, is cut off.
            gridClip = new Panel { BackColor = surface, Margin = Padding.Empty };
            gridClip.Controls.Add(ecuInformation);
            information.Controls.Add(gridClip);

            // The grid's own vertical scrollbar child is located so its visibility can be tracked.
            VScrollBar nativeBar = null;
            foreach (Control child in ecuInformation.Controls)
            {
                if (child is VScrollBar)
                {
                    nativeBar = (VScrollBar)child;
                }
            }
            int scrollBarWidth = SystemInformation.VerticalScrollBarWidth;
            // The custom track is a thin strip at the inner edge of the information card, starting
            // just below the column headers and ending just above the clip bottom. In
            // right-to-left mode it sits near the left edge.
            Func<Rectangle> thumbTrack = () =>
            {
                Rectangle clip = gridClip.Bounds;
                int x = rtl ? Dpi.S(7) : information.ClientSize.Width - Dpi.S(11);
                int top = clip.Top + ecuInformation.ColumnHeadersHeight + Dpi.S(2);
                return new Rectangle(x, top, Dpi.S(4), Math.Max(0, clip.Bottom - Dpi.S(2) - top));
            };
            // The range is the number of rows that do not fit on screen. It is 0 when everything
            // fits or when there are no rows.
            Func<int> scrollRange = () =>
            {
                int rows = ecuInformation.RowCount;
                int shown = ecuInformation.DisplayedRowCount(false);
                if (rows <= 0 || shown <= 0 || shown >= rows)
                {
                    return 0;
                }
                return rows - shown;
            };
            // The thumb height matches the visible fraction of the rows, with a minimum of
            // Dpi.S(24). Its offset follows the first displayed row. For example, 40 rows with 10
            // shown give a range of 30; on a 200-pixel track the thumb is 50 high, and with row 15
            // first it sits 150*15/30 = 75 down. A track shorter than Dpi.S(20) shows no thumb.
            Func<Rectangle> thumbRect = () =>
            {
                Rectangle track = thumbTrack();
                int range = scrollRange();
                if (range <= 0 || track.Height < Dpi.S(20))
                {
                    return Rectangle.Empty;
                }
                int rows = ecuInformation.RowCount;
                int shown = ecuInformation.DisplayedRowCount(false);
                int thumbHeight = Math.Max(Dpi.S(24), track.Height * shown / rows);
                int first = Math.Max(0, Math.Min(range, ecuInformation.FirstDisplayedScrollingRowIndex));
                return new Rectangle(track.X, track.Y + (track.Height - thumbHeight) * first / range, track.Width, thumbHeight);
            };
            EventHandler repaintThumb = (s, e) =>
            {
                Rectangle track = thumbTrack();
                track.Inflate(Dpi.S(4), Dpi.S(4));
                information.Invalidate(track);
            };
            // When the native bar is visible, the grid is made wider by the bar's width so that
            // the bar falls outside gridClip. In right-to-left mode the bar is on the left, so the
            // grid is also shifted left by the same amount.
            EventHandler fitGrid = (s, e) =>
            {
                bool barShown = nativeBar != null && nativeBar.Visible;
                int extra = barShown ? scrollBarWidth : 0;
                ecuInformation.SetBounds(rtl && barShown ? -scrollBarWidth : 0, 0, gridClip.ClientSize.Width + extra, gridClip.ClientSize.Height);
                repaintThumb(null, EventArgs.Empty);
            };
            gridClip.Resize += fitGrid;
            gridClip.Layout += (s, e) => fitGrid(null, EventArgs.Empty);
            if (nativeBar != null)
            {
                // The refit is posted with BeginInvoke so it runs after the grid finishes its own
                // scrollbar change. If no handle exists yet, BeginInvoke cannot be used, so the
                // refit runs at once.
                nativeBar.VisibleChanged += (s, e) =>
                {
                    if (!ecuInformation.IsHandleCreated)
                    {
                        fitGrid(null, EventArgs.Empty);
                        return;
                    }
                    try
                    {
                        ecuInformation.BeginInvoke(new Action(() =>
                        {
                            fitGrid(null, EventArgs.Empty);
                            ecuInformation.PerformLayout();
                        }));
                    }
                    catch
                    {
                    }
                };
            }
            Shown += fitGrid;
            fitGrid(null, EventArgs.Empty);
            ecuInformation.Scroll += (s, e) => repaintThumb(null, EventArgs.Empty);
            ecuInformation.RowsAdded += (s, e) => repaintThumb(null, EventArgs.Empty);
            ecuInformation.RowsRemoved += (s, e) => repaintThumb(null, EventArgs.Empty);
            // The information card paints both the gold divider and the custom scroll track and
            // thumb. The track is drawn only when a thumb exists, which means only when some rows
            // are hidden.
            information.Paint += (sender, e) =>
            {
                if (dividerY > 0)
                {
                    using (Pen pen = new Pen(Color.FromArgb(70, Theme.Gold), 1f))
                    {
                        e.Graphics.DrawLine(pen, Dpi.S(18), dividerY, information.ClientSize.Width - Dpi.S(18), dividerY);
                    }
                }
                Rectangle thumb = thumbRect();
                if (thumb.IsEmpty)
                {
                    return;
                }
                Rectangle track = thumbTrack();
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                using (GraphicsPath trackPath = Theme.RoundRect(track, Dpi.S(2f)))
                using (SolidBrush trackBrush = new SolidBrush(Theme.SurfaceHi))
                {
                    e.Graphics.FillPath(trackBrush, trackPath);
                }
                using (GraphicsPath thumbPath = Theme.RoundRect(thumb, Dpi.S(2f)))
                using (SolidBrush thumbBrush = new SolidBrush(Theme.Dim))
                {
                    e.Graphics.FillPath(thumbBrush, thumbPath);
                }
            };
            bool dragThumb = false;
            // Dragging centres the thumb on the mouse and converts the position to a row. For
            // example, with a 200-pixel track, a 50-pixel thumb and the mouse 100 pixels down, the
            // fraction is (100-25)/150 = 0.5, which gives row 15 out of a range of 30. The result
            // is clamped to 0 through the range, and any exception from setting the row is
            // ignored.
            MouseEventHandler dragTo = (sender, e) =>
            {
                int range = scrollRange();
                if (range <= 0)
                {
                    return;
                }
                Rectangle track = thumbTrack();
                Rectangle thumb = thumbRect();
                float fraction = (e.Y - track.Y - thumb.Height / 2f) / Math.Max(1f, track.Height - thumb.Height);
                int row = Math.Max(0, Math.Min(range, (int)Math.Round(fraction * range)));
                try
                {
                    if (ecuInformation.FirstDisplayedScrollingRowIndex != row)
                    {
                        ecuInformation.FirstDisplayedScrollingRowIndex = row;
                    }
                }
                catch
                {
                }
                repaintThumb(null, EventArgs.Empty);
            };
            // A drag starts only with the left button, inside the track widened by 6 pixels on
            // each side, and only when there is something to scroll.
            information.MouseDown += (sender, e) =>
            {
                Rectangle hit = thumbTrack();
                hit.Inflate(6, 0);
                if (e.Button != MouseButtons.Left || !hit.Contains(e.Location) || scrollRange() <= 0)
                {
                    return;
                }
                dragThumb = true;
                dragTo(sender, e);
            };
            information.MouseMove += (sender, e) =>
            {
                if (dragThumb && e.Button == MouseButtons.Left)
                {
                    dragTo(sender, e);
                }
            };
            information.MouseUp += (s, e) => dragThumb = false;

            // The manual address panel and its Identify, Read and Write buttons are built but
            // never added to a visible parent here. The simulator button still writes to its
            // fields.
            Panel manualPanel = new Panel { BackColor = surface, Margin = Padding.Empty, Visible = false };
            AddLabel(manualPanel, "Start address / hex", 16, 40, 160, 20, 9f, muted);
            AddLabel(manualPanel, "Length / hex", 185, 40, 160, 20, 9f, muted);
            address = Field(manualPanel, "0x00001000", 16, 62, 150);
            length = Field(manualPanel, "0x00000100", 185, 62, 150);
            identify = ActionButton(manualPanel, "Identify ECU", 16, 101, 105, Theme.Button, null);
            read = ActionButton(manualPanel, "Read .bin", 130, 101, 105, accent, null);
            write = ActionButton(manualPanel, "Write .bin", 244, 101, 105, Theme.Button, null);
            // fam is copied before the operation starts, so a family change while it runs cannot
            // switch which branch is used. An EMS22-family unit on an Rp1210Transport uses legacy
            // identification; every other case calls Ecu().Identify().
            identify.Click += (s, e) =>
            {
                EcuIdentification result = null;
                LegacyIdentification legacy = null;
                EcuFamily fam = family;
                ecuInformation.Rows.Clear();
                RunOperation("Identifying ECU", () =>
                {
                    Rp1210Transport rp1210 = transport as Rp1210Transport;
                    if (fam.Id == EcuFamilyId.Ems22 && rp1210 != null)
                    {
                        legacy = rp1210.IdentifyLegacy(Append);
                        return;
                    }
                    result = Ecu().Identify();
                }, () =>
                {
                    // The flags record which kind of identification succeeded. Legacy results take
                    // priority when they are shown.
                    legacyIdentified = legacy != null;
                    modernIdentified = result != null;
                    if (legacy != null)
                    {
                        ShowLegacyInformation(legacy);
                    }
                    else
                    {
                        ShowEcuInformation(result);
                    }
                    status.Text = L.T("ECU information received");
                });
            };
            read.Click += (s, e) => ReadBinary();
            write.Click += (s, e) => WriteBinary();
            capability = AddLabel(manualPanel, "Simulator ready. Connect an interface to begin.", 16, 146, 330, 30, 9f, muted);

            PowerCyclePopup.Attach(this);
            // The adapter callback ignores repeated reports of the same open state. It refreshes
            // the buttons through BeginInvoke, so calls from any thread reach the UI thread, and
            // only while this form is alive and has a handle.
            BenchRead.AdapterUi = open =>
            {
                if (adapterSeen == open)
                {
                    return;
                }
                adapterSeen = open;
                try
                {
                    if (!IsDisposed && IsHandleCreated)
                    {
                        BeginInvoke(new Action(RefreshActions));
                    }
                }
                catch
                {
                }
            };
            // Replacing the static callback with an empty one on disposal means later adapter
            // reports no longer reach this form.
            Disposed += (s, e) => BenchRead.AdapterUi = open => { };

            Append("Workspace ready.  ECU type: " + family.Name + (family.Implemented ? "  (" + family.Micro + ")" : "  - not available yet"));
            ShowFamily();
            // Automatic mode starts watching for the adapter. Otherwise the adapter is shown as
            // absent.
            if (automaticAdapter)
            {
                WatchVocom();
            }
            else
            {
                ShowVocom(false);
            }
            RefreshActions();
            // The timer is set to tick every 10 seconds, and each tick runs a quiet adapter
            // search.
            adapterTimer.Interval = 10000;
            adapterTimer.Tick += (s, e) => FindAdapterQuietly();
            FitTiles();
            // Once the form is shown its sizes are final, so the header, progress card and tiles
            // are laid out again.
            Shown += (s, e) =>
            {
                topBar.PerformLayout();
                progressCard.PerformLayout();
                FitTiles();
            };

            // While an adapter is connecting, closing is cancelled and closePending is set, and
            // auto-connect and the timer are stopped. While an operation is busy, closing is
            // cancelled with a log entry, plus a message box when the user closed the window.
            // Otherwise the timer is stopped and disposed, and any transport is disposed.
            FormClosing += (sender, e) =>
            {
                if (adapterConnecting)
                {
                    e.Cancel = true;
                    closePending = true;
                    autoConnectEnabled = false;
                    adapterTimer.Stop();
                    return;
                }
                if (busy)
                {
                    e.Cancel = true;
                    Append("Wait for the current operation to finish before closing.");
                    if (e.CloseReason == CloseReason.UserClosing)
                    {
                        Say(L.T("Wait for the current operation to finish before closing."), MessageBoxIcon.Asterisk);
                    }
                    return;
                }
                adapterTimer.Stop();
                adapterTimer.Dispose();
                if (transport != null)
                {
                    transport.Dispose();
                }
            };
        }
    }
}
