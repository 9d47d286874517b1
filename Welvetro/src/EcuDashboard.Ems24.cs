/*
 * Runs the EMS2.4 bench operations of the dashboard form: writing a chosen file to the ECU,
 * comparing a file with the ECU, reading an area and filing the read per vehicle, and comparing
 * two files. Write and verify check everything they can before any connection is made: the file
 * name, that the file can be read, that Ems24Scope.Normalize accepts it, and the hash of the
 * built-in loader. Only after those checks, and a confirmation for a write, does a BenchRead run
 * inside a dialog or operation window. Every entry point returns at once while busy or
 * adapterConnecting is set. They share the form fields transport, activeBenchRead,
 * autoConnectEnabled and lastSaveFolder24.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Welvetro {
public sealed partial class EcuDashboard : Form {
    /// <summary>
    /// Entry point for a write. It returns quietly on every cancel or refusal, so nothing reaches
    /// the ECU until the operator has answered Yes to the confirmation.
    /// </summary>
    private void PickAndRunEms24Write() {
        if (busy || adapterConnecting) return;
        if (!Family24Ready(true)) return;
        EcuFamily fam = this.family;
        // AskArea returns null when the operator cancels the area choice.
        EcuArea? area = AskArea(true);
        if (area == null) return;
        Ems24Area a24 = ToEms24Area(area.Value);
        MessageBoxOptions rtlOpt = L.RightToLeft ? MessageBoxOptions.RtlReading | MessageBoxOptions.RightAlign : 0;
        // The open dialog starts in the last folder used for saving, if one is set and still
        // exists, and otherwise in the family's reads folder.
        string initial = !string.IsNullOrEmpty(lastSaveFolder24) && Directory.Exists(lastSaveFolder24) ? lastSaveFolder24 : fam.ReadsFolder;
        string path;
        using (OpenFileDialog ofd = new OpenFileDialog {
            Title = L.T("Open the file to write") + "  ·  " + fam.Name + " · " + L.T(SaveReadDialog.AreaKey(area.Value)),
            Filter = Ems24WriteFilter(area.Value), FilterIndex = 1, InitialDirectory = initial
        }) {
            if (ofd.ShowDialog(this) != DialogResult.OK) return;
            path = ofd.FileName;
        }
        // This check uses only the path, so a file marked as an incomplete read is refused before
        // its bytes are even loaded.
        if (Ems24Format.IsNotForWriting(path)) {
            Append("EMS2.4: this file is an incomplete / unverified read - analysis only, never for writing. Nothing was sent.");
            MessageBox.Show(this, L.T("EMS2.4: this file is an incomplete / unverified read - analysis only, never for writing. Nothing was sent."), fam.Name, MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1, rtlOpt);
            return;
        }
        byte[] raw;
        try { raw = File.ReadAllBytes(path); }
        catch (Exception ex) {
            MessageBox.Show(this, L.T("Can't read the file:") + "\n" + ex.Message, fam.Name, MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1, rtlOpt);
            return;
        }
        Ems24Input input;
        Ems24FileProblem fileProblem;
        // Normalize returns null and sets fileProblem when the bytes do not fit the chosen area;
        // the message then uses the file's length to explain why.
        input = Ems24Scope.Normalize(raw, path, a24, out fileProblem);
        if (input == null) {
            // The reason, in words, BEFORE anything is connected or sent.
            MessageBox.Show(this, L.T("This file can't be used:") + "\n\n" + Ems24FileProblemText(fileProblem, raw.Length),
                fam.Name, MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1, rtlOpt);
            return;
        }
        raw = null;  // the normalized image owns the bytes now
        // For the Tuning area the title shown in the log is replaced, to say that only the program
        // part is written.
        if (area.Value == EcuArea.Tuning) input.WriteTitle = TdFormat.Title(EcuArea.Tuning)
            + " (program 8 MB; the ECU keeps its own EEPROM)";
        string tdWhy;
        // The placeholder test is never made for an EEPROM write, so tdFile is always false there.
        bool tdFile = a24 != Ems24Area.Eeprom
            && Ems24Scope.IsTdPlaceholder(input, out tdWhy);
        bool loaderOk;
        // The SHA-256 of the built-in loader must match the family's expected hex value, ignoring
        // case. Any exception while hashing counts as a mismatch, so a missing or broken loader
        // stops the write before anything is connected.
        try { loaderOk = string.Equals(Ems24Protocol.Sha256Hex(Ems24Protocol.LoaderBytes),
                                       fam.LoaderSha256, StringComparison.OrdinalIgnoreCase); }
        catch (Exception) { loaderOk = false; }
        if (!loaderOk) {
            Append("EMS2.4: the built-in service program is damaged - nothing was sent. Install the program again.");
            MessageBox.Show(this, L.T("EMS2.4: the built-in service program is damaged - nothing was sent. Install the program again."),
                fam.Name, MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1, rtlOpt);
            return;
        }
        // A file whose own boot block is not a valid EMS2.4 header gets
        // spelled out in the confirmation before anything is sent.
        string bootLine = null;
        // A boot-block line is added to the confirmation only for a non-EEPROM, non-placeholder
        // file that has a code part. CheckBootBlock returns a list of problems, and an empty list
        // means the header is OK; in every other case bootLine stays null.
        if (a24 != Ems24Area.Eeprom && !tdFile && input.Code != null)
            bootLine = Ems24Scope.CheckBootBlock(Ems24Format.Candidate(input)).Count == 0
                ? L.T("boot block header OK")
                : L.T("NOT a valid EMS2.4 boot block - the write is refused if this ECU's boot block differs");

        // Yes is the default button here; any answer other than Yes leaves without connecting.
        var answer = MessageBox.Show(this, Ems24ConfirmText(fam, a24, area.Value, path, input, tdFile, null, bootLine),
            fam.Name + " · " + L.T(Ems24WriteHeading(a24)),
            MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1, rtlOpt);
        if (answer != DialogResult.Yes) return;
        // Auto-connect is switched off from here on; this method never turns it back on.
        autoConnectEnabled = false;
        // The save folder is copied now because the lambda below runs later, and the folder it
        // searches for hints must be the one in force when the operator confirmed.
        string hintFolder = lastSaveFolder24;
        string areaName = TdFormat.Title(area.Value);    // the area it writes
        RunInDialog(fam.Name + " · Write · " + SaveReadDialog.AreaKey(area.Value), dlg => {
            // Any live adapter connection, other than the simulator, is disposed and cleared
            // before the bench session starts; an error while disposing is ignored.
            if (transport != null && !(transport is SimTransport)) { try { transport.Dispose(); } catch { } transport = null; }
            dlg.Append("File: " + path);
            dlg.Append("=== WRITE TYPE: " + (input.WriteTitle ?? Ems24Scope.AreaTitle(a24)) + " ===");
            dlg.Append("    Stop works only before the first erase; after that the write finishes by itself.");
            dlg.Append("");
            dlg.Append("=== QUICK SAFE WRITE: backup + write + FAST VERIFY + BYTE CHECK in ONE session ===");
            // Saved reads of this ECU are looked up in the reads folder, the
            // last save folder, the file's own folder and the backups folder,
            // and used to make the backup faster.
            var backupHints = Ems24Format.CollectHints(
                new string[] { fam.ReadsFolder, hintFolder, Path.GetDirectoryName(path), fam.BackupsFolder },
                new int[] { 5, 5, 0, 0 }, path, a24, 4, 32, dlg.Append);
            // The hint list is ordered, and its first entry's Key is the one the write checks
            // first.
            dlg.Append(backupHints.Count > 0
                ? ("Saved reads that can make the backup faster: " + backupHints.Count + " (checked first: " + backupHints[0].Key + ")")
                : "No saved read found - the backup reads from the ECU every sector the file does not already prove.");
            // The dialog's Stop is routed to this bench, and activeBenchRead records it as the
            // running session.
            BenchRead wBench = new BenchRead { Log = dlg.Append }; dlg.SetCancelTarget(wBench); activeBenchRead = wBench;
            // The same adapter and guided power-cycle settings as the read and the verify, except
            // that a write allows 10 guided cycles instead of 8.
            wBench.DeviceId = 16;  wBench.Channel = 1;
            wBench.AutoDetect = false;
            wBench.BootWaitSeconds = 1;
            wBench.Guided = true;  wBench.GuidedCycles = 10;
            wBench.GuidedOffSeconds = 4;  wBench.GuidedOnWindow = 10;
            SectorLines lines = DialogSectorLines(dlg);
            wBench.SectorStep = lines.Step;
            // Each progress value updates both the sector lines and the dialog's bar.
            wBench.Progress = p => { lines.Pct = p; dlg.SetProgress(p); };
            // What the wire says, in operator words: what failed and how often.
            var retryPrompt = (Func<int, int, string, bool, bool>)((n, failed, why, bootIncomplete) => {
                // bootIncomplete=true: without a complete boot block the ECU
                // does not start, so the copy names that, and a stop is
                // confirmed once more below.
                string question = bootIncomplete
                    ? string.Format(L.T("The boot block is not complete: {0} tries did not succeed.\r\n\r\nThe ECU must stay switched ON and connected - without a complete boot block it will NOT start again, and this program cannot continue this write once the session is closed. Check the cable and the adapter while this question is open.\r\n\r\nYES = try again now (recommended)\r\nNO  = stop trying (you are asked once more)"), failed)
                    : n >= 32
                        ? string.Format(L.T("An EEPROM block is not written yet: {0} tries did not succeed. The boot block is complete.\r\n\r\nYES = try again now (recommended)\r\nNO  = stop - then switch the ECU OFF/ON, read a NEW backup (the old one no longer matches the ECU) and run Write again: it continues with the blocks that still differ"), failed)
                        : string.Format(L.T("A block of the program is not written yet: {0} tries did not succeed. The boot block is complete.\r\n\r\nYES = try again now (recommended)\r\nNO  = stop - then switch the ECU OFF/ON, read a NEW backup (the old one no longer matches the ECU) and run Write again: it continues with the blocks that still differ"), failed);
                // Invoke runs the boxes on the dialog's thread and blocks the caller until they
                // are answered, so the bench waits for the operator's decision.
                bool again = true;
                dlg.Invoke((Action)(() => {
                    // Worked answers for an incomplete boot block: No and then No on the second
                    // box keeps trying; No and then Yes stops. Since the second box defaults to
                    // its second button, pressing Enter keeps trying.
                    again = !(MessageBox.Show(dlg, question, L.T("ECU-Studio"), MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1, rtlOpt) == DialogResult.No);
                    // A stop on an incomplete boot block is confirmed here, not
                    // left to a single click.
                    if (!again && bootIncomplete)
                        again = !(MessageBox.Show(dlg, L.T("Really stop trying?\r\n\r\nThe boot block is NOT complete. Once the ECU is switched off it will NOT start again, and this program has no recovery for it.\r\n\r\nYES = stop anyway\r\nNO  = keep trying (recommended)"), L.T("ECU-Studio"), MessageBoxButtons.YesNo, MessageBoxIcon.Error, MessageBoxDefaultButton.Button2, rtlOpt) == DialogResult.Yes);
                }));
                // Each answer is logged, so the session record shows every retry decision.
                dlg.Append(again ? "  (answer: try again)" : "  (answer: stop trying)");
                return again;
            });
            DateTime started = DateTime.Now;
            Ems24WriteResult result;
            // The write gets the normalized input, the area, the backups folder, the hints and the
            // retry callback, and returns a result object when it succeeds.
            try { result = wBench.RunEms24QuickWrite(input, a24, fam.BackupsFolder, backupHints, retryPrompt); }
            catch (Ems24WriteException ex) {
                // An incomplete boot block is told to the operator at once,
                // never left to be learned from a restart.
                if (ex.BootBlockIncomplete) {
                    // The warning is shown modally on the dialog's thread; an error while showing
                    // it is swallowed so that it cannot replace the original exception.
                    try {
                        dlg.Invoke((Action)(() => MessageBox.Show(dlg,
                            L.T("THE BOOT BLOCK IS NOT COMPLETE.\r\n\r\nDo NOT switch the ECU off and do not disconnect the adapter: without a complete boot block the ECU will NOT start again, and this program has no recovery for it. Get help before anything is switched off."),
                            fam.Name, MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1, rtlOpt)));
                    } catch (Exception) { }
                }
                // The rethrow keeps the original exception and its stack trace, so the failure
                // still ends the session as a failure.
                throw;
            }
            finally {
                // The saved reads are only needed while the write is planned.
                backupHints = null;
            }
            dlg.Append("");
            // There are three outcomes: nothing differed and nothing was erased, the write
            // finished but the byte check reported a reason in ByteCheckIncomplete, or everything
            // was checked.
            if (result.NothingToWrite) {
                dlg.Append("=== NOTHING was erased or written: the ECU already holds this " + areaName + ". ===");
                // BackupPath may be null, so the rollback line appears only when a backup file was
                // actually made.
                if (result.BackupPath != null)
                    dlg.Append("    Backup (rollback): " + result.BackupPath);
                dlg.Append(areaName + ": Write operation completed successfully (nothing to change)");
                dlg.Append("Duration of the operation: " + Ems24Format.Hms(DateTime.Now - started));
            } else if (result.ByteCheckIncomplete != null) {
                // The elapsed time is cut to whole seconds here, while the Duration line uses
                // Ems24Format.Hms.
                dlg.Append("=== DONE in " + (int)(DateTime.Now - started).TotalSeconds
                    + " s: written and verified (all 4224 sectors), but the BYTE CHECK is NOT complete: "
                    + result.ByteCheckIncomplete + ". ===");
                if (result.BackupPath != null)
                    dlg.Append("    Backup (rollback): " + result.BackupPath);
                dlg.Append(areaName + ": Write operation completed - byte check not complete");
                dlg.Append("Duration of the operation: " + Ems24Format.Hms(DateTime.Now - started));
                dlg.Append("    Next: press Write again with the same file (it compares first and writes only what differs).");
                // Only this outcome ends the dialog with a warning.
                dlg.FinishWithWarning();
            } else {
                dlg.Append("=== DONE in " + (int)(DateTime.Now - started).TotalSeconds
                    + " s: written, verified and checked byte by byte - the ECU now holds the expected image (all 4224 sectors). ===");
                if (result.BackupPath != null)
                    dlg.Append("    Backup (rollback): " + result.BackupPath);
                dlg.Append(areaName + ": Write operation completed successfully");
                dlg.Append("Duration of the operation: " + Ems24Format.Hms(DateTime.Now - started));
                dlg.Append("    Next: press Get ID.");
            }
        },
        L.T("Stop works only before the first erase; after that the write finishes by itself."),
        L.T("This EMS2.4 write is still RUNNING.\r\n\r\nStop works only BEFORE the first erase. After that the write finishes by itself (every block is verified and the boot block is written last), so this window stays open.\r\n\r\nYES = ask it to stop (honoured only if nothing was erased yet).\r\nNO  = let it keep running."));
    }
    /// <summary>
    /// Entry point for a read-only comparison of a file with the ECU. It runs the same checks
    /// before connecting as the write does, but asks for no confirmation.
    /// </summary>
    private void PickAndRunEms24DigestVerify() {
        if (busy || adapterConnecting) return;
        if (!Family24Ready(false)) return;
        EcuFamily fam = this.family;
        MessageBoxOptions rtlOpt = L.RightToLeft ? MessageBoxOptions.RtlReading | MessageBoxOptions.RightAlign : 0;
        string initial = !string.IsNullOrEmpty(lastSaveFolder24) && Directory.Exists(lastSaveFolder24) ? lastSaveFolder24 : fam.ReadsFolder;
        string path;
        using (OpenFileDialog ofd = new OpenFileDialog {
            Title = L.T("Open the file to compare with the ECU") + "  ·  " + fam.Name,
            Filter = L.T("EMS2.4 files") + " (*.dtf; *.mpc; *.e2p; *_All; *_IntFl; *_EEprom)|*.dtf;*.mpc;*.e2p;*_All;*_IntFl;*_EEprom|" + L.T("All files") + " (*.*)|*.*",
            FilterIndex = 1, InitialDirectory = initial
        }) {
            if (ofd.ShowDialog(this) != DialogResult.OK) return;
            path = ofd.FileName;
        }
        if (Ems24Format.IsNotForWriting(path)) {
            Append("EMS2.4: this file is an incomplete / unverified read - analysis only, never for writing. Nothing was sent.");
            MessageBox.Show(this, L.T("EMS2.4: this file is an incomplete / unverified read - analysis only, never for writing. Nothing was sent."), fam.Name,
                MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1, rtlOpt);
            return;
        }
        byte[] raw;
        try { raw = File.ReadAllBytes(path); }
        catch (Exception ex) {
            MessageBox.Show(this, L.T("Can't read the file:") + "\n" + ex.Message, fam.Name, MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1, rtlOpt);
            return;
        }
        // The area is guessed from the file size: 262144 bytes means EEPROM, 8388608 bytes means
        // program flash, and any other size is treated as All, leaving Normalize to accept or
        // reject it.
        Ems24Area area = raw.Length == Ems24Format.DataSize ? Ems24Area.Eeprom
            : raw.Length == Ems24Format.CodeSize ? Ems24Area.Program : Ems24Area.All;
        Ems24FileProblem fileProblem;
        Ems24Input input = Ems24Scope.Normalize(raw, path, area, out fileProblem);
        if (input == null) {
            MessageBox.Show(this, L.T("This file can't be used:") + "\n\n" + Ems24FileProblemText(fileProblem, raw.Length),
                fam.Name, MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1, rtlOpt);
            return;
        }
        // Drops this method's reference to the file bytes; only the normalized input and its
        // candidate image are used after this.
        raw = null;
        string tdWhy;
        // The placeholder test runs only when the file has a code part; code and data record which
        // parts the file holds and therefore which sectors are compared.
        bool tdFile = input.Code != null && Ems24Scope.IsTdPlaceholder(input, out tdWhy);
        bool code = input.Code != null;
        bool data = input.Data != null;
        // Candidate builds the image sent to the comparison, and it is also where the identity
        // below is read from.
        byte[] image = Ems24Format.Candidate(input);
        bool loaderOk;
        try { loaderOk = string.Equals(Ems24Protocol.Sha256Hex(Ems24Protocol.LoaderBytes),
                                       fam.LoaderSha256, StringComparison.OrdinalIgnoreCase); }
        catch (Exception) { loaderOk = false; }
        if (!loaderOk) {
            Append("EMS2.4: the built-in service program is damaged - nothing was sent. Install the program again.");
            MessageBox.Show(this, L.T("EMS2.4: the built-in service program is damaged - nothing was sent. Install the program again."), fam.Name,
                MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1, rtlOpt);
            return;
        }
        autoConnectEnabled = false;
        RunInDialog(fam.Name + " · VERIFY file vs ECU (read-only, fast)", dlg => {
            if (transport != null && !(transport is SimTransport)) { try { transport.Dispose(); } catch { } transport = null; }
            dlg.Append("File: " + path);
            // Serial and software are shown only when the file has program code; a placeholder
            // file shows no serial.
            if (code) {
                Ems24Identity cand = Ems24Format.IdentityFromImage(image);
                dlg.Append("  serial " + (tdFile ? "(TransData placeholder)" : (cand.Serial ?? "?"))
                    + "   software " + (cand.Software ?? "?"));
            }
            BenchRead dBench = new BenchRead { Log = dlg.Append }; dlg.SetCancelTarget(dBench); activeBenchRead = dBench;
            dBench.DeviceId = 16;  dBench.Channel = 1;  dBench.AutoDetect = false;
            dBench.BootWaitSeconds = 1;  dBench.Guided = true;  dBench.GuidedCycles = 8;
            dBench.GuidedOffSeconds = 4;  dBench.GuidedOnWindow = 10;
            SectorLines lines = DialogSectorLines(dlg);
            dBench.SectorStep = lines.Step;  dBench.Progress = p => { lines.Pct = p; dlg.SetProgress(p); };
            // RunEms24Verify gets the image and the two part flags and returns a list of sector
            // numbers, which is named same.
            List<int> same = dBench.RunEms24Verify(image, code, data);
            // Total sectors is 4096 for code plus 128 for data: a program-only file gives 4096, an
            // EEPROM-only file 128, and a full file 4224.
            int total = (code ? 4096 : 0) + (data ? 128 : 0);
            dlg.Append("");
            foreach (string line in Ems24Format.VerifyResultLines(same, total, tdFile, code))
                dlg.Append(line);
        });
    }
    /// <summary>
    /// Starts a read of one area into a temporary .raw file in the reads folder; FinishReadArea24
    /// later turns that file into the saved set.
    /// </summary>
    private void BenchReadArea24(EcuArea chosen) {
        if (busy || adapterConnecting) return;
        if (!Family24Ready(false)) return;
        EcuFamily fam = this.family;
        Ems24Area area = ToEms24Area(chosen);
        string title = TdFormat.Title(chosen);
        // The base name is the area title with spaces turned into underscores, followed by a
        // yyyyMMdd-HHmmss stamp. The invariant culture keeps the digits and calendar fixed
        // whatever the UI culture is.
        string autoBase = Path.Combine(fam.ReadsFolder, title.Replace(' ', '_') + "_" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture));
        string rawPath = autoBase + ".raw";
        // took and id are shared by both lambdas: the operation fills them in, and the second
        // lambda passes their values to FinishReadArea24.
        TimeSpan took = TimeSpan.Zero;
        Ems24Identity id = null;
        autoConnectEnabled = false;
        RunOperation(fam.Name + " · Read · " + SaveReadDialog.AreaKey(chosen), () => {
            if (transport != null && !(transport is SimTransport)) { try { transport.Dispose(); } catch { } transport = null; }
            Append("");
            Append("=== EMS2.4 READ " + title + " - wire VOCOM CAN to ECU pins 52 (CAN-H) and 56 (CAN-L). ===");
            BenchRead bench = new BenchRead { Log = Append };
            activeBenchRead = bench;
            // Action buttons are refreshed on the UI thread, and any error while posting is
            // ignored.
            try { if (!IsDisposed) BeginInvoke((Action)RefreshActions); } catch { }
            SectorLines lines = ReadSectorLines();
            // Progress arrives off the UI thread and is posted with BeginInvoke. The value is
            // clamped to 0 to 100 (a report of 105 shows 100), a marquee bar is switched to
            // continuous, and every UI error is swallowed so it cannot stop the read.
            bench.Progress = pct => { lines.Pct = pct; try { if (!IsDisposed) BeginInvoke((Action)(() => { try { status.Text = pct + "%"; if (progress.Style != ProgressBarStyle.Continuous) progress.Style = ProgressBarStyle.Continuous; progress.Value = Math.Max(0, Math.Min(100, pct)); } catch { } })); } catch { } };
            bench.SectorStep = lines.Step;
            bench.DeviceId = 16;  bench.Channel = 1;  bench.AutoDetect = false;
            bench.BootWaitSeconds = 1;  bench.Guided = true;  bench.GuidedCycles = 8;
            bench.GuidedOffSeconds = 4;  bench.GuidedOnWindow = 10;
            DateTime t0 = DateTime.Now;
            bench.RunEms24ReadArea(area, rawPath);
            took = DateTime.Now - t0;
            // LastEms24Identity may be null; FinishReadArea24 replaces null with an empty
            // identity.
            id = bench.LastEms24Identity;
        }, () => FinishReadArea24(fam, chosen, autoBase, rawPath, took, id));
    }
    private void FinishReadArea24(EcuFamily fam, EcuArea chosen, string autoBase, string rawPath, TimeSpan took, Ems24Identity id) {
        // The read completed: turn the .raw into the shop's .dtf/.mpc (and
        // .e2p for EEPROM), then offer the save dialog with a per-vehicle folder.
        Ems24Area area = ToEms24Area(chosen);
        // The title and extensions are worked out again from chosen, so the read and the finish
        // agree on names.
        string title = TdFormat.Title(chosen);
        string[] exts = Extensions24(chosen);
        // An empty identity lets the code below read its members without null checks on id itself.
        if (id == null) id = new Ems24Identity();
        List<string> made;
        byte[] rawBytes;
        // If the bytes cannot be read or the files cannot be made, the .raw file is kept and the
        // method stops before any save dialog.
        try { rawBytes = File.ReadAllBytes(rawPath); made = Ems24Format.WriteSet(area, rawBytes, autoBase, exts); }
        catch (Exception ex) { Append("  (could not make the files: " + ex.Message + " - the read is kept as " + rawPath + ")"); return; }
        // An empty list from WriteSet means the read's size matched no layout.
        if (made.Count == 0) {  Append("  the read has an unexpected size (" + rawBytes.Length + " bytes) - kept as " + rawPath);  return;  }
        // The .raw file is deleted only after the file set exists; a failed delete is ignored.
        try { File.Delete(rawPath); } catch { }
        Append("");
        Append(title + ": Read operation completed successfully");
        Append("Duration of the operation: " + Ems24Format.Hms(took));
        DateTime finished = DateTime.Now;

        // The caption shows software and serial when either one is known, and otherwise the family
        // and area.
        bool named = !string.IsNullOrEmpty(id.Software) || !string.IsNullOrEmpty(id.Serial);
        string idCaption = named ? (L.T("Software") + ": " + (id.Software ?? "") + "   ·   " + L.T("Serial") + ": " + (id.Serial ?? ""))
                                 : fam.Name + " · " + title;
        string suggested = Ems24Format.SuggestName(id);
        // No serial on the ECU, but the client line knows it: pre-name from it.
        if (string.IsNullOrEmpty(id.Chassis) && !string.IsNullOrEmpty(lastChassis))
            suggested = Ems24Format.FileName(lastChassis);
        string initialSaveFolder = (!string.IsNullOrEmpty(lastSaveFolder24) && Directory.Exists(lastSaveFolder24))
            ? lastSaveFolder24 : fam.ReadsFolder;
        // FreeName adjusts the suggestion against the starting folder before the dialog shows it.
        suggested = FreeName(initialSaveFolder, suggested);
        // Non-EEPROM reads carry an extra note, since their program files hold this ECU's real
        // identity.
        string extras = area == Ems24Area.Eeprom ? null
            : L.T("Do not write this .mpc / .dtf with TransData: it holds this ECU's real identity.");
        MessageBoxOptions rtlOpt = L.RightToLeft ? MessageBoxOptions.RtlReading | MessageBoxOptions.RightAlign : 0;

        List<string> finalFiles = made;
        string infoPath = null;
        // The loop shows the save dialog again only when the operator declines to replace existing
        // files. Every other path ends in a break, so at most one save attempt is made.
        while (true) {
            string fileBaseName, saveFolder;
            bool kt200Chosen;
            TdFormat.Vehicle vehicle;
            using (SaveReadDialog dlg = new SaveReadDialog(fam, SaveReadDialog.AreaKey(chosen), exts,
                chosen != EcuArea.Tuning,
                "Also save KT200 files (_All / _IntFl / _EEprom)", extras,
                suggested, initialSaveFolder,
                id.Vin ?? "", idCaption)) {
                // When the dialog is closed, the files stay under autoBase in the reads folder,
                // with an info sheet beside them that has no vehicle details.
                if (dlg.ShowDialog(OpOwner) != DialogResult.OK) {
                    Append("  (save dialog closed - the read stays in the Reads folder)");
                    infoPath = WriteInfo24(autoBase + "_info.txt", chosen, id, null, took, finished, made);
                    break;
                }
                fileBaseName = dlg.FileBaseName;
                saveFolder = dlg.SaveFolder;
                kt200Chosen = dlg.Kt200Chosen;
                vehicle = dlg.Vehicle;
            }
            // The name and folder just entered become the defaults if the dialog is shown again.
            suggested = fileBaseName;  // keep a new name as the re-show default
            initialSaveFolder = saveFolder;  // and the shop folder the operator picked

            // Each vehicle gets its own folder: folder F and name N give F\N\N plus each file's
            // extension, for example F\N\N.dtf.
            string chosenDir = Path.Combine(saveFolder, fileBaseName);
            string chosenBase = Path.Combine(chosenDir, fileBaseName);
            var finals = new List<string>();
            // finals matches made index by index and keeps each file's extension.
            foreach (string m in made) finals.Add(chosenBase + Path.GetExtension(m));
            var existing = new List<string>();
            foreach (string f in finals) if (File.Exists(f)) existing.Add(f);
            // The three extra copies and the info sheet are checked as well, so that the replace
            // question lists every file that would be overwritten.
            if (kt200Chosen) { // the KT200 set is checked for collisions too
                foreach (string suffix in new string[] { "_All", "_IntFl", "_EEprom" }) { string f = chosenBase + suffix; if (File.Exists(f)) existing.Add(f); }
            }
            if (File.Exists(chosenBase + "_info.txt")) existing.Add(chosenBase + "_info.txt");
            if (existing.Count > 0) {
                // An existing file must not be silently replaced.
                DialogResult over = MessageBox.Show(OpOwner,
                    L.T("A file with this name already exists. Replace it?") + "\n\n" + string.Join("\n", existing.ToArray()),
                    L.T("ECU-Studio"), MessageBoxButtons.YesNoCancel, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2, rtlOpt);
                // Cancel keeps the read in the reads folder with a fallback info sheet; No returns
                // to the save dialog.
                if (over == DialogResult.Cancel) { Append("  (not replaced - the read stays in the Reads folder)"); infoPath = WriteInfo24(autoBase + "_info.txt", chosen, id, null, took, finished, made); break; }
                if (over == DialogResult.No) continue;
            }
            // chosenFiles starts as the reads-folder paths and each entry is switched to its new
            // path as it is moved, so it always names where every file lies right now.
            List<string> chosenFiles = new List<string>(made);
            try {
                Directory.CreateDirectory(chosenDir);
                for (int i = 0; i < made.Count; i++) {
                    // The old file is deleted first because File.Move in .NET Framework throws if
                    // the target already exists.
                    if (File.Exists(finals[i])) File.Delete(finals[i]);
                    File.Move(made[i], finals[i]);
                    chosenFiles[i] = finals[i];
                    // The saved file must hold exactly the bytes of the read,
                    // not merely be a file of the right size.
                    if (!Ems24Format.SameFile(finals[i], Ems24Format.Slice(area, rawBytes,
                            Path.GetExtension(made[i]))))
                        throw new IOException("the saved file is NOT identical to the verified read: " + finals[i]);
                }
                // The extra copy set is written only when it was ticked, and its paths are added
                // to the list that goes on the info sheet.
                if (kt200Chosen)  // the KT200 file set
                    chosenFiles.AddRange(Ems24Format.WriteKt200Copies(area, rawBytes, chosenBase));
                string info = chosenBase + "_info.txt";
                Ems24Format.WriteInfo(info, area, id, vehicle.Plate, vehicle.Vin, vehicle.EngineCode,
                    vehicle.Customer, took, finished, chosenFiles, null, title);
                // The info path, the final list and the remembered save folder are updated only
                // when every step has succeeded.
                infoPath = info; finalFiles = chosenFiles; lastSaveFolder24 = saveFolder;
            } catch (Exception ex) {
                // The message names the first file where it now lies: in the reads folder if it
                // was never moved, or at its new path if it was.
                MessageBox.Show(OpOwner, L.T("Could not move the file:") + "\n" + ex.Message
                    + "\n\n" + L.T("The read is kept in the Reads folder:") + "\n" + chosenFiles[0], L.T("ECU-Studio"), MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1, rtlOpt);
                finalFiles = chosenFiles;
            }
            break;
        }

        // main is the first file of the set, and it drives the status line and the Open folder
        // button.
        string main = finalFiles[0];
        Append("");  // the result block is set off from the operation's own lines
        Append("==================================================");
        Append("  READ " + title + " - file(s) saved:");
        foreach (string f in finalFiles) Append("  " + f);
        if (infoPath != null) Append("  " + infoPath);
        if (area != Ems24Area.Eeprom) Append("  (NOTE: do not write this .mpc / .dtf with TransData - it holds this ECU's real identity.)");
        Append("==================================================");
        status.Text = L.Bidi(L.T("Saved") + "  ·  " + main);
        try { progress.Style = ProgressBarStyle.Continuous; progress.Value = 100; } catch { }
        // The window is read once into a local so that the null and disposed test and the calls
        // below act on the same window.
        var liveWin = opWin;
        if (liveWin != null && !liveWin.IsDisposed) {
            liveWin.SetSaved(Path.GetDirectoryName(main));
            liveWin.AddResultButton("Open folder", "\uE838",
                () => LiveOperationWindow.ShowInFolder(main));
        }
    }
    /// <summary>
    /// Writes an info sheet with no per-vehicle folder. A null vehicle leaves plate, VIN, engine
    /// code and customer empty. It returns the path, or null if writing failed for any reason.
    /// </summary>
    private static string WriteInfo24(string path, EcuArea chosen, Ems24Identity id, TdFormat.Vehicle v,
        TimeSpan took, DateTime when, IEnumerable<string> files) {
        try { Ems24Format.WriteInfo(path, ToEms24Area(chosen), id, v == null ? null : v.Plate, v == null ? null : v.Vin,
            v == null ? null : v.EngineCode, v == null ? null : v.Customer, took, when, files, null, TdFormat.Title(chosen)); return path; }
        catch (Exception) { return null; }
    }
    /// <summary>
    /// Compares two files that have already been loaded, using the EMS2.4 layout, and shows the
    /// result both in the log and in a message box.
    /// </summary>
    private void CompareFiles24(string pathA, byte[] a, string pathB, byte[] b) {
        List<string> lines = new List<string>();
        lines.Add(L.T("File 1") + ": " + pathA + "  (" + a.Length + " bytes)");
        lines.Add(L.T("File 2") + ": " + pathB + "  (" + b.Length + " bytes)");
        lines.Add("EMS2.4 files: compared in the EMS2.4 layout (program flash 8 MB + EEPROM 256 KB).");
        bool diff, nothing;
        // CompareLines fills diff and nothing through its out parameters; only the case where
        // nothing is false is described as having no part in common.
        List<string> rows = Ems24Format.CompareLines(a, pathA, b, pathB, out diff, out nothing);
        lines.AddRange(rows);
        // The warning icon is used when the files differ or have no part in common.
        bool warn = diff || !nothing;
        // Worked choice: diff true means they differ. With diff false and nothing false there was
        // nothing to compare. Otherwise they are identical, and a row containing "not in both
        // files" narrows that to the part they share.
        lines.Add(diff ? "RESULT: the files differ (see above)."
            : !nothing ? "RESULT: nothing to compare - the two files have no part in common (program flash only vs EEPROM only)."
            : rows.Exists(x => x.Contains("not in both files")) ? "RESULT: the compared part is IDENTICAL."
            : "RESULT: IDENTICAL - every compared sector matches.");
        Append("");
        Append("=== COMPARE FILES ===");
        foreach (string ln in lines) Append(ln);
        MessageBox.Show(OpOwner, string.Join("\n", lines.ToArray()),
            L.T("Compare files"), MessageBoxButtons.OK, warn ? MessageBoxIcon.Warning : MessageBoxIcon.Information,
            MessageBoxDefaultButton.Button1, 0);
    }
    /// <summary>
    /// Copies the main progress bar's value, and whether it is a marquee, to the operation window
    /// if one is open.
    /// </summary>
    private void MirrorProgressToOpWin(object sender, EventArgs e) {
        if (opWin != null)
            opWin.SetProgress(progress.Value, progress.Style == ProgressBarStyle.Marquee);
    }
}
}
