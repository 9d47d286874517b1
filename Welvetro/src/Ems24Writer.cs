/*
 * Drives an EMS2.4 flash write over an IEms24Link, judging every sector by the ECU's own 8-byte
 * digest of each 2 KB sector compared with Ems24Protocol.ComputeSectorDigest of the file image.
 * RunSimple validates the image and an optional backup, compares all 4224 sectors and passes only
 * the differing blocks, the boot block last, to WriteBlocks. WriteBlocks erases each block, checks
 * it blank, programs its 512-byte pieces and verifies it, retrying as KeepGoing and GiveUp decide.
 * FinalVerifyAndRepair then checks the whole flash again and rewrites only blocks that RunSimple
 * planned, so RunSimple must run first for any repair to happen. BuildQuickBackup is a separate
 * read-only path that assembles a checked copy of the flash from the file, saved reads and sector
 * reads. The planned-block set, the boot-block flags and the no-cancel switch are the state these
 * calls share.
 */
using System;
using System.Collections.Generic;

namespace Welvetro
{
    /// <summary>
    /// EMS2.4 write (erase + program 512 B blocks only), every sector verified
    /// with the ECU's own digest.
    /// </summary>
    internal sealed class Ems24Writer
    {
        /// <summary>
        /// The link that carries every frame; TryRecover also probes it as IEms24LinkRecovery, and
        /// it is never replaced after construction.
        /// </summary>
        private readonly IEms24Link _link;
        /// <summary>
        /// Never null after construction: the constructor puts an empty delegate in place of a null
        /// log, and the same for _progress, so callers need no null check.
        /// </summary>
        private readonly Action<string> _log;
        private readonly Action<int> _progress;
        /// <summary>
        /// May be null; CheckCancel then treats the run as never stopped.
        /// </summary>
        private readonly Func<bool> _cancelled;
        /// <summary>
        /// Timeouts in milliseconds: _ackMs covers select, poll and program replies (the
        /// program-done wait is at least 1000 ms), and _eraseMs covers the erase-done reply of one
        /// block.
        /// </summary>
        private readonly int _ackMs, _eraseMs;

        /// <summary>
        /// Called when a block has not succeeded yet (int block, int failed tries,
        /// string last error, bool boot block not complete), every third failed try;
        /// return true to keep trying. Null when the class is used without a user
        /// interface: then up to <see cref="UnattendedTries"/> tries per block, and
        /// UnattendedBootTries while the boot block is incomplete.
        /// </summary>
        public Func<int, int, string, bool, bool> KeepTrying;
        /// <summary>
        /// Called before every erase of block 0x00 (the boot block). From then on
        /// <see cref="BootBlockIncomplete"/> is true until the block has been
        /// programmed and verified again.
        /// </summary>
        public Action BootBlockStarting;
        /// <summary>
        /// Tells the user interface which step and which block (ECU start address)
        /// the write is on now. Null when the class is used without a user interface.
        /// </summary>
        public Action<string, uint> SectorStep;
        /// <summary>
        /// Set once KeepTrying throws; from then on Unattended is true, and the limits for a run
        /// without a user interface apply for the rest of this object's life.
        /// </summary>
        private bool _questionFailed;
        /// <summary>
        /// _noCancel is raised before the first erase and before a repair round and is never
        /// lowered, so a Stop press becomes a log line; _noted makes that line appear only once.
        /// </summary>
        private bool _noCancel, _noted;

        /// <summary>
        /// Counts every erase-done reply, so a block erased on three tries counts three times.
        /// </summary>
        public int BlocksErased { get; private set; }
        /// <summary>
        /// Counts every acknowledged 512-byte piece, retries included.
        /// </summary>
        public int Programmed { get; private set; }

        /// <summary>
        /// True once the boot block has been erased in this session, or is known to be
        /// incomplete. Set by software only - never lowered.
        /// </summary>
        public bool BootBlockErased { get; private set; }

        /// <summary>
        /// True once the boot block has been written and verified in this session.
        /// </summary>
        public bool BootBlockWritten { get; private set; }
        /// <summary>
        /// KeepGoing, GiveUp and PauseBeforeRetry read this to choose retry limits, pauses and
        /// warnings. It is true from the boot block's erase until WriteBlocks has verified all of
        /// its sectors.
        /// </summary>
        public bool BootBlockIncomplete { get { return BootBlockErased && !BootBlockWritten; } }

        /// <summary>
        /// Marks the boot block as incomplete: erased and not written again.
        /// </summary>
        public void BootBlockKnownIncomplete()
        {
            // Clearing BootBlockWritten makes BootBlockIncomplete true again, even after a
            // verified write; FinalVerifyAndRepair calls this when the boot block fails the final
            // check.
            BootBlockErased = true;
            BootBlockWritten = false;
        }
        /// <summary>Link re-opens that succeeded after a failed exchange.</summary>
        public int LinkRecoveries { get; private set; }
        /// <summary>Times the ECU's service program had to be brought back in step with ping/pong.</summary>
        public int Resyncs { get; private set; }

        /// <summary>
        /// Tries per block without a user interface while the boot block is complete.
        /// </summary>
        public int UnattendedTries = 10;
        // Without a user interface an incomplete boot block is retried practically without end.
        public int UnattendedBootTries = int.MaxValue;
        /// <summary>Pause before a retry of a block, and some bus time for the ECU after a failed try.</summary>
        public int RetryPauseMs = 1000;
        /// <summary>
        /// 300 ms of reading with a filter that accepts nothing, so every frame arriving in that
        /// time is discarded; zero or less skips the drain.
        /// </summary>
        public int RetryDrainMs = 300;
        /// <summary>Growing pause between unattended retries of the boot block (capped here).</summary>
        public int BootRetryPauseMaxMs = 30000;
        /// <summary>Tries and timeout for the ECU's 0x4A digest of one 2 KB sector.</summary>
        public int DigestTries = 3, DigestMs = 2000;
        /// <summary>Ping/pong checks after a failed block, before the next try.</summary>
        public int ResyncPings = 72, ResyncPingMs = 150;
        /// <summary>
        /// How many whole-flash checks <see cref="FinalVerifyAndRepair"/> runs at most,
        /// with the differing blocks rewritten in between.
        /// </summary>
        public int FinalRounds = 3;

        /// <summary>
        /// Holds indices into Ems24WriteProtocol.Blocks, not block numbers, and only RunSimple
        /// fills it. FinalVerifyAndRepair rewrites only blocks listed here, so without RunSimple no
        /// block is ever repaired.
        /// </summary>
        private readonly HashSet<int> _plannedBlocks = new HashSet<int>();
        /// <summary>
        /// Holds block numbers (NN values, unlike the indices in _plannedBlocks), each added once
        /// by SelectAndErase before its select frame goes out, so a block whose erase then fails is
        /// listed too.
        /// </summary>
        public readonly List<int> ErasedBlocks = new List<int>();

