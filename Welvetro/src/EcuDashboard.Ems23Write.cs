/*
 * Runs the two operator actions that reach the unit's flash through BenchRead: writing a picked
 * image and a read-only compare. PickAndRunWrite does all its preparation on the UI thread first.
 * It loads the file, builds an adjust delegate for the chosen scope, checks the image structure
 * and the loader hash, offers a repair of damaged areas and asks for confirmation. Only then does
 * it pass the image and delegate to RunInDialog, where RunQuickBackupWrite does the session.
 * PickAndRunDigestVerify loads a file, runs RunDigestCompare and explains the offsets that differ.
 * Both refuse to start while busy or connecting, turn off autoconnect, and drop any non-simulated
 * transport before the bench run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;

namespace Welvetro
{
    public sealed partial class EcuDashboard : Form
    {
        /// <summary>
        /// Ask for the image, check it, let the user confirm what is written, then write it
        /// in one session (backup of what changes + write + fast verify).
        /// </summary>
        void PickAndRunWrite(WriteMode scope, EcuArea area)
        {
            // Returns silently while another operation runs or the adapter is still connecting, so
            // this entry point never starts a second session on top of one.
            if (busy || adapterConnecting) return;
            if (!FamilyReady()) return;

            // The family is held in a local, so the dialog callbacks below keep the family chosen
            // at this moment.
            EcuFamily fam = family;
            string areaName = TdFormat.Title(area);
            string path;
            using (OpenFileDialog picker = new OpenFileDialog()
            {
                Title = L.T("Open the file to write") + "  ·  " + fam.Name + " · " + L.T(SaveReadDialog.AreaKey(area)),
                Filter = WriteFilter(area),
                FilterIndex = 1,
                InitialDirectory = fam.ReadsFolder
            })
            {
                // Cancelling the picker ends the action with nothing loaded or logged.
                if (picker.ShowDialog(this) != DialogResult.OK) return;
                path = picker.FileName;
            }

            // For an EEPROM write, a file of at least 160 KB and below 4 MB is taken as the
            // data area alone: its first 160 KB are used.
            byte[] eepromOnly = null;
            long fileLength = new FileInfo(path).Length;
            // Bounds traced: 160L * 1024 = 163840 and 4L * 1024 * 1024 = 4194304. A 512 KB file
            // lies inside and keeps only its first 163840 bytes. A file of 4 MB or more is loaded
            // as a full image, and the data area is cut out of it further down.
            if (scope == WriteMode.Eeprom && fileLength >= 160L * 1024 && fileLength < 4L * 1024 * 1024)
            {
                try
                {
                    byte[] raw = File.ReadAllBytes(path);
                    eepromOnly = new byte[160 * 1024];
                    Array.Copy(raw, eepromOnly, 160 * 1024);
                }
                catch (Exception ex) { MessageBox.Show(this, L.T("Can't read the file:") + "\n" + ex.Message, fam.Name, MessageBoxButtons.OK, MessageBoxIcon.Error); return; }
            }
            // After this step exactly one of image and eepromOnly is set; a null from LoadImageAt
            // ends the action on the next line.
            byte[] image = eepromOnly != null ? null : LoadImageAt(this, fam, path);
            if (image == null && eepromOnly == null) return;

            bool tdFile = TdFormat.IsTransDataFlashFile(path);
            byte[] backup = null;
            string backupPath = null;
            string scopeNote = null;

            // say is a captured variable, not a copy. The callback reassigns it, so the adjust
            // delegates log to the operation dialog once the write runs.
            System.Action<string> say = delegate (string m) { Append(m); };

            // Stays null for a full write of a non-TransData file; only the EEPROM branch and the
            // Micro/TransData branch set it.
            Func<byte[], byte[], byte[]> adjust = null;
            if (scope == WriteMode.Eeprom)
            {
                // The data area (160 KB from 0x018000) comes from the file; everything else
                // comes from a read of THIS ECU.
                byte[] eeprom = eepromOnly;
                if (eeprom == null)
                {
                    eeprom = new byte[160 * 1024];
                    // For a full image the data area is sliced from 0x018000: 0x018000 + 0x28000
                    // (160 KB) = 0x040000, which is the end of the range named in scopeNote.
                    Array.Copy(image, 0x018000, eeprom, 0, 160 * 1024);
                }
                // A saved read next to the file is tried first. The user is asked to pick one only
                // when there is neither such a read nor a full image, which means a data-area-only
                // file with no sibling read.
                string readPath = FindSiblingRead(path);
                byte[] calImage = readPath != null ? LoadImageQuiet(fam, readPath) : null;
                if (calImage == null && image == null)
                {
                    calImage = LoadImageFile(this, fam, L.T("Write EEPROM: open a read of THIS ECU (.mpc / _All)"), out readPath);
                    if (calImage == null) return;
                }
                // With no sibling read but a full image loaded, the file itself becomes the base
                // outside the data area.
                if (calImage == null) calImage = image;
                // Cloned so that copying the data area in does not change calImage, which may be
                // the loaded file's own array.
                image = (byte[])calImage.Clone();
                Array.Copy(eeprom, 0, image, 0x018000, 160 * 1024);
                scopeNote = "only the data area 0x018000..0x03FFFF comes from " + Path.GetFileName(path) + (readPath != null ? " (read used to speed up the backup: " + Path.GetFileName(readPath) + ")" : "") + "; every other byte is read from the ECU itself";
                byte[] eeFile = eeprom;
                // The merge starts from ecu, the bytes read from the unit, and does not use img.
                // Outside the copied ranges, the result is always the unit's current contents.
                adjust = delegate (byte[] img, byte[] ecu)
                {
                    byte[] merged = (byte[])ecu.Clone();
                    // File offsets 0x0000..0x3FFF go to 0x018000..0x01BFFF, and 0x8000..0x27FFF go
                    // to 0x020000..0x03FFFF. That is 0x4000 + 0x20000 = 0x24000 bytes from the
                    // file; file offsets 0x4000..0x7FFF are skipped.
                    Array.Copy(eeFile, 0, merged, 0x018000, 0x4000);
                    Array.Copy(eeFile, 0x8000, merged, 0x020000, 0x20000);
                    // 0x01C000..0x01FFFF is never written: the ECU keeps its own bytes there.
                    int differ = 0;
                    // Counting only: file offset x matches unit address 0x018000 + x, so x =
                    // 0x4000 is compared with 0x01C000. A nonzero count becomes a note in the log
                    // and does not stop the write.
                    for (int x = 0x4000; x < 0x8000; x++)
                    {
                        if (eeFile[x] != ecu[0x018000 + x]) differ++;
                    }
                    say("  EEPROM: the data area comes from the file; everything else is this ECU's own" + (differ > 0 ? ". NOTE: " + differ + " byte(s) differ in 0x01C000..0x01FFFF, an area that is never written - the ECU keeps its own there" : ""));
                    return merged;
                };
            }
            else if (scope == WriteMode.Micro || tdFile)
            {
                // Micro write: the effective image comes from the write scope. A TransData file
                // keeps this ECU's own programming-history sector.
                WriteMode keepScope = scope;
                adjust = delegate (byte[] img, byte[] ecu)
                {
                    // For a Micro write this copy is replaced by the WriteScope result; the
                    // TransData step then works on whichever array effective holds.
                    byte[] effective = (byte[])img.Clone();
                    if (keepScope == WriteMode.Micro)
                    {
                        string info;
                        effective = WriteScope.EffectiveImage(WriteMode.Micro, ChecksumFamily.Welvetro, img, ecu, out info);
                        say("  " + areaName + ": " + info);
                    }
                    // Runs after the Micro step, so in a Micro write of a TransData file the
                    // history sector is kept on the scoped image.
                    if (tdFile)
                    {
                        int applied = TdFormat.KeepOwnSector14(effective, ecu);
                        say("  TransData file: the programming-history sector 0x014000 keeps this ECU's own bytes" + (applied > 0 ? " (" + applied + " byte(s) of the file differ there)" : " (the file already has them)"));
                    }
                    return effective;
                };
            }
            // The hash is of the image handed to the bench, before any adjust delegate runs on it.
            string imageHash = Sha256Hex(image);
            string loaderHash = Sha256Hex(Loader831.Bytes);
            // The hex strings are compared without regard to case, so upper- and lower-case
            // digests in the family settings both match.
            bool loaderOk = string.Equals(loaderHash, fam.LoaderSha256, StringComparison.OrdinalIgnoreCase);
            // The structure check is not applied to EEPROM writes.
            string structureProblem = scope == WriteMode.Eeprom ? null : Ems23WriteProtocol.CheckImageStructure(image);

            // A non-null result is the failure text; No is the default button, so pressing Enter
            // stops the action.
            if (structureProblem != null)
            {
                DialogResult proceed = MessageBox.Show(this,
                    L.T("This file may be damaged, or it is not a file of this ECU. Writing it could leave the ECU unable to start.\n\nContinue anyway?"),
                    fam.Name, MessageBoxButtons.YesNo, MessageBoxIcon.Error, MessageBoxDefaultButton.Button2);
                Append("File structure check failed: " + structureProblem + (proceed == DialogResult.Yes ? "  (answer: continue)" : "  (answer: stop)"));
                if (proceed != DialogResult.Yes) return;
            }

            // A damaged loader stops the action even after the user chose to continue past a
            // failed structure check; nothing has been sent at this point.
            if (!loaderOk)
            {
                MessageBox.Show(this,
                    L.T("The program is damaged. Nothing was sent - install it again."),
                    fam.Name, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // What the diagnostic read learned about damaged memory: erase and write those
            // areas without reading them - reading a dead part can stop the programming path.
            L0Mode mode = L0Mode.CloneFileL0;
            int[] damaged = null;
            // Every window from damagedAddress is added, window 0 (L0) included. Contains stops
            // repeated attempts from listing a window twice and counting it twice in the KB total.
            int failedWindow = damagedAddress >= 0 ? WindowOf(damagedAddress) : -1;
            if (failedWindow >= 0 && !damagedAreas.Contains(failedWindow)) damagedAreas.Add(failedWindow);
            if (damagedAreas.Count > 0)
            {
                int kib = 0;
                // Each window adds its region size in whole KB. For example, two windows of
                // 0x10000 bytes each give 64 + 64 = 128 KB; integer division drops any remainder
                // below 1024.
                foreach (int window in damagedAreas) kib += Ems23WriteProtocol.Regions[window][1] / 1024;
                DialogResult answer = MessageBox.Show(this,
                    string.Format(L.T("A part of this ECU's memory cannot be read: it is damaged.\n\nYES = REPAIR: that part ({0} KB) is erased first, without a backup, then written from the file and checked. The file must be a good file of this ECU.\nNO = normal write (it stops again if the same ECU is connected).\n\nPress YES only for the SAME ECU that stopped."), kib),
                    fam.Name, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
                if (answer == DialogResult.Cancel) return;
                // Answering NO leaves damaged null but keeps damagedAreas, so the next write asks
                // again.
                if (answer == DialogResult.Yes) damaged = damagedAreas.ToArray();
            }

            string title = scope == WriteMode.Eeprom ? "EEPROM WRITE" : scope == WriteMode.Micro ? "MICRO WRITE" : "FULL WRITE";
            string detail = scope == WriteMode.Eeprom
                ? "Only the EEPROM (data area) is written. The program stays as it is."
                : scope == WriteMode.Micro
                    ? "The program is written, incl. the boot area. The ECU keeps its own EEPROM."
                    : "The whole flash is written, incl. the boot area. A read afterwards = the file.";
            string areaLine = (area == EcuArea.Ecu || area == EcuArea.Tuning ? "  ·  " + L.T(SaveReadDialog.AreaKey(area)) : "");
            System.Text.StringBuilder confirmText = new System.Text.StringBuilder();
            confirmText.Append(L.T(title) + areaLine);
            confirmText.Append("\n");
            confirmText.Append(L.T("ECU") + ":   " + fam.Name + "  (" + fam.Micro + ")");
            confirmText.Append("\n\n");
            confirmText.Append(damaged != null ? L.T("REPAIR: the damaged part is erased first and then written from the file.") + "\n\n" : "");
            confirmText.Append(L.T("File") + ":   " + Path.GetFileName(path) + "\n");
            // Left out for EEPROM writes; for those the structure check is not run and
            // structureProblem stays null.
            confirmText.Append(scope == WriteMode.Eeprom ? "" : "     " + L.T("Serial") + ":   " + Ems23SafeWriter.UnitSerial(image) + "\n     " + L.T("Software") + ":   " + Ems23SafeWriter.SoftwareId(image) + "\n     " + L.T("File check") + ":   " + (structureProblem == null ? "OK  \u2713" : L.T("Failed")) + "\n");
            confirmText.Append("\n");
            confirmText.Append(L.T(detail));
            confirmText.Append("\n\n");
            confirmText.Append(L.T("Steps") + ":\n  1. " + (backup != null ? L.T("Backup from your read") : L.T("Automatic backup of this ECU before anything is erased")) + "\n  2. " + L.T("Compare ECU and file") + "\n  3. " + L.T(scope == WriteMode.Eeprom ? "Write only the EEPROM areas that differ" : "Write every area that differs, boot area last") + "\n  4. " + L.T("Verify all 2048 sectors") + "\n  5. " + L.T("Read back everything written and compare it byte by byte"));
            confirmText.Append("\n\n");
            confirmText.Append(L.T("Keep power and VOCOM connected until it is finished."));
            confirmText.Append("\n\n");
            confirmText.Append(L.T("Start writing?"));
            // Right-to-left reading is set only for right-to-left languages. Any answer other than
            // Yes ends the action without touching the unit.
            if (MessageBox.Show(this, confirmText.ToString(),
                    fam.Name + " · " + L.T(title), MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1, (L.RightToLeft ? MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading : 0))
                != DialogResult.Yes) return;

            // No background autoconnect may probe while an erase is in progress.
            autoConnectEnabled = false;
            // The folder is read now, on the UI thread, and captured for the callback.
            string hintFolder = lastSaveFolder;
            RunInDialog(fam.Name + " · Write · " + SaveReadDialog.AreaKey(area), delegate (OperationDialog dlg)
            {
                say = delegate (string m) { dlg.Append(m); };
                // A live non-simulated transport is disposed and cleared before the bench starts.
                // Errors from disposal are swallowed, so a broken adapter cannot stop the write
                // here; a SimTransport is kept.
                if (transport != null && !(transport is SimTransport)) { try { transport.Dispose(); } catch (Exception) { } transport = null; }
                dlg.Append("Image: " + path);
                dlg.Append("=== WRITE TYPE: " + WriteScope.Name(scope) + "  [" + WriteScope.Short(scope) + "] ===");
                if (scopeNote != null) dlg.Append("    " + scopeNote);
                dlg.Append(damaged != null
                    ? "=== REPAIR MODE ON: " + damaged.Length + " damaged area(s) will be erased first without being read, then rewritten and verified. ==="
                    : "=== Normal mode (REPAIR mode is OFF). ===");
                dlg.Append("Image SHA-256: " + imageHash + "   serial " + Ems23SafeWriter.UnitSerial(image) + "   software " + Ems23SafeWriter.SoftwareId(image));
                dlg.Append("Loader SHA-256: " + loaderHash + " (verified)");

                dlg.Append("");
                dlg.Append("=== QUICK SAFE WRITE: backup (only what changes) + write + FAST VERIFY in ONE session ===");
                BenchRead bench = new BenchRead() { Log = delegate (string msg) { dlg.Append(msg); } };
                // Stop goes to the bench; the note given to RunInDialog says it only takes effect
                // before the first erase.
                dlg.SetCancelTarget(bench);
                bench.DeviceId = 0x10;
                bench.Channel = 0x01;
                bench.AutoDetect = false;
                bench.BootWaitSeconds = 1;
                bench.Guided = true;
                bench.GuidedCycles = 8;
                bench.GuidedOffSeconds = 4;
                bench.GuidedOnWindow = 10;
                bench.DamagedWindows = damaged;
                SectorLines lines = DialogSectorLines(dlg);
                // Per-sector lines and the progress percent both go through lines, so the two
                // displays move together.
                bench.SectorStep = delegate (string phase, uint part) { lines.Step(phase, part); };
                System.Action<int> setBar = delegate (int p) { lines.Pct = p; dlg.SetProgress(p); };
                DateTime started = DateTime.Now;

                // The first hint's key is logged as the read that is checked first.
                List<KeyValuePair<string, byte[]>> hints = CollectBackupHints(fam, path, image, hintFolder);
                bench.BackupHints = hints;
                dlg.Append(hints.Count > 0
                    ? "Saved reads that can make the backup faster: " + hints.Count + " (checked first: " + hints[0].Key + ")"
                    : "No saved read found - the backup reads every part that changes from the ECU.");

                // The L0 callback returns CloneFileL0 for any image read from the unit. backupPath
                // is filled through the out parameter and shown in the result lines below.
                byte[] report = bench.RunQuickBackupWrite(Loader831.Bytes, image, fam.BackupsFolder, mode,
                    delegate (byte[] ecuImage) { return L0Mode.CloneFileL0; },
                    delegate (string msg) { dlg.Append(msg); }, setBar, out backupPath, adjust);

                dlg.Append("");
                // A null report means nothing differed and nothing was erased. It ends with a
                // success message and does not clear damagedAreas.
                if (report == null)
                {
                    dlg.Append("=== NOTHING was erased or written: the ECU already holds this " + areaName + ". ==="
                        + (backupPath != null ? "  Backup: " + backupPath : ""));
                    dlg.Append(areaName + ": Write operation completed successfully (nothing to change)");
                    dlg.Append("Duration of the operation: " + TdFormat.Hms(DateTime.Now - started));
                    return;
                }
                // Damage records are cleared only for a repair write that returned a report.
                if (damaged != null) { damagedAddress = -1; damagedAreas.Clear(); }

                // A non-null value carries the reason the byte check stopped. The run ends with a
                // warning and advises writing again, because a new write compares first.
                if (bench.ByteCheckIncomplete != null)
                {
                    dlg.Append("=== DONE in " + (int)(DateTime.Now - started).TotalSeconds + " s: written and verified (all 2048 sectors), but the BYTE CHECK is NOT complete: " + bench.ByteCheckIncomplete + ". ===");
                    dlg.Append("    Backup (rollback): " + backupPath);
                    dlg.Append(areaName + ": Write operation completed - byte check not complete");
                    dlg.Append("Duration of the operation: " + TdFormat.Hms(DateTime.Now - started));
                    dlg.Append("    Next: press Write again with the same file (it compares first and writes only what differs).");
                    dlg.FinishWithWarning();
                    return;
                }
                dlg.Append("=== DONE in " + (int)(DateTime.Now - started).TotalSeconds + " s: written, verified and checked byte by byte - the ECU now holds the expected image (all 2048 sectors). ===");
                dlg.Append("    Backup (rollback): " + backupPath);
                dlg.Append(areaName + ": Write operation completed successfully");
                dlg.Append("Duration of the operation: " + TdFormat.Hms(DateTime.Now - started));
                dlg.Append("    Next: press Get ID.");
            }, L.T("Stop works only before the first erase; after that the write finishes by itself."), null);
        }

        /// <summary>
        /// Read the ECU's flash and compare it with a chosen file. Nothing is written.
        /// </summary>
        void PickAndRunDigestVerify()
        {
            // Same guards as the write action: nothing starts while busy, connecting, or without a
            // ready family.
            if (busy || adapterConnecting) return;
            if (!FamilyReady()) return;
            EcuFamily fam = family;

            string file;
            // The file's path comes back through file for the log; a null image ends the action.
            byte[] image = LoadImageFile(this, fam, "Open the file to compare with the ECU (read-only)", out file);
            if (image == null) return;
            autoConnectEnabled = false;      // pause background ID polling while talking to the ECU

            RunInDialog(fam.Name + " · VERIFY file vs ECU (read-only, fast)", delegate (OperationDialog dlg)
            {
                // As in the write, any real transport is closed before the bench runs; a
                // SimTransport stays.
                if (transport != null && !(transport is SimTransport)) { try { transport.Dispose(); } catch (Exception) { } transport = null; }
                dlg.Append("File: " + file);
                dlg.Append("  serial " + Ems23SafeWriter.UnitSerial(image) + "   software " + Ems23SafeWriter.SoftwareId(image));
                BenchRead bench = new BenchRead() { Log = delegate (string msg) { dlg.Append(msg); } };
                dlg.SetCancelTarget(bench);
                bench.DeviceId = 0x10;
                bench.Channel = 0x01;
                bench.AutoDetect = false;
                bench.BootWaitSeconds = 1;
                bench.Guided = true;
                bench.GuidedCycles = 8;
                bench.GuidedOffSeconds = 4;
                bench.GuidedOnWindow = 10;
                SectorLines lines = DialogSectorLines(dlg);
                bench.SectorStep = delegate (string phase, uint part) { lines.Step(phase, part); };
                // The returned list holds the offsets of the parts that differ; an empty list
                // means the whole main flash matched.
                List<int> diffs = bench.RunDigestCompare(Loader831.Bytes, image,
                    delegate (string msg) { dlg.Append(msg); },
                    delegate (int p) { lines.Pct = p; dlg.SetProgress(p); });

                dlg.Append("");
                if (diffs.Count == 0)
                {
                    dlg.Append("=== MATCH: the ECU holds exactly this file (all 2048 sectors = 4 MB main flash). ===");
                    return;
                }

                dlg.Append("=== DIFFERENT: " + Ems23SafeWriter.DescribeDiffs(diffs) + " ===");
                // Offsets below 0x4000 are read as L0. If every difference lies there, the extra
                // line calls it the expected outcome of a REPLACE ECU write.
                if (diffs.Exists(delegate (int a) { return a < 0x4000; }))
                    dlg.Append("    L0 differs (bootloader/serial area) - if the serials differ, this is another ECU's file"
                        + (diffs.TrueForAll(delegate (int a) { return a < 0x4000; })
                            ? ".\n    ONLY L0 differs: this is exactly the result of a REPLACE ECU write (the ECU kept its own L0) - OK."
                            : "."));
                // Checks 0x018000 up to but not including 0x040000. This range does not overlap
                // L0, so at most one of the two notes says that only one area differs.
                if (diffs.TrueForAll(delegate (int a) { return a >= 0x018000 && a < 0x040000; }))
                    dlg.Append("    Only the data blocks (0x018000-0x03FFFF) differ - normal after the ECU has run.");
            }, null, null);
        }
    }
}
