/*
 * Builds an EcuDashboard and starts its jobs by clicking tiles and context menu entries, with
 * BenchTests.Place choosing what the adapter serves. A 100 ms WinForms timer ticks inside each
 * modal loop a job opens. It picks the newest visible modal form on this thread not yet answered
 * and queues Answer for it. Answer uses the test's current state: area for the area choice, saveAs
 * for the save window, press for notices, the files queue for file dialogs. Answer also stores
 * notice texts and finished operation logs in said. Private fields such as busy, family and
 * activeBenchRead are read by reflection to wait and check. Dispose cancels a running job, waits
 * for busy to clear, then closes the window and deletes every recorded path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Welvetro;
using Xunit;

namespace Tests
{
    // The work window's jobs as the program builds it, each started at its tile or menu entry on the
    // adapter stand-in; a timer answers the modal windows the job opens (ours only: DialogTests run beside).
    [Collection("Bench")]
    public class DashboardTests : IDisposable
    {
        /// <summary>
        /// Covers private members, both instance and static, for the reflection below.
        /// </summary>
        const BindingFlags Any = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
        /// <summary>
        /// Replaced in TheLaunchersWindow… by one built with true, whose adapter search starts in
        /// its constructor.
        /// </summary>
        EcuDashboard win = new EcuDashboard(false);
        readonly Timer timer = new Timer { Interval = 100 };
        readonly HashSet<Form> handled = new HashSet<Form>();
        readonly List<string> said = new List<string>();          // notices and the logs of finished dialogs
        readonly Queue<string> files = new Queue<string>();       // answers of the file dialogs
        /// <summary>
        /// Folders and files Dispose deletes, together with tmp.
        /// </summary>
        readonly List<string> made = new List<string>();
        /// <summary>
        /// Read by Answer: the area tile to click, the button a notice is answered with (OK where
        /// it is missing), and the name for the save window.
        /// </summary>
        EcuArea area = EcuArea.Micro;
        string press = "Yes", saveAs, tmp;

        public DashboardTests()
        {
            timer.Tick += delegate
            {
                // LastOrDefault takes the most recently opened form; forms of other threads and
                // forms already answered are skipped.
                Form f = Application.OpenForms.Cast<Form>().LastOrDefault(k => k.Visible && k.Modal && !k.InvokeRequired && !handled.Contains(k));
                // An operation window is left open until its private finished flag is set, so its
                // log is complete when copied.
                if (f == null || f is OperationDialog && !(bool)typeof(OperationDialog).GetField("finished", Any).GetValue(f)) return;
                handled.Add(f);
                // BeginInvoke runs Answer after the tick returns, on the form's own message loop.
                f.BeginInvoke((Action)(() => Answer(f)));
            };
            timer.Start();
            win.Show();
            Application.DoEvents();
        }

        public void Dispose()
        {
            timer.Dispose();
            // A job still running is told to stop before the window closes.
            BenchRead run = Get<BenchRead>("activeBenchRead");
            if (run != null) run.CancelRequested = true;
            // Pumps messages for at most 20000 ms of TickCount while the private busy flag stays
            // set.
            for (int end = Environment.TickCount + 20000; Get<bool>("busy") && Environment.TickCount < end; System.Threading.Thread.Sleep(20)) Application.DoEvents();
            win.Close();
            win.Dispose();
            // Folders are deleted with their contents; any other path is deleted as a file.
            foreach (string p in made.Concat(new[] { tmp }).Where(p => p != null))
                if (Directory.Exists(p)) Directory.Delete(p, true); else File.Delete(p);
        }

        void Answer(Form f)
        {
            // The area tile is found by the translated text of that area's key.
            if (f is AreaDialog) Ui.All(f).OfType<TileButton>().First(t => t.Text == L.T(SaveReadDialog.AreaKey(area))).PerformClick();
            else if (f is SaveReadDialog) { Ui.Find<SaveReadDialog.FrameInput>(f).Value = saveAs; Ui.Find<Button>(f, "Save").PerformClick(); }
            else if (f is OperationDialog) { said.Add(Ui.Find<TextBox>(f).Text); f.Close(); }
            else if (f is NoticeBox)
            {
                said.Add(string.Join(" ", Ui.All(f).OfType<Label>().Select(l => l.Text)));
                Ui.All(f).OfType<Button>().First(b => b.Text == press || b.Text == "OK").PerformClick();
            }
            else   // Mono's file dialog: its file name box and its Open / Save button
            {
                // The file name box is an exact ComboBox (not a subclass) in DropDown style;
                // Dequeue throws InvalidOperationException if the test queued no answer.
                Ui.All(f).OfType<ComboBox>().First(c => c.GetType() == typeof(ComboBox) && c.DropDownStyle == ComboBoxStyle.DropDown).Text = files.Dequeue();
                Ui.All(f).OfType<Button>().First(b => b.Text == "Open" || b.Text == "Save").PerformClick();
            }
        }

        /// <summary>
        /// Reads a private field of the current window.
        /// </summary>
        T Get<T>(string field) { return (T)typeof(EcuDashboard).GetField(field, Any).GetValue(win); }

        void Click(string tile) { Ui.All(win).OfType<TileButton>().First(t => t.Text == tile).PerformClick(); }

        /// <summary>
        /// Opens nothing on screen: takes the first control that has a context menu and clicks the
        /// entry with that text.
        /// </summary>
        void Menu(string entry) { Ui.All(win).First(c => c.ContextMenuStrip != null).ContextMenuStrip.Items.Cast<ToolStripItem>().First(i => i.Text == entry).PerformClick(); }

        // The stand-in ECU; detected = what Get ID leaves behind (UseDetectedFamily), else the combo's choice.
        byte[] Ecu(EcuFamilyId id, byte[] flash, bool detected)
        {
            tmp = BenchTests.Place(EcuFamily.ById(id).Name, flash);
            Use(id, detected);
            return flash;
        }

        void Use(EcuFamilyId id, bool detected)
        {
            // Calls the private UseDetectedFamily as Get ID would after a detection; the other
            // branch only sets the combo.
            if (detected) typeof(EcuDashboard).GetMethod("UseDetectedFamily", Any).Invoke(win, new object[] { EcuFamily.ById(id) });
            else Get<ComboBox>("ecuMode").SelectedItem = EcuFamily.ById(id);
        }

        string File4(string name, byte[] flash, params int[] flip)
        {
            // The first 0x400000 bytes of the flash, with each listed byte XORed with 0xFF, saved
            // under name in tmp.
            byte[] b = flash.Take(0x400000).ToArray();
            foreach (int a in flip) b[a] ^= 0xFF;
            string p = Path.Combine(tmp, name);
            File.WriteAllBytes(p, b);
            return p;
        }

        byte[] EcuFlash() { return File.ReadAllBytes(Path.Combine(tmp, "flash.bin")); }

        [Fact]
        public void GetIdFillsTheInformationGridAndTheTruckCard()
        {
            // (EMS2.2 is found only after eight unanswered EMS2.3 / EMS2.4 power cycles, two minutes: left out)
            var ecus = new[] { Tuple.Create(EcuFamilyId.Welvetro, BenchTests.Ems23Flash()), Tuple.Create(EcuFamilyId.Ems24, BenchTests.Ems24Flash()) };
            // The combo names EMS2.2, so each family asserted must come from the detection itself.
            Get<ComboBox>("ecuMode").SelectedItem = EcuFamily.Ems22;
            foreach (var ecu in ecus)
            {
                // Each ECU gets its own folder; the adapter now serves this one.
                made.Add(BenchTests.Place(EcuFamily.ById(ecu.Item1).Name, ecu.Item2));
                Click("Get ID");
                // Get ID runs in the background; the test waits up to 60 s for busy to clear.
                Ui.Until(() => !Get<bool>("busy"), 60000);
                Assert.Equal(ecu.Item1, Get<EcuFamily>("family").Id);
                Assert.Contains(Get<DataGridView>("ecuInformation").Rows.Cast<DataGridViewRow>(), r => (string)r.Cells[0].Value == "VIN" && (string)r.Cells[1].Value == BenchTests.Vin);
                // The truck card keeps the VIN in its private vinText.
                Assert.Equal(BenchTests.Vin, typeof(TruckInfoCard).GetField("vinText", Any).GetValue(Get<TruckInfoCard>("truckCard")));
            }
        }

        [Fact]
        public void TheLaunchersWindowFindsTheAdapterAfterTheLoadingScreenRunsGetIdAndCloses()
        {
            made.Add(BenchTests.Place("EMS2.3", BenchTests.Ems23Flash()));
            win.Close();
            // The shared window is closed first, so only this one is tested.
            win = new EcuDashboard(true);                  // its adapter search starts here
            System.Threading.Thread.Sleep(2000);           // the loading screen holds the screen thread (RunDashboard)
            win.Show();
            // Get ID is clicked only once the lamp bar reports the adapter found.
            Ui.Until(() => Get<LampBar>("lampBar").StateText == "VOCOM READY");
            Click("Get ID");
            Ui.Until(() => !Get<bool>("busy"), 60000);
            Assert.Equal(EcuFamilyId.Welvetro, Get<EcuFamily>("family").Id);
            win.Close();
            // A closed, non-modal form is disposed by WinForms, so Close alone ends it.
            Assert.True(win.IsDisposed);
        }

        [Fact]
        public void AStoppedReadAndEachNotedAddressReachTheWritesRepairQuestion()
        {
            byte[] flash = BenchTests.Ems23Flash();
            tmp = BenchTests.Place("EMS2.3", flash, "StopReadsAt=180000\n");   // window 9, 512 KB
            // The family is taken as detected, so Read does not stop at the Get ID refusal.
            Use(EcuFamilyId.Welvetro, true);
            area = EcuArea.Micro;
            Click("Read");
            Ui.Until(() => !Get<bool>("busy"), 60000);
            // The partial file lands in the family's reads folder and is recorded for deletion.
            made.AddRange(Directory.GetFiles(EcuFamily.ById(EcuFamilyId.Welvetro).ReadsFolder, "*_PARTIAL_upto_180000"));
            foreach (string at in new[] { "020000", "001A00" })     // as --damaged 20000,1A00 notes them, window 0 (L0) too
                win.NoteDamagedArea("READ STOPPED at 0x" + at);
            // Cancel answers the repair question, so nothing is sent to the ECU.
            press = "Cancel";
            area = EcuArea.Ecu;
            files.Enqueue(File4("good.bin", flash));
            Click("Write");
            Assert.Contains("that part (592 KB)", said.Last());
        }

        [Fact]
        public void SplittingAKt200AllFileTellsWhatWasWritten()
        {
            tmp = Path.Combine(Path.GetTempPath(), "kt-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(tmp);
            // Reads the private static size of a KT200 micro part; micro plus 0x8000 bytes is
            // accepted, micro plus 100 is refused.
            int micro = (int)typeof(EcuDashboard).GetField("SizeMicroKt", Any).GetValue(null);
            File.WriteAllBytes(Path.Combine(tmp, "ecu_All"), new byte[micro + 0x8000]);
            File.WriteAllBytes(Path.Combine(tmp, "odd_All"), new byte[micro + 100]);
            files.Enqueue(Path.Combine(tmp, "ecu_All"));
            Menu("Split a KT200 _All file");
            // Line breaks are replaced so the two written paths can be matched as one line.
            Assert.Contains(Path.Combine(tmp, "ecu_IntFl") + " " + Path.Combine(tmp, "ecu_EEprom"), said.Last().Replace("\n", " "));
            files.Enqueue(Path.Combine(tmp, "odd_All"));
            Menu("Split a KT200 _All file");
            Assert.Contains("This is not a KT200 _All file - nothing was written.", said.Last());
            Assert.False(File.Exists(Path.Combine(tmp, "odd_IntFl")));
        }

        [Fact]
        public void ReadSavesTheFileSetThroughTheSaveDialog()
        {
            byte[] flash = Ecu(EcuFamilyId.Welvetro, BenchTests.Ems23Flash(), false);
            // A unique name keeps runs apart in the shared reads folder.
            saveAs = "dash-" + Guid.NewGuid().ToString("N");
            string folder = Path.Combine(EcuFamily.ById(EcuFamilyId.Welvetro).ReadsFolder, saveAs);
            made.Add(folder);
            area = EcuArea.Micro;
            Click("Read");
            // The _info.txt file is taken as the sign that the file set is complete before the
            // .dtf is read.
            Ui.Until(() => File.Exists(Path.Combine(folder, saveAs + "_info.txt")), 60000);
            Assert.True(flash.Take(0x400000).SequenceEqual(File.ReadAllBytes(Path.Combine(folder, saveAs + ".dtf"))));
        }

        [Fact]
        public void WriteWritesOnlyWhatDiffersKeepsTheBackupAndThenHasNothingToWrite()
        {
            byte[] flash = Ecu(EcuFamilyId.Welvetro, BenchTests.Ems23Flash(), true);
            string file = File4("changed.bin", flash, 0x180010);
            area = EcuArea.Ecu;
            files.Enqueue(file);
            Click("Write");
            // The last entry of said is the log of the finished write window.
            string log = said.Last();
            Assert.True(File.ReadAllBytes(file).SequenceEqual(EcuFlash().Take(0x400000)));
            // Collects every six-digit hex address logged after "Erasing 0x".
            var erased = Regex.Matches(log, "Erasing 0x([0-9A-F]{6})").Cast<Match>().Select(m => Convert.ToInt32(m.Groups[1].Value, 16)).ToList();
            Assert.True(erased.Count > 0 && erased.All(a => a >= 0x180000 && a < 0x200000));
            // The backup path is the rest of the log line after "Backup (rollback): ".
            string backup = Regex.Match(log, "Backup \\(rollback\\): (.+)").Groups[1].Value.Trim();
            made.Add(backup);
            Assert.True(flash.Take(0x400000).SequenceEqual(File.ReadAllBytes(backup)));

            files.Enqueue(file);
            Click("Write");
            Assert.Contains("Write operation completed successfully (nothing to change)", said.Last());
        }

        [Fact]
        public void VerifyAndCompareFromTheMenuReportWhatDiffers()
        {
            byte[] flash = Ecu(EcuFamilyId.Welvetro, BenchTests.Ems23Flash(), true);
            files.Enqueue(File4("two.bin", flash, 0x100900, 0x3FFFFF));
            Menu("Verify file vs ECU");
            // DescribeDiffs builds the expected text for the two 2 KiB sectors the flipped bytes
            // fall in.
            Assert.Contains("=== DIFFERENT: " + Ems23SafeWriter.DescribeDiffs(new List<int> { 0x100800, 0x3FF800 }) + " ===", said.Last());

            files.Enqueue(File4("same.bin", flash));
            files.Enqueue(Path.Combine(tmp, "two.bin"));
            Menu("Compare two files");
            // The files differ by one byte at each of 0x100900 and 0x3FFFFF, which lie in
            // different 2 KiB sectors.
            Assert.Contains("RESULT: 2 byte(s) differ in 2 sector(s) of 2KB:", said.Last());
            Assert.Contains("sector 0x3FF800: 1 byte(s) differ, first at 0x3FFFFF", said.Last());
        }

        [Fact]
        public void SavedReadsOpensTheFamilysReadsFolderInTheFileManager()
        {
            // Putting stubs/explorer first in PATH makes the program find the explorer there. The
            // test expects it to write the opened path to the file named by EXPLORER_LOG.
            string path = Environment.GetEnvironmentVariable("PATH"), stub = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs", "explorer"));
            tmp = Path.Combine(Path.GetTempPath(), "dash-" + Guid.NewGuid().ToString("N") + ".log");
            try
            {
                Environment.SetEnvironmentVariable("PATH", stub + Path.PathSeparator + path);
                Environment.SetEnvironmentVariable("EXPLORER_LOG", tmp);
                Get<ComboBox>("ecuMode").SelectedItem = EcuFamily.Ems22;
                Click("Saved reads");
                // The trailing newline marks the log as completely written.
                Ui.Until(() => File.Exists(tmp) && File.ReadAllText(tmp).EndsWith("\n"));
                Assert.Equal(EcuFamily.Ems22.ReadsFolder, File.ReadAllText(tmp).Trim());
            }
            finally { Environment.SetEnvironmentVariable("PATH", path); Environment.SetEnvironmentVariable("EXPLORER_LOG", null); }
        }

        [Fact]
        public void WriteIsRefusedWithoutGetIdOrForAWrongSizeAndEachAreaHasItsWriteMode()
        {
            byte[] flash = Ecu(EcuFamilyId.Welvetro, BenchTests.Ems23Flash(), false);
            // The family was only chosen in the combo, not detected, so the write is refused.
            Click("Write");
            Assert.Contains("Press Get ID first - it recognises the connected ECU automatically. Nothing was sent.", said.Last());

            Use(EcuFamilyId.Welvetro, true);
            // 1000 bytes is not a size EMS2.3 accepts.
            File.WriteAllBytes(Path.Combine(tmp, "short.bin"), new byte[1000]);
            files.Enqueue(Path.Combine(tmp, "short.bin"));
            Click("Write");
            Assert.Contains("This file has the wrong size for EMS2.3 (1000 bytes).", said.Last());

            press = "No";                                              // the confirmation names the write; No sends nothing
            var areas = new[] { EcuArea.Eeprom, EcuArea.Micro, EcuArea.Tuning, EcuArea.Ecu };
            string file = File4("ok.bin", flash);
            foreach (EcuArea a in areas) { area = a; files.Enqueue(file); Click("Write"); }
            // Skip(2) passes the two refusals above; each confirmation is cut after its first "
            // WRITE", and Tuning is named MICRO WRITE like Micro.
            Assert.Equal(new[] { "EEPROM WRITE", "MICRO WRITE", "MICRO WRITE", "FULL WRITE" }, said.Skip(2).Select(t => t.Substring(0, t.IndexOf(" WRITE") + 6)));
            // Every confirmation was answered No, so the ECU's flash is unchanged.
            Assert.True(flash.SequenceEqual(EcuFlash()));
            MethodInfo to24 = typeof(EcuDashboard).GetMethod("ToEms24Area", Any);
            // The private static ToEms24Area maps each area to its EMS2.4 counterpart, Tuning to
            // Micro and Ecu to All.
            Assert.Equal(new[] { Ems24Area.Eeprom, Ems24Area.Micro, Ems24Area.Micro, Ems24Area.All }, areas.Select(a => (Ems24Area)to24.Invoke(null, new object[] { a })).ToArray());
        }
    }
}