        public Ems24Writer(IEms24Link link, Action<string> log, Action<int> progress, Func<bool> cancelled = null,
            int ackMs = 1000, int eraseMs = 10000)
        {
            _link = link;
            _log = log ?? delegate { };
            _progress = progress ?? delegate { };
            _cancelled = cancelled;
            _ackMs = ackMs;
            _eraseMs = eraseMs;
        }

        /// <summary>
        /// Reports a step to the user interface and passes the address on as an unsigned value. Any
        /// exception thrown by the callback is swallowed, so the display cannot abort a write.
        /// </summary>
        void Step(string v, int a) { var f = SectorStep; if (f != null) { try { f(v, (uint)a); } catch { } } }

        /// <summary>The ECU's sector digests of the last whole-flash read, indexed by file sector.</summary>
        public byte[][] LastEcuDigests { get; private set; }

        /// <summary>
        /// Compares the WHOLE flash sector by sector against the ECU's own digests and
        /// returns the ECU addresses that differ. Also fills <see cref="LastEcuDigests"/>.
        /// </summary>
        public List<int> CompareAllSectors(byte[] image)
        {
            // A null verb means no step is reported to the user interface.
            return CompareAllSectors(image, null);
        }

        /// <summary>As CompareAllSectors, reporting <paramref name="stepVerb"/> with each block's start address to the user interface.</summary>
        public List<int> CompareAllSectors(byte[] image, string stepVerb)
        {
            var diff = new List<int>();
            // 4224 sectors of 2048 bytes make 8650752 bytes (0x840000), the whole image.
            const int total = 4224;
            int done = 0;
            // Every sector's ECU digest, kept for LastEcuDigests.
            var ecuDigests = new byte[total][];
            // Digests are stored by file offset / 2048, not by ECU address, so LastEcuDigests
            // lines up with the image; differences are still reported as ECU addresses.
            foreach (var b in Ems24WriteProtocol.Blocks)
            {
                if (stepVerb != null) Step(stepVerb, b.EcuBase);
                for (int o = 0; o < b.Size; o += 2048)
                {
                    // SectorDigestRetry throws after DigestTries failed tries, which ends the
                    // whole comparison with no partial result.
                    var ecu = SectorDigestRetry(b.EcuBase + o);
                    ecuDigests[(b.FileOffset + o) / 2048] = ecu;
                    if (!Ems24WriteProtocol.SameBytes(ecu, Ems24Protocol.ComputeSectorDigest(image, b.FileOffset + o)))
                        diff.Add(b.EcuBase + o);
                    // Progress is reported on every 64th sector: after 64 sectors 64 × 100 / 4224
                    // = 1 percent, after all 4224 it is 100.
                    if ((++done & 63) == 0) _progress.Invoke(done * 100 / total);
                }
            }
            _progress.Invoke(100);
            // Published only after the full pass, so a comparison that throws leaves the previous
            // digests in place.
            LastEcuDigests = ecuDigests;
            return diff;
        }

        /// <summary>
        /// Digests of every 2 KB sector of the ECU's current content, with progress from
        /// <paramref name="progLo"/> to <paramref name="progHi"/> percent.
        /// </summary>
        public byte[][] ReadAllDigests(int progLo, int progHi)
        {
            const int total = 4224;
            int done = 0;
            var digests = new byte[total][];
            foreach (var b in Ems24WriteProtocol.Blocks)
                for (int o = 0; o < b.Size; o += 2048)
                {
                    // A Stop press ends the read here with OperationCanceledException, as long as
                    // no erase has set _noCancel.
                    CheckCancel();
                    digests[(b.FileOffset + o) / 2048] = SectorDigestRetry(b.EcuBase + o);
                    // Progress is scaled into the given range: with 0 to 50 and 2112 sectors done,
                    // 0 + 50 × 2112 / 4224 = 25 percent.
                    if ((++done & 63) == 0) _progress.Invoke(progLo + (progHi - progLo) * done / total);
                }
            _progress.Invoke(progHi);
            LastEcuDigests = digests;
            return digests;
        }

        /// <summary>
        /// Digest comparison of the ECU against the image, but only over the selected
        /// banks: code blocks (<paramref name="code"/>) and data blocks (<paramref name="data"/>).
        /// </summary>
        public List<int> CompareSectors(byte[] image, bool code, bool data, string stepVerb)
        {
            var diff = new List<int>();
            int total = 0, done = 0;
            // Blocks numbered below 0x20 count as code and the others as data. This first pass
            // only counts sectors, so that progress is a percentage of the selected banks.
            foreach (var b in Ems24WriteProtocol.Blocks) if ((b.NN < 0x20 ? code : data)) total += b.Size / 2048;
            foreach (var b in Ems24WriteProtocol.Blocks)
            {
                if (!(b.NN < 0x20 ? code : data)) continue;
                if (stepVerb != null) Step(stepVerb, b.EcuBase);
                for (int o = 0; o < b.Size; o += 2048)
                {
                    CheckCancel();
                    var ecu = SectorDigestRetry(b.EcuBase + o);
                    if (!Ems24WriteProtocol.SameBytes(ecu, Ems24Protocol.ComputeSectorDigest(image, b.FileOffset + o)))
                        diff.Add(b.EcuBase + o);
                    // total is zero when neither bank is selected; the guard keeps the percentage
                    // from dividing by zero.
                    if ((++done & 63) == 0 && total > 0) _progress.Invoke(done * 100 / total);
                }
            }
            _progress.Invoke(100);
            return diff;
        }

        /// <summary>
        /// The ECU's own digest of ONE sector, read fresh under the same retry the
        /// comparisons of this class use.
        /// </summary>
        public byte[] FreshDigest(int ecuAddr) { return SectorDigestRetry(ecuAddr); }

