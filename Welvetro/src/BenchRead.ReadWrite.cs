/*
 * Reads the flash regions through the uploaded loader, one ReadBlock-sized block at a time, into
 * one 0xFF-filled buffer per region. It keeps the set of padded shadow blocks in paddedShadow,
 * which ReadToFile fills and VerifyReadByDigest uses to decide how each shadow block is checked.
 * Every entry point connects, or auto-detects, first. It then runs UploadLoader, ReadBlockPrelude
 * and LoaderInit in that order, runs its work, and always ends the loader session and disconnects
 * in a finally. The write paths hand erasing and writing to Ems23SafeWriter. After that they run a
 * digest compare of all sectors and, optionally, ByteCheck, which reads the written sectors back
 * byte by byte.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace Welvetro {
    /// <summary>
    /// WELVETRO full flash read, digest compare and bench write over a direct CAN port.
    /// </summary>
    public sealed partial class BenchRead {
        /// <summary>Read the flash regions and save them to outPath. A short block while the loader still answers is padded with 0xFF and left to the verify; a loader that no longer answers ends the read, and the data read so far is saved as outPath_PARTIAL_upto_ADDR. The read is verified against the ECU's own sector digests; a failed verify saves the data only as outPath_UNVERIFIED.</summary>
        public void ReadToFile(string outPath, uint[,] regions) {
            // Clearing keeps addresses left from an earlier read from changing how this read's
            // shadow blocks are verified.
            paddedShadow.Clear();
            long size = 0;
            // Each region row is a half-open range [start, end); for example, a row
            // 0x000000..0x400000 adds 4194304 bytes, which is logged as 4096 KB.
            for (int r = 0; r < regions.GetLength(0); r++) size += regions[r, 1] - regions[r, 0];
            Log("Phase 2: reading " + (size / 1024) + " KB in 0x" + ReadBlock.ToString("X") + " blocks on 0x" + LdrCmdId.ToString("X3") + "/0x" + LdrDatId.ToString("X3"));
            timeBeginPeriod(1);                 // 1 ms time base for the read loop
            var bufs = new byte[regions.GetLength(0)][];
            // The buffers start as 0xFF, so any part never read shows as 0xFF in a partial or
            // unverified file. Each region's length has to be a whole number of ReadBlock blocks,
            // because every step below copies a full block into the buffer.
            for (int r = 0; r < regions.GetLength(0); r++) { bufs[r] = new byte[(int)(regions[r, 1] - regions[r, 0])]; for (int i = 0; i < bufs[r].Length; i++) bufs[r][i] = 0xFF; }
            int t0 = Environment.TickCount, paddedBlocks = 0;
            // The finally restores the 1 ms timer period on every exit, including a cancel and the
            // exceptions thrown below.
            try {
            long tx = 0;
            int lastPct = -1;
            Log("  progress: 0%"); Progress(0);
            for (int r = 0; r < regions.GetLength(0); r++) {
                for (uint addr = regions[r, 0]; addr < regions[r, 1]; ) {
                    CheckCancel();
                    // An exception from the BlockStart callback is swallowed, so a failing
                    // listener cannot end the read.
                    if (BlockStart != null && TdFormat.IsBlockStart(addr)) { try { BlockStart(addr); } catch { } }
                    // a short answer is retried up to twice before the loader is checked
                    var resp = ReadBlockAt(FileToEcuAddr(addr));
                    // Two retries make three tries in all. Each retry first drains for
                    // LifeListenMs, so late frames from the short answer are not taken as the
                    // start of the next one.
                    for (int attempt = 1; resp.Length < ReadBlock && attempt <= 2; attempt++) {
                        Log("  block 0x" + addr.ToString("X6") + ": only " + resp.Length + " of " + ReadBlock + " bytes - retry " + attempt + "/2");
                        DrainLoaderRx(LifeListenMs);
                        resp = ReadBlockAt(FileToEcuAddr(addr));
                    }
                    if (resp.Length < ReadBlock) {
                        // The ping only runs after three short answers. A loader that answers it
                        // lets the read go on with padding; one that does not ends the read here.
                        if (!LoaderAlive()) {
                            int got = resp.Length;
                            if (got > 0) Array.Copy(resp, 0, bufs[r], (int)(addr - regions[r, 0]), got);
                            // The suffix is the first address not read. For example, block
                            // 0x123400 with 0x80 bytes received gives "_PARTIAL_upto_123480".
                            string partialPath = outPath + "_PARTIAL_upto_" + (addr + (uint)got).ToString("X6");
                            // All region buffers are written, with every unread byte still 0xFF,
                            // so the partial file has the full size.
                            WriteBuffers(partialPath, bufs);
                            Log("  READ STOPPED at 0x" + (addr + (uint)got).ToString("X6") + ": the loader no longer answers (ping 40 -> no 80).");
                            throw new Exception("READ STOPPED at 0x" + (addr + (uint)got).ToString("X6") + ": the loader sent only " + got + " of " + ReadBlock + " bytes of block 0x" + addr.ToString("X6") + " (3 tries) and no longer answers a ping - it stopped.\n" +
                                "Typical cause: damaged flash (ECC error) at that address, e.g. after an interrupted write.\n" +
                                "Nothing after that address was read. Data read so far (analysis ONLY, never for writing):\n" + partialPath);
                        }
                        Log("  short block at 0x" + addr.ToString("X6") + " (" + resp.Length + " bytes, loader alive) - padding, verify will check");
                        paddedBlocks++;
                        // Blocks below ShadowTailStart are not recorded, because the sector digest
                        // check catches their padding.
                        if (addr >= ShadowTailStart) paddedShadow.Add(addr);   // padded shadow blocks need two complete identical reads in the verify
                        int got2 = resp.Length;
                        // The short answer is grown to a full block and filled with 0xFF from the
                        // first missing byte.
                        Array.Resize(ref resp, ReadBlock);
                        for (int i = got2; i < ReadBlock; i++) resp[i] = 0xFF;
                    }
                    Array.Copy(resp, 0, bufs[r], (int)(addr - regions[r, 0]), ReadBlock);
                    tx += ReadBlock;
                    // An empty region list gives 100 here and avoids dividing by zero. For
                    // example, tx 0x200000 of size 0x400000 gives 50.
                    int pct = size > 0 ? (int)(tx * 100 / size) : 100;
                    if (pct != lastPct) { lastPct = pct; Progress(pct);
                        // Speed is logged only on even percentages. Elapsed time is clamped to at
                        // least 1 ms; for example, 2048 KB in 40000 ms logs 51 KB/s.
                        if (pct % 2 == 0) { int e = Environment.TickCount - t0; if (e < 1) e = 1; long kbs = (tx / 1024) * 1000 / e; Log("  progress: " + pct + "%   (" + (tx / 1024) + " / " + (size / 1024) + " KB)  " + kbs + " KB/s  " + (e / 1000) + "s"); }
                    }
                    addr += (uint)ReadBlock;
                }
            }
            Log("  progress: 100%"); Progress(100);
            int elapsed = (Environment.TickCount - t0) / 1000;
            Log("  read finished in " + elapsed + " seconds (" + (elapsed / 60) + "m " + (elapsed % 60) + "s)" + (paddedBlocks > 0 ? "; " + paddedBlocks + " short block(s) padded with FF while the loader was alive - the verify below decides" : ""));
            // the read is verified against the ECU's own sector digests or not trusted
            string verifyErr = VerifyReadByDigest(regions, bufs);
            int elapsed2 = (Environment.TickCount - t0) / 1000;
            Log("  total time incl. verify: " + elapsed2 + " s (" + (elapsed2 / 60) + "m " + (elapsed2 % 60) + "s)");
            // When the verify fails, the data goes only to the _UNVERIFIED name and the method
            // throws, so outPath is not written on this path.
            if (verifyErr != null) {
                string unverPath = outPath + "_UNVERIFIED";
                WriteBuffers(unverPath, bufs);
                throw new Exception("READ NOT VERIFIED: " + verifyErr + ". The data was saved ONLY as\n" + unverPath + "\n(not under the normal name). Do NOT use it for writing; read again.");
            }
            // This line is reached only after the verify returned null.
            WriteBuffers(outPath, bufs);
            } finally { timeEndPeriod(1); }
            Log("Saved -> " + outPath);
        }

        // drain loader RX frames for ms milliseconds
        void DrainLoaderRx(int ms) {
            // With ms at zero or below, nothing is received. Otherwise every frame on LdrDatId
            // that arrives before the deadline is discarded, 10 ms per receive.
            int until = Environment.TickCount + ms;
            while (Environment.TickCount - until < 0) { uint id; byte[] d; RxFrame(10, LdrDatId, true, out id, out d); }
        }
        // loader life probe, payload 40 00 00 00 00 00 00 00 -> expect an answer starting with 80
        bool LoaderAlive() {
            // In Simulate mode the probe always reports the loader as alive, without sending
            // anything.
            if (Simulate) return true;
            for (int attempt = 0; attempt < 3; attempt++) {
                // Each of the three tries drains first, so a late block answer is not taken as the
                // ping reply. The worst case waits 3 × (ProbeFirstMs + 250) ms.
                DrainLoaderRx(ProbeFirstMs);
                TxFrame(LdrCmdId, new byte[] { 0x40, 0, 0, 0, 0, 0, 0, 0 });
                uint to; byte[] ans;
                // Only a non-empty frame on LdrDatId whose first byte is 0x80 counts as alive.
                if (RxFrame(250, LdrDatId, true, out to, out ans) && ans != null && ans.Length > 0 && ans[0] == 0x80) return true;
            }
            return false;
        }
        // file address -> ECU address: the shadow tail from file 0x400000 maps to ECU 0xEFC000 (16 KB) and 0xFFC000 (16 KB)
        public static uint FileToEcuAddr(uint fileAddr) {
            // Addresses below ShadowTailStart map to themselves. For example, ShadowTailStart+0x10 maps to
            // 0xEFC010, ShadowTailStart+0x4100 maps to 0xFFC100, and anything 0x8000 or more past
            // ShadowTailStart comes back unchanged.
            if (fileAddr < ShadowTailStart) return fileAddr;
            uint o = fileAddr - ShadowTailStart;
            if (o < 0x4000u) return 0xEFC000u + o;
            if (o < 0x8000u) return 0xFFC000u + (o - 0x4000u);
            return fileAddr;
        }
        /// <summary>
        /// FileMode.Create replaces an existing file. The buffers are written back to back in
        /// region order, with no gaps between regions.
        /// </summary>
        static void WriteBuffers(string path, byte[][] bufs) {
            using (var o = new FileStream(path, FileMode.Create, FileAccess.Write)) foreach (var b in bufs) o.Write(b, 0, b.Length);
        }
        // 0x4A sector digest: send the request, wait for the 8-byte acknowledge for this address, then return the next 8-byte frame (null on timeout)
        byte[] LoaderSectorDigest(uint addr) {
            // Both the request and the acknowledge expected for it are built from the same
            // address, cast to int.
            byte[] request = Ems23WriteProtocol.SectorDigestRequest((int)addr);
            byte[] ack = Ems23WriteProtocol.SectorDigestAck((int)addr);
            TxFrame(LdrCmdId, request);
            // One second is the whole budget for both the acknowledge and the digest frame.
            int until = Environment.TickCount + 1000;
            bool acked = false;
            while (Environment.TickCount - until < 0) {
                uint id; byte[] d;
                // The remaining time, at least 1 ms, is passed to each receive; a receive that
                // times out ends the wait, and the method returns null.
                if (!RxFrame(Math.Max(1, until - Environment.TickCount), LdrDatId, true, out id, out d)) break;
                // Frames not exactly 8 bytes long are ignored, whether before or after the
                // acknowledge.
                if (d.Length != 8) continue;
                // Frames before the matching acknowledge are dropped; the first 8-byte frame after
                // it is returned as the digest without further checks.
                if (!acked) { if (Ems23WriteProtocol.SameBytes(d, ack)) acked = true; }
                else return d;
            }
            return null;
        }
        // every full 2 KB sector below the shadow tail is compared with the ECU's own 0x4A digest (up to 3 re-reads); the shadow tail must read twice with the same data. Returns null when verified, else the reason.
        string VerifyReadByDigest(uint[,] regions, byte[][] bufs) {
            int verified = 0, rereads = 0;
            Log("Phase 3: verifying the read - ECU 0x4A digest of every 2KB sector vs the bytes read ...");
            int total = 0;
            for (int r = 0; r < regions.GetLength(0); r++)
                for (uint sec = (regions[r, 0] + 2048u - 1u) / 2048u * 2048u; sec + 2048u <= regions[r, 1] && sec + 2048u <= ShadowTailStart; sec += 2048u) total++;
            Progress(0);
            for (int r = 0; r < regions.GetLength(0); r++) {
                uint start = regions[r, 0], end = regions[r, 1];
                for (uint sec = (start + 2048u - 1u) / 2048u * 2048u; sec + 2048u <= end && sec + 2048u <= ShadowTailStart; sec += 2048u) {
                    CheckCancel();
                    if (SectorStep != null && TdFormat.IsBlockStart(sec)) Step("Verifying", (int)TdFormat.EcuAddress(sec));
                    // off is the sector's byte offset inside this region's buffer.
                    int off = (int)(sec - start);
                    bool same = false;
                    // Attempt 0 checks the bytes from the main read. Attempts 1 to 3 re-read the
                    // sector first, so up to four digests are requested.
                    for (int attempt = 0; attempt <= 3 && !same; attempt++) {
                        if (attempt > 0) {
                            rereads++;
                            Log("  sector 0x" + sec.ToString("X6") + " differs from the ECU - reading it again (" + attempt + "/3)");
                            // The re-read uses the file address directly, which below ShadowTailStart
                            // equals the ECU address. A short answer is padded with 0xFF here,
                            // without a retry or a ping.
                            for (uint a = sec; a < sec + 2048u; a += (uint)ReadBlock) {
                                var resp = ReadBlockAt(a);
                                var blk = new byte[ReadBlock];
                                for (int i = 0; i < ReadBlock; i++) blk[i] = i < resp.Length ? resp[i] : (byte)0xFF;
                                // The re-read bytes overwrite the buffer, so a sector that then
                                // matches is saved with the corrected data.
                                Array.Copy(blk, 0, bufs[r], off + (int)(a - sec), ReadBlock);
                            }
                        }
                        byte[] digest = LoaderSectorDigest(sec);
                        if (digest == null) {
                            // A missing digest before the last attempt only leads to a re-read and
                            // a new request; on attempt 3 it fails the verify.
                            if (attempt == 3) return "no 0x4A digest reply from the loader for sector 0x" + sec.ToString("X6");
                        } else same = Ems23WriteProtocol.SameBytes(digest, Ems23WriteProtocol.ComputeSectorDigest(bufs[r], off));
                    }
                    if (!same) return "sector 0x" + sec.ToString("X6") + " still differs from the ECU after 3 re-reads";
                    verified++;
                    if (verified % 256 == 0) Log("  verified " + verified + " sectors ...");
                    // Progress moves every 16 verified sectors and is capped at 99.
                    if ((verified & 15) == 0 && total > 0) Progress(Math.Min(99, verified * 100 / total));
                }
                if (end > ShadowTailStart) {
                    // The tail check covers every ReadBlock block from the later of the region
                    // start and ShadowTailStart up to the region end.
                    for (uint addr = Math.Max(start, ShadowTailStart); addr < end; addr += (uint)ReadBlock) {
                        CheckCancel();
                        if (SectorStep != null && TdFormat.IsBlockStart(addr)) Step("Verifying", (int)TdFormat.EcuAddress(addr));
                        int off = (int)(addr - start);
                        // For a block that was not padded, the main read's bytes serve as the
                        // first read. A padded block holds 0xFF filler, so its first complete read
                        // replaces it and a second read has to match.
                        bool haveFirst = !paddedShadow.Contains(addr);
                        bool same = false;
                        // Up to six reads are allowed. A padded block that reads the same twice
                        // matches after two. When a read differs, it becomes the new reference, so
                        // two identical reads in a row are needed.
                        for (int attempt = 0; attempt < 6 && !same; attempt++) {
                            var resp = ReadBlockAt(FileToEcuAddr(addr));
                            // A short answer counts as neither a first read nor a match; draining
                            // clears its leftover frames before the next try.
                            if (resp.Length < ReadBlock) {
                                Log("  shadow block 0x" + addr.ToString("X6") + ": no complete answer - reading again");
                                DrainLoaderRx(LifeListenMs);
                            } else if (!haveFirst) {
                                Array.Copy(resp, 0, bufs[r], off, ReadBlock);
                                haveFirst = true;
                            } else {
                                same = true;
                                for (int i = 0; i < ReadBlock; i++) if (bufs[r][off + i] != resp[i]) { same = false; break; }
                                if (!same) {
                                    Log("  shadow block 0x" + addr.ToString("X6") + " differs between reads - reading again");
                                    Array.Copy(resp, 0, bufs[r], off, ReadBlock);
                                }
                            }
                        }
                        if (!same) return "shadow block 0x" + addr.ToString("X6") + " could not be read twice with the same data";
                    }
                    // This is logged only after every tail block of the region matched a second
                    // read.
                    Log("  shadow tail 0x400000-0x" + end.ToString("X6") + " (ECU 0xEFC000-0xEFFFFF + 0xFFC000-0xFFFFFF, like KT200): second read identical");
                }
            }
            Log("  READ VERIFIED: " + verified + " sectors equal the ECU's own digests" + (rereads > 0 ? " (" + rereads + " re-read(s) needed)" : ""));
            return null;
        }
        // discard pending RX frames on any ID (at most 500) for ms milliseconds
        void DrainRx(int ms) {
            uint id; byte[] d;
            // The loop stops at the first 20 ms receive that gets nothing, after 500 frames, or at
            // the deadline, whichever comes first.
            int n = 0, until = Environment.TickCount + ms;
            while (n++ < 500 && Environment.TickCount - until < 0 && RxFrame(20, 0u, false, out id, out d)) { }
        }
        /// <summary>Tries every DeviceId / channel / TX format candidate until the ECU answers '10 02 TRW'; leaves the working connection open.</summary>
        public bool AutoConnect() {
            Log("Auto-detecting DeviceId + CAN channel + TX format for the TRW service bus (pins 52/56 = J1939 CAN2)...");
            // ConnectAttempts is lowered to 3 so that each failing candidate gives up quickly; it
            // is restored on both return paths.
            int savedAttempts = ConnectAttempts;
            ConnectAttempts = 3;
            // Candidates are tried with the device outermost, then the channel, then the TX
            // format. The first that replies stays connected, with DeviceId, Channel and TxFormat
            // left at its values.
            foreach (short dev in DeviceIdCandidates) {
                foreach (int ch in ChannelCandidates) {
                    foreach (int fmt in TxFormatCandidates) {
                        DeviceId = dev;
                        Channel = ch;
                        TxFormat = fmt;
                        try { Connect(); }
                        catch (Exception ex) { Log("  dev=" + dev + " ch=" + ch + " connect failed: " + ex.Message); continue; }
                        try {
                            // Pending frames are dropped so that an old frame is not read as the
                            // reply to the probe.
                            DrainRx(150);
                            IsoTpSend(new byte[] { 0x10, 0x02, 0x54, 0x52, 0x57 });
                            var answer = IsoTpRecv(1200);
                            // Only an answer of at least two bytes that starts with 0x50 counts as
                            // a reply.
                            if (answer != null && answer.Length >= 2 && answer[0] == 0x50) {
                                Log("  >>> ECU REPLIED on DeviceId=" + dev + " Channel=" + ch + " TxFormat=" + fmt + "  (" + BitConverter.ToString(answer) + ")");
                                ConnectAttempts = savedAttempts;
                                return true;
                            }
                            Log("  dev=" + dev + " ch=" + ch + " txfmt=" + fmt + " -> no reply");
                        } catch (Exception ex) {
                            Log("  dev=" + dev + " ch=" + ch + " txfmt=" + fmt + " probe error: " + ex.Message);
                        }
                        // A candidate with no reply, or with a probe error, is disconnected before
                        // the next one is tried.
                        Disconnect();
                    }
                }
            }
            ConnectAttempts = savedAttempts;
            return false;
        }
        /// <summary>Connects, starts the loader and reads the flash to outPath; the loader session always ends read-only.</summary>
        public void Run(byte[] loader, string outPath, uint[,] regions) {
            // Auto-detection runs only when no boot wait is set; with a boot wait, the configured
            // device, channel and format are used.
            if (AutoDetect && BootWaitSeconds <= 0) {
                if (!AutoConnect()) throw new Exception("No CAN channel/format got an ECU reply to '10 02 TRW'. Check: VOCOM is on pins 52/56 (J1939 CAN2), ECU has power, and 120ohm termination across CAN-H/CAN-L.");
            } else Connect();
            try {
                // BootAndStart receives the upload and init steps as a callback, together with the
                // message for a failed boot and the wait in seconds.
                if (BootWaitSeconds > 0) BootAndStart(() => { UploadLoader(loader); ReadBlockPrelude(); LoaderInit(); }, "ECU never entered boot mode. Follow the OFF/ON prompts, keep the VOCOM on pins 52/56, and confirm the VOCOM LED flashes.", BootWaitSeconds);
                else { UploadLoader(loader); ReadBlockPrelude(); LoaderInit(); }
                ReadToFile(outPath, regions);
                // This is reached only when the read, including the verify, completed without
                // throwing.
                OperationFinishedOk();
            } finally {
                // ReadOnlyEnd runs on every outcome, including a failed read or a cancel.
                ReadOnlyEnd();
                Disconnect();
            }
        }
        /// <summary>
        /// Same as the full overload, with no backup, L0Mode.Strict and no full verify afterwards.
        /// </summary>
        public void RunSafeWrite(byte[] loader, byte[] image, Action<string> writerLog, Action<int> writerProgress) {
            RunSafeWrite(loader, image, null, writerLog, writerProgress);
        }
        /// <summary>
        /// Same as the full overload, with L0Mode.Strict and no full verify afterwards.
        /// </summary>
        public void RunSafeWrite(byte[] loader, byte[] image, byte[] backup, Action<string> writerLog, Action<int> writerProgress) {
            RunSafeWrite(loader, image, backup, writerLog, writerProgress, L0Mode.Strict, false);
        }
        /// <summary>Safe write of image; with verifyAll the whole ECU is compared with the expected image afterwards. Returns the image the ECU is expected to hold.</summary>
        public byte[] RunSafeWrite(byte[] loader, byte[] image, byte[] backup, Action<string> writerLog, Action<int> writerProgress, L0Mode mode, bool verifyAll) {
            // expected stays null when the body throws before the writer finishes.
            byte[] expected = null;
            RunWithLoader(loader, () => {
                var writer = new Ems23SafeWriter(new BenchReadVendorLink(this), writerLog, writerProgress, () => CancelRequested, 500, 10000);
                writer.SectorStep = SectorStep;
                // The configured damaged windows are passed to the writer, and stray gap data is
                // allowed only in that case.
                if (DamagedWindows != null) {
                    writer.DamagedWindows.AddRange(DamagedWindows);
                    writer.AllowStrayGapData = true;
                }
                writer.RunSimple(image, backup, mode);
                expected = writer.LastEffectiveImage;
                if (!verifyAll) return;
                // When no window was erased, the compare inside RunSimple already showed the ECU
                // equals the image, so the second verify is skipped.
                if (writer.WindowsErased == 0) {
                    writerLog("Nothing was erased or written: the compare above already proved the ECU equals the expected image (no second verify needed).");
                    return;
                }
                writerLog("FAST VERIFY: ECU digest of all 2048 sectors vs the expected image (read-only) ...");
                // The result lists the sectors whose ECU digest differs from expected; any entry
                // fails the write.
                List<int> diffs = writer.CompareAllSectors(expected, "Verifying");
                if (diffs.Count > 0) throw new Ems23WriteException("VERIFY FAILED: " + Ems23SafeWriter.DescribeDiffs(diffs) + " differ from the expected image");
                writerLog("VERIFY OK: all 2048 sectors (4 MB) of the ECU equal the expected image.");
                // The optional byte check reads back only the windows the writer erased.
                if (ByteCheckAfterWrite) ByteCheckWritten(writer.ErasedWindowIndexes, expected, writerLog, writerProgress);
            });
            return expected;
        }
        /// <summary>Read-only compare of the ECU with image by the 0x4A digest of all sectors; returns the differing sectors.</summary>
        public List<int> RunDigestCompare(byte[] loader, byte[] image, Action<string> log, Action<int> progress) {
            // diff is set only when the compare ran to its end; the session always ends read-only
            // because of the true argument below.
            List<int> diff = null;
            RunWithLoader(loader, () => {
                var writer = new Ems23SafeWriter(new BenchReadVendorLink(this), log, progress, () => CancelRequested, 500, 10000);
                writer.SectorStep = SectorStep;
                log("Comparing ECU with file (0x4A digest of all 2048 sectors, read-only) ...");
                diff = writer.CompareAllSectors(image, "Verifying");
            }, true);
            return diff;
        }
        /// <summary>
        /// Same as the full overload, with no adjust step.
        /// </summary>
        public byte[] RunQuickBackupWrite(byte[] loader, byte[] image, string backupDir, L0Mode mode, Func<byte[], L0Mode?> askMode, Action<string> log, Action<int> progress, out string backupPath) {
            return RunQuickBackupWrite(loader, image, backupDir, mode, askMode, log, progress, out backupPath, null);
        }
        /// <summary>Builds a backup of the ECU (re-reading only the sectors that differ from image), saves and re-checks it on disk, then writes and verifies. Nothing is erased before the backup is on disk.</summary>
        public byte[] RunQuickBackupWrite(byte[] loader, byte[] image, string backupDir, L0Mode mode, Func<byte[], L0Mode?> askMode, Action<string> log, Action<int> progress, out string backupPath, Func<byte[], byte[], byte[]> adjust) {
            // This is checked before anything is connected. For example, ReadBlock 0x100 gives
            // eight blocks per sector, while 0x300 stops here.
            if (2048 % ReadBlock != 0) throw new Exception("internal: ReadBlock 0x" + ReadBlock.ToString("X") + " does not divide a 2KB sector");
            byte[] expected = null;
            string saved = null;
            RunWithLoader(loader, () => {
                var writer = new Ems23SafeWriter(new BenchReadVendorLink(this), log, progress, () => CancelRequested, 500, 10000);
                writer.SectorStep = SectorStep;
                if (DamagedWindows != null) {
                    writer.DamagedWindows.AddRange(DamagedWindows);
                    writer.AllowStrayGapData = true;
                }
                List<int> changed;
                // changed receives the sectors that differ from image; the backup re-reads only
                // those through ReadSectorForBackup.
                byte[] backup = writer.BuildQuickBackup(image, ReadSectorForBackup, BackupHints, out changed);
                // With no differing sector, the method returns null and no backup file is made.
                if (changed.Count == 0) {
                    log("ECU already holds exactly this file (all 2048 sectors) - nothing to write.");
                    return;
                }
                string serial = Ems23SafeWriter.UnitSerial(backup);
                // Every character that is not a letter or a digit becomes an underscore; for
                // example, "AB-12/3" becomes "AB_12_3".
                string fileSerial = Regex.Replace(serial, "[^A-Za-z0-9]", "_");
                // The local time in the name keeps each backup in a file of its own.
                saved = Path.Combine(backupDir, "pre-write-backup-" + fileSerial + "-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + "_4MB.bin");
                Directory.CreateDirectory(backupDir);
                File.WriteAllBytes(saved, backup);
                // The file is read back and compared byte by byte before any erase. If it differs,
                // the throw ends the operation with the ECU untouched.
                byte[] onDisk = File.ReadAllBytes(saved);
                bool identical = onDisk.Length == backup.Length;
                for (int i = 0; identical && i < backup.Length; i++) if (onDisk[i] != backup[i]) identical = false;
                if (!identical) throw new Ems23WriteException("the backup file on the disk is NOT identical to the backup (disk full or faulty?) - NOTHING was erased or written: " + saved);
                log("  backup saved (your rollback, 4 MB main flash, ECU serial " + serial + "): " + saved);
                log("  backup file checked on the disk: identical, byte by byte (4 MB)");
                // adjust receives the image and the backup. It has to return an image of the same
                // length, and the result replaces image for the rest of the write.
                if (adjust != null) {
                    byte[] adjusted = adjust(image, backup);
                    if (adjusted == null || adjusted.Length != image.Length) throw new Ems23WriteException("internal: the write type returned no image - NOTHING was erased or written");
                    image = adjusted;
                    bool same = true;
                    // An adjusted image identical to the backup means the ECU already holds it, so
                    // nothing is erased.
                    for (int i = 0; i < image.Length && same; i++) if (image[i] != backup[i]) same = false;
                    if (same) {
                        log("After the write type is applied, the ECU already holds exactly the expected image - nothing to write.");
                        return;
                    }
                }
                // The question comes only in Strict mode, and only when the serial from the ECU
                // backup differs from the file's serial. A null answer stops with nothing written.
                if (mode == L0Mode.Strict && serial != Ems23SafeWriter.UnitSerial(image)) {
                    L0Mode? chosen = askMode(backup);
                    if (!chosen.HasValue) {
                        log("=== stopped by you (file from another ECU). NOTHING was erased or written. ===");
                        return;
                    }
                    mode = chosen.Value;
                    // Waiting for the answer can take long, so the loader is pinged again before
                    // anything is erased.
                    if (!LoaderAlive()) throw new Ems23WriteException("the loader stopped answering while waiting for your answer - NOTHING was erased or written. Switch the ECU OFF/ON and run Safe WRITE again: answer YES and choose the backup " + saved);
                    log("  mode chosen: " + (mode == L0Mode.KeepEcuL0 ? "REPLACE ECU (keep this ECU's L0)" : "FULL CLONE") + " - loader still answers, continuing.");
                }
                // The ECU digests collected while the backup was built are passed on to the
                // writer.
                writer.RunSimple(image, backup, mode, writer.LastEcuDigests);
                expected = writer.LastEffectiveImage;
                if (writer.WindowsErased == 0) {
                    log("Nothing was erased or written: the compare above already proved the ECU equals the expected image (no second verify needed).");
                    // expected is reset to null when nothing was erased or written.
                    expected = null;
                    return;
                }
                log("FAST VERIFY: ECU digest of all 2048 sectors vs the expected image (read-only) ...");
                List<int> diffs = writer.CompareAllSectors(expected, "Verifying");
                if (diffs.Count > 0) throw new Ems23WriteException("VERIFY FAILED: " + Ems23SafeWriter.DescribeDiffs(diffs) + " differ from the expected image");
                log("VERIFY OK: all 2048 sectors (4 MB) of the ECU equal the expected image.");
                if (ByteCheckAfterWrite) ByteCheckWritten(writer.ErasedWindowIndexes, expected, log, progress);
            });
            // backupPath stays null when no backup was needed.
            backupPath = saved;
            return expected;
        }
        // byte-by-byte read-back of the written windows; the result (null = complete) goes to ByteCheckIncomplete
        void ByteCheckWritten(List<int> windows, byte[] expected, Action<string> log, Action<int> progress) {
            // An earlier Stop is cleared here; otherwise CheckCancel would end the byte check at
            // its first sector.
            if (CancelRequested) {
                CancelRequested = false;
                log("The Stop you pressed earlier was ignored (the ECU was being written or verified). The byte check runs now - press Stop again to end it.");
            }
            // The byte check receives its callbacks from this class: sector reads, the 0x4A digest
            // and a 300 ms loader drain as the resync.
            ByteCheckIncomplete = ByteCheck(windows, expected, ReadSectorForBackup, a => LoaderSectorDigest((uint)a), () => DrainLoaderRx(300), CheckCancel, log, progress, SectorStep);
        }
        /// <summary>Reads back every sector of the given windows and compares it with expected. Throws when the ECU's own digest confirms a difference; returns null when all sectors are equal, otherwise why the check did not complete.</summary>
        internal static string ByteCheck(List<int> windows, byte[] expected, Func<int, byte[]> readSector, Func<int, byte[]> ecuDigest, Action resync, Action checkCancel, Action<string> log, Action<int> progress, Action<string, uint> step = null) {
            var sectors = new List<int>();
            var windowStarts = new HashSet<int>();
            foreach (int w in windows) {
                // Each valid window index gives a start and a length in
                // Ems23WriteProtocol.Regions; indexes out of range are skipped.
                if (w < 0 || w >= Ems23WriteProtocol.Regions.Length) continue;
                int start = Ems23WriteProtocol.Regions[w][0], len = Ems23WriteProtocol.Regions[w][1];
                windowStarts.Add(start);
                // A window starting at 0x10000 with length 0x4000 adds eight sectors, 0x10000 to
                // 0x13800; sectors listed twice are kept once.
                for (int s = start; s < start + len; s += 2048) if (!sectors.Contains(s)) sectors.Add(s);
            }
            sectors.Sort();
            // With no valid window, the check returns null at once and logs nothing.
            if (sectors.Count == 0) return null;
            log("BYTE CHECK: reading back the " + sectors.Count + " written sector(s) (" + (sectors.Count * 2) + " KB) and comparing them with the file byte by byte ...");
            progress(0);
            int done = 0, repeats = 0;
            const string writeDone = " The write itself is complete and verified (all 2048 sectors). ===";
            try {
                foreach (int sec in sectors) {
                    checkCancel();
                    if (step != null && windowStarts.Contains(sec)) { try { step("Verifying", (uint)sec); } catch { } }
                    bool ok = false;
                    int diffBytes = -1;
                    // Up to three reads per sector, with a resync before each repeat. A null or
                    // wrong-length read leaves diffBytes at -1.
                    for (int attempt = 1; attempt <= 3 && !ok; attempt++) {
                        if (attempt > 1) { repeats++; resync(); }
                        byte[] got = readSector(sec);
                        if (got == null || got.Length != 2048) diffBytes = -1;
                        else {
                            diffBytes = 0;
                            // expected is indexed by the sector address, so it has to cover the
                            // full image up to sec + 2047.
                            for (int i = 0; i < 2048; i++) if (got[i] != expected[sec + i]) diffBytes++;
                            ok = diffBytes == 0;
                        }
                    }
                    if (!ok) {
                        resync();
                        // After three failed reads, the ECU's digest decides the outcome: a digest
                        // that differs throws, while a missing or equal digest only ends the check
                        // with a reason.
                        byte[] digest = ecuDigest(sec);
                        bool digestOk = digest != null && Ems23WriteProtocol.SameBytes(digest, Ems23WriteProtocol.ComputeSectorDigest(expected, sec));
                        if (digest != null && !digestOk) {
                            log("BYTE CHECK FAILED: one written sector differs from the file (the ECU's own checksum confirms it). Write again - your backup is saved.");
                            throw new Ems23WriteException("BYTE CHECK FAILED: sector 0x" + sec.ToString("X6") + " in the ECU differs from the file" + (diffBytes > 0 ? " (" + diffBytes + " byte(s))" : "") + ", confirmed by the ECU's own checksum. Write again - your backup is saved.");
                        }
                        string why = "sector " + (done + 1) + " of " + sectors.Count + " could not be read reliably (3 tries)" + (digestOk ? "; the ECU's own checksum of it equals the file" : "");
                        log("=== BYTE CHECK NOT COMPLETE: " + why + "." + writeDone);
                        return why;
                    }
                    done++;
                    if (done % 64 == 0 || done == sectors.Count) {
                        log("  byte check " + done + " / " + sectors.Count + " sectors - all equal");
                        progress(done * 100 / sectors.Count);
                    }
                }
            } catch (OperationCanceledException) {
                log("=== Byte check stopped by you after " + done + " of " + sectors.Count + " sectors." + writeDone);
                return "stopped by you after " + done + " of " + sectors.Count + " sectors";
            } catch (Ems23WriteException ex) {
                // A confirmed difference is rethrown to the caller. Any other Ems23WriteException,
                // such as the one ReadSectorForBackup throws when the loader stops answering,
                // becomes a returned reason.
                if (ex.Message.StartsWith("BYTE CHECK FAILED", StringComparison.Ordinal)) throw;
                string why = "the ECU stopped answering after " + done + " of " + sectors.Count + " sectors";
                log("=== BYTE CHECK NOT COMPLETE: " + why + "." + writeDone);
                return why;
            } catch (Exception) {
                string why = "the connection to the adapter / ECU was lost after " + done + " of " + sectors.Count + " sectors";
                log("=== BYTE CHECK NOT COMPLETE: " + why + "." + writeDone);
                return why;
            }
            log("BYTE CHECK OK: all " + sectors.Count + " written sector(s) equal the file byte by byte" + (repeats > 0 ? " (" + repeats + " read(s) repeated)" : "") + ".");
            return null;
        }
        /// <summary>Read-only read-back of one 2 KB sector; null when the answer stays short but the loader still answers. CheckCancel stays responsive exactly like the full read.</summary>
        byte[] ReadSectorForBackup(int addr) {
            var dst = new byte[2048];
            // Each ReadBlock block of the sector is read at addr + off with no address mapping.
            // Two retries follow a short answer, each after a drain.
            for (int off = 0; off < 2048; off += ReadBlock) {
                CheckCancel();
                var resp = ReadBlockAt((uint)(addr + off));
                for (int a = 1; resp.Length < ReadBlock && a <= 2; a++) { DrainLoaderRx(LifeListenMs); resp = ReadBlockAt((uint)(addr + off)); }
                // A loader that no longer answers throws before anything is erased. One that still
                // answers is drained and gives null for this sector.
                if (resp.Length < ReadBlock) { if (!LoaderAlive()) throw new Ems23WriteException("QUICK BACKUP: the loader stopped answering at 0x" + (addr + off).ToString("X6") + " - NOTHING was erased or written"); DrainLoaderRx(LifeListenMs); return null; }
                Array.Copy(resp, 0, dst, off, ReadBlock);
            }
            return dst;
        }
        /// <summary>Connects, loads the loader, runs body with a 1 ms timer and the PC kept awake, then ALWAYS ends the loader session (read-only end or write end) and disconnects.</summary>
        void RunWithLoader(byte[] loader, Action body) { RunWithLoader(loader, body, false); }
        /// <summary>
        /// upload is built only when a boot wait is set, and then holds the same three steps as the
        /// direct path.
        /// </summary>
        void RunWithLoader(byte[] loader, Action body, bool readOnly) {
            Action upload = null;
            if (AutoDetect && BootWaitSeconds <= 0) {
                if (!AutoConnect()) throw new Exception("No CAN channel/format got an ECU reply to '10 02 TRW'. Check: VOCOM is on pins 52/56 (J1939 CAN2), ECU has power, and 120ohm termination across CAN-H/CAN-L.");
            } else Connect();
            try {
                if (BootWaitSeconds > 0) { if (upload == null) upload = () => { UploadLoader(loader); ReadBlockPrelude(); LoaderInit(); }; BootAndStart(upload, "ECU never entered boot mode. Follow the OFF/ON prompts, keep the VOCOM on pins 52/56, and confirm the VOCOM LED flashes.", BootWaitSeconds); }
                else { UploadLoader(loader); ReadBlockPrelude(); LoaderInit(); }
                // The timer period and stay-awake cover only the body, and the inner finally
                // restores both even when the body throws.
                timeBeginPeriod(1);            // 1 ms time base
                StayAwake(true);               // keep the PC awake for the whole operation
                try { body(); }
                finally { StayAwake(false); timeEndPeriod(1); }
                // This runs only when the body completed without throwing.
                OperationFinishedOk();
            } finally {
                // The readOnly flag picks how the loader session ends: ReadOnlyEnd for a compare,
                // WriteEndNote otherwise. Disconnect follows on every outcome.
                if (readOnly) ReadOnlyEnd(); else WriteEndNote();
                Disconnect();
            }
        }
        // keeps the PC from sleeping during the operation (ES_CONTINUOUS | ES_SYSTEM_REQUIRED), ES_CONTINUOUS alone releases it
        static void StayAwake(bool on) { try { SetThreadExecutionState(on ? 0x80000001u : 0x80000000u); } catch { } }
    }
}
