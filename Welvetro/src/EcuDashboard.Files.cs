/*
 * Turns a finished memory read into named files in a folder the user picks, asking before anything
 * is replaced. It also compares two dumps in 2 KB sectors and splits a combined dump into its
 * flash and EEPROM halves. For a safe write it hashes and loads images and gathers earlier
 * distinct reads as backup candidates. FinishReadArea and SaveReadAs both build the full set of
 * target paths, ask one Replace question for the whole set, and then move the files one by one. If
 * a move fails, they report each file at the place it actually ended up. CollectBackupHints relies
 * on FindReadFiles, FindSiblingRead and LoadImageQuiet, and de-duplicates the results by SHA-256.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Windows.Forms;
using System.Media;
using System.Web.Script.Serialization;

namespace Welvetro {
    public sealed partial class EcuDashboard : Form {
        // A read just completed: turn the raw image into the two real files (MicroCode +
        // SramEE, split by the area's own structure) and show every saved file in the header and
        // in the operation window - KT200 does the same on its read screen.
        void FinishReadArea(EcuFamily fam, EcuArea area, string autoBase, string rawPath, TimeSpan took) {
            string title = TdFormat.Title(area);
            byte[] image;
            List<string> files;
            try {
                // The raw read is only deleted after WriteSet succeeds, so any failure here leaves
                // the raw image in place and ends the method with nothing moved.
                image = File.ReadAllBytes(rawPath);
                files = TdFormat.WriteSet(area, image, autoBase); // MicroCode + SramEE + info.txt
            } catch (Exception e) {
                Append("  (could not make the files: " + e.Message + " - the read is kept as " + rawPath + ")");
                return;
            }
            // An empty list from WriteSet means the image size did not match the area's layout;
            // the raw file is kept and no save dialog is shown.
            if (files.Count == 0) {
                Append("  the read has an unexpected size (" + image.Length + " bytes) - kept as " + rawPath);
                return;
            }
            // A failed delete is ignored, because the split files already exist and the leftover
            // raw file does no harm.
            try { File.Delete(rawPath); } catch {}
            Append("");
            Append(title + ": Read operation completed successfully");
            Append("Duration of the operation: " + TdFormat.Hms(took));

            // Place the files where the user asked.
            DateTime doneAt = DateTime.Now;
            // Flash4Mb returns null for a read with no flash part, so the subtitle falls back to
            // the family name and EEPROM, and the suggested name comes from the last chassis
            // number when one is known.
            byte[] flash4 = TdFormat.Flash4Mb(area, image);
            string subtitle = flash4 != null
                ? L.T("Software") + ": " + Ems23SafeWriter.SoftwareId(flash4) + "   ·   " + L.T("Serial") + ": " + Ems23SafeWriter.UnitSerial(flash4)
                : fam.Name + " · EEPROM";
            string suggest = TdFormat.SuggestName(flash4);
            if (flash4 == null && !string.IsNullOrEmpty(lastChassis)) suggest = TdFormat.FileName(lastChassis); // WELVETRO: name from the chassis number
            // The dialog starts in the last save folder only while it still exists; otherwise it
            // starts in the family's Reads folder.
            string startDir = !string.IsNullOrEmpty(lastSaveFolder) && Directory.Exists(lastSaveFolder)
                ? lastSaveFolder : fam.ReadsFolder;
            suggest = FreeName(startDir, suggest);
            MessageBoxOptions rtl = L.RightToLeft ? MessageBoxOptions.RtlReading | MessageBoxOptions.RightAlign : 0;
            string infoPath = null;
            List<string> savedFiles = files;
            // The loop ends in one of three ways: the save succeeds, the user cancels, or a move
            // fails. A No on the Replace question goes back to the dialog with the last name and
            // folder filled in.
            for (;;) {
                string saveBase, saveFolder;
                bool alsoKt200;
                TdFormat.Vehicle vehicle;
                // The dialog's values are copied out before the using block disposes it.
                using (SaveReadDialog sd = new SaveReadDialog(fam, area, suggest, startDir, lastVin, subtitle)) {
                    if (sd.ShowDialog(OpOwner) != DialogResult.OK) {
                        Append("  (save dialog closed - the read stays in the Reads folder)");
                        // Closing the dialog still writes an info file next to the automatic
                        // files; if that write fails, infoPath goes back to null so that no
                        // missing path is printed.
                        infoPath = autoBase + "_info.txt";
                        try {
                            TdFormat.WriteInfo(infoPath, fam, area, flash4, null, took, doneAt, files, null);
                        } catch { infoPath = null; }
                        break;
                    }
                    saveBase = sd.FileBaseName;
                    saveFolder = sd.SaveFolder;
                    alsoKt200 = sd.AlsoKt200;
                    vehicle = sd.Vehicle;
                }
                suggest = saveBase;
                startDir = saveFolder;
                // For example, folder D:\Reads with name Car1 gives the folder D:\Reads\Car1, and
                // files named D:\Reads\Car1\Car1 plus each file's extension.
                string newFolder = Path.Combine(saveFolder, saveBase); // its own folder: MicroCode + SramEE + _info.txt
                string fileBase = Path.Combine(newFolder, saveBase);   // the four files inside it
                List<string> newFiles = new List<string>();
                // newFiles[i] stays index-aligned with files[i], and the move loop below depends
                // on this.
                foreach (string f in files) newFiles.Add(fileBase + Path.GetExtension(f));
                List<string> existing = new List<string>();
                foreach (string f in newFiles) if (File.Exists(f)) existing.Add(f);
                // The extra copies only count as clashes when they will be written, so an old copy
                // is not reported if the user did not ask for copies.
                if (alsoKt200) {
                    // KT200 copies: _All, _IntFl and _EEprom
                    foreach (string ext in new string[] { "_All", "_IntFl", "_EEprom" })
                        if (File.Exists(fileBase + ext)) existing.Add(fileBase + ext);
                }
                if (File.Exists(fileBase + "_info.txt")) existing.Add(fileBase + "_info.txt");
                if (existing.Count > 0) {
                    // Button2 (No) is the default, so pressing Enter by reflex returns to the
                    // dialog instead of replacing files.
                    DialogResult ow = MessageBox.Show(OpOwner,
                        L.T("A file with this name already exists. Replace it?") + "\n\n" + string.Join("\n", existing.ToArray()),
                        L.T("ECU-Studio"), MessageBoxButtons.YesNoCancel, MessageBoxIcon.Warning,
                        MessageBoxDefaultButton.Button2, rtl);
                    // On Cancel the files stay at their automatic paths and no info file is
                    // written.
                    if (ow == DialogResult.Cancel) { Append("  (not replaced - the read stays in the Reads folder)"); break; }
                    if (ow == DialogResult.No) continue; // go back to the dialog
                }
                // inFolder starts as the old paths and each entry is updated only after its own
                // move succeeds. After a partial failure it therefore lists where every file
                // really is.
                List<string> inFolder = new List<string>(files); // where the new set now lives
                try {
                    Directory.CreateDirectory(newFolder);
                    for (int i = 0; i < files.Count; i++) {
                        // The target is deleted first because File.Move throws when the
                        // destination already exists; the user has already agreed to the
                        // replacement above.
                        if (File.Exists(newFiles[i])) File.Delete(newFiles[i]);
                        File.Move(files[i], newFiles[i]);
                        inFolder[i] = newFiles[i];
                    }
                    if (alsoKt200) {
                        inFolder.AddRange(TdFormat.WriteKt200Copies(area, image, fileBase));
                    }
                    infoPath = fileBase + "_info.txt";
                    // The contents follow the save target now: a file "saved as" somewhere else
                    // must not still point at its old place.
                    TdFormat.WriteInfo(infoPath, fam, area, flash4,
                        vehicle,
                        took, doneAt, inFolder, null);
                    // lastSaveFolder is only updated after a complete save, so a failed or
                    // cancelled save does not change where the next dialog starts.
                    savedFiles = inFolder;
                    lastSaveFolder = saveFolder;
                    break;
                } catch (Exception e) {
                    MessageBox.Show(OpOwner, L.T("Could not move the file:") + "\n" + e.Message + "\n\n" + L.T("The read is kept in the Reads folder:") + "\n" + inFolder[0],
                        L.T("ECU-Studio"), MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1, rtl);
                    savedFiles = inFolder;
                    // The info file was not written (or not completely), so it is not listed.
                    infoPath = null;
                    break;
                }
            }
            // The first file of the set is used as the main file for the status bar and the Open
            // folder button.
            string main = savedFiles[0];
            Append("");
            Append("==================================================");
            Append("  READ " + title + " - file(s) saved:");
            foreach (string f in savedFiles) Append("  " + f);
            if (infoPath != null) Append("  " + infoPath);
            Append("==================================================");
            status.Text = L.Bidi(L.T("Saved") + "  ·  " + main);
            // This is wrapped in try because the progress bar may already be gone or unable to
            // accept the change; the save result does not depend on it.
            try { progress.Style = ProgressBarStyle.Continuous; progress.Value = 100; } catch { }
            // opWin is copied to a local so that the null and disposed check and the two calls all
            // act on the same window.
            LiveOperationWindow fw = opWin;
            if (fw != null && !fw.IsDisposed) {
                fw.SetSaved(Path.GetDirectoryName(main));
                // The delegate captures main, so the button opens the first saved file's folder
                // even after a later read has run.
                fw.AddResultButton("Open folder", "\uE838", delegate() { LiveOperationWindow.ShowInFolder(main); });
            }
        }

        // Let the user pick where (and under which name) the read is saved (WELVETRO: KT200 Save File dialog).
        List<string> SaveReadAs(EcuFamily fam, string label, string defaultBase, string autoBase, List<string> files) {
            // Files whose name begins with the automatic base name keep only the part after it
            // when they are renamed.
            string autoName = Path.GetFileName(autoBase);
            MessageBoxOptions rtl = L.RightToLeft ? MessageBoxOptions.RtlReading | MessageBoxOptions.RightAlign : 0;
            for (;;) {
                string saveAs;
                using (SaveFileDialog sd = new SaveFileDialog()) {
                    sd.Title = L.T("Where do you want to save the read?") + "  ·  " + fam.Name + " · " + DisplayName(label);
                    sd.Filter = L.T("All files") + " (*.*)|*.*";
                    sd.FileName = defaultBase;
                    sd.InitialDirectory = fam.ReadsFolder;
                    // The built-in prompt would only check the single name typed in; the check
                    // below covers every file in the set.
                    sd.OverwritePrompt = false; // asked once below, for the whole file set
                    if (sd.ShowDialog(OpOwner) != DialogResult.OK) { // cancel = keep them in the Reads folder
                        Append("  (save dialog closed - the read stays in the Reads folder)");
                        // Cancelling returns the original list unchanged, so the files stay where
                        // the read put them.
                        return files;
                    }
                    saveAs = sd.FileName;
                }
                string dir = Path.GetDirectoryName(saveAs);
                // The extension typed by the user is dropped: only the folder and stem are used.
                string stem = Path.GetFileNameWithoutExtension(saveAs);
                List<string> renamed = new List<string>();
                foreach (string f in files) {
                    string name = Path.GetFileName(f);
                    // For example, automatic base read_01 with file read_01_EEprom, saved as
                    // D:\car.bin, becomes D:\car_EEprom. A file not starting with read_01, such as
                    // info.txt, becomes D:\car_info.txt.
                    string rest = name.StartsWith(autoName, StringComparison.OrdinalIgnoreCase) ? name.Substring(autoName.Length) : "_" + name;
                    renamed.Add(Path.Combine(dir, stem + rest));
                }
                // Replacing an existing file silently destroys someone's earlier read: ask first,
                // for the whole set at once (WELVETRO: the save dialog asks "Replace it?").
                List<string> existing = new List<string>();
                // A target that is the same file as its source is not a clash, so saving straight
                // back into the Reads folder does not trigger the question.
                for (int i = 0; i < renamed.Count; i++)
                    if (File.Exists(renamed[i]) && !string.Equals(Path.GetFullPath(renamed[i]), Path.GetFullPath(files[i]), StringComparison.OrdinalIgnoreCase))
                        existing.Add(renamed[i]);
                if (existing.Count > 0) {
                    // Default = No: a reflexive Enter (right after OK'ing the read) must not destroy
                    // someone's earlier named image; "No" goes back to the save dialog with the name kept.
                    DialogResult r = MessageBox.Show(OpOwner,
                        L.T("A file with this name already exists. Replace it?") + "\n\n" + string.Join("\n", existing.ToArray()),
                        L.T("ECU-Studio"), MessageBoxButtons.YesNoCancel, MessageBoxIcon.Warning,
                        MessageBoxDefaultButton.Button2, rtl);
                    if (r == DialogResult.Cancel) { Append("  (not replaced - the read stays in the Reads folder)"); return files; }
                    if (r == DialogResult.No) continue; // Yes replaces; No goes back to the save dialog
                }
                // savedAs is updated per file as each move succeeds, so the list returned after a
                // failure shows the real location of each file.
                List<string> savedAs = new List<string>(files);
                try {
                    for (int i = 0; i < files.Count; i++) {
                        // keep files already at their destination (saving straight into the Reads folder)
                        if (!string.Equals(Path.GetFullPath(files[i]), Path.GetFullPath(renamed[i]), StringComparison.OrdinalIgnoreCase)) {
                            if (File.Exists(renamed[i])) File.Delete(renamed[i]);
                            File.Move(files[i], renamed[i]);
                            savedAs[i] = renamed[i];
                        }
                    }
                    // This returns the list of final paths, index-aligned with the input list.
                    return savedAs;
                } catch (Exception e) {
                    MessageBox.Show(OpOwner, L.T("Could not move the file:") + "\n" + e.Message + "\n\n" + L.T("The read is kept in the Reads folder:") + "\n" + savedAs[0],
                        L.T("ECU-Studio"), MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1, rtl);
                    return savedAs;
                }
            }
        }

        // Compare the read that was just saved against a KT200 read or backup of the same ECU,
        // and list the bytes that differ.
        void CompareWithKt200File(string ourPath) {
            string theirs;
            // The picker opens in the folder of the given file; cancelling compares nothing.
            using (OpenFileDialog dlg = new OpenFileDialog()) {
                dlg.Title = L.T("Pick the file to compare with") + "  " + Path.GetFileName(ourPath);
                dlg.Filter = L.T("All files") + " (*.*)|*.*";
                dlg.InitialDirectory = Path.GetDirectoryName(ourPath);
                if (dlg.ShowDialog(OpOwner) != DialogResult.OK) return;
                theirs = dlg.FileName;
            }
            CompareFiles(ourPath, theirs);
        }

        // Compare two read/backup files the user picks, starting in the Reads folder.
        void CompareTwoFiles() {
            string pathA;
            string filter = L.T("All files") + " (*.*)|*.*";
            // The second picker opens in the first file's folder, because the two dumps are
            // usually saved side by side.
            using (OpenFileDialog d1 = new OpenFileDialog()) {
                d1.Title = L.T("Compare files") + "  ·  " + L.T("File 1");
                d1.Filter = filter;
                d1.InitialDirectory = family.ReadsFolder;
                if (d1.ShowDialog(this) != DialogResult.OK) return;
                pathA = d1.FileName;
            }
            string pathB;
            using (OpenFileDialog d2 = new OpenFileDialog()) {
                d2.Title = L.T("Compare files") + "  ·  " + L.T("File 2");
                d2.Filter = filter;
                d2.InitialDirectory = Path.GetDirectoryName(pathA);
                if (d2.ShowDialog(this) != DialogResult.OK) return;
                pathB = d2.FileName;
            }
            CompareFiles(pathA, pathB);
        }

        /// <summary>
        /// Both files must have one of these exact lengths for CompareFiles to hand them to the
        /// separate comparison.
        /// </summary>
        static bool IsEms24FileSize(int len) {
            return len == Ems24Format.AllSize || len == Ems24Format.MpcSize || len == Ems24Format.CodeSize || len == Ems24Format.DataSize;
        }

        // Compare two files and list what differs.
        void CompareFiles(string pathA, string pathB) {
            byte[] a, b;
            // If either read fails, an error box is shown and nothing is written to the log.
            try { a = File.ReadAllBytes(pathA); b = File.ReadAllBytes(pathB); }
            catch (Exception e) { MessageBox.Show(OpOwner, L.T("Can't read the file:") + "\n" + e.Message, "", MessageBoxButtons.OK, MessageBoxIcon.Error); return; }

            if (IsEms24FileSize(a.Length) && IsEms24FileSize(b.Length)) {
                CompareFiles24(pathA, a, pathB, b);
                return;
            }

            // When one file is small (at least 160 KB and under 4 MB) and the other is 4 MB or
            // more, the small one is lined up against the big one starting at 96 KB. For example,
            // 200 KB against 4 MB gives off2 = 0x18000 and len = min(204800, 4096000) = 204800,
            // which is then capped at 163840. The result compares bytes 0x18000..0x3FFFF of the
            // big file.
            int off1 = 0, off2 = 0; // compare the part of a bigger file that matches the smaller one
            Func<int, bool> small = n => n >= 160 * 1024 && n < 4 * 1024 * 1024;
            if (small(a.Length) && b.Length >= 4 * 1024 * 1024) off2 = 96 * 1024;
            else if (small(b.Length) && a.Length >= 4 * 1024 * 1024) off1 = 96 * 1024;
            // Otherwise both start at 0 and only the shorter length is compared.
            int len = Math.Min(a.Length - off1, b.Length - off2);
            if (off1 != 0 || off2 != 0) len = Math.Min(len, 160 * 1024); // only the 160 KB region the file supplies
            const int Page = 2048; // 2 KB sectors
            List<string> lines = new List<string>();
            lines.Add(L.T("File 1") + ": " + pathA + "  (" + a.Length + " bytes, 0x" + a.Length.ToString("X") + ")");
            lines.Add(L.T("File 2") + ": " + pathB + "  (" + b.Length + " bytes, 0x" + b.Length.ToString("X") + ")");
            if (off1 != 0 || off2 != 0) lines.Add("EEPROM file vs flash file: compared with the flash file's 0x018000..0x03FFFF");
            long diffBytes = 0;
            int diffPages = 0;
            bool justHistSector = true;
            List<string> examples = new List<string>();
            // When an offset is used, histBase shifts the reported addresses so they match the big
            // file. Sector 0 of the compare is then reported as 0x018000.
            int histBase = (off1 != 0 || off2 != 0) ? 96 * 1024 : 0; // rebase to the full 4 MB offsets
            // The last sector may be shorter than 2 KB; end clamps it to len.
            for (int p = 0; p < len; p += Page) {
                int end = Math.Min(len, p + Page);
                int firstAtPage = -1, count = 0;
                for (int i = p; i < end; i++) {
                    if (a[off1 + i] != b[off2 + i]) {
                        if (firstAtPage < 0) firstAtPage = i;
                        count++;
                    }
                }
                if (count > 0) {
                    // diffBytes adds up the count of differing bytes across all sectors, not a
                    // position.
                    diffBytes += count;
                    diffPages++;
                    int sectorAddress = histBase + p;
                    // Any differing sector outside 0x014000..0x017FFF clears justHistSector. With
                    // the 96 KB offset, every sector starts at 0x18000 or above, so the note never
                    // appears for that kind of compare.
                    if (sectorAddress < 0x14000 || sectorAddress >= 0x18000) justHistSector = false;
                    // Only the first 20 differing sectors are listed in full; the rest are counted
                    // in the "more sector(s)" line.
                    if (examples.Count < 20)
                        examples.Add("  sector 0x" + (histBase + p).ToString("X6") + ": " + count + " byte(s) differ, first at 0x" + (histBase + firstAtPage).ToString("X6") + " (" + a[off1 + firstAtPage].ToString("X2") + " / " + b[off2 + firstAtPage].ToString("X2") + ")");
                }
            }
            // An offset compare counts as same-size because it deliberately covers a fixed window.
            bool sameSize = a.Length == b.Length || off1 != 0 || off2 != 0;
            if (!sameSize) lines.Add("SIZE DIFFERS - compared the first " + len + " bytes (0x" + len.ToString("X") + ") only");
            if (diffBytes == 0) lines.Add(sameSize ? "RESULT: IDENTICAL - every byte matches." : "RESULT: the compared part is IDENTICAL.");
            else {
                lines.Add("RESULT: " + diffBytes + " byte(s) differ in " + diffPages + " sector(s) of 2KB:");
                lines.AddRange(examples);
                if (diffPages > examples.Count) lines.Add("  ... " + (diffPages - examples.Count) + " more sector(s)");
                // Differences only in the programming-history sector (0x014000-0x017FFF) are harmless.
                if (justHistSector) lines.Add("NOTE: only the programming-history sector 0x014000 differs. A TransData .mpc export changes that sector; a write keeps the ECU's own bytes there, so this difference is harmless.");
            }
            Append("");
            Append("=== COMPARE FILES ===");
            foreach (string line in lines) Append(line);
            // The same lines go to the log and to a message box; the icon is Information only when
            // no byte differs.
            MessageBox.Show(OpOwner, string.Join("\n", lines.ToArray()),
                L.T("Compare files"), MessageBoxButtons.OK, diffBytes == 0 ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
        }

        // Split a KT200 _All file into its _IntFl and _EEprom halves.
        string[] SplitKt200StyleFiles(string allPath) {
            byte[] all = File.ReadAllBytes(allPath);
            // The file must be longer than SizeMicroKt and the remainder must be a whole number of
            // KB. For anything else the method returns an empty array and writes nothing.
            if (all.Length <= SizeMicroKt || (all.Length - SizeMicroKt) % 1024 != 0) return new string[0];
            int eepromLen = all.Length - SizeMicroKt;
            string dir = Path.GetDirectoryName(allPath);
            string baseName = Path.GetFileName(allPath);
            // Only a trailing _All is removed, so a file without that suffix gives names like
            // name_IntFl next to it.
            if (baseName.EndsWith("_All", StringComparison.OrdinalIgnoreCase))
                baseName = baseName.Substring(0, baseName.Length - 4);
            string intFl = Path.Combine(dir, baseName + "_IntFl");
            string eeprom = Path.Combine(dir, baseName + "_EEprom");
            byte[] flash = new byte[SizeMicroKt];
            Array.Copy(all, 0, flash, 0, SizeMicroKt);
            byte[] eep = new byte[eepromLen];
            Array.Copy(all, SizeMicroKt, eep, 0, eepromLen);
            // Both halves are written with WriteAllBytes, which replaces any files with these
            // names without asking.
            File.WriteAllBytes(intFl, flash);
            File.WriteAllBytes(eeprom, eep);
            return new string[] { intFl, eeprom };
        }

        // Write a binary image to the simulator at the entered address (WELVETRO test).
        void WriteBinary() {
            // The method does nothing unless the transport is a SimTransport.
            if (!(transport is SimTransport)) return;
            uint start;
            // A bad address stops the method before the file picker opens.
            try { start = Hex(address.Text); } catch { Append("Enter a valid hex address."); return; }
            using (OpenFileDialog ofd = new OpenFileDialog()) {
                ofd.Title = "Open binary for simulator write";
                ofd.Filter = "Binary ECU file (*.bin)|*.bin";
                if (ofd.ShowDialog(this) != DialogResult.OK) return;
                string path = ofd.FileName;
                // start and path are captured by the lambda that RunOperation receives.
                RunOperation("Writing simulator memory", () => Ecu().WriteFromFile(start, path, 1), null);
            }
        }

        // ---------- safe-write helpers (WELVETRO pure-logic core) ----------

        static string Sha256Hex(byte[] data) {
            using (SHA256 sha = SHA256.Create()) {
                byte[] h = sha.ComputeHash(data);
                // The result is 64 lowercase hex digits with the dashes removed, so equal content
                // always gives an equal string that works as a HashSet key.
                return BitConverter.ToString(h).Replace("-", "").ToLowerInvariant();
            }
        }

        // SHA-256 of the first maxBytes of a file (whole file if maxBytes <= 0 or bigger than the file).
        static string Sha256HexOfFile(string path, int maxBytes) {
            // The whole file is read even when only its first maxBytes are hashed.
            byte[] data = File.ReadAllBytes(path);
            if (maxBytes > 0 && maxBytes < data.Length) {
                byte[] head = new byte[maxBytes];
                Array.Copy(data, head, maxBytes);
                return Sha256Hex(head);
            }
            return Sha256Hex(data);
        }

        // The 4 MB flash part of a chip image (whole image if it is 4 MB; null if it has no flash part).
        static byte[] FirstFourMb(byte[] f) {
            if (f == null || f.Length < 4 * 1024 * 1024) return null;
            // An exact 4 MB input is returned as the same array, not a copy, so changes to the
            // result also change the caller's array.
            if (f.Length == 4 * 1024 * 1024) return f;
            byte[] four = new byte[4 * 1024 * 1024];
            Array.Copy(f, four, four.Length);
            return four;
        }

        // The 22-byte boot/version record of a 4 MB image (bytes 384..405): which boot
        // version a file belongs to (used to tell a foreign-ECU clone from a different boot version).
        static string BootParts(byte[] f) {
            // This returns an empty string when the image is missing or too short. Non-printable
            // bytes become spaces and the result is trimmed, so only the readable text is
            // compared.
            if (f == null || f.Length < 406) return "";
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            for (int i = 384; i < 406; i++) sb.Append(f[i] >= 32 && f[i] < 127 ? (char)f[i] : ' ');
            return sb.ToString().Trim();
        }


        /// <summary>
        /// Yes maps to CloneFileL0 and No maps to KeepEcuL0. Cancel, or closing the box any other
        /// way, returns null, and the caller must then write nothing.
        /// </summary>
        static L0Mode? AskReplaceMode(IWin32Window owner, byte[] file, byte[] ecu) { // null = cancelled
            string fb = BootParts(file), eb = BootParts(ecu);
            // A boot difference is only flagged when both records could be read; an empty record
            // never counts as different.
            bool bootDiffers = fb.Length > 0 && eb.Length > 0 && fb != eb;
            DialogResult r = MessageBox.Show(owner,
                "This file comes from ANOTHER ECU.   هذا الملف من وحدة أخرى\n\n" +
                "File:   serial " + Ems23SafeWriter.UnitSerial(file) + "   boot " + fb + "\n" +
                "           software " + Ems23SafeWriter.SoftwareId(file) + "\n" +
                "ECU:   serial " + Ems23SafeWriter.UnitSerial(ecu) + "   boot " + eb + "\n" +
                "           software " + Ems23SafeWriter.SoftwareId(ecu) + "\n\n" +
                (bootDiffers ? "!! BOOT VERSION DIFFERS (file " + fb + " / ECU " + eb + ").\n" +
                               "!! نسخة البوت مختلفة - الكتابة الكاملة تغيّر البوت أيضاً.\n" +
                               "!! The backup made before writing is your way back.\n\n" : "") +
                "YES = FULL CLONE (write EVERYTHING) - كتابة كاملة\n" +
                "     the ECU becomes identical to the file,\n" +
                "     incl. L0: bootloader, serial, hardware constants.\n" +
                "     L0 is written LAST.\n\n" +
                "NO = keep this ECU's own L0 - الإبقاء على هوية الوحدة\n" +
                "     software + data from the file only.\n\n" +
                "CANCEL = stop, nothing is written - إلغاء",
                "Safe write - file from another ECU", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Warning);
            if (r == DialogResult.Yes) return L0Mode.CloneFileL0;
            if (r == DialogResult.No) return L0Mode.KeepEcuL0;
            return null;
        }

        static byte[] LoadImageFile(IWin32Window owner, EcuFamily fam, string title, out string path) {
            // path stays null when the picker is cancelled, and the method then returns null.
            path = null;
            using (OpenFileDialog ofd = new OpenFileDialog()) {
                ofd.Title = fam.Name + " · " + title;
                ofd.Filter = "ECU files (*.mpc; *.dtf; *.bin; *_All; *_IntFl)|*.mpc;*.dtf;*.bin;*_All;*_IntFl|All files (*.*)|*.*";
                ofd.FilterIndex = 1;
                ofd.InitialDirectory = fam.ReadsFolder;
                if (ofd.ShowDialog(owner) != DialogResult.OK) return null;
                path = ofd.FileName;
            }
            return LoadImageAt(owner, fam, path);
        }

        // The read's other half, when it exists: foo_EEprom → foo.mpc/foo.dtf/foo_IntFl/foo_All.
        static string FindSiblingRead(string path) {
            try {
                string dir = Path.GetDirectoryName(path);
                string file = Path.GetFileName(path);
                string stem = Path.GetFileNameWithoutExtension(path);
                // For a name ending in _EEprom the stem is everything before that suffix, because
                // GetFileNameWithoutExtension would keep it.
                if (file.EndsWith("_EEprom", StringComparison.OrdinalIgnoreCase)) stem = file.Substring(0, file.Length - 7);
                // Candidates are tried in this order and the first existing file wins. For
                // car_EEprom that means car.mpc, then car.dtf, car_IntFl and car_All. The file
                // itself is skipped, so car.mpc finds car.dtf.
                string[] cands = new string[] { stem + ".mpc", stem + ".dtf", stem + "_IntFl", stem + "_All" }; // flash-half partners only
                for (int i = 0; i < cands.Length; i++) {
                    string c = cands[i], p = Path.Combine(dir, c);
                    if (File.Exists(p) && !string.Equals(Path.GetFullPath(p), Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase)) return p;
                }
            } catch { }
            return null;
        }

        static byte[] LoadImageQuiet(EcuFamily fam, string path) {
            try {
                byte[] b = File.ReadAllBytes(path);
                // This returns null when the file size is not accepted, when the file cannot be
                // read, or when it has no 4 MB flash part.
                return fam.AcceptsImageSize(b.Length) ? FirstFourMb(b) : null;
            } catch { return null; }
        }

        // Pick a pre-write backup among saved files for the safe-write compare (WELVETRO).
        // Collects backups the user probably means: other ECU binaries, or other versions
        // of the image being written (same ECU, different software).
        static List<KeyValuePair<string, byte[]>> CollectBackupHints(EcuFamily fam, string writePath, byte[] image, string extraFolder) {
            List<KeyValuePair<string, byte[]>> hints = new List<KeyValuePair<string, byte[]>>();
            try {
                string self = Path.GetFullPath(writePath);
                List<KeyValuePair<FileInfo, string>> files = new List<KeyValuePair<FileInfo, string>>();
                string readsFolder = fam.ReadsFolder;
                // The Reads folder and the extra folder are searched five levels deep; the written
                // file's folder and the Backups folder are searched at their top level only.
                FindReadFiles(readsFolder, readsFolder, 5, files);
                if (!string.IsNullOrEmpty(extraFolder)) FindReadFiles(extraFolder, extraFolder, 5, files);
                string dir = Path.GetDirectoryName(self);
                if (!string.IsNullOrEmpty(dir)) FindReadFiles(dir, dir, 0, files);
                FindReadFiles(fam.BackupsFolder, fam.BackupsFolder, 0, files);
                // The sort is newest first by last write time, done before the sibling is
                // inserted, so the sibling always ends up first.
                files.Sort(delegate(KeyValuePair<FileInfo, string> x, KeyValuePair<FileInfo, string> y) {
                    return y.Key.LastWriteTimeUtc.CompareTo(x.Key.LastWriteTimeUtc);
                }); // newest first
                // The read's other half comes first.
                string sibling = FindSiblingRead(writePath);
                // The sibling may also appear later in the list from the folder scan; triedPath
                // makes sure the second entry is skipped.
                if (sibling != null) files.Insert(0, new KeyValuePair<FileInfo, string>(new FileInfo(sibling), Path.GetFileName(sibling)));
                HashSet<string> seenSha = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Seeding the set with the image's own hash drops any file whose content matches
                // the image being written.
                if (image != null) seenSha.Add(Sha256Hex(image));
                HashSet<string> triedPath = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                int loaded = 0;
                foreach (KeyValuePair<FileInfo, string> kv in files) {
                    // At most 8 candidates are kept and at most 32 files are loaded, so a large
                    // Reads tree cannot stall the write.
                    if (hints.Count >= 8 || loaded >= 32) break;
                    FileInfo fi = kv.Key;
                    string path;
                    try { path = fi.FullName; } catch { continue; }
                    if (string.Equals(path, self, StringComparison.OrdinalIgnoreCase)) continue;
                    if (!triedPath.Add(path)) continue;
                    try {
                        // a .dtf written together with its .mpc twin is the same read - not a separate candidate
                        if (path.EndsWith(".dtf", StringComparison.OrdinalIgnoreCase)) {
                            string twin = Path.ChangeExtension(path, ".mpc");
                            // A .dtf is skipped when an .mpc of the same name was written within
                            // 10 seconds of it, unless that .mpc is the file being written.
                            if (File.Exists(twin) && !string.Equals(Path.GetFullPath(twin), self, StringComparison.OrdinalIgnoreCase))
                                if (Math.Abs((File.GetLastWriteTimeUtc(twin) - fi.LastWriteTimeUtc).TotalSeconds) < 10) continue;
                        }
                        // The size is checked before the cast to int and before loading, and
                        // loaded only counts files that are actually read.
                        if (!fi.Exists || fi.Length > int.MaxValue || !fam.AcceptsImageSize((int)fi.Length)) continue;
                        loaded++;
                        byte[] b = LoadImageQuiet(fam, path);
                        if (b == null || b.Length != 4 * 1024 * 1024) continue;
                        // Add returns false for a hash already seen, which covers copies of the
                        // image and duplicates of a kept candidate.
                        if (!seenSha.Add(Sha256Hex(b))) continue; // same content (or one already kept) - not a usable distinct backup
                        // The key is the path relative to the search root, as recorded by
                        // FindReadFiles, or just the file name for the sibling.
                        hints.Add(new KeyValuePair<string, byte[]>(kv.Value, b));
                    } catch { }
                }
            } catch { }
            // An unexpected error in the outer block returns whatever was gathered up to that
            // point.
            return hints;
        }

        static void FindReadFiles(string root, string dir, int depth, List<KeyValuePair<FileInfo, string>> into) {
            // The 4000-entry limit is only checked on entry, so one large folder can still push
            // the list past it.
            if (into.Count > 4000 || string.IsNullOrEmpty(dir)) return;
            FileInfo[] files = null;
            try { files = new DirectoryInfo(dir).GetFiles(); } catch { }
            if (files != null) foreach (FileInfo fi in files) {
                string name = fi.Name;
                if (name.EndsWith(".mpc", StringComparison.OrdinalIgnoreCase) || name.EndsWith(".dtf", StringComparison.OrdinalIgnoreCase)
                    || name.EndsWith("_IntFl", StringComparison.OrdinalIgnoreCase) || name.EndsWith("_All", StringComparison.OrdinalIgnoreCase)
                    || (name.StartsWith("pre-write-backup-", StringComparison.OrdinalIgnoreCase) && name.EndsWith(".bin", StringComparison.OrdinalIgnoreCase))) {
                    string rel = name;
                    // The label is the path relative to root; if the file is not under root, or an
                    // error occurs, the plain file name is used.
                    try { string prefix = root.TrimEnd('\\') + "\\"; if (fi.FullName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) rel = fi.FullName.Substring(prefix.Length); } catch { }
                    into.Add(new KeyValuePair<FileInfo, string>(fi, rel));
                }
            }
            // depth 0 lists only this folder; each level down lowers depth by one.
            if (depth <= 0) return;
            DirectoryInfo[] dirs = null;
            try { dirs = new DirectoryInfo(dir).GetDirectories(); } catch { }
            if (dirs != null) foreach (DirectoryInfo d in dirs) {
                // Reparse points such as junctions are not followed, so a link cannot send the
                // walk into a loop. A folder whose attributes cannot be read is skipped.
                try { if ((d.Attributes & FileAttributes.ReparsePoint) != 0) continue; } catch { continue; }
                FindReadFiles(root, d.FullName, depth - 1, into);
            }
        }
    }
}