        /// <summary>
        /// Builds a complete backup of the ECU without erasing or writing anything: the file
        /// image is the base, sectors that differ from it are taken from a saved read in
        /// <paramref name="hints"/> when the ECU's own digest proves them, and the rest are
        /// read with <paramref name="readSector"/> and checked against the ECU's digest.
        /// Every sector of the result is checked against the ECU's digests before it is
        /// returned. <paramref name="diff"/> receives the ECU addresses of the sectors that
        /// differ from the file. Only a user stop propagates System.OperationCanceledException.
        /// </summary>
        public byte[] BuildQuickBackup(byte[] candidate, Func<int, byte[]> readSector,
            IList<KeyValuePair<string, byte[]>> hints, out List<int> diff)
        {
            // Both constants describe the whole flash: 4224 sectors of 2048 bytes make 8650752
            // bytes.
            const int total = 4224, totalBytes = 8650752;
            // A wrong-sized image is refused before any ECU traffic.
            if (candidate == null || candidate.Length != totalBytes)
                throw new Ems24WriteException("EMS2.4 QUICK BACKUP: internal - the file image is not 0x840000 bytes - NOTHING was erased or written");
            _log.Invoke("QUICK BACKUP 1/3: ECU checksum of all " + total + @" sectors (read-only, about 20 s) ...");
            // Step 1 reads all ECU digests, read-only; a Stop press ends the backup here with
            // OperationCanceledException.
            var ecus = ReadAllDigests(0, 100);
            diff = new List<int>();
            var needFile = new List<int>();
            // A sector whose file digest equals the ECU digest is already correct in the clone of
            // the file. Only the others go to needFile, as file offsets.
            foreach (var b in Ems24WriteProtocol.Blocks)
                for (int o = 0; o < b.Size; o += 2048)
                {
                    int fileOff = b.FileOffset + o;
                    if (!Ems24WriteProtocol.SameBytes(ecus[fileOff / 2048], Ems24Protocol.ComputeSectorDigest(candidate, fileOff)))
                    {
                        diff.Add(b.EcuBase + o);
                        needFile.Add(fileOff);
                    }
                }
            _log.Invoke("  " + diff.Count + " of " + total + " sector(s) are not already proven by the file - they come from your saved reads (when the ECU's own checksum proves them) or are read from the ECU.");
            // The clone leaves the caller's image unchanged; only sectors that differ are
            // overwritten.
            var backup = (byte[])candidate.Clone();
            var left = new List<int>();
            int bySaved = 0;
            // One counter per saved read, used only to log where sectors came from.
            var partsUsed = new int[hints == null ? 0 : hints.Count];
            foreach (int fileOff in needFile)
            {
                CheckCancel();
                bool found = false;
                // Saved reads are tried in list order, and the first whose sector digest equals
                // the ECU digest supplies the sector; null or wrong-sized reads are skipped.
                for (int k = 0; hints != null && k < hints.Count && !found; k++)
                {
                    var hint = hints[k].Value;
                    if (hint == null || hint.Length != totalBytes) continue;
                    if (Ems24WriteProtocol.SameBytes(Ems24Protocol.ComputeSectorDigest(hint, fileOff), ecus[fileOff / 2048]))
                    {
                        Array.Copy(hint, fileOff, backup, fileOff, 2048);
                        found = true; bySaved++; partsUsed[k]++;
                    }
                }
                // A sector that no saved read proves must be read from the ECU.
                if (!found) left.Add(fileOff);
            }
            SectorsFromHints = bySaved;
            if (bySaved > 0)
            {
                _log.Invoke("  " + bySaved + " of " + needFile.Count + " sector(s) taken from your saved read - each one is checked against the ECU itself:");
                for (int k = 0; k < partsUsed.Length; k++) if (partsUsed[k] > 0) _log.Invoke("    from your saved read: " + hints[k].Key + ": " + partsUsed[k] + " sector(s)");
            }
            // Each sector is 2 KB, and kb / 20 gives the seconds shown: 100 sectors = 200 KB gives
            // about 10 s, and never less than 1 s.
            int kb = left.Count * 2;
            _log.Invoke("QUICK BACKUP 2/3: reading ONLY " + left.Count + " sector(s) = " + kb + " KB from the ECU (at most about " + Math.Max(1, kb / 20) + " s); every other sector already equals the file or your saved read (proven by the ECU's own checksum) ...");
            int readn = 0, blockbase = -1;
            foreach (int fileOff in left)
            {
                CheckCancel();
                // File offsets below 0x800000 lie at ECU 0x800000 + offset and the rest at offset
                // − 0x800000: file 0x001000 is ECU 0x801000, and file 0x800800 is ECU 0x000800.
                int ecu = fileOff < 0x800000 ? 0x800000 + fileOff : fileOff - 0x800000;
                int b0 = BlockBaseOf(ecu);
                // The step display changes only when the read moves into another block.
                if (b0 != blockbase) { blockbase = b0; Step("Reading", b0); }
                var want = ecus[fileOff / 2048];
                bool ok = false;
                // Up to three reads. From the second on, the ECU digest is also fetched again, so
                // one bad digest reply cannot keep failing a good read.
                for (int t = 1; t <= 3 && !ok; t++)
                {
                    if (t > 1)
                    {
                        _log.Invoke("  sector 0x" + ecu.ToString("X6") + ": read does not match the ECU checksum - reading it again (" + t + "/3)");
                        SafeDrain();
                        want = SectorDigestRetry(ecu);
                    }
                    byte[] got;
                    // A Stop press passes through unchanged; any other failure of readSector ends
                    // the backup at once, without further tries.
                    try { got = readSector(ecu); }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception ex)
                    {
                        string why = ex.Message ?? ""; // a library that throws without a message must not reach the result as null
                        // A message that already starts with EMS2.4 is kept as it is, so the
                        // prefix is not doubled.
                        throw new Ems24WriteException((why.StartsWith("EMS2.4", StringComparison.Ordinal) ? why : "EMS2.4 QUICK BACKUP: " + why) + " - NOTHING was erased or written");
                    }
                    // A read counts only when it is exactly 2048 bytes and its digest equals the
                    // ECU's.
                    if (got != null && got.Length == 2048
                        && Ems24WriteProtocol.SameBytes(Ems24Protocol.ComputeSectorDigest(got, 0), want))
                    {
                        Array.Copy(got, 0, backup, fileOff, 2048);
                        // Stores the digest that was actually matched, which the final check below
                        // compares against.
                        ecus[fileOff / 2048] = want; ok = true;
                    }
                }
                if (!ok) throw new Ems24WriteException("EMS2.4 QUICK BACKUP: sector 0x" + ecu.ToString("X6") + " could not be read correctly (3 tries) - NOTHING was erased or written");
                readn++;
                // Logs every 64th read and the last. Inside this loop left.Count is at least 1, so
                // the percentage never divides by zero.
                if (readn % 64 == 0 || readn == left.Count) { _log.Invoke("  read " + readn + " / " + left.Count + " sectors"); _progress.Invoke(readn * 100 / left.Count); }
            }
            // With nothing to read, the loop above never reports progress, so 100 is sent here.
            if (left.Count == 0) _progress.Invoke(100);
            SectorsRead = left.Count;
            // A final pass over all 4224 sectors of the assembled backup: any sector that does not
            // equal the ECU digest aborts before the backup is returned.
            for (int o = 0; o < totalBytes; o += 2048)
                if (!Ems24WriteProtocol.SameBytes(Ems24Protocol.ComputeSectorDigest(backup, o), ecus[o / 2048]))
                    throw new Ems24WriteException("EMS2.4 QUICK BACKUP: internal check failed at sector 0x" + (o < 0x800000 ? 0x800000 + o : o - 0x800000).ToString("X6") + " - NOTHING was erased or written");
            _log.Invoke("  backup checked: all " + total + " sectors equal the ECU's own checksum");
            _log.Invoke("QUICK BACKUP 3/3: done - backup = file + " + bySaved + " sector(s) from your saved read + " + left.Count + " sector(s) read from the ECU; all " + total + " sectors equal the ECU's own checksum (valid rollback of the whole flash, 8 MB + 256 KB).");
            return backup;
        }

        /// <summary>Sectors of the last quick backup that were taken from a saved read, each checked against the ECU's own digest.</summary>
        public int SectorsFromHints { get; private set; }
        /// <summary>Sectors of the last quick backup that were read from the ECU itself (read-only).</summary>
        public int SectorsRead { get; private set; }

