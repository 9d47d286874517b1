/*
 * Shows a dialog where a truck chassis number is typed in or read from a photo, then decoded and
 * displayed. The constructor builds a header, an input card, a numbered position strip, a
 * headline, a status line and a truck view, and wires their layout to resize events. Typing only
 * refreshes the strip. Decode, started by the Read button, the Enter key, the Shown event or a
 * finished photo read, passes the text to VinDecoder and sends the rows to the truck view and the
 * headline. ReadPhoto runs the AI call on a worker thread and returns to the UI thread through
 * BeginInvoke before it touches any control.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace Welvetro {
    // Chassis number decode.
    // A Volvo chassis number is 17 letters and digits made of fixed positions. Each position
    // stands for one thing: place or year of assembly, the cab it was built for, the engine
    // ratio, which axles and brakes it has, and the line of the truck.
    public sealed class VinInfoDialog : Form {
        // Colour for each of the eight groups.
        internal static readonly Color[] GroupColors = new Color[] {
            Color.FromArgb(229, 72, 77), Color.FromArgb(142, 78, 198), Color.FromArgb(18, 165, 148),
            Color.FromArgb(62, 99, 221), Color.FromArgb(229, 70, 102), Color.FromArgb(173, 127, 88),
            Color.FromArgb(214, 64, 159), Color.FromArgb(148, 163, 184),
        };

        // Eight groups of the decoded table.
        // Each one is { first position (zero-based), how many }.
        internal static readonly int[][] Groups = new int[][] {
            new int[] { 0, 3 }, new int[] { 3, 1 }, new int[] { 4, 3 }, new int[] { 7, 1 },
            new int[] { 8, 1 }, new int[] { 9, 1 }, new int[] { 10, 1 }, new int[] { 11, 6 },
        };

        // Short caption for each of the eight groups, for the small position cards.
        internal static readonly string[] GroupShort = new string[] {
            "short:Maker", "short:Cab", "short:Engine", "short:Axles", "short:Check",
            "short:Year", "short:Factory", "short:Serial",
        };

        // Group captions, held in English.
        internal static readonly string[] Captions = new string[] {
            "Place of manufacture", "Cab", "Engine", "Axles / brakes",
            "Check digit", "Model year", "Assembly factory", "Chassis serial",
        };

        // Palette comes from Theme.
        private static readonly Color Bg = Theme.Bg;
        /// <summary>
        /// These static colours are read from Theme once, when the class is first used, so a Theme
        /// change made later does not reach them.
        /// </summary>
        private static readonly Color Ink = Theme.Text;
        private static readonly Color Muted = Theme.Muted;
        private static readonly Color Accent = Theme.Accent;
        private static readonly Color Header = Theme.Ink;     // always the dark brand header

        /// <summary>
        /// These five controls are created in the constructor and shared by Decode, Clear and
        /// ReadPhoto, which overwrite the headline and message text in place.
        /// </summary>
        private readonly TextBox vin;
        private readonly VinStrip strip;                // the number with every position numbered
        private readonly Label headline;                // what the chassis number names
        private readonly Label message;
        private readonly TruckView truck;

        // ------------------------------------------------------------------ construction

        public VinInfoDialog(string prefill) {
            vin = new TextBox();
            strip = new VinStrip();
            headline = new Label();
            message = new Label();
            truck = new TruckView();

            Text = L.T("Information");
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            StartPosition = FormStartPosition.CenterParent;
            // The design size is clamped to the primary screen's working area, less a margin, and
            // MinimumSize is also capped at the working area, so the dialog can still open on a
            // small screen.
            Rectangle wa = Screen.PrimaryScreen.WorkingArea;
            ClientSize = new Size(Math.Min(Dpi.S(1180), wa.Width - Dpi.S(40)),
                                  Math.Min(Dpi.S(800), wa.Height - Dpi.S(70)));
            MinimumSize = new Size(Math.Min(Dpi.S(1000), wa.Width), Math.Min(Dpi.S(720), wa.Height));
            BackColor = Bg; ForeColor = Ink;
            Font = new Font("Segoe UI", 9.5f);
            DoubleBuffered = true;
            Theme.DarkTitle(this);

            bool rtl = L.RightToLeft;
            RightToLeft rtlDir = rtl ? RightToLeft.Yes : RightToLeft.No;

            // ---- brand header: gold emblem flush right (left in right-to-left layouts)

            Panel header = new Panel { Dock = DockStyle.Top, Height = Dpi.S(76), BackColor = Header };
            // The header paints its own emblem and foot rule, so both follow the current width. A
            // zero width returns early, because there is nothing to draw and the gradient
            // rectangles would be empty.
            header.Paint += delegate(object sender, PaintEventArgs e) {
                int W = header.ClientSize.Width, H = header.ClientSize.Height;
                if (W <= 0) return;
                Graphics g = e.Graphics;
                // The gold mark, with a faint warm pool beneath it.
                if (Brand.Emblem != null) {
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                    // The emblem box is anchored 70 in from the right edge, or 24 from the left in
                    // right-to-left layouts, and sits vertically at 25.
                    Rectangle em = new Rectangle(rtl ? Dpi.S(24) : W - Dpi.S(70), Dpi.S(25), Dpi.S(46), Dpi.S(26));
                    using (System.Drawing.Drawing2D.GraphicsPath gp = new System.Drawing.Drawing2D.GraphicsPath()) {
                        // The glow ellipse is 100 by 60 and centred on the emblem box. The path
                        // gradient fades from alpha 20 at its centre to fully transparent at its
                        // edge.
                        gp.AddEllipse(em.X + em.Width / 2 - Dpi.S(50), em.Y + em.Height / 2 - Dpi.S(30), Dpi.S(100), Dpi.S(60));
                        using (System.Drawing.Drawing2D.PathGradientBrush pgb = new System.Drawing.Drawing2D.PathGradientBrush(gp)) {
                            pgb.CenterColor = Color.FromArgb(20, Theme.Gold);
                            pgb.SurroundColors = new Color[] { Color.FromArgb(0, Theme.Gold) };
                            g.FillPath(pgb, gp);
                        }
                    }
                    Brand.Draw(g, Brand.Emblem, em, 1f);
                }
                // Antialiasing is switched off again before the rule, so the 2-high strip is
                // filled with crisp edges.
                g.SmoothingMode = SmoothingMode.None;
                // Signature rule along the foot of the header: gold, feathered out to both ends.
                int ruleH = Dpi.S(2);
                // The two black colours are only there to satisfy the constructor.
                // InterpolationColors replaces them with the five-stop gold blend, running left to
                // right because the angle is 0.
                using (System.Drawing.Drawing2D.LinearGradientBrush hRule = new System.Drawing.Drawing2D.LinearGradientBrush(
                        new Rectangle(0, H - ruleH, W, ruleH),
                        Color.Black, Color.Black, 0f)) {
                    System.Drawing.Drawing2D.ColorBlend cb = new System.Drawing.Drawing2D.ColorBlend(5);
                    cb.Colors = new Color[] {
                        Color.FromArgb(0, Theme.Gold), Color.FromArgb(150, Theme.Gold),
                        Color.FromArgb(235, Theme.GoldHi), Color.FromArgb(150, Theme.Gold),
                        Color.FromArgb(0, Theme.Gold)
                    };
                    // Each stop is matched to the colour of the same index: transparent at both
                    // ends, alpha 150 at 12% and 88%, and the brightest stop at the middle.
                    cb.Positions = new float[] { 0f, 0.12f, 0.5f, 0.88f, 1f };
                    hRule.InterpolationColors = cb;
                    g.FillRectangle(hRule, 0, H - ruleH, W, ruleH);
                }
            };
            // In day theme the title uses the normal text colour; otherwise it is white on the
            // dark header.
            Label hTitle = new Label { Text = L.T("Information"), ForeColor = Theme.Day ? Theme.Text : Color.White,
                AutoSize = true, Left = Dpi.S(24), Top = Dpi.S(12),
                Font = new Font("Segoe UI", 17f, FontStyle.Bold), RightToLeft = rtlDir };
            Label hSub = new Label { Text = L.T("Volvo truck chassis number (VIN)"), ForeColor = Theme.HeaderSub,
                AutoSize = true, Left = Dpi.S(26), Top = Dpi.S(48), RightToLeft = rtlDir };
            header.Controls.Add(hTitle); header.Controls.Add(hSub);
            // Right-to-left layouts have to right-align the two labels by hand on every resize.
            // Invalidate forces a full repaint, because the emblem position and the rule length
            // both depend on the width.
            header.Resize += delegate {
                if (rtl) { hTitle.Left = header.ClientSize.Width - Dpi.S(24) - hTitle.Width;
                           hSub.Left = header.ClientSize.Width - Dpi.S(26) - hSub.Width; }
                header.Invalidate();
            };

            // ---- body

            Panel body = new Panel { Dock = DockStyle.Fill, BackColor = Bg, AutoScroll = true };

            // input card
            RoundPanel inputCard = new RoundPanel { Left = Dpi.S(24), Top = Dpi.S(16), Height = Dpi.S(74), BackColor = Theme.SurfaceHi };
            Label vinCaption = new Label { Text = L.T("Chassis number (17)"), Left = Dpi.S(18), Top = Dpi.S(10), AutoSize = true,
                ForeColor = Muted, RightToLeft = rtlDir, Font = new Font("Segoe UI", 9f, FontStyle.Bold) };
            inputCard.Controls.Add(vinCaption);

            vin.SetBounds(Dpi.S(18), Dpi.S(32), Dpi.S(520), Dpi.S(30));
            vin.Font = new Font("Consolas", 15f, FontStyle.Bold);
            vin.BorderStyle = BorderStyle.None;
            // Upper casing applies to typed and pasted text alike, so the strip and the decoder
            // always receive capitals.
            vin.CharacterCasing = CharacterCasing.Upper;
            vin.MaxLength = 30;                  // "17 plus hyphens"
            vin.Text = prefill ?? "";
            vin.ForeColor = Ink; vin.BackColor = Theme.SurfaceHi;
            if (rtl) vin.TextAlign = HorizontalAlignment.Right;

            RoundButton go = new RoundButton { Text = L.T("Read"), Glyph = "\uE721", Width = Dpi.S(160), Height = Dpi.S(40),
                Top = Dpi.S(17), BackColor = Accent, ForeColor = Color.White, Font = Fonts.Button10, Highlight = true };
            // Read, the Enter key and the Shown event all go through the same Decode method.
            go.Click += delegate { Decode(); };

            RoundButton photo = new RoundButton { Text = L.T("Photo"), Glyph = "\uE722", Width = Dpi.S(150), Height = Dpi.S(40),
                Top = Dpi.S(17), BackColor = Theme.Button, BorderColor = Theme.ButtonEdge, ForeColor = Color.White, Font = Fonts.Button10 };
            photo.Click += delegate { ReadPhoto(photo); };
            // The gear opens the AI settings dialog. ReadPhoto opens the same dialog on its own
            // when AiClient is not yet configured.
            RoundButton gear = new RoundButton { Text = "\uE713", Width = Dpi.S(40), Height = Dpi.S(40), Top = Dpi.S(17),
                BackColor = Theme.Button, BorderColor = Theme.ButtonEdge, ForeColor = Ink,
                Font = new Font("Segoe MDL2 Assets", 12f) };
            gear.Click += delegate {
                using (AiSettingsDialog d = new AiSettingsDialog()) d.ShowDialog(this);
            };

            inputCard.Controls.Add(vin); inputCard.Controls.Add(go); inputCard.Controls.Add(photo); inputCard.Controls.Add(gear);
            // The photo read and its settings are AI functions: offered only with the "ai" door.
            photo.Visible = gear.Visible = License.Has("ai");
            // Left to right, the buttons are laid from the right edge inward and the text box
            // fills what is left. With every Dpi.S value taken as its argument and a card width of
            // 1000: go.Left = 1000-160-16 = 824, photo.Left = 824-150-10 = 664, gear.Left =
            // 664-40-10 = 614, and vin.Width = 614-34 = 580. It never drops below 200.
            inputCard.Resize += delegate {
                int W = inputCard.Width;
                if (rtl) {
                    // Mirrored so the gear sits on the right edge and the box on the left.
                    go.Left = Dpi.S(16);
                    photo.Left = go.Right + Dpi.S(10);
                    gear.Left = photo.Right + Dpi.S(10);
                    // The box fills from 16 past the gear's right edge to 18 from the card's right
                    // edge, with the same floor of 200.
                    vin.Width = Math.Max(Dpi.S(200), W - gear.Right - Dpi.S(34));
                    vin.Left = W - Dpi.S(18) - vin.Width;
                    vinCaption.Left = W - Dpi.S(18) - vinCaption.Width;
                } else {
                    go.Left = W - go.Width - Dpi.S(16);
                    photo.Left = go.Left - photo.Width - Dpi.S(10);
                    gear.Left = photo.Left - gear.Width - Dpi.S(10);
                    vin.Width = Math.Max(Dpi.S(200), gear.Left - Dpi.S(34));
                }
            };
            // SuppressKeyPress keeps the Return key from also reaching the text box as a key
            // press.
            vin.KeyDown += delegate(object s, KeyEventArgs e) { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; Decode(); } };
            // While the user types, only the strip is refreshed; the truck and headline change
            // only when Decode runs.
            vin.TextChanged += delegate { strip.Vin = VinDecoder.Normalize(vin.Text); };
            AcceptButton = go;

            strip.Left = Dpi.S(24); strip.Top = Dpi.S(100); strip.Height = Dpi.S(100);

            // the truck - below on its own row, where it can use the whole width.
            headline.SetBounds(Dpi.S(24), Dpi.S(204), Dpi.S(900), Dpi.S(34));
            headline.Font = new Font("Segoe UI", 15f, FontStyle.Bold); headline.ForeColor = Ink;
            headline.AutoEllipsis = true; headline.RightToLeft = rtlDir;

            message.SetBounds(Dpi.S(24), Dpi.S(236), Dpi.S(900), Dpi.S(22));
            message.ForeColor = Muted; message.RightToLeft = rtlDir;

            truck.Left = Dpi.S(24); truck.Top = Dpi.S(262);

            Label note = new Label { Height = Dpi.S(30), Dock = DockStyle.Bottom, ForeColor = Theme.Gold,
                Padding = Dpi.Pad(24, 0, 24, 8), TextAlign = System.Drawing.ContentAlignment.MiddleLeft, RightToLeft = rtlDir,
                Text = L.T("The VIN does not contain the colour or the full specification - only what is shown here.") };

            body.Controls.AddRange(new Control[] { inputCard, strip, headline, message, truck });
            EventHandler layoutRows = delegate {
                // Every row gets a margin of 24 on each side. The truck view fills the height left
                // below its top at 262, less 8, but never less than 300; below that the AutoScroll
                // body scrolls.
                int w = body.ClientSize.Width - Dpi.S(48);
                inputCard.Width = w; strip.Width = w; headline.Width = w; message.Width = w;
                truck.Width = w;
                truck.Height = Math.Max(Dpi.S(300), body.ClientSize.Height - Dpi.S(262) - Dpi.S(8));
            };
            body.Resize += layoutRows;
            // ClientSizeChanged also fires when a scrollbar appears or disappears without the
            // panel's outer size changing, so the widths are recomputed then too.
            body.ClientSizeChanged += layoutRows;

            Controls.Add(body);
            // Bottom-docked before the Fill panel so it is not laid over it.
            Controls.Add(note);
            // Like note, the header is added after the Fill panel, so its top strip is taken
            // before body fills the rest.
            Controls.Add(header);

            Shown += delegate {
                // The caret is placed at the end of any prefilled number, and the number is
                // decoded at once. An empty box shows the Clear prompt instead.
                vin.Focus(); vin.SelectionStart = vin.TextLength;
                strip.Vin = VinDecoder.Normalize(vin.Text);
                if (vin.Text.Length > 0) Decode(); else Clear();
            };
        }

        // ------------------------------------------------------------------ photo assist

        // Read the chassis number out of a photo (AiClient -> ReadVinFromPhoto).
        // Every field is still worked out by VinDecoder, the same as for a typed number.
        private void ReadPhoto(Button photo) {
            // If AiClient is not configured, the settings dialog is offered first. The method
            // gives up silently only when the check still fails after that dialog closes.
            if (!AiClient.Configured) {
                using (AiSettingsDialog d = new AiSettingsDialog()) d.ShowDialog(this);
                if (!AiClient.Configured) return;
            }

            string file;
            using (OpenFileDialog pick = new OpenFileDialog {
                Title = L.T("Photo"),
                Filter = "Photo (*.jpg;*.jpeg;*.png;*.webp)|*.jpg;*.jpeg;*.png;*.webp|All files (*.*)|*.*",
            }) {
                if (pick.ShowDialog(this) != DialogResult.OK) return;
                file = pick.FileName;
            }

            photo.Enabled = false;                       // one call at a time
            headline.ForeColor = Muted;
            headline.Text = L.T("Reading the photo ...");
            message.ForeColor = Muted;
            message.Text = Path.GetFileName(file);

            // The AI call runs on a background thread so the dialog stays responsive, and
            // IsBackground lets the process exit without waiting for it. Failures are only turned
            // into text here; controls are touched only inside the BeginInvoke callback.
            new Thread(delegate() {
                string vinRead = null, note = null, err = null;
                // An AiException carries a key that is passed through L.T; any other exception
                // shows its own Message.
                try { vinRead = AiClient.ReadVinFromPhoto(file, out note); }
                catch (AiException ex) { err = L.T(ex.UserKey); }
                catch (Exception ex) { err = ex.Message; }

                // If the dialog has been closed before the call returns, BeginInvoke throws and
                // the result is simply dropped.
                try {
                    BeginInvoke((Action)delegate {
                        photo.Enabled = true;
                        if (err != null) { headline.ForeColor = Theme.Bad; headline.Text = L.T("Cannot read this number");
                            message.ForeColor = Theme.Bad; message.Text = L.Bidi(err); return; }
                        // An empty or null result is not treated as an error. It shows the "not
                        // found" headline together with whatever note the call returned.
                        if (vinRead == null || vinRead.Length == 0) { headline.ForeColor = Theme.Bad;
                            headline.Text = L.T("No chassis number found in the photo");
                            message.Text = L.Bidi(note ?? ""); return; }
                        vin.Text = vinRead;              // TextChanged -> strip follows; Decode shows the truck
                        Decode();
                        // The AI note is appended after Decode, because Decode rewrites the
                        // message line.
                        if (!string.IsNullOrEmpty(note)) message.Text = message.Text + "   ·   AI: " + note;
                    });
                } catch { }
            }) { IsBackground = true }.Start();
        }

        // ------------------------------------------------------------------ reading

        private void Clear() {
            // Clear is also called by Decode on failure, mainly to empty the truck view. Decode
            // then overwrites the headline and message set here.
            headline.Text = L.T("Enter a chassis number");
            headline.ForeColor = Muted;
            message.ForeColor = Muted;
            message.Text = L.Bidi(L.T("Example") + ":   YV2RT40C0FB717002");
            truck.SetData(null);
        }

        private void Decode() {
            string error;
            var rows = VinDecoder.Decode(vin.Text, out error);
            // The strip is refreshed even when decoding fails, so the numbered positions still
            // show what was typed.
            strip.Vin = VinDecoder.Normalize(vin.Text);

            if (error != null) {
                Clear();
                headline.ForeColor = Theme.Bad;
                headline.Text = L.T("Cannot read this number");
                // Newlines are replaced with spaces because the message label holds a single line.
                message.ForeColor = Theme.Bad; message.Text = L.Bidi(error.Replace("\n", "   "));
                return;
            }

            truck.SetData(rows);
            // The direction is read again from L.RightToLeft rather than from the value captured
            // in the constructor.
            headline.RightToLeft = L.RightToLeft ? RightToLeft.Yes : RightToLeft.No;
            headline.ForeColor = Ink;
            headline.Text = L.Bidi(Headline(rows));
            message.ForeColor = Theme.Ok;
            message.Text = L.Bidi("✓  " + VinDecoder.Normalize(vin.Text) + "   ·   " + L.T("Chassis number decoded"));
        }

        // ------------------------------------------------------------------ presentation helpers

        // One line naming the truck, built from rows 1, 2, 3 and the bare year of row 5,
        // dot-separated; rows not in the table are left out.
        private static string Headline(System.Collections.Generic.List<VinDecoder.Row> rows) {
            // The year meaning is cut at its first space, so a meaning such as "2015 model"
            // becomes "2015". The marker text is excluded from this cut because it contains
            // spaces; shortening it would stop it matching the skip test below.
            string year = rows[5].Meaning;
            int sp = year.IndexOf(' ');
            if (sp > 0 && year != L.T("not in the table")) year = year.Substring(0, sp);     // bare year
            var bits = new System.Collections.Generic.List<string>();
            // Rows 1, 2 and 3 and the year are used in that order. Any of them that equals the
            // "not in the table" marker is skipped, so the line never shows a gap or a dangling
            // separator.
            foreach (string b in new string[] { rows[1].Meaning, rows[2].Meaning, rows[3].Meaning, year }) {
                if (b == L.T("not in the table")) continue;
                // Separators inside a single meaning are narrowed so they cannot be confused with
                // the wider separators placed between parts.
                bits.Add(b.Replace("   ·   ", " · "));
            }
            return string.Join("   ·   ", bits.ToArray());
        }

        /// <summary>The truck line for a chassis number, or "" when it does not decode.</summary>
        internal static string TruckOf(string vin) {
            if (string.IsNullOrEmpty(vin)) return "";
            string err;
            var rows = VinDecoder.Decode(vin, out err);
            // Headline reads rows up to index 5, so TruckOf accepts only an error-free result with
            // at least 8 rows. Any other result, like an empty input, gives "".
            return (err == null && rows != null && rows.Count >= 8) ? Headline(rows) : "";
        }

        // Returns the meaning with tighter separators; the Arabic part is always empty.
        internal static void SplitMeaning(string v, out string main, out string arabic) {
            // A null meaning becomes "". For example, "A   ·   B" comes back as "A  ·  B".
            main = (v ?? "").Replace("   ·   ", "  ·  ");
            arabic = "";
        }
    }
}
