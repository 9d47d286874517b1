/*
 * The work window's shared members: the log (Append), the builders its constructor lays the
 * window out with, the adapter watch, the operation runners (RunOperation for the live window,
 * RunInDialog for the modal one), the family and area checks, the information grid and the small
 * static helpers the bench actions share. Work bodies run off the UI thread, so everything they
 * reach here either posts to the UI thread or only reads.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace Welvetro
{
    public sealed partial class EcuDashboard : Form
    {
        // Get ID's run: the summary it fills and the detection body of OnGetIdClick.
        private sealed class GetIdRun
        {
            public EcuDashboard owner;
            public BenchIdSummary summary;
            /// <summary>
            /// Both fields must be set before ShowSummary or Detect is called; each method only
            /// forwards to the dashboard, so the run holds no state beyond these two references.
            /// </summary>
            public void ShowSummary() { owner.ShowSummary(summary); owner.ShowDetected(null); }
            /// <summary>
            /// DetectEcu receives the same summary instance that ShowSummary later displays.
            /// </summary>
            public void Detect() { owner.DetectEcu(summary); }
        }

        // The per-block step lines of a bench run, with the percentage they carry.
        private sealed class SectorLines
        {
            readonly Action<string> say;
            /// <summary>
            /// Written by the bench progress callback and read by Step; at zero or below the
            /// percentage is left off the line.
            /// </summary>
            public int Pct;
            public SectorLines(Action<string> say) { this.say = say; }
            /// <summary>
            /// For example, Step("Erase", 0x18000) with Pct 45 says "  Erase 0x018000   45%"; X6
            /// pads to six hex digits, and wider values print in full.
            /// </summary>
            public void Step(string phase, uint part) { say("  " + phase + " 0x" + part.ToString("X6") + (Pct > 0 ? "   " + Pct + "%" : "")); }
        }

        /// <summary>
        /// Step lines go to the modal dialog's own text rather than the dashboard log.
        /// </summary>
        SectorLines DialogSectorLines(OperationDialog dlg) { return new SectorLines(dlg.Append); }
        /// <summary>
        /// Step lines go through Append, so they also reach the session log and the live operation
        /// window.
        /// </summary>
        SectorLines ReadSectorLines() { return new SectorLines(Append); }

        // Thread-safe log line: the session log, the stage and the open operation window.
        void Append(string line)
        {
            // Only null is dropped; an empty string still passes, which BenchReadArea uses to log
            // a blank line.
            if (line == null) return;
            // From a worker thread the call re-posts itself to the UI thread and returns. A
            // failing BeginInvoke, for instance once the window has no handle, is swallowed so
            // that logging never throws into a work body.
            if (InvokeRequired) { try { BeginInvoke(new Action<string>(Append), line); } catch { } return; }
            // The line is written to the session log before stage detection, so the file gets
            // every line whether or not it marks a stage.
            SessionLog.Write(line);
            string stage = StageTracker.Detect(line);
            // lastStage keeps the most recent recognised stage; lines for which Detect returns
            // null leave the label unchanged.
            if (stage != null) { lastStage = stage; stageLabel.Text = L.T(stage); }
            // The operation window gets the stage before the line itself, and only while it exists
            // and is not disposed.
            if (opWin != null && !opWin.IsDisposed) { if (stage != null) opWin.SetStage(stage); opWin.Note(line); }
        }

        void Say(string text, MessageBoxIcon icon)
        {
            // Owned by OpOwner, so the box sits above the live operation window when that window
            // is showing.
            MessageBox.Show(OpOwner, text, L.T("ECU-Studio"), MessageBoxButtons.OK, icon);
        }

        /// <summary>
        /// Falls back to the dashboard when the operation window is null, disposed or hidden.
        /// </summary>
        IWin32Window OpOwner { get { return opWin != null && !opWin.IsDisposed && opWin.Visible ? (IWin32Window)opWin : this; } }

        // ---------------------------------------------------------------- builders

        Button ActionButton(Control parent, string text, int x, int y, int w, Color back, string glyph)
        {
            // The height is Dpi.S(32) for every action button; x, y and w are used exactly as the
            // caller passes them.
            RoundButton b = new RoundButton { Text = L.T(text), Glyph = glyph, BackColor = back, ForeColor = Theme.On(back), Bounds = new Rectangle(x, y, w, Dpi.S(32)) };
            parent.Controls.Add(b);
            return b;
        }

        Label AddLabel(Control parent, string text, int x, int y, int w, int h, float pt, Color fore)
        {
            // UseMnemonic = false shows an '&' in the text literally instead of treating it as an
            // access-key marker. Each label gets its own new Font object.
            Label l = new Label { Text = L.T(text), Bounds = new Rectangle(x, y, w, h), Font = new Font("Segoe UI", pt), ForeColor = fore, BackColor = Color.Transparent, UseMnemonic = false };
            parent.Controls.Add(l);
            return l;
        }

        Panel CardPanel(Color border, bool rounded)
        {
            return new RoundPanel { BackColor = surface };
        }

        Label CardTitle(Control parent, string text, int top)
        {
            // The title is upper-cased with the invariant culture before it is placed; the 8.5 pt
            // font AddLabel creates is then replaced by Fonts.Semi85.
            Label l = AddLabel(parent, text.ToUpperInvariant(), Dpi.S(18), top, Dpi.S(300), Dpi.S(18), 8.5f, muted);
            l.Font = Fonts.Semi85;
            return l;
        }

        Button Tile(TableLayoutPanel grid, int col, int row, string title, string subtitle, string glyph, int toneIndex)
        {
            // toneIndex 1 gives Theme.Ok and 2 gives Theme.Warn; any other value, including 0 or
            // negatives, gives Theme.Accent.
            TileButton t = new TileButton { Text = L.T(title), Subtitle = L.T(subtitle), Glyph = glyph, Dock = DockStyle.Fill, Margin = Dpi.Pad(0, 0, 10, 10),
                Tone = toneIndex == 1 ? Theme.Ok : toneIndex == 2 ? Theme.Warn : Theme.Accent };
            grid.Controls.Add(t, col, row);
            // allTiles holds every tile created here, which lets RefreshActions enable or disable
            // them together and lets FitTiles repaint them.
            allTiles.Add(t);
            return t;
        }

        void GroupCaption(TableLayoutPanel grid, string text, int col, int row, int colSpan)
        {
            // Bottom alignment places the caption just above its group of tiles; a right-to-left
            // layout aligns it bottom-right instead.
            Label l = new Label { Text = L.T(text), Dock = DockStyle.Fill, Font = Fonts.Semi85, ForeColor = muted, TextAlign = L.RightToLeft ? ContentAlignment.BottomRight : ContentAlignment.BottomLeft };
            grid.Controls.Add(l, col, row);
            // The caption covers colSpan columns starting at col, so one caption can head several
            // tiles.
            grid.SetColumnSpan(l, colSpan);
        }

        TextBox Field(Control parent, string text, int x, int y, int w)
        {
            // The height of 24 is not passed through Dpi.S, unlike the heights of the other
            // builders.
            TextBox t = new TextBox { Text = text, Bounds = new Rectangle(x, y, w, 24), BackColor = Theme.SurfaceHi, ForeColor = Theme.Text, BorderStyle = BorderStyle.FixedSingle };
            parent.Controls.Add(t);
            return t;
        }

        // true = the bench summary (field and value); false = identification with revision and description.
        void SetGridColumns(bool summaryOnly)
        {
            // Columns 2 and 3 are only hidden, so every row keeps four cells; ShowSummary fills
            // them with empty strings.
            ecuInformation.Columns[2].Visible = !summaryOnly;
            ecuInformation.Columns[3].Visible = !summaryOnly;
        }

        void FitTiles()
        {
            // Invalidating each tile makes it repaint at its current size; nothing else is
            // recalculated here.
            foreach (TileButton t in allTiles) t.Invalidate();
        }

        // The header's wordmark and the rule that ends the brand area; the emblem paints itself.
        void PaintHeader(Graphics g, Rectangle r, bool rtl)
        {
            // The wordmark is drawn only when a layout rectangle exists and the image is loaded,
            // and its rectangle is mirrored for right-to-left layouts.
            if (!hdrWordmark.IsEmpty && Brand.Wordmark != null) Brand.Draw(g, Brand.Wordmark, MirrorX(hdrWordmark, r.Width, rtl), 1f);
            // The divider sits hdrDivider pixels from the left edge, or from the right edge in a
            // right-to-left layout.
            int x = rtl ? r.Width - hdrDivider : hdrDivider;
            using (Pen p = new Pen(Theme.Border)) g.DrawLine(p, x, Dpi.S(14), x, r.Height - Dpi.S(17));
            // A gold strip Dpi.S(3) high runs along the whole bottom edge of the header.
            using (SolidBrush b = new SolidBrush(Theme.Gold)) g.FillRectangle(b, 0, r.Height - Dpi.S(3), r.Width, Dpi.S(3));
        }

        internal static Rectangle MirrorX(Rectangle r, int width, bool rtl)
        {
            // With width 1000 and a rectangle at X 20 and width 200, Right is 220, so the mirrored
            // X is 780: same size, and the same distance from the right edge as it had from the
            // left.
            return rtl ? new Rectangle(width - r.Right, r.Y, r.Width, r.Height) : r;
        }

        // ---------------------------------------------------------------- state shown

        void ShowFamily()
        {
            // family always keeps a value, but until detection the lamp bar shows the prompt
            // instead of the family.
            ShowDetected(detected ? family : null);
        }

        void ShowDetected(EcuFamily found)
        {
            // An example result is "EMS2.3  ·  NXP MPC5674F" for a family with that name and
            // micro.
            lampBar.EcuText = found == null ? L.T("Press Get ID") : found.Name + "  ·  " + found.Micro;
        }

        void UseDetectedFamily(EcuFamily found)
        {
            family = found;
            // detected is set before ShowFamily runs at the end, because ShowFamily reads it to
            // decide what to show.
            detected = true;
            ecuMode.SelectedItem = found;
            // The detected family is stored as the last selection.
            EcuFamily.SaveLastSelected(found);
            ShowFamily();
        }

        void RefreshActions()
        {
            // Idle means no operation is running and no adapter attempt is in progress. Tiles
            // depend only on this, while identify, read and write also need an open transport.
            bool idle = !busy && !adapterConnecting;
            foreach (TileButton t in allTiles) t.Enabled = idle;
            // The fault button's visibility is re-checked against the license on every refresh.
            faultBtn.Visible = License.Has("ai");
            foreach (Button b in new[] { identify, read, write }) b.Enabled = idle && transport != null;
        }

        void ShowSummary(BenchIdSummary summary)
        {
            SetGridColumns(true);
            ecuInformation.Rows.Clear();
            // Keys go through L.T and values are shown unchanged; the last two cells stay empty
            // because their columns are hidden.
            foreach (KeyValuePair<string, string> row in summary.Rows()) ecuInformation.Rows.Add(L.T(row.Key), row.Value, "", "");
        }

        void ShowLegacyInformation(LegacyIdentification information)
        {
            // No catalog is passed, so the description column stays empty for these fields.
            ShowFields(LegacyEcu.InformationFields(information), null);
        }

        void ShowEcuInformation(EcuIdentification information)
        {
            // A null identification leaves the grid as it was.
            if (information == null) return;
            // The default catalog is loaded again on every call and used both for the per-field
            // descriptions and for the ECU type text.
            EcuCatalog catalog = EcuCatalog.LoadDefault();
            ShowFields(information.Fields, catalog);
            ecuType.Text = catalog.DescribeEcu(information.Fields);
        }

        void ShowFields(IList<EcuInformationField> fields, EcuCatalog catalog)
        {
            SetGridColumns(false);
            ecuInformation.Rows.Clear();
            foreach (EcuInformationField f in fields)
            {
                // Lookup gets the whole field list as well as the single field; with no catalog,
                // or no match, the description cell is empty.
                CatalogDescription d = catalog == null ? null : catalog.Lookup(f, fields);
                ecuInformation.Rows.Add(L.T(f.Name), f.Value, f.Revision, d == null ? "" : d.Text);
            }
        }

        // The first grid value that is a VIN (17 characters without I, O or Q), or null.
        string VinInTable()
        {
            foreach (DataGridViewRow row in ecuInformation.Rows)
            {
                // Convert.ToString turns a null cell into an empty string, so empty rows simply
                // fail the length test.
                string v = VinDecoder.Normalize(Convert.ToString(row.Cells[1].Value));
                if (v.Length == 17 && v.IndexOfAny(VinExcludedChars) < 0) return v;
            }
            return null;
        }

        void UpdateTruckInfoButton()
        {
            // A VIN found in the grid takes priority over lastVin; the button is enabled only when
            // one of the two exists.
            string vin = VinInTable() ?? lastVin;
            truckCard.SetVin(vin);
            // truckInfoBtn may be null, and then only the truck card is updated.
            if (truckInfoBtn != null) truckInfoBtn.Enabled = vin != null;
        }

        // ---------------------------------------------------------------- adapter

        // Watches for the adapter: a search now and every timer tick until one opens.
        void WatchVocom()
        {
            // FindAdapterQuietly does nothing while autoConnectEnabled is false, so this flag is
            // what lets the first search and the timer-driven searches run.
            autoConnectEnabled = true;
            // The lamp starts as offline until an attempt reports a result.
            ShowVocom(false);
            adapterTimer.Start();
            FindAdapterQuietly();
        }

        void ShowVocom(bool present)
        {
            vocomHere = present;
            lampBar.StateText = L.T(present ? "VOCOM READY" : "OFFLINE");
            lampBar.StateColor = present ? Theme.Ok : Theme.Dim;
            RefreshActions();
        }

        // Opens the adapter through the configured driver, off the UI thread.
        void FindAdapterQuietly()
        {
            // These guards allow only one background attempt at a time and none while the window
            // is closing, an operation is running or a transport is already open.
            if (!autoConnectEnabled || closePending || busy || adapterConnecting || transport != null) return;
            // The flag is set on the UI thread before the worker starts, so a timer tick arriving
            // meanwhile returns at the guard; only AdapterOpened clears it.
            adapterConnecting = true;
            RefreshActions();
            new Thread(() =>
            {
                string problem;
                // OpenAdapter turns every exception into a problem text and null, so the worker
                // always reaches the hand-off below.
                IEcuTransport found = OpenAdapter(out problem);
                // The window may get its handle only later (the loading screen holds the screen thread first).
                while (!IsHandleCreated && !IsDisposed) Thread.Sleep(50);
                // If posting fails, no other code holds the opened transport, so it is disposed
                // here.
                try { BeginInvoke((Action)(() => AdapterOpened(found, problem))); }
                catch { if (found != null) found.Dispose(); }
            }) { IsBackground = true }.Start();
        }

        IEcuTransport OpenAdapter(out string problem)
        {
            // Every transport the search builds logs through SessionLog.Write.
            try { return Rp1210Setup.ConnectAutomatically(cfg => new Rp1210Transport(cfg) { Log = SessionLog.Write }, out problem); }
            catch (Exception ex) { problem = ex.Message; return null; }
        }

        void AdapterOpened(IEcuTransport found, string problem)
        {
            // The attempt is over whatever its result, so the guards in FindAdapterQuietly and
            // RefreshActions open again.
            adapterConnecting = false;
            lastAdapterProblem = problem;
            // If closing was requested during the attempt, a found transport is released and Close
            // is called again, now that the attempt is no longer pending.
            if (closePending) { if (found != null) found.Dispose(); Close(); return; }
            // The timer stops only when a transport opened; after a failure it keeps ticking and
            // FindAdapterQuietly retries.
            if (found != null) { transport = found; adapterTimer.Stop(); }
            // The lamp also shows ready when adapterSeen is set, even if this attempt opened
            // nothing.
            ShowVocom(found != null || adapterSeen);
        }

        // A tile runs only with an adapter: one already seen, or one that opens now.
        bool AdapterReady()
        {
            // No connection is attempted when the adapter is already known to be present.
            if (vocomHere || adapterSeen) return true;
            string problem;
            // This attempt runs synchronously on the UI thread, and AdapterOpened updates
            // vocomHere and lastAdapterProblem from its result.
            AdapterOpened(OpenAdapter(out problem), problem);
            if (vocomHere) return true;
            // lastAdapterProblem, when present, holds the reason from the attempt just made and is
            // added below the missing-adapter text.
            Say(L.T(VocomMissing) + (lastAdapterProblem != null ? "\n\n" + L.T(lastAdapterProblem) : ""), MessageBoxIcon.Information);
            return false;
        }

        // ---------------------------------------------------------------- family and area

        void GetIdFirst()
        {
            Say(L.T("Press Get ID first - it recognises the connected ECU automatically. Nothing was sent."), MessageBoxIcon.Information);
        }

        // EMS2.3 writes and verifies: a detected EMS2.3.
        bool FamilyReady()
        {
            // Without a detection, family may be only a manual selection, so the check asks for
            // Get ID and sends nothing.
            if (!detected) { GetIdFirst(); return false; }
            if (family.Id == EcuFamilyId.Welvetro) return true;
            Say(family.Name + ": " + L.T("not available yet - nothing was sent."), MessageBoxIcon.Information);
            return false;
        }

        // EMS2.4: a write needs Get ID first; reads and verifies only the family.
        bool Family24Ready(bool write)
        {
            // Reads and verifies skip the detection check and use whichever family is selected.
            if (write && !detected) { GetIdFirst(); return false; }
            // A write needs WriteImplemented, while reads and verifies need ReadImplemented; any
            // other family or flag combination is refused with a message.
            if (family.Id == EcuFamilyId.Ems24 && (write ? family.WriteImplemented : family.ReadImplemented)) return true;
            Say(family.Name + ": " + L.T("not available yet - nothing was sent."), MessageBoxIcon.Information);
            return false;
        }

        // The work window's context menu, drawn with DarkMenuColors: the file actions no tile starts.
        ContextMenuStrip ActionMenu()
        {
            var menu = new ContextMenuStrip { Renderer = new ToolStripProfessionalRenderer(new DarkMenuColors()), ForeColor = Theme.Text };
            // The verify path is chosen from the family current at click time, not when the menu
            // was built.
            menu.Items.Add(L.T("Verify file vs ECU"), null, delegate { if (family.Id == EcuFamilyId.Ems24) PickAndRunEms24DigestVerify(); else PickAndRunDigestVerify(); });
            menu.Items.Add(L.T("Compare two files"), null, delegate { CompareTwoFiles(); });
            // Only the first picked file is used, since PickReads(false) allows a single
            // selection.
            menu.Items.Add(L.T("Compare with a KT200 file"), null, delegate { string[] f = PickReads(false); if (f != null) CompareWithKt200File(f[0]); });
            menu.Items.Add(L.T("Split a KT200 _All file"), null, delegate
            {
                string[] f = PickReads(false);
                if (f == null) return;
                // An empty result means the file was not recognised as a KT200 _All file; each
                // written part is also logged.
                string[] parts = SplitKt200StyleFiles(f[0]);
                foreach (string part in parts) Append("  " + part);
                MessageBox.Show(OpOwner, parts.Length > 0 ? L.T("Written:") + "\n" + string.Join("\n", parts) : L.T("This is not a KT200 _All file - nothing was written."),
                    L.T("Split a KT200 _All file"), MessageBoxButtons.OK, parts.Length > 0 ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
            });
            menu.Items.Add(L.T("Save a read as"), null, delegate
            {
                string[] f = PickReads(true);
                if (f == null) return;
                // autoBase is the first picked file's path without its extension, in the same
                // folder.
                string autoBase = Path.Combine(Path.GetDirectoryName(f[0]), Path.GetFileNameWithoutExtension(f[0]));
                // Every picked file is handed over, and each path SaveReadAs returns is logged.
                foreach (string saved in SaveReadAs(family, "Save a read as", Path.GetFileName(autoBase), autoBase, new List<string>(f))) Append("  " + saved);
            });
            return menu;
        }

        // Read files picked in the family's Reads folder; null when cancelled.
        string[] PickReads(bool several)
        {
            // The dialog opens in the family's Reads folder with the family name as title, and
            // Multiselect follows several.
            using (OpenFileDialog ofd = new OpenFileDialog { Title = family.Name, Filter = L.T("All files") + " (*.*)|*.*", InitialDirectory = family.ReadsFolder, Multiselect = several })
                return ofd.ShowDialog(this) == DialogResult.OK ? ofd.FileNames : null;
        }

        internal static AreaDialog MakeAreaDialog(EcuFamily fam, bool write) { return new AreaDialog(fam, write); }

        EcuArea? AskArea(bool write)
        {
            // A cancelled dialog gives null rather than an area.
            using (AreaDialog d = MakeAreaDialog(family, write))
                return d.ShowDialog(this) == DialogResult.OK ? d.Area : (EcuArea?)null;
        }

        void PickAndRunWriteArea(EcuArea area)
        {
            // Eeprom maps to WriteMode.Eeprom and Ecu to WriteMode.Full; any other area, Tuning
            // included, maps to WriteMode.Micro.
            PickAndRunWrite(area == EcuArea.Eeprom ? WriteMode.Eeprom : area == EcuArea.Ecu ? WriteMode.Full : WriteMode.Micro, area);
        }

        static Ems24Area ToEms24Area(EcuArea area)
        {
            // As with the write modes, any area other than Eeprom or Ecu becomes Ems24Area.Micro.
            return area == EcuArea.Eeprom ? Ems24Area.Eeprom : area == EcuArea.Ecu ? Ems24Area.All : Ems24Area.Micro;
        }

        // The read of EMS2.3 (through the loader, into FinishReadArea) or EMS2.2 (its own file set).
        void BenchReadArea(EcuArea area)
        {
            // While another operation or adapter attempt runs, the request is dropped without a
            // message.
            if (busy || adapterConnecting) return;
            // The family is captured once, so changing the selection during the run does not
            // affect the work body or the finishing step.
            EcuFamily fam = family;
            if (fam.Id != EcuFamilyId.Welvetro && fam.Id != EcuFamilyId.Ems22) { Say(fam.Name + ": " + L.T("not available yet - nothing was sent."), MessageBoxIcon.Information); return; }
            string title = TdFormat.Title(area);
            // The base name is the area title with spaces turned into underscores, plus an
            // invariant yyyyMMdd-HHmmss stamp, so each read gets its own file name.
            string autoBase = Path.Combine(fam.ReadsFolder, title.Replace(' ', '_') + "_" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture));
            TimeSpan took = TimeSpan.Zero;
            Ems22Options o = new Ems22Options { DeviceId = 16, Channel = 1 };
            Ems22ReadResult ems22 = null;
            // Turning the adapter search off before the run keeps timer ticks from opening the
            // adapter during the bench read.
            autoConnectEnabled = false;
            RunOperation(fam.Name + " · Read · " + SaveReadDialog.AreaKey(area), () =>
            {
                // A real transport is disposed and cleared inside the work body, so the bench read
                // owns the adapter; a SimTransport is kept.
                if (transport != null && !(transport is SimTransport)) { try { transport.Dispose(); } catch { } transport = null; }
                Append("");
                Append("=== " + fam.Name + " READ " + title + " - wire VOCOM CAN to ECU pins 52 (CAN-H) and 56 (CAN-L). ===");
                BenchRead bench = new BenchRead { Log = Append };
                // The live window's stop button reaches the read through activeBenchRead and sets
                // CancelRequested on it.
                activeBenchRead = bench;
                SectorLines lines = ReadSectorLines();
                // Pct is kept for the step lines, and the bar value is clamped and set on the UI
                // thread: 105 shows as 100, -3 as 0.
                bench.Progress = pct => { lines.Pct = pct; try { if (!IsDisposed) BeginInvoke((Action)(() => progress.Value = Math.Max(0, Math.Min(100, pct)))); } catch { } };
                bench.SectorStep = lines.Step;
                DateTime t0 = DateTime.Now;
                if (fam.Id == EcuFamilyId.Ems22)
                {
                    IEms22Power manual = new ManualEms22Power(Append);
                    PowerRelay relay = PowerRelay.Find();
                    // With a relay found, power is switched through it, with the manual prompts as
                    // fallback and the bench's cancel flag passed in; without one, only the manual
                    // prompts are used.
                    ems22 = bench.RunEms22Read(o, relay != null ? new RelayEms22Power(relay, manual, Append, () => bench.CancelRequested) : manual);
                }
                else
                {
                    bench.DeviceId = 16; bench.Channel = 1; bench.AutoDetect = false;
                    bench.BootWaitSeconds = 1; bench.Guided = true; bench.GuidedCycles = 8;
                    bench.GuidedOffSeconds = 4; bench.GuidedOnWindow = 10;
                    // EEPROM is the 160 KB data area at 0x018000; every other area reads the 4 MB and its shadow tail.
                    bench.Run(Loader831.Bytes, autoBase + ".raw", area == EcuArea.Eeprom ? new uint[,] { { 0x18000, 0x40000 } }
                        : new uint[,] { { 0, FlashMap.Ems23Size }, { FlashMap.Ems23Size, FlashMap.Ems23IntFl } });
                }
                // took is set only when the read returns normally; after an exception done is not
                // called, so its value is never used.
                took = DateTime.Now - t0;
            }, () =>
            {
                // ems22 stays null on the EMS2.3 path, which then finishes from the .raw file that
                // bench.Run wrote under autoBase.
                if (ems22 == null) { FinishReadArea(fam, area, autoBase, autoBase + ".raw", took); return; }
                // EMS2.2 files go to o.OutPath, not to autoBase, and every saved path is logged.
                List<string> files = Ems22Format.WriteSet(ems22.Dtf, ems22.Shadow, o.OutPath);
                // The info file records the identification, lastVin and the current time.
                Ems22Format.WriteInfo(Ems22Format.InfoPath(o.OutPath), ems22.Id, null, lastVin, null, null, null, DateTime.Now, null);
                foreach (string f in files) Append("  saved: " + f);
                Append(title + ": Read operation completed successfully");
                if (opWin != null) opWin.SetSaved(Path.GetDirectoryName(o.OutPath));
            });
        }

        internal void NoteDamagedArea(string message)
        {
            // A null message counts as empty; "READ STOPPED at 0x1A000" matches and yields the
            // address 0x1A000.
            Match m = Regex.Match(message ?? "", "READ STOPPED at 0x([0-9A-Fa-f]+)");
            if (!m.Success) return;
            damagedAddress = int.Parse(m.Groups[1].Value, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            int window = WindowOf(damagedAddress);
            // A window index is recorded at most once, and addresses outside every window are not
            // recorded.
            if (window >= 0 && !damagedAreas.Contains(window)) damagedAreas.Add(window);
            // Only a matching message is logged here; OperationEnded has already logged it with an
            // "ERROR:" prefix.
            Append(message);
        }

        // The index of the EMS2.3 write window holding address, or -1.
        static int WindowOf(int address)
        {
            // Each region row is a start and a length, the end excluded: a start of 0x20000 and
            // length 0x10000 hold 0x20000 to 0x2FFFF but not 0x30000.
            int[][] regions = Ems23WriteProtocol.Regions;
            for (int i = 0; i < regions.Length; i++)
                if (address >= regions[i][0] && address < regions[i][0] + regions[i][1]) return i;
            return -1;
        }

        // ---------------------------------------------------------------- runners

        // Shows the live operation window, runs work on its own thread, then finishes the window
        // and calls done on success, both on the UI thread.
        void RunOperation(string title, Action work, Action done)
        {
            // busy is set before the window appears, so RefreshActions disables every tile and
            // action button for the whole run.
            busy = true;
            RefreshActions();
            // Stop only flags the current BenchRead; work that never sets activeBenchRead, such as
            // ReadBinary, does not react to it.
            LiveOperationWindow win = new LiveOperationWindow(title, DisplayName(title), () => { BenchRead b = activeBenchRead; if (b != null) b.CancelRequested = true; });
            // opWin stays set after the run, and Append keeps sending lines to the window until it
            // is disposed.
            opWin = win;
            win.Show(this);
            new Thread(() =>
            {
                Exception error = null;
                // Any exception from the work body is caught and carried to the UI thread as the
                // result.
                try { work(); } catch (Exception ex) { error = ex; }
                // If posting to the UI thread fails, the failure is swallowed and the worker
                // thread ends.
                try { BeginInvoke((Action)(() => OperationEnded(win, error, done))); } catch { }
            }) { IsBackground = true }.Start();
        }

        void OperationEnded(LiveOperationWindow win, Exception error, Action done)
        {
            // The flags are reset first, so the RefreshActions call at the end enables the actions
            // again.
            busy = false;
            activeBenchRead = null;
            // A cancel is recognised by its exception type and shown as stopped, not as an error.
            bool stopped = error is OperationCanceledException;
            if (stopped) Append("-- stopped --");
            else if (error != null) { Append("ERROR: " + error.Message); if (family.Id == EcuFamilyId.Welvetro) NoteDamagedArea(error.Message); }
            else if (done != null)
            {
                // done runs only after a clean work body, and an exception from it turns the
                // result into a failure.
                try { done(); }
                catch (Exception ex) { error = ex; Append("ERROR: " + ex.Message); }
            }
            // The window is told whether the run succeeded or was stopped.
            if (!win.IsDisposed) win.Finish(error == null, stopped, null);
            RefreshActions();
        }

        void RunInDialog(string title, Action<OperationDialog> op, string stopTip = null, string runningCloseText = null)
        {
            // The modal dialog blocks here until it closes; the finally block resets busy even if
            // the dialog throws.
            busy = true;
            RefreshActions();
            try
            {
                using (OperationDialog dlg = new OperationDialog(title, op))
                {
                    // The stop rule is set only when at least one of its two texts is given.
                    if (stopTip != null || runningCloseText != null) dlg.SetStopRule(stopTip, runningCloseText);
                    dlg.ShowDialog(this);
                }
            }
            finally { busy = false; RefreshActions(); }
        }

        // ---------------------------------------------------------------- manual panel

        Kwp2000Client Ecu()
        {
            // Without a transport this throws the missing-adapter text, which RunOperation then
            // logs as an error.
            if (transport == null) throw new InvalidOperationException(L.T(VocomMissing));
            // Each call wraps the shared transport in a new client.
            return new Kwp2000Client(transport);
        }

        // Reads the entered range into a .bin file (simulator / manual panel).
        void ReadBinary()
        {
            if (transport == null) return;
            uint start, count;
            // Both fields must parse through Hex; any failure logs one message and nothing is
            // read.
            try { start = Hex(address.Text); count = Hex(length.Text); } catch { Append("Enter a valid hex address."); return; }
            string path;
            // The suggested name holds the start address as eight hex digits, so 0x18000 gives
            // read_0x00018000.bin.
            using (SaveFileDialog sfd = new SaveFileDialog { Filter = "Binary ECU file (*.bin)|*.bin", FileName = "read_0x" + start.ToString("X8") + ".bin" })
            {
                if (sfd.ShowDialog(this) != DialogResult.OK) return;
                path = sfd.FileName;
            }
            RunOperation("Reading ECU memory", () =>
            {
                Kwp2000Client ecu = Ecu();
                List<byte> data = new List<byte>();
                // Reads in blocks of at most 0x80 bytes: a start of 0x1000 and count of 0x130 read
                // 0x80 at 0x1000, 0x80 at 0x1080 and 0x30 at 0x1100. A count of 0 writes an empty
                // file.
                for (uint a = start; a < start + count; a += 0x80) data.AddRange(ecu.ReadMemoryByAddress(a, (int)Math.Min(0x80, start + count - a)));
                // The file is written only after every block has been read, so a failed read
                // writes nothing.
                File.WriteAllBytes(path, data.ToArray());
                Append("Saved -> " + path);
            }, null);
        }

        // ---------------------------------------------------------------- statics

        // "EMS2.4 · Read · MICRO" in the shown language, part by part.
        internal static string DisplayName(string englishTitle)
        {
            // A null title becomes one empty part; only " · " with both spaces splits, so a bare
            // "·" stays inside its part.
            string[] parts = (englishTitle ?? "").Split(new[] { " · " }, StringSplitOptions.None);
            for (int i = 0; i < parts.Length; i++) parts[i] = L.T(parts[i]);
            return string.Join(" · ", parts);
        }

        static uint Hex(string text) { return Rp1210Setup.Hex(text); }

        // The image of a file for a write: its 4 MB flash part, or null after telling why.
        static byte[] LoadImageAt(IWin32Window owner, EcuFamily fam, string path)
        {
            byte[] b;
            try { b = File.ReadAllBytes(path); }
            catch (Exception e) { MessageBox.Show(owner, L.T("Can't read the file:") + "\n" + e.Message, fam.Name, MessageBoxButtons.OK, MessageBoxIcon.Error); return null; }
            // The image is taken only when the family accepts the file length; a null from
            // FirstFourMb gives the same wrong-size message.
            byte[] four = fam.AcceptsImageSize(b.Length) ? FirstFourMb(b) : null;
            if (four == null)
                MessageBox.Show(owner, L.T("This file has the wrong size for") + " " + fam.Name + " (" + b.Length + " " + L.T("bytes") + ").", fam.Name, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return four;
        }

        static string WriteFilter(EcuArea area)
        {
            // An EEPROM area adds *_EEprom and *.e2p to the patterns, which appear both in the
            // caption and as the filter itself.
            string p = "*.mpc;*.dtf;*.bin;*_All;*_IntFl" + (area == EcuArea.Eeprom ? ";*_EEprom;*.e2p" : "");
            return L.T("ECU files") + " (" + p + ")|" + p + "|" + L.T("All files") + " (*.*)|*.*";
        }

        static string Ems24WriteFilter(EcuArea area)
        {
            // EMS2.4 has separate lists: EEPROM accepts *.e2p, *_EEprom, *.dtf and *_All, and the
            // other areas accept *.dtf, *.mpc, *_All and *_IntFl.
            string p = area == EcuArea.Eeprom ? "*.e2p;*_EEprom;*.dtf;*_All" : "*.dtf;*.mpc;*_All;*_IntFl";
            return L.T("EMS2.4 files") + " (" + p + ")|" + p + "|" + L.T("All files") + " (*.*)|*.*";
        }

        static string[] Extensions24(EcuArea area) { return Ems24Format.Extensions(ToEms24Area(area)); }

        static string Ems24FileProblemText(Ems24FileProblem problem, long length) { return Ems24Scope.ProblemText(problem, length); }

        static string Ems24WriteHeading(Ems24Area area)
        {
            // Any area other than Eeprom or Micro gives FULL WRITE.
            return area == Ems24Area.Eeprom ? "EEPROM WRITE" : area == Ems24Area.Micro ? "MICRO WRITE" : "FULL WRITE";
        }

        // The confirmation of an EMS2.4 write, in the words of the EMS2.3 one.
        static string Ems24ConfirmText(EcuFamily fam, Ems24Area a24, EcuArea area, string path, Ems24Input input, bool tdFile, byte[] backup, string bootLine)
        {
            StringBuilder t = new StringBuilder();
            // The area name is added after the heading only for the Ecu and Tuning areas.
            t.Append(L.T(Ems24WriteHeading(a24)) + (area == EcuArea.Ecu || area == EcuArea.Tuning ? "  ·  " + L.T(SaveReadDialog.AreaKey(area)) : "") + "\n");
            t.Append(L.T("ECU") + ":   " + fam.Name + "  (" + fam.Micro + ")\n\n");
            t.Append(L.T("File") + ":   " + Path.GetFileName(path) + "\n");
            // The kind, placeholder and boot lines appear only when their inputs are given.
            if (input.Kind != null) t.Append("     " + input.Kind + "\n");
            if (tdFile) t.Append("     " + L.T("The program part is a placeholder: the ECU keeps its own boot block.") + "\n");
            if (bootLine != null) t.Append("     " + bootLine + "\n");
            // Step 1 depends on whether a backup buffer was supplied.
            t.Append("\n" + L.T("Steps") + ":\n  1. " + (backup != null ? L.T("Backup from your read") : L.T("Automatic backup of this ECU before anything is erased"))
                + "\n  2. " + L.T("Compare ECU and file") + "\n  3. " + L.T("Write every area that differs, boot area last")
                + "\n  4. " + L.T("Read back everything written and compare it byte by byte"));
            t.Append("\n\n" + L.T("Keep power and VOCOM connected until it is finished.") + "\n\n" + L.T("Start writing?"));
            return t.ToString();
        }

        // name, or name-2, name-3 ... when folder already holds that name.
        static string FreeName(string folder, string name)
        {
            string free = name;
            // Files and directories both count as taken: with "Read" and "Read-2" already in
            // folder, the result is "Read-3".
            for (int n = 2; Directory.Exists(Path.Combine(folder, free)) || File.Exists(Path.Combine(folder, free)); n++) free = name + "-" + n;
            return free;
        }

        // ---------------------------------------------------------------- picture runs

        internal void PreviewBenchSummary()
        {
            // Sample values fill the grid with the same call path as a real bench summary.
            BenchIdSummary s = new BenchIdSummary("EMS2.3", "NXP MPC5674F", "4 MB");
            s.Add("Hardware number", "20814604");
            s.Add("Software part no. (0x040000)", "23756684P01");
            s.Add("Chassis number", "VP420227");
            s.Add("VIN", "YV2RT40C1KA850111");
            s.Add("Unit serial", "81481A1510202020421673");
            // lastVin and the detected family are set as after a real Get ID, so the lamp bar and
            // the VIN lookup act on the sample.
            lastVin = "YV2RT40C1KA850111";
            UseDetectedFamily(EcuFamily.ById(EcuFamilyId.Welvetro));
            ShowSummary(s);
        }

        internal void LoadPreviewInformation(string vin)
        {
            EcuIdentification id = new EcuIdentification();
            // A fixed sample record is parsed by EcuPartParser under identifier 0xF101, and the
            // given VIN is added as a separate field.
            id.Fields.AddRange(EcuPartParser.Parse(0xF101, Encoding.ASCII.GetBytes("\u0002\u000120814604P02\u000523756684P01")));
            id.Fields.Add(new EcuInformationField("VIN", vin));
            // The fields are shown through the normal catalog path, so descriptions and the ECU
            // type text are filled in as for a real identification.
            ShowEcuInformation(id);
        }
    }
}