        /// <summary>Base address of the erase block (or the boot block) that contains the ECU address.</summary>
        static int BlockBaseOf(int ecuAddr)
        {
            // A linear search of the block map; an address that lies in no block is returned as it
            // is.
            foreach (var b in Ems24WriteProtocol.Blocks)
                if (ecuAddr >= b.EcuBase && ecuAddr < b.EcuBase + b.Size) return b.EcuBase;
            return ecuAddr;
        }

        /// <summary>
        /// Reads the whole flash against the file once (read-only); sectors that differ
        /// are read twice more, and only those that still differ are returned.
        /// </summary>
        public List<int> FinalVerify(byte[] image)
        {
            _log.Invoke(@"Verifying ECU against the file (read-only): the whole flash, all " + 4224 + " sectors ...");
            // The first pass takes one digest per sector, with the step display showing Verifying.
            var diff = CompareAllSectors(image, "Verifying");
            if (diff.Count == 0) return diff;
            _log.Invoke("  " + diff.Count + " sector(s) did not match on the first read - reading each of them twice more ...");
            var confirmed = new List<int>();
            foreach (int e in diff)
            {
                // Stale frames from the first pass are drained so they are not taken as the
                // re-read's reply.
                SafeDrain();
                // A sector is dropped only when two fresh digests both equal the file's; a single
                // mismatch keeps it as confirmed.
                if (!ReadsBackAs(e, Ems24Protocol.ComputeSectorDigest(image, Ems24WriteProtocol.FileOffset(e)), 2))
                    confirmed.Add(e);
            }
            if (confirmed.Count < diff.Count)
                _log.Invoke("  " + (diff.Count - confirmed.Count) + " of them match when read again (the first reply was not reliable).");
            foreach (int e in confirmed)
                _log.Invoke("  sector 0x" + e.ToString("X6") + " differs from the image (confirmed by the reads after it).");
            return confirmed;
        }

        /// <summary>
        /// Verifies the whole flash and erases, programs and verifies again every block of
        /// this write that still holds a differing sector (the boot block last), up to
        /// <see cref="FinalRounds"/> checks. A differing block that was not part of this
        /// write is reported, never erased. Returns the sectors that still differ.
        /// </summary>
        public List<int> FinalVerifyAndRepair(byte[] image)
        {
            // Each round is one whole-flash check. The loop ends only by returning: clean, with
            // blocks outside the plan, or after FinalRounds checks.
            for (int round = 1; ; round++)
            {
                List<int> suspect;
                try { suspect = FinalVerify(image); }
                catch (Exception ex)
                {
                    // A Stop press is passed on; every other failure becomes an
                    // Ems24WriteException that tells the user to run Write again.
                    if (ex is OperationCanceledException) throw;
                    throw new Ems24WriteException("every written block was verified, but the final check of the whole flash could not finish (" + ex.Message
                        + "). Press Write again with the same file: it compares the ECU with it first.");
                }
                // An empty list means the ECU equals the image.
                if (suspect.Count == 0) return suspect;

                // Block indices come back in map order with the boot block last, and are split
                // into blocks this write planned and blocks it did not.
                var blocks = BlocksOf(suspect);
                var rewrite = blocks.FindAll(bi => _plannedBlocks.Contains(bi));
                var extra = blocks.FindAll(bi => !_plannedBlocks.Contains(bi));
                bool bootIncomplete = rewrite.Exists(delegate (int i) { return Ems24WriteProtocol.Blocks[i].NN == 0; });
                // BootBlockKnownIncomplete makes the retry rules for an incomplete boot block
                // apply to the rewrite below.
                if (bootIncomplete) { _log.Invoke("!!! THE BOOT BLOCK DIFFERS FROM THE IMAGE - DO NOT SWITCH THE ECU OFF."); BootBlockKnownIncomplete(); }

                // Any differing block outside the plan stops the repair entirely, even when
                // planned blocks also differ, so nothing is erased in this round.
                if (extra.Count > 0)
                {
                    foreach (int i in extra) _log.Invoke("!!! block " + Ems24WriteProtocol.Blocks[i].NN.ToString("X2")
                        + " was NOT part of this write, but its check differs from the image. It was NOT erased.");
                    if (extra.Exists(delegate (int i) { return Ems24WriteProtocol.Blocks[i].NN == 0; }))
                    {
                        _log.Invoke("!!! The boot block was not touched by this write. Do not switch off; press Write again with the same file: it compares the ECU with it first.");
                        BootBlockKnownIncomplete();
                    }
                    return suspect;
                }
                // With FinalRounds 3, checks run in rounds 1, 2 and 3, and rewrites happen only
                // after rounds 1 and 2; the third check's result is returned as it is.
                if (round >= FinalRounds)
                {
                    _log.Invoke("!!! " + suspect.Count + " sector(s) still differ from the image after " + round + " checks of the whole flash.");
                    if (bootIncomplete) _log.Invoke("!!! The boot block does not read back as written: keep the ECU powered and the adapter connected, and get help before anything is switched off.");
                    return suspect;
                }
                _log.Invoke("WARNING: the final check found " + suspect.Count + " sector(s) that differ from the image - "
                    + (bootIncomplete ? "their block(s), the boot block last," : "their block(s)")
                    + " are erased, programmed and verified again in this session.");
                _log.Invoke("Erasing and programming again: " + rewrite.Count + " block(s) whose check found a difference ...");
                // Rewriting starts here: from now on a Stop press is only noted.
                _noCancel = true;
                // When a block gives up, WriteBlocks throws and this loop ends; otherwise the next
                // round checks the whole flash again.
                WriteBlocks(image, rewrite);
                _progress.Invoke(100);
            }
        }

        /// <summary>
        /// The erase blocks (and the boot block) that the given ECU addresses lie in,
        /// in the block order of the map, the boot block last.
        /// </summary>
        static List<int> BlocksOf(List<int> ecuAddrs)
        {
            var blocks = Ems24WriteProtocol.Blocks;
            var specific = new List<int>();
            int boot = -1;
            // Every block is tested against every address. The boot block (NN 0) is held back and
            // appended at the end, so it is rewritten after all others.
            for (int i = 0; i < blocks.Length; i++)
            {
                int lo = blocks[i].EcuBase, hi = blocks[i].EcuBase + blocks[i].Size;
                if (ecuAddrs.Exists(delegate (int a) { return a >= lo && a < hi; }))
                {
                    if (blocks[i].NN == 0) boot = i; else specific.Add(i);
                }
            }
            if (boot >= 0) specific.Add(boot);
            return specific;
        }

