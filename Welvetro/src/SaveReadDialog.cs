/*
 * Collects what is needed to save a read: a file base name, a target folder, optional vehicle
 * details and whether to also write KT200-format copies, and returns them through read-only
 * properties once the dialog closes with OK. The constructor lays out every control from top to
 * bottom in a 660-wide design space, mirrored horizontally in right-to-left mode, and sizes the
 * form to fit the last row. Each edit of the name box refreshes the FileChips preview. The Save
 * button runs Check before it records Kt200Chosen and closes. The nested painted classes supply
 * the framed inputs, the tick box, the section rule, the file preview and the warning note.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Windows.Forms;

namespace Welvetro
{
    /**
     * <summary>The "Save the read" dialog: the file name the read is saved under (suggested, always
     * editable), the folder, the vehicle's details in the .td and an optional second save in KT200
     * format (_All / _IntFl / _EEprom).</summary>
     */
    internal sealed class SaveReadDialog : Form
    {
        private readonly FrameInput name;
        private readonly FrameInput folder;
        private readonly FrameInput plate, vin, engine, customer;
        private readonly TickBox kt200;
        /// <summary>
        /// Kept current by ShowFiles on every name edit, although it is created hidden.
        /// </summary>
        private readonly FileChips files;
        /// <summary>
        /// File endings from the caller, never null (a null argument becomes an empty array);
        /// ShowFiles lists them before the fixed "_info.txt".
        /// </summary>
        private readonly string[] extensions;

        /// <summary>
        /// Trimmed on every read, so "  read1 " is validated and returned as "read1".
        /// </summary>
        public string FileBaseName { get { return name.Value.Trim(); } }

        public string SaveFolder { get { return folder.Value.Trim(); } }

        public bool AlsoKt200 { get { return Kt200Chosen; } }

        /// <summary>
        /// Set only by the Save button after Check passes, and only when the tick box is both
        /// visible and ticked; it stays false after Cancel or when the option is hidden.
        /// </summary>
        public bool Kt200Chosen { get; private set; }

        /// <summary>
        /// Builds a new Vehicle from the four optional boxes on every read, each value trimmed;
        /// boxes left empty give empty strings, never null.
        /// </summary>
        public TdFormat.Vehicle Vehicle
        {
            get
            {
                return new TdFormat.Vehicle
                {
                    Plate = plate.Value.Trim(),
                    Vin = vin.Value.Trim(),
                    EngineCode = engine.Value.Trim(),
                    Customer = customer.Value.Trim()
                };
            }
        }

        /// <summary>
        /// The KT200 option is offered for every area except Tuning, no note is shown, and the
        /// area's key and extensions come from AreaKey and TdFormat.Extensions.
        /// </summary>
        public SaveReadDialog(EcuFamily fam, EcuArea area, string suggestedName,
            string startFolder, string vinGuess, string identityLine)
            : this(fam, AreaKey(area), TdFormat.Extensions(area), area != EcuArea.Tuning,
                  "Also save KT200 files (_All / _IntFl / _EEprom)", null, suggestedName,
                  startFolder, vinGuess, identityLine)
        { }

        /// <summary>
        /// Builds and places all controls, then sizes the form to the rows that were added. The
        /// KT200 row and the note row each take space only when they are used, so the dialog's
        /// height depends on kt200Allowed and note.
        /// </summary>
        internal SaveReadDialog(EcuFamily fam, string areaKey, string[] extensions,
            bool kt200Allowed, string kt200Text, string note, string suggestedName,
            string startFolder, string vinGuess, string identityLine)
        {
            this.extensions = extensions ?? new string[0];
            bool rtl = L.RightToLeft;
            Text = L.Caption(L.T("Save the read") + " · " + fam.Name + " · " + L.T(areaKey));
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false; MaximizeBox = false;
            ShowInTaskbar = false; ShowIcon = false;
            BackColor = Theme.Surface; ForeColor = Theme.Text;
            Font = new Font("Segoe UI", 10);
            DoubleBuffered = true;
            Theme.DarkTitle(this);
            // mirror bounds in RTL so each row keeps its own order right to left
            Func<int, int, int, int, Rectangle> box = delegate(int x, int y0, int w, int h)
            {
                // Mirrors x against the 660 width. For example, the Browse button at x 510, w 124
                // lands at 660 − 510 − 124 = 26, and a full-width row at 26, 608 stays at 26.
                return Dpi.R(rtl ? 660 - x - w : x, y0, w, h);
            };
            Action<string, int, int, int, Font, Color> label = delegate(
                string t, int x, int y0, int w, Font f, Color c)
            {
                Controls.Add(new Label
                {
                    Text = t, Bounds = box(x, y0, w, 22), Font = f, ForeColor = c,
                    BackColor = Color.Transparent,
                    TextAlign = ContentAlignment.MiddleLeft,
                    RightToLeft = rtl ? RightToLeft.Yes : RightToLeft.No, AutoEllipsis = true
                });
            };
            Func<int, int, int, int, string, Font, string, FrameInput> addInput =
                delegate(int x, int y0, int w, int h, string v, Font f, string glyph)
                {
                    FrameInput fi = new FrameInput(f, glyph) { Bounds = box(x, y0, w, h), Value = v ?? "" };
                    Controls.Add(fi);
                    return fi;
                };

            string title = L.T("Save the read") + "  ·  " + L.T(areaKey);
            // The second header line is passed only when an identity line was given; otherwise it
            // gets null.
            DialogHead head = new DialogHead("\uE74E", Theme.Accent, L.Bidi(title),
                string.IsNullOrEmpty(identityLine) ? null : L.Bidi(identityLine));
            head.Bounds = Dpi.R(0, 0, 660, 104);
            Controls.Add(head);

            // y is the running top of the next row in design units and grows by each row's height
            // plus its gap.
            int y = 122;
            label(L.T("File name"), 26, y, 608, Fonts.Semi9, Theme.Muted);
            y += 24;
            name = addInput(26, y, 608, 46, suggestedName, new Font("Segoe UI Semibold", 14), "\uE7C3");
            y += 58;

            label(L.T("Save in"), 26, y, 608, Fonts.Semi9, Theme.Muted);
            y += 24;
            folder = addInput(26, y, 474, 38, startFolder, new Font("Segoe UI", 10), "\uE838");
            RoundButton browse = new RoundButton();
            browse.Bounds = box(510, y, 124, 38);
            browse.Text = L.T("Browse...");
            browse.BackColor = Theme.Button; browse.ForeColor = Color.White;
            browse.Font = Fonts.Button10; browse.BorderColor = Theme.ButtonEdge;
            // The picker opens in the typed folder only if that folder exists, and the box changes
            // only when the picker returns OK.
            browse.Click += delegate
            {
                using (FolderBrowserDialog pick = new FolderBrowserDialog())
                {
                    pick.Description = L.T("Save in");
                    pick.SelectedPath = Directory.Exists(folder.Value) ? folder.Value : "";
                    if (pick.ShowDialog(this) == DialogResult.OK) folder.Value = pick.SelectedPath;
                }
            };
            Controls.Add(browse);
            y += 48;

            // Placed on the same row as the section line that follows; being hidden, it takes no
            // row of its own.
            files = new FileChips();
            files.Bounds = box(26, y, 608, 30);
            files.Visible = false;
            Controls.Add(files);

            SectionLine section = new SectionLine(L.T("Optional"));
            section.Bounds = box(26, y, 608, 22);
            Controls.Add(section);
            y += 28;

            int width = 296;
            Font boxFont = new Font("Segoe UI", 10);
            label(L.T("License plate"), 26, y, width, Fonts.Body9, Theme.Muted);
            label(L.T("VIN"), 26 + width + 16, y, width, Fonts.Body9, Theme.Muted);
            y += 22;
            plate = addInput(26, y, width, 36, "", boxFont, null);
            vin = addInput(26 + width + 16, y, width, 36, vinGuess, boxFont, null);
            y += 44;
            // Typed VIN text is made upper case and capped at 17 characters, the same length the
            // engine suggestion below requires.
            vin.Box.CharacterCasing = CharacterCasing.Upper;
            vin.Box.MaxLength = 17;

            label(L.T("Engine code"), 26, y, width, Fonts.Body9, Theme.Muted);
            label(L.T("Customer name"), 26 + width + 16, y, width, Fonts.Body9, Theme.Muted);
            y += 22;
            // the engine entry decoded from the VIN, when the table knows it
            string engineSuggest = "";
            // The suggestion is attempted only for a normalized VIN of exactly 17 characters, so a
            // partial or empty vinGuess leaves the engine box blank.
            string decodeVin = VinDecoder.Normalize(vinGuess ?? "");
            if (decodeVin.Length == 17)
            {
                string skip;
                List<VinDecoder.Row> rows = VinDecoder.Decode(decodeVin, out skip);
                // Uses the third decoded row, and only when decoding reported no skip reason; the
                // row's meaning becomes the suggestion.
                if (rows != null && skip == null && rows.Count > 2 && rows[2] != null)
                {
                    string meaning = rows[2].Meaning;
                    string notInTable = L.T("not in the table");
                    // A meaning equal to the "not in the table" text counts as unknown and is not
                    // offered; the wide separator is shortened to a single spaced dot.
                    if (!string.IsNullOrEmpty(meaning) && meaning != notInTable)
                        engineSuggest = meaning.Replace("   ·   ", " · ");
                }
            }
            engine = addInput(26, y, width, 36, engineSuggest, boxFont, null);
            customer = addInput(26 + width + 16, y, width, 36, "", boxFont, null);
            y += 48;

            kt200 = new TickBox { Text = L.T(kt200Text), Bounds = box(26, y, 608, 26),
                ForeColor = Theme.Text, BackColor = Theme.Surface,
                Font = Fonts.Body95, Visible = kt200Allowed };
            Controls.Add(kt200);
            // The hidden checkbox still occupies its bounds, but y only moves past it when it is
            // shown, so the next row takes its place.
            if (kt200Allowed) y += 34;

            if (!string.IsNullOrEmpty(note))
            {
                NoteLine noteLine = new NoteLine(L.Bidi(note));
                noteLine.Bounds = box(26, y, 608, 36);
                Controls.Add(noteLine);
                y += 44;
            }

            // Final height, traced with KT200 shown and no note: y runs 122, 146, 204, 228, 276,
            // 304, 326, 370, 392, 440, 474, then 482 after this step, so the client area is 482 +
            // 64 = 546 units high including the button bar.
            y += 8;
            ClientSize = Dpi.Sz(660, y + 64);

            DialogBar bar = new DialogBar();
            // Anchored to the actual client height, so the bar sits flush with the bottom whatever
            // the form's height turned out to be.
            bar.Bounds = new Rectangle(0, ClientSize.Height - Dpi.S(64), ClientSize.Width, Dpi.S(64));
            Controls.Add(bar);

            RoundButton ok = new RoundButton();
            // Button positions are relative to the bar; 13 + 38 + 13 centers them in its 64-unit
            // height.
            ok.Bounds = box(350, 13, 150, 38);
            ok.Text = L.T("Save");
            ok.BackColor = Theme.Accent; ok.ForeColor = Color.White;
            ok.Font = Fonts.Button10; ok.Highlight = true; ok.Glyph = "\uE74E";
            // Both the button and Enter (through AcceptButton) come here, so nothing closes with
            // OK unless Check passes; on failure the dialog stays open with focus on the offending
            // box.
            ok.Click += delegate
            {
                if (Check())
                {
                    Kt200Chosen = kt200.Visible && kt200.Checked;
                    DialogResult = DialogResult.OK;
                    Close();
                }
            };
            bar.Controls.Add(ok);
            RoundButton cancel = new RoundButton();
            cancel.Bounds = box(510, 13, 124, 38);
            cancel.Text = L.T("Cancel");
            // Cancel closes through its DialogResult and Escape through CancelButton; neither runs
            // Check nor sets Kt200Chosen.
            cancel.DialogResult = DialogResult.Cancel;
            cancel.BackColor = Theme.Button; cancel.ForeColor = Color.White;
            cancel.Font = Fonts.Button10; cancel.BorderColor = Theme.ButtonEdge;
            bar.Controls.Add(cancel);
            AcceptButton = ok;
            CancelButton = cancel;

            // Tab order follows the visual order, 0 to 8; the bar comes last, so Save and Cancel
            // inside it are reached after the checkbox.
            int order = 0;
            foreach (Control c in new Control[] { name, folder, browse, plate, vin, engine, customer, kt200, bar })
                c.TabIndex = order++;

            // The initial call fills the preview before the first edit.
            name.Box.TextChanged += delegate { ShowFiles(); };
            ShowFiles();
            // Focusing and selecting the suggested name after the form appears lets the first
            // keystroke replace it.
            Shown += delegate
            {
                name.Box.Focus();
                name.Box.SelectAll();
            };
        }

        /// <summary>
        /// Returns the untranslated key used in the caption and header; every area other than
        /// Micro, Eeprom and Tuning falls to the whole-ECU key.
        /// </summary>
        internal static string AreaKey(EcuArea a)
        {
            switch (a)
            {
                case EcuArea.Micro: return "MICRO";
                case EcuArea.Eeprom: return "EEPROM";
                case EcuArea.Tuning: return "TUNING FILE";
                default: return "ECU (everything)";
            }
        }

        /// <summary>
        /// An empty name shows "…" as the title. With extensions E1 and E2, the preview reads name,
        /// E1, E2, _info.txt.
        /// </summary>
        private void ShowFiles()
        {
            List<string> ends = new List<string>(extensions);
            ends.Add("_info.txt");
            files.Show(FileBaseName.Length > 0 ? FileBaseName : "…", ends.ToArray());
        }

        /// <summary>
        /// Checks, in order, the name present, the name characters and the folder, and stops at the
        /// first failure after showing a message and focusing that box. Only the trimmed values are
        /// tested.
        /// </summary>
        private bool Check()
        {
            // Right-to-left reading and alignment apply to the message boxes only when
            // L.RightToLeft is set; otherwise no option flags are passed.
            MessageBoxOptions opts = L.RightToLeft ? MessageBoxOptions.RtlReading | MessageBoxOptions.RightAlign : 0;
            if (FileBaseName.Length == 0)
            {
                MessageBox.Show(this, L.T("Enter a file name."), Text,
                    MessageBoxButtons.OK, MessageBoxIcon.Asterisk,
                    MessageBoxDefaultButton.Button1, opts);
                name.Box.Focus();
                return false;
            }
            // Rejects any character from Path.GetInvalidFileNameChars, a trailing dot, and names
            // made only of dots such as ".." (Trim('.') leaves nothing).
            if (FileBaseName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
                || FileBaseName.EndsWith(".") || FileBaseName.Trim('.').Length == 0)
            {
                MessageBox.Show(this, L.T("The name contains characters that are not allowed:")
                    + "  \\ / : * ? \" < > |", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning,
                    MessageBoxDefaultButton.Button1, opts);
                name.Box.Focus();
                return false;
            }
            // Only an empty value or invalid path characters are rejected; whether the folder
            // exists is not tested here.
            if (SaveFolder.Length == 0 || SaveFolder.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
            {
                MessageBox.Show(this, L.T("Choose the folder to save in."), Text,
                    MessageBoxButtons.OK, MessageBoxIcon.Asterisk,
                    MessageBoxDefaultButton.Button1, opts);
                folder.Box.Focus();
                return false;
            }
            return true;
        }

        /** <summary>A rounded single-line input box with an optional glyph; its edge turns to the
        /// accent color while the box has focus. Colors are read at paint time.</summary> */
        internal sealed class FrameInput : PaintPanel
        {
            /// <summary>
            /// The inner borderless box that holds the text and focus; the panel around it only
            /// draws the frame and glyph.
            /// </summary>
            public readonly TextBox Box;
            private readonly string glyph;

            public FrameInput(Font font, string glyph)
            {
                this.glyph = glyph;
                BackColor = Theme.Surface;
                Cursor = Cursors.IBeam;
                // The panel itself is skipped when tabbing, so focus goes straight to Box.
                TabStop = false;
                Box = new TextBox
                {
                    BorderStyle = BorderStyle.None, BackColor = Theme.LogBg,
                    ForeColor = Theme.Text, Font = font, RightToLeft = RightToLeft.No
                };
                Controls.Add(Box);
                // The frame's color depends on Box.Focused at paint time, so both focus changes
                // must trigger a repaint.
                Box.GotFocus += delegate { Invalidate(); };
                Box.LostFocus += delegate { Invalidate(); };
                // A click on the frame or glyph area moves focus into the text box.
                MouseDown += delegate { Box.Focus(); };
            }

            public string Value { get { return Box.Text; } set { Box.Text = value ?? ""; } }

            protected override void OnLayout(LayoutEventArgs e)
            {
                base.OnLayout(e);
                // Guards against a layout pass that runs before the constructor has created Box.
                if (Box == null) return;
                // Inset of 14 on each side, plus 30 more on the leading edge when a glyph is
                // drawn; the box is centered vertically at its preferred height and never narrower
                // than 10.
                int side = Dpi.S(14), space = glyph != null ? Dpi.S(30) : 0;
                Box.SetBounds(side + space, (Height - Box.PreferredHeight) / 2,
                    Math.Max(10, Width - 2 * side - space), Box.PreferredHeight);
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                base.OnPaint(e);
                Graphics g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                // While focused, the frame is thicker and in the accent color, and the glyph
                // switches to AccentHi.
                bool live = Box.Focused;
                using (GraphicsPath path = Theme.RoundRect(
                    new RectangleF(1f, 1f, Width - 2.5f, Height - 2.5f), Dpi.S(9f)))
                {
                    using (SolidBrush face = new SolidBrush(Theme.LogBg)) g.FillPath(face, path);
                    using (Pen edge = new Pen(live ? Theme.Accent : Theme.Border, live ? Dpi.S(1.6f) : 1f))
                        g.DrawPath(edge, path);
                }
                if (glyph != null && Theme.IconFont != null)
                    TextRenderer.DrawText(g, glyph, Theme.IconFont,
                        new Rectangle(Dpi.S(12), 0, Dpi.S(24), Height),
                        live ? Theme.AccentHi : Theme.Dim,
                        TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix
                        | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            }
        }

        /** <summary>The on / off tick square: lights up in the accent color with a white tick, the
        /// title beside it on the left, or on the right when reading right to left.</summary> */
        private sealed class TickBox : CheckBox
        {
            private bool hover;

            public TickBox()
            {
                // With UserPaint set, OnPaint draws the whole control, including the square, tick
                // and caption; the default checkbox drawing is not used.
                SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint
                    | ControlStyles.OptimizedDoubleBuffer, true);
                Cursor = Cursors.Hand;
            }

            protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }

            protected override void OnMouseLeave(EventArgs e) { hover = false; Invalidate(); base.OnMouseLeave(e); }

            protected override void OnCheckedChanged(EventArgs e) { Invalidate(); base.OnCheckedChanged(e); }

            protected override void OnPaint(PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                g.Clear(BackColor);
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                bool rtl = L.RightToLeft;
                float side = Dpi.S(20f);
                float x = rtl ? Width - side - 1f : 1f, y = (Height - side) / 2f;
                using (GraphicsPath path = Theme.RoundRect(new RectangleF(x, y, side, side), Dpi.S(5f)))
                {
                    using (SolidBrush fill = new SolidBrush(Checked ? Theme.Accent : Theme.LogBg))
                        g.FillPath(fill, path);
                    // Border color priority: hover or keyboard focus cue first, then the ticked
                    // state, then the plain edge.
                    using (Pen edge = new Pen(hover || (Focused && ShowFocusCues) ? Theme.AccentHi
                        : Checked ? Theme.Accent : Theme.ButtonEdge, Dpi.S(1.3f)))
                        g.DrawPath(edge, path);
                }
                if (Checked)
                {
                    // The three tick points are fractions of the square's side, so the tick scales
                    // with it.
                    using (Pen tick = new Pen(Color.White, Dpi.S(2.2f))
                        { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
                        g.DrawLines(tick, new PointF[] {
                            new PointF(x + side * 0.26f, y + side * 0.52f),
                            new PointF(x + side * 0.43f, y + side * 0.69f),
                            new PointF(x + side * 0.75f, y + side * 0.33f)
                        });
                }
                // The caption starts past the square plus a 12 gap; in right-to-left mode the
                // rectangle starts at 0 and stops short of the square on the right.
                int gap = (int)side + Dpi.S(12);
                TextRenderer.DrawText(g, L.Bidi(Text), Font,
                    new Rectangle(rtl ? 0 : gap, 0, Width - gap, Height), ForeColor,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine
                    | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding | Theme.TextSide(Text));
            }
        }

        /** <summary>A quiet labelled rule between field groups.</summary> */
        private sealed class SectionLine : PaintPanel
        {
            private readonly string text;

            public SectionLine(string text)
            {
                this.text = text;
                BackColor = Theme.Surface;
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                base.OnPaint(e);
                bool rtl = L.RightToLeft;
                // The text width is measured so the rule can start 12 past the text's end. In
                // right-to-left mode it runs from the left edge to just before the text.
                int textWidth = TextRenderer.MeasureText(e.Graphics, text, Fonts.Semi9,
                    Size.Empty, TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding).Width;
                TextRenderer.DrawText(e.Graphics, text, Fonts.Semi9, ClientRectangle,
                    Theme.Gold, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine
                    | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding | Theme.TextSide(text));
                int gap = Dpi.S(12);
                // Drawn one pixel below the vertical middle.
                using (Pen rule = new Pen(Theme.Border, 1f))
                    e.Graphics.DrawLine(rule, rtl ? 0 : textWidth + gap, Height / 2 + 1,
                        rtl ? Width - textWidth - gap : Width, Height / 2 + 1);
            }
        }

        /** <summary>The file name as a title with the endings of the files that will be written.</summary> */
        private sealed class FileChips : PaintPanel
        {
            /// <summary>
            /// Shared by all instances and never disposed, used for both measuring and drawing so
            /// widths match.
            /// </summary>
            private static readonly Font f = new Font("Segoe UI Semibold", 9);
            private string title = "";
            private string[] parts = new string[0];

            public FileChips()
            {
                BackColor = Theme.Surface;
            }

            /// <summary>
            /// Stores the title and endings and repaints; the array is kept as given, not copied.
            /// </summary>
            public void Show(string title, string[] ends)
            {
                this.title = title; parts = ends; Invalidate();
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                base.OnPaint(e);
                Graphics g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                // Sizes in scaled units: chip padding side, gap space between chips, iconW for the
                // title's icon, chip height h centered vertically.
                int side = Dpi.S(10), space = Dpi.S(6), iconW = Dpi.S(22), h = Dpi.S(26), y = (Height - h) / 2;
                int width = 0;
                foreach (string part in parts)
                    width += space + TextRenderer.MeasureText(g, part, f, Size.Empty,
                        TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width + 2 * side;
                // The title box is as wide as its text plus padding and icon, but no wider than
                // the room left after the chips, and that room never drops below 60. For example,
                // with a 608-wide panel and chips totaling 400, a title needing 342 is cut to 208
                // with an ellipsis.
                int titleW = Math.Min(Math.Max(Dpi.S(60), Width - width),
                    TextRenderer.MeasureText(g, title, f, Size.Empty,
                        TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width
                    + 2 * side + iconW);
                // In right-to-left mode the whole group is pushed to the right edge, but never
                // past the left edge when it overflows.
                int x = L.RightToLeft ? Math.Max(0, Width - titleW - width) : 0;
                Rectangle box = new Rectangle(x, y, titleW, h);
                using (GraphicsPath path = Theme.RoundRect(new RectangleF(box.X + 0.5f, box.Y + 0.5f, box.Width - 1f, box.Height - 1f), Dpi.S(8f)))
                {
                    using (SolidBrush tint = new SolidBrush(Color.FromArgb(34, Theme.Gold))) g.FillPath(tint, path);
                    using (Pen rim = new Pen(Color.FromArgb(90, Theme.Gold), 1f)) g.DrawPath(rim, path);
                }
                if (Theme.IconFontSmall != null)
                    TextRenderer.DrawText(g, "\uE838", Theme.IconFontSmall,
                        new Rectangle(box.X + Dpi.S(6), box.Y, iconW, box.Height),
                        Theme.GoldHi, TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix
                        | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                TextRenderer.DrawText(g, title, f,
                    new Rectangle(box.X + side + iconW, box.Y, Math.Max(1, box.Width - 2 * side - iconW + Dpi.S(4)), box.Height),
                    Theme.GoldHi, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix
                    | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                // Chips are always laid out left to right after the title, each preceded by the
                // gap.
                x = box.Right;
                foreach (string part in parts)
                {
                    int w = TextRenderer.MeasureText(g, part, f, Size.Empty,
                        TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width + 2 * side;
                    x += space;
                    Chip.Paint(g, new Rectangle(x, y, w, h), part, f, Theme.Mix(Theme.Muted, Color.White, 0.25f));
                    x += w;
                }
            }
        }

        /** <summary>A warning note with an icon, shown under the fields when a note is given.</summary> */
        private sealed class NoteLine : PaintPanel
        {
            private readonly string text;

            public NoteLine(string text)
            {
                this.text = text;
                BackColor = Theme.Surface;
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                base.OnPaint(e);
                Graphics g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                bool rtl = L.RightToLeft;
                using (GraphicsPath path = Theme.RoundRect(
                    new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f), Dpi.S(9f)))
                {
                    using (SolidBrush fill = new SolidBrush(Theme.Mix(Theme.Surface, Theme.Warn, 0.11f)))
                        g.FillPath(fill, path);
                    using (Pen edge = new Pen(Theme.Mix(Theme.Border, Theme.Warn, 0.35f), 1f))
                        g.DrawPath(edge, path);
                }
                // A 40-wide icon column on the leading side, right side when right-to-left, with
                // the text in the remaining width minus a 12 margin.
                int icon = Dpi.S(40);
                if (Theme.IconFont != null)
                    TextRenderer.DrawText(g, "\uE7BA", Theme.IconFont,
                        new Rectangle(rtl ? Width - icon : 0, 0, icon, Height), Theme.Warn,
                        TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix
                        | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                TextRenderer.DrawText(g, text, Fonts.Body95,
                    new Rectangle(rtl ? Dpi.S(12) : icon, 0, Width - icon - Dpi.S(12), Height),
                    Theme.Mix(Theme.Warn, Color.White, 0.35f),
                    TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine
                    | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding | Theme.TextSide(text));
            }
        }
    }
}