        /// <summary>One sector's ECU digest with up to DigestTries tries. After a failure outside the protocol the link is re-opened, and stale frames are drained before the digest is asked again.</summary>
        private byte[] SectorDigestRetry(int ecuAddr)
        {
            // attempt counts from 1; the loop ends only by returning a digest or throwing.
            for (int attempt = 1; ; attempt++)
            {
                try { return SectorDigest(ecuAddr); }
                catch (Exception ex)
                {
                    if (ex is OperationCanceledException) throw;
                    // A protocol timeout (Ems24WriteException) keeps the link as it is; any other
                    // failure, such as a link error, first tries one re-open.
                    if (!(ex is Ems24WriteException)) TryRecover();
                    // With DigestTries 3, tries 1 and 2 log and drain, and try 3 throws with the
                    // last error in its message.
                    if (attempt >= DigestTries) throw new Ems24WriteException("no checksum reply for sector 0x" + ecuAddr.ToString("X6") + " after " + attempt + " tries (" + ex.Message + ")");
                    _log.Invoke("  (checksum of sector 0x" + ecuAddr.ToString("X6") + " not received, try " + attempt + "/" + DigestTries + ": " + ex.Message + " - asking again)");
                    SafeDrain();
                }
            }
        }

        /// <summary>True only when <paramref name="reads"/> fresh digests of the sector all equal <paramref name="want"/>.</summary>
        private bool ReadsBackAs(int ecuAddr, byte[] want, int reads)
        {
            // Each read goes through SectorDigestRetry, so a read that fails entirely throws
            // rather than returning false.
            for (int i = 0; i < reads; i++)
                if (!Ems24WriteProtocol.SameBytes(SectorDigestRetry(ecuAddr), want)) return false;
            return true;
        }

        /// <summary>
        /// Asks the link to re-open itself ONCE, when it supports that.
        /// </summary>
        private void TryRecover()
        {
            // A link without recovery support is left alone.
            var rec = _link as IEms24LinkRecovery;
            if (rec == null) return;
            bool ok = false;
            // An exception from the re-open counts as not recovered; only a true result increments
            // LinkRecoveries.
            try { ok = rec.TryRecoverLink(); }
            catch (Exception ex) { _log.Invoke("  (re-opening the link failed: " + ex.Message + ")"); }
            if (ok) LinkRecoveries++;
            _log.Invoke(ok ? "  The link to the ECU was re-opened and the ECU answers." : "  The link to the ECU is not back yet - the next try starts again.");
        }

        /// <summary>
        /// Ping/pong until the ECU's service program answers again, then the stale frames
        /// are drained, so the next erase frame is not missed.
        /// </summary>
        private void Resync()
        {
            // Up to ResyncPings pings, each waiting ResyncPingMs: 72 × 150 ms is about 10.8 s when
            // no reply ever comes.
            for (int i = 1; i <= ResyncPings; i++)
            {
                byte[] p;
                try
                {
                    _link.Send(Ems24WriteProtocol.Ping());
                    // Frames starting with 0x80 or 0x87 are taken, and others are skipped until
                    // ResyncPingMs pass. A link error in send or receive ends the resync at once.
                    p = Recv(f => f.Length > 0 && (f[0] == 0x80 || f[0] == 0x87), ResyncPingMs);
                }
                catch (Exception ex) { _log.Invoke("  (the link is not back yet: " + ex.Message + ")"); return; }
                // Only a 0x80 reply counts; a timeout or an 0x87 frame leads to another ping.
                if (p == null || p[0] != 0x80) continue;
                // A reply to the first ping counts as no resync; a later one increments Resyncs.
                if (i > 1) { Resyncs++; _log.Invoke("  The ECU's service program is in step again (after " + i + " checks)."); }
                SafeDrain();
                return;
            }
            _log.Invoke("  (the ECU's service program did not answer the check - the next try starts anyway)");
        }

        /// <summary>A failed frame exchange keeps stale traffic out of the next one; a closed link is not this function's business.</summary>
        private void SafeDrain()
        {
            // Errors from draining are swallowed, so a failing drain never replaces the error that
            // led to it.
            try { DrainPending(); } catch (Exception) { }
        }

        /// <summary>True when no user interface was provided, or it failed - command-line behaviour.</summary>
        private bool Unattended
        {
            // Once _questionFailed is set, this stays true.
            get { return KeepTrying == null || _questionFailed; }
        }

        /// <summary>
        /// Decides - for a block that has not succeeded yet - whether the write goes on.
        /// Without a user interface it keeps trying up to a limit; otherwise it asks the
        /// screen every third failed try and follows its answer.
        /// </summary>
        private bool KeepGoing(int nn, int failed, string why)
        {
            // Read once, so the question and the limits below see the same state.
            bool bootNotOk = BootBlockIncomplete;

            // With a user interface, the screen is asked only on tries 3, 6, 9 and so on, and its
            // answer is final for that try.
            if (!Unattended && failed % 3 == 0)
            {
                try { return KeepTrying(nn, failed, why, bootNotOk); }
                catch (Exception ex)
                {
                    _questionFailed = true;
                    _log.Invoke("  (the question could not be shown: " + ex.Message + " - from now on the write goes on as on the command line)");
                }
            }

            // Between questions, a run with a user interface always tries again.
            if (!Unattended) return true;
            // Unattended with the boot block intact: with UnattendedTries 10, tries 1 to 9 go on
            // and the 10th gives up.
            if (!bootNotOk) return failed < UnattendedTries;
            // An incomplete boot block keeps being retried, with a warning every tenth try.
            if (failed % 10 == 0) _log.Invoke("!!! THE BOOT BLOCK IS NOT COMPLETE (" + failed + " tries so far) - DO NOT SWITCH THE ECU OFF.");
            if (failed % 10 == 0) _log.Invoke("!!! The program keeps trying in this session, with a growing pause. Stop it only if you accept that the ECU will not start again.");
            // With int.MaxValue this is practically endless for an incomplete boot block.
            return failed < UnattendedBootTries;
        }

        /// <summary>The exception that ends one block after its last failed try, with software's knowledge of the boot block.</summary>
        private Ems24WriteException GiveUp(int nn, int failed, string why)
        {
            // The message depends on the boot block's state, not on which block failed.
            if (BootBlockIncomplete)
            {
                _log.Invoke("!!! THE BOOT BLOCK IS NOT COMPLETE - DO NOT SWITCH THE ECU OFF.");
                _log.Invoke("!!! Without its boot block the ECU will NOT start again, and this program has no boot-mode recovery for EMS2.4.");
                _log.Invoke("!!! This program cannot continue this write once the session is closed. Keep the ECU powered and the adapter connected, and get help before anything is switched off.");
                // Only this exception is built with a second argument, true.
                return new Ems24WriteException("block 0x" + nn.ToString("X2") + (nn == 0 ? " (boot block)" : "") + " failed " + failed + " times (" + why
                    + "). THE BOOT BLOCK IS NOT COMPLETE: do NOT switch the ECU off - it will not start again.", true);
            }
            return new Ems24WriteException("block 0x" + nn.ToString("X2") + " failed " + failed + " times (" + why
                + "). " + (BootBlockWritten ? "The boot block is complete (written and verified in this session)" : "The boot block was not touched")
                + ": read a NEW backup (the ECU has changed, so the old backup no longer matches it) and run Write again - it continues with the blocks that still differ.");
        }

        /// <summary>
        /// Let the ECU breathe between tries: a fixed pause, then the ECU's frames are read
        /// and thrown away - they could otherwise answer the next block's request. Without a
        /// user interface and with the boot block incomplete, the pause grows with every
        /// failure, up to BootRetryPauseMaxMs.
        /// </summary>
        private void PauseBeforeRetry(int failed)
        {
            try
            {
                // Unattended with the boot block incomplete, failed 5 gives min(30000, 1000 × 5) =
                // 5000 ms, and from 30 failures on the pause stays at 30000 ms. The long cast
                // keeps RetryPauseMs × failed from overflowing int.
                long pause = RetryPauseMs;
                if (Unattended && BootBlockIncomplete)
                    pause = Math.Min(BootRetryPauseMaxMs, (long)RetryPauseMs * failed);
                if (pause > 0) System.Threading.Thread.Sleep((int)pause);
                // A filter that rejects every frame turns Recv into a timed drain.
                if (RetryDrainMs > 0) Recv(f => false, RetryDrainMs);
            }
            catch (Exception) { }
        }

        private void CheckCancel()
        {
            // With no callback, or no Stop pressed, nothing happens.
            if (_cancelled == null || !_cancelled()) return;
            // After the first erase, a Stop press is logged once and otherwise ignored.
            if (_noCancel)
            {
                if (!_noted) { _noted = true; _log.Invoke("  Stop pressed - IGNORED: the ECU is being written; stopping now would leave it half-written."); }
                return;
            }
            throw new OperationCanceledException("Stopped by user (before anything was erased).");
        }

        /// <summary>Waits until a frame matching <paramref name="ok"/> arrives or <paramref name="ms"/> pass; null on timeout.</summary>
        byte[] Recv(Func<byte[], bool> ok, int ms)
        {
            // The deadline is computed once, and each Receive waits at most for the time
            // remaining, with a minimum of 1 ms.
            int end = Environment.TickCount + ms;
            while (Environment.TickCount - end < 0)
            {
                byte[] f = _link.Receive(Math.Max(1, end - Environment.TickCount));
                // Frames that fail the filter are discarded, not queued.
                if (f != null && ok(f)) return f;
            }
            return null;
        }

        /// <summary>
        /// 0x4A sector digest: waits for the ack, then for the 8 digest bytes. Returns the 8 bytes.
        /// </summary>
        public byte[] SectorDigest(int ecuAddr)
        {
            // Two replies are expected in order: an ack that matches this address, then the next
            // frame of any kind, which must be 8 bytes.
            _link.Send(Ems24WriteProtocol.SectorDigestReq(ecuAddr));
            byte[] ack = Recv(f => Ems24WriteProtocol.SectorDigestAck(f, ecuAddr), DigestMs);
            if (ack == null) throw new Ems24WriteException("no digest ack for 0x" + ecuAddr.ToString("X6"));
            // Any frame is accepted as the data reply, so a stray frame here fails the length
            // check and raises an error instead of being returned.
            byte[] data = Recv(f => true, DigestMs);
            if (data == null) throw new Ems24WriteException("no digest data for 0x" + ecuAddr.ToString("X6"));
            if (data.Length != 8) throw new Ems24WriteException("unexpected frame instead of the digest data for 0x"
                + ecuAddr.ToString("X6"));
            return data;
        }

        // A stale frame left in the adapter must not be taken for another exchange's reply,
        // so everything waiting is thrown away before a request goes out. The loop is bounded
        // so that a link that keeps delivering frames cannot hang the exchange.
        private void DrainPending()
        {
            // Each Receive waits 1 ms and the first empty one ends the drain, so an idle link
            // costs about 1 ms.
            for (int i = 0; i < 64; i++) if (_link.Receive(1) == null) return;
            _log.Invoke("  (more than 64 stale frames were waiting - the link may be echoing its own requests)");
        }

        /// <summary>
        /// Select block → poll (until 88 01) → erase block → wait erase done.
        /// Erasing block 00 marks the boot block incomplete until it has been written
        /// and verified again.
        /// </summary>
        void SelectAndErase(int nn)
        {
            // Stale frames must not be taken for this block's select answer.
            DrainPending();
            // The boot-block flags change before any frame is sent, so a failure anywhere after
            // this still leaves BootBlockIncomplete true.
            if (nn == 0)
            {
                BootBlockErased = true;
                BootBlockWritten = false;
                // An exception from the notification is swallowed so it cannot stop the erase.
                if (BootBlockStarting != null) { try { BootBlockStarting(); } catch (Exception) { } }
            }
            if (!ErasedBlocks.Contains(nn)) ErasedBlocks.Add(nn);

            _link.Send(Ems24WriteProtocol.SelectBlock(nn));
            // Without a select ack within _ackMs, the erase is not attempted.
            if (Recv(f => Ems24WriteProtocol.SelectAck(f, nn), _ackMs) == null) throw new Ems24WriteException("no 89 select ack for block 0x" + nn.ToString("X2"));

            bool ready = false;
            // Up to 100 polls, 150 ms apart while not ready, so about 15 s plus reply times before
            // the block is given up as never ready.
            for (int i = 0; i < 100 && !ready; i++)
            {
                CheckCancel();
                _link.Send(Ems24WriteProtocol.PollReady());
                // A missing poll reply is an error at once; only a reply that is not ready leads
                // to another poll.
                byte[] reply = Recv(Ems24WriteProtocol.IsPollReply, _ackMs);
                if (reply == null) throw new Ems24WriteException("no 88 poll reply for block 0x" + nn.ToString("X2"));
                if (Ems24WriteProtocol.PollIsReady(reply)) ready = true; else System.Threading.Thread.Sleep(150);
            }
            if (!ready) throw new Ems24WriteException("block 0x" + nn.ToString("X2") + " never became ready (88 01)");

            // A late poll reply must not be taken for the erase-done.
            DrainPending();
            _link.Send(Ems24WriteProtocol.EraseBlock(nn));
            // The erase-done reply may take up to _eraseMs, 10 s by default.
            if (Recv(f => Ems24WriteProtocol.EraseDone(f, nn), _eraseMs) == null) throw new Ems24WriteException("no erase-done (88 01) for block 0x" + nn.ToString("X2"));
            // Counted only after the erase-done reply has arrived.
            BlocksErased++;
        }

        /// <summary>
        /// Program one 512-byte block: 87 header, 64 × 8-byte data frames, 87 done ack.
        /// </summary>
        void ProgramBlock(int ecuAddr, byte[] data512)
        {
            // Throws only while _noCancel is unset; both callers of WriteBlocks set it before this
            // method can run.
            CheckCancel();
            _link.Send(Ems24WriteProtocol.ProgramHeader(ecuAddr));
            if (Recv(f => Ems24WriteProtocol.ProgramHeaderAck(f, ecuAddr), _ackMs) == null)
                throw new Ems24WriteException("no 87 header ack for 0x" + ecuAddr.ToString("X6"));

            byte[] last = null;
            // 512 bytes go out as 64 frames of 8 bytes, with no reply awaited between them.
            for (int o = 0; o < 512; o += 8)
            {
                last = new byte[8];
                Array.Copy(data512, o, last, 0, 8);
                _link.Send(last);
            }

            // The done ack is matched against the last 8-byte frame sent, and the timeout is at
            // least 1000 ms even when _ackMs is shorter.
            if (Recv(f => Ems24WriteProtocol.ProgramDoneAck(f, last), Math.Max(_ackMs, 1000)) == null)
                throw new Ems24WriteException("no 87 done ack for 0x" + ecuAddr.ToString("X6"));
            Programmed++;
        }

        /// <summary>
        /// True when all n bytes from off are 0xFF; such 512-byte pieces are skipped when
        /// programming and left out of the progress total.
        /// </summary>
        static bool AllFF(byte[] img, int off, int n)
        {
            for (int i = 0; i < n; i++) if (img[off + i] != 0xFF) return false;
            return true;
        }

        /// <summary>
        /// Keeps each boot problem at most once, since several checks can report the same kind.
        /// </summary>
        static void AddOnce(List<Ems24BootProblem> list, Ems24BootProblem p) { if (!list.Contains(p)) list.Add(p); }

        /// <summary>
        /// EMS2.4 write: checks the image (and the backup, when given), compares the whole
        /// flash with the ECU's own 0x4A digests, refuses an image whose boot block is not
        /// valid for this ECU, then erases, programs and verifies ONLY the blocks that
        /// differ - data blocks first, the boot block last:
        ///
        ///   for each block that differs:
        ///     select block → poll until 88 01 → erase block
        ///     for each 512-byte block of the file that is not all 0xFF:
        ///       87 header → 64 × 8-byte data frames → 87 done ack
        ///     verify every sector of the block with the 0x4A digest
        /// </summary>
        public void RunSimple(byte[] image, byte[] backup)
        {
            // Nothing is sent before these checks, and both image and backup must be the full
            // 0x840000 bytes.
            if (image == null || image.Length != 0x840000) throw new Ems24WriteException("EMS2.4 image must be exactly 0x840000 bytes (IntFl + EEprom)");
            if (backup != null && backup.Length != 0x840000) throw new Ems24WriteException("backup must be a 0x840000 EMS2.4 read - NOTHING was erased or written");
            // An image that still holds the identity placeholder is refused before
            // anything is erased or written.
            if (Ems24Scope.TdMarkerInIdentity(image)) throw new Ems24WriteException("REFUSED before anything was sent: the image holds the TransData identity placeholder in its identity sectors - written as it is, it would leave the ECU unable to start. NOTHING was erased or written.");
            // What the container holds - printed before anything else.
            foreach (string note in Ems24Scope.ContainerLines(image)) _log.Invoke("checksum: " + note);
            foreach (string note in Checksums.DescribeParts(image, 0x800000)) _log.Invoke("checksum: " + note);
            _log.Invoke("checksum: every sector is also verified with the ECU's own 0x4A digest (CRC-32D || CRC-32).");
            // Header problems are only logged as warnings; they do not refuse the write.
            var hdrProblems = FlashMap.ValidateBlockHeaders(ChecksumFamily.Ems24, image);
            _log.Invoke("block identity: 36 blocks (32 code + 4 data), each programmed from its own file offset"
                + (hdrProblems.Count == 0 ? " - header check OK." : ":"));
            foreach (string p in hdrProblems) _log.Invoke("  WARNING: " + p);

            _log.Invoke("Comparing ECU with file (EMS2.4 0x4A digest of every 2 KB sector, read-only) ...");
            var blocks = Ems24WriteProtocol.Blocks;
            const int total = 0x1080; // 2 KB sectors of the whole flash
            // differ counts sectors, while diffBlocks holds block indices.
            int done = 0, differ = 0;

            var diffBlocks = new List<int>();
            var ecuBoot = new byte[128][]; // ECU digests of the boot block's sectors
            int bootDiff = -1; // first ECU address where the backup differs from the ECU, -1 = none
            for (int k = 0; k < blocks.Length; k++)
            {
                var b = blocks[k];
                bool anyDiff = false;
                for (int o = 0; o < b.Size; o += 2048)
                {
                    CheckCancel();
                    int ecuAddr = b.EcuBase + o;
                    int fileOff = b.FileOffset + o;
                    var ecu = SectorDigestRetry(ecuAddr);
                    // The boot block's digests are kept, indexed by sector within the block, for
                    // the boot check below.
                    if (b.NN == 0) ecuBoot[o / 2048] = ecu;
                    if (!Ems24WriteProtocol.SameBytes(ecu, Ems24Protocol.ComputeSectorDigest(image, fileOff)))
                    {
                        anyDiff = true;
                        differ++;
                    }
                    // The backup is compared with the ECU over the whole flash, and only the first
                    // mismatch is kept.
                    if (backup != null && bootDiff < 0 && !Ems24WriteProtocol.SameBytes(ecu, Ems24Protocol.ComputeSectorDigest(backup, fileOff))) bootDiff = ecuAddr;
                    // The comparison fills 0 to 10 percent (done × 10 / 4224), and WriteBlocks
                    // then reports from 10 to 99.
                    if ((++done & 63) == 0) _progress.Invoke(done * 10 / total);
                }
                if (anyDiff) diffBlocks.Add(k);
            }
            _log.Invoke("  " + differ + @" sector(s) differ; " + diffBlocks.Count + " of " + blocks.Length + " blocks will be written.");
            if (backup != null)
            {
                // A backup that does not equal the ECU refuses the write before any erase.
                if (bootDiff >= 0) throw new Ems24WriteException("the backup does NOT match the ECU at 0x" + bootDiff.ToString("X6")
                    + " - the ECU has changed since this backup was made (for example after a stopped write), or the backup is from another ECU: read a NEW backup. Not a valid rollback, NOTHING was erased or written");
                _log.Invoke("  backup verified: it matches the ECU (valid rollback).");
            }
            // When nothing differs, the method returns without erasing anything or setting
            // _noCancel.
            if (diffBlocks.Count == 0) { _log.Invoke("ECU already holds exactly this file - nothing erased, nothing written."); _progress.Invoke(100); return; }
            // Ems24Scope.DataBlocksFirst decides the order, given a test for blocks whose image is
            // all 0xFF; the boot block is then moved to the end below, whatever that order is.
            Ems24Scope.DataBlocksFirst(diffBlocks, i => AllFF(image, blocks[i].FileOffset, blocks[i].Size));

            // The boot block (NN 00) is checked against the ECU before anything is erased
            // and is written after all other blocks.
            int bi = diffBlocks.FindIndex(delegate (int i) { return blocks[i].NN == 0; });
            // The boot checks run only when the boot block is among the blocks to write.
            if (bi >= 0)
            {
                var bootProblems = Ems24Scope.CheckBootBlock(image);
                // With a backup, the boot bytes at 4..7 must equal the image's.
                if (backup != null)
                {
                    for (int o = 4; o < 8; o++) if (image[o] != backup[o]) { AddOnce(bootProblems, Ems24BootProblem.BootCode); break; }
                }
                // The boot code must be the ECU's own, and every non-blank sector of the
                // rest of the boot block must equal what the ECU holds.
                for (int o = 0x1000; o < 0x4000; o += 2048) if (!Ems24WriteProtocol.SameBytes(Ems24Protocol.ComputeSectorDigest(image, o), ecuBoot[o / 2048])) { AddOnce(bootProblems, Ems24BootProblem.BootCode); break; }
                // ecuBoot is indexed by o / 2048, so offset 0x4000 is entry 8. These loops treat
                // image bytes from offset 0 as the boot block.
                for (int o = 0x4000; o < 0x40000; o += 2048)
                    if (!AllFF(image, o, 2048) && !Ems24WriteProtocol.SameBytes(Ems24Protocol.ComputeSectorDigest(image, o), ecuBoot[o / 2048]))
                    { AddOnce(bootProblems, Ems24BootProblem.BootBlockData); break; }
                // Any problem refuses the write, and nothing has been erased yet.
                if (bootProblems.Count > 0) throw new Ems24WriteException("REFUSED before anything was erased: the boot block of the image is not a valid EMS2.4 boot block (" + Ems24Scope.ProblemsText(bootProblems) + "). NOTHING was erased or written.");
                _log.Invoke("  Boot block check OK: boot word, start address, both container checksums, and the boot code is this ECU's own; serial " + Ems24Protocol.UnitSerial(image));
                // Moves the boot block from its place to the end of the list when it is not there
                // already.
                if (bi != diffBlocks.Count - 1)
                {
                    int boot = diffBlocks[bi]; diffBlocks.RemoveAt(bi); diffBlocks.Add(boot);
                    _log.Invoke("  boot block (0x800000, serial) differs: it will be written LAST.");
                }
            }

            CheckCancel(); // a Stop pressed while the comparison ran must not fall through to the first erase
            _noCancel = true; // from the first erase on the write is decided - a Stop press is only noted, not honoured
            // The blocks this run may erase; FinalVerifyAndRepair never erases any other.
            _plannedBlocks.Clear();
            // The indices saved here define what FinalVerifyAndRepair may later erase.
            foreach (int pi in diffBlocks) _plannedBlocks.Add(pi);
            WriteBlocks(image, diffBlocks);
            _progress.Invoke(100);
        }

        /// <summary>The write loop: each block in order is erased, checked blank, programmed and verified, with tries as KeepGoing decides.</summary>
        void WriteBlocks(byte[] image, List<int> order)
        {
            var blocks = Ems24WriteProtocol.Blocks;
            // Counts only the non-0xFF 512-byte pieces, the same pieces the loop programs, so
            // progress reaches 99 at the last one.
            int totalSectors = 0;
            foreach (int i in order)
                for (int o = 0; o < blocks[i].Size; o += 512)
                    if (!AllFF(image, blocks[i].FileOffset + o, 512)) totalSectors++;
            int flashed = 0;
            foreach (int i in order)
            {
                var b = blocks[i];
                bool bootBlock = b.NN == 0;
                // Remembered so a retry restarts this block's share of the progress count instead
                // of adding to it.
                int flashedBefore = flashed;
                for (int attempt = 1; ; attempt++)
                {
                    try
                    {
                        flashed = flashedBefore;
                        _log.Invoke("Block 0x" + b.NN.ToString("X2") + " (ECU 0x" + b.EcuBase.ToString("X6") + ", " + (b.Size / 1024) + " KB)" + (attempt > 1 ? "  (attempt " + attempt + ")" : ""));
                        Step("Erasing", b.EcuBase);
                        // Every attempt begins with a fresh erase, so a partly programmed block is
                        // never programmed over.
                        SelectAndErase(b.NN);
                        // Every 2 KB sector must read back with the blank digest before any
                        // programming starts.
                        for (int o = 0; o < b.Size; o += 2048)
                            if (!Ems24WriteProtocol.SameBytes(SectorDigestRetry(b.EcuBase + o), Ems24Protocol.BlankSectorDigest))
                                throw new Ems24WriteException("sector 0x" + (b.EcuBase + o).ToString("X6") + " not blank after erase");

                        int touched = 0;
                        for (int o = 0; o < b.Size; o += 512)
                        {
                            int fileOff = b.FileOffset + o;
                            // All-0xFF pieces are skipped, but verification still compares each
                            // whole sector, 0xFF bytes included, with the file.
                            if (AllFF(image, fileOff, 512)) continue;
                            if (touched == 0) Step("Writing", b.EcuBase);
                            var data = new byte[512];
                            Array.Copy(image, fileOff, data, 0, data.Length);
                            ProgramBlock(b.EcuBase + o, data);
                            touched++;
                            flashed++;
                            // Example: 45 of 90 pieces gives 10 + 45 × 90 / 90 = 55 percent,
                            // capped at 99 until RunSimple or the repair reports 100.
                            _progress.Invoke(Math.Min(99, 10 + (totalSectors > 0 ? flashed * 90 / totalSectors : 90)));
                        }

                        Step("Verifying", b.EcuBase);
                        // A sector that does not match raises an error, which retries the whole
                        // block from its erase.
                        for (int o = 0; o < b.Size; o += 2048)
                            if (!Ems24WriteProtocol.SameBytes(SectorDigestRetry(b.EcuBase + o), Ems24Protocol.ComputeSectorDigest(image, b.FileOffset + o)))
                                throw new Ems24WriteException("VERIFY FAILED: sector 0x" + (b.EcuBase + o).ToString("X6") + " != file after programming");

                        // Set only after every sector has verified; this ends BootBlockIncomplete.
                        if (bootBlock) BootBlockWritten = true;
                        _log.Invoke("  erased, programmed " + touched + " block(s), all sectors verified == file.");
                        break;
                    }
                    catch (Exception ex)
                    {
                        // Errors outside the protocol carry their type name, so the log shows what
                        // failed.
                        string why = ex is Ems24WriteException ? ex.Message : ex.GetType().Name + ": " + ex.Message;
                        _log.Invoke("  block 0x" + b.NN.ToString("X2") + " attempt " + attempt + " failed: " + why);
                        // A failure outside the protocol may lie in the link: try to re-open it.
                        if (!(ex is Ems24WriteException)) TryRecover();
                        // GiveUp's exception ends the write and leaves every later block in the
                        // list unwritten.
                        if (!KeepGoing(b.NN, attempt, why)) throw GiveUp(b.NN, attempt, why);
                        _log.Invoke(bootBlock
                            ? "WARNING: boot block, try " + attempt + " did not complete - erasing and writing it again in the same session. Keep the ECU switched ON."
                            : "WARNING: one block, try " + attempt + " did not complete - erasing and writing it again in the same session.");
                        // The pause, the drain and the resync all run before the next attempt's
                        // erase.
                        PauseBeforeRetry(attempt);
                        // The ECU's service program must accept our erase frame again
                        // before its next one goes out (see Resync).
                        Resync();
                    }
                }
            }
        }
    }
}
