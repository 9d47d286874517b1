/*
 * Flashes a 4 MB image to the ECU over a CAN link and builds rollback backups, deciding what to
 * touch by comparing the ECU's 8-byte per-sector digests with digests computed from the file.
 * RunSimple validates and repairs the image, compares all 2048 sectors of 2048 bytes, then erases,
 * blank-checks, programs in 512-byte blocks and verifies only the region windows that differ, with
 * the L0 window last and up to three attempts per window. CompareAllSectors and BuildQuickBackup
 * reuse the same digest reader and share LastEcuDigests, so the quick backup must run its own
 * compare before it triages sectors. Cancellation, the damaged-window list and the block-step
 * state are instance fields shared by every call, so one writer should run one session at a time.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Welvetro
{
    // Drives an WELVETRO ECU flash session (protocol: see Ems23WriteProtocol).
    //
    // Safety design:
    //  - The ECU's 8-byte sector digests are compared with the file BEFORE anything
    //    is written; only windows that differ are erased and rewritten. An ECU already
    //    equal to the file gets no erase and no write at all.
    internal sealed class Ems23SafeWriter
    {
        /// <summary>
        /// Default wait for a single protocol reply such as a lock, select or block
        /// acknowledgement; the block-done wait in ProgramBlock never uses less than 1000 ms.
        /// </summary>
        public const int DefaultAckTimeoutMs = 500;
        /// <summary>
        /// Default wait for the erase-complete reply in EraseWindow, which takes far longer than an
        /// ordinary acknowledgement.
        /// </summary>
        public const int DefaultEraseTimeoutMs = 10000;
        // Cancel is checked between operations and before every 512 B block -
        // an in-flight block always completes (never cancel mid-handshake).
        // A digest read has two steps: acknowledgement first, then the data.
        public const int DigestTimeoutMs = 2000;

        /// <summary>
        /// Every frame goes out and comes back through this link; the writer assumes it is the only
        /// reader of the reply ID, because ReceiveUntil discards frames it does not want.
        /// </summary>
        private readonly IEms23Link _link;
        private readonly int _ackTimeoutMs;
        private readonly int _eraseTimeoutMs;
        private readonly Action<string> _log;
        private Action<int> _progress;
        /// <summary>
        /// Volatile so that a stop set from the UI thread is seen by the worker thread running the
        /// flash loop without any lock.
        /// </summary>
        private volatile bool _cancelRequested;
        private readonly Func<bool> _externalCancelled;
        // Reports block steps (verb, address) to the caller.
        public Action<string, uint> SectorStep;
        /// <summary>
        /// Non-null only during CompareAllSectors when a SectorStep handler exists; the digest
        /// readers test it before reporting block steps.
        /// </summary>
        private string _stepVerb;
        /// <summary>
        /// Block start addresses already reported in the current compare, so a block is announced
        /// once even if its sectors are visited again.
        /// </summary>
        private readonly System.Collections.Generic.HashSet<int> _stepped =
            new System.Collections.Generic.HashSet<int>();
        // Fast digest reads: requests in flight at a time (1 = one request at a time).
        public int PipelineDepth = 2;
        // Set once writing has started: cancellation is then only NOTED, never acted
        // on, because stopping halfway would leave the ECU half-written.
        private bool _noCancel;
        /// <summary>
        /// Ensures the "stop ignored" message is logged only once per session, however often
        /// CheckCancel runs after writing has begun.
        /// </summary>
        private bool _cancelNoted;
        // Lets RunSimple keep stray data in blank file sectors outside the region
        // windows: those sectors take the backup's bytes instead of being a hard stop.
        public bool AllowStrayGapData;
        /// <summary>
        /// Setting this to true only takes effect at the next CheckCancel; before writing starts
        /// that call throws, and afterwards the request is merely logged.
        /// </summary>
        public bool CancelRequested
        {
            get { return _cancelRequested; }
            set { _cancelRequested = value; }
        }

        /// <summary>
        /// Count of 512-byte blocks acknowledged as programmed, including blocks from window
        /// attempts that later failed and were redone.
        /// </summary>
        public int Programmed { get; private set; }
        public int WindowsErased { get; private set; }
        /// <summary>
        /// Each window index appears once even if a retry erased it a second time, while
        /// WindowsErased counts every erase.
        /// </summary>
        public readonly List<int> ErasedWindowIndexes = new List<int>();
        /// <summary>
        /// Sectors confirmed blank after erase, summed over all attempts and windows.
        /// </summary>
        public int SectorsVerifiedBlank { get; private set; }

        // Repair mode: ECU windows whose cells are believed unreadable. IsDamaged and
        // ReadDigests share this one definition of "do not read this area" - there must
        // never be a second place that decides it.
        public readonly List<int> DamagedWindows = new List<int>();

        /// <summary>
        /// Null log and progress callbacks are replaced with no-op delegates, so the rest of the
        /// class calls them without null checks; a null externalCancelled means only
        /// CancelRequested can stop the run.
        /// </summary>
        public Ems23SafeWriter(IEms23Link link,
                               Action<string> log, Action<int> progress,
                               Func<bool> externalCancelled = null,
                               int ackTimeoutMs = DefaultAckTimeoutMs,
                               int eraseTimeoutMs = DefaultEraseTimeoutMs)
        {
            _link = link;
            _log = log ?? delegate { };
            _progress = progress ?? delegate { };
            _externalCancelled = externalCancelled;
            _ackTimeoutMs = ackTimeoutMs;
            _eraseTimeoutMs = eraseTimeoutMs;
        }

        /// <summary>
        /// Any exception from the caller's step handler is swallowed, so a failing UI callback can
        /// never interrupt an erase or program sequence.
        /// </summary>
        void Step(string v, int a)
        {
            Action<string, uint> h = SectorStep;
            if (h == null) return;
            try { h(v, (uint)a); } catch { }
        }
        // Each block is reported once, at its first sector.
        void StepIfBlockStart(int a)
        {
            // Block steps are reported only while a compare has set a verb; the address is
            // reported only if TdFormat.IsBlockStart accepts it and it has not already been
            // reported in this compare.
            if (_stepVerb == null) return;
            if (!TdFormat.IsBlockStart((uint)a)) return;
            if (!_stepped.Add(a)) return;
            Step(_stepVerb, a);
        }

        /// <summary>
        /// All requests go to one fixed ID and ReceiveUntil reads replies from one other fixed ID,
        /// so the request and reply directions never mix.
        /// </summary>
        void Send(byte[] frame)
        {
            _link.Send(0x7E0, frame);
        }

        // Reads frames until the predicate accepts one or the timeout elapses.
        byte[] ReceiveUntil(Func<byte[], bool> predicate, int timeoutMs)
        {
            // Absolute deadline in TickCount milliseconds; each Receive gets only the time still
            // left, so the total wait stays near timeoutMs even when many unwanted frames arrive.
            int deadline = Environment.TickCount + timeoutMs;
            while (Environment.TickCount - deadline < 0)
            {
                int remaining = deadline - Environment.TickCount;
                if (remaining <= 0) return null;
                byte[] f = _link.Receive(0x7E8, remaining);
                // Frames the predicate rejects are dropped, not buffered, so a later call will
                // never see them; passing an always-false predicate therefore drains the link for
                // the whole timeout.
                if (f != null && predicate(f)) return f;
            }
            return null;
        }

        void CheckCancel()
        {
            // Stop button or external cancel: throws before writing starts, only noted afterwards.
            if (!_cancelRequested && (_externalCancelled == null || !_externalCancelled())) return;
            if (_noCancel)
            {
                if (!_cancelNoted)
                {
                    _cancelNoted = true;
                    _log("  Stop pressed - IGNORED: the ECU is being written; stopping now would leave it half-written.");
                }
                return;
            }
            // The message can promise that nothing was erased, because _noCancel is set
            // immediately before the first erase in RunSimple.
            throw new OperationCanceledException("Stopped by user (before anything was erased).");
        }

        // Acknowledged digest read. Returns the 8-byte digest frame.
        public byte[] SectorDigest(int address)
        {
            // The acknowledgement must match the expected ack for this exact address, so replies
            // left over from other sectors are skipped until the right one arrives or 2000 ms
            // pass.
            CheckCancel();
            Send(Ems23WriteProtocol.SectorDigestRequest(address));
            byte[] want = Ems23WriteProtocol.SectorDigestAck(address);
            byte[] ack = ReceiveUntil(
                f => Ems23WriteProtocol.SameBytes(f, want),
                DigestTimeoutMs);
            if (ack == null)
                throw new Ems23WriteException("no digest acknowledgement for sector 0x" + address.ToString("X6"));
            // The data step accepts any 8-byte frame that arrives after the matching ack, with a
            // second, separate 2000 ms limit.
            byte[] data = ReceiveUntil(f => f.Length == 8, DigestTimeoutMs);
            if (data == null)
                throw new Ems23WriteException("no digest data for sector 0x" + address.ToString("X6"));
            return data;
        }

        // Sector digests for [baseAddr, baseAddr+length). Several requests are sent
        // before the first answer comes back; every answer is matched to the address
        // it was requested for, and on any mismatch the remaining sectors are read one
        // at a time. If a damaged area was set (DamagedWindows), its sectors are NOT
        // read: their result is UnknownDigest.
        public byte[][] ReadDigests(int baseAddr, int length, int progLo, int progHi)
        {
            // A negative progHi means a silent read: _progress is swapped for a no-op for the
            // whole call and restored in finally even if the read throws, so the nested readers
            // can call it freely.
            bool report = progHi >= 0;
            Action<int> saved = _progress;
            if (!report) _progress = delegate { };
            try { return ReadDigestsCore(baseAddr, length, progLo, progHi, report); }
            finally { _progress = saved; }
        }

        /// <summary>
        /// A sector is damaged when it falls inside the base/length range of any region listed in
        /// DamagedWindows; the result follows that list as RunSimple removes windows from it after
        /// erasing them.
        /// </summary>
        public bool IsDamaged(int address)
        {
            foreach (int ri in DamagedWindows)
            {
                int[] reg = Ems23WriteProtocol.Regions[ri];
                if (address >= reg[0] && address < reg[0] + reg[1]) return true;
            }
            return false;
        }

        byte[][] ReadDigestsCore(int baseAddr, int length, int progLo, int progHi, bool report)
        {
            // Without damaged windows the whole range is read in one go; otherwise undamaged
            // sectors are grouped into contiguous runs, each read separately.
            if (DamagedWindows.Count == 0)
                return ReadDigestsPlain(baseAddr, length, progLo, progHi, report);

            int n = length / 2048;
            byte[][] res = new byte[n][];
            int start = -1, skip = 0;
            // The loop runs one step past the last sector (i == n) so that a run of readable
            // sectors reaching the end of the range is still flushed.
            for (int i = 0; i <= n; i++)
            {
                bool dmg = i < n && IsDamaged(baseAddr + i * 2048);
                // A readable sector only extends or opens the current run; the reading happens
                // when a damaged sector or the end of the range closes it.
                if (i < n && !dmg) { if (start < 0) start = i; continue; }
                if (start >= 0)
                {
                    // Each run gets its own slice of the progress range, for example sectors 0 to
                    // 1024 of 2048 with progress 0..10 report from 0 to 5.
                    byte[][] part = ReadDigestsPlain(baseAddr + start * 2048, (i - start) * 2048,
                        progLo + (progHi - progLo) * start / n, progLo + (progHi - progLo) * i / n, false);
                    Array.Copy(part, 0, res, start, part.Length);
                    start = -1;
                }
                // The shared UnknownDigest instance marks the skipped sector, so RunSimple can
                // recognise it by reference.
                if (i < n) { res[i] = UnknownDigest; skip++; }
            }
            if (report)
            {
                _progress(progHi);
                _log("  ECU digests: " + (n - skip) + " sectors read, " + skip + " sectors of the damaged area NOT read (repair mode)");
            }
            return res;
        }

        byte[][] ReadDigestsPlain(int baseAddr, int length, int progLo, int progHi, bool report)
        {
            // One result slot per 2048-byte sector; a 4 MB range gives 2048 slots.
            int n = length / 2048;
            byte[][] res = new byte[n][];
            int t0 = Environment.TickCount;
            bool pipelined = false;
            if (PipelineDepth > 1)
            {
                // Only the pipelined reader fills slots up to where it failed; the loop below
                // reads every slot it left null one request at a time, so the returned digests are
                // complete either way.
                try { ReadDigestsPipelined(baseAddr, n, res, progLo, progHi); pipelined = true; }
                catch (Ems23WriteException ex)
                {
                    int got = 0; foreach (byte[] g in res) if (g != null) got++;
                    _log("  (fast digest mode stopped after " + got + " of " + n + " sectors: " + ex.Message +
                        " - switching to one request at a time; result is unaffected)");
                    // The fallback is permanent for this writer, so later reads in the same
                    // session do not retry the fast mode.
                    PipelineDepth = 1;
                    // Drains late acknowledgements and data from requests that were already in
                    // flight, so they cannot be taken as answers to the one-at-a-time requests
                    // that follow.
                    ReceiveUntil(delegate { return false; }, 300);  // let strays after a missed request die down
                }
            }
            for (int i = 0; i < n; i++)
            {
                if (res[i] == null)
                {
                    res[i] = SectorDigest(baseAddr + i * 2048);
                    if (_stepVerb != null) StepIfBlockStart(baseAddr + i * 2048);
                    // Progress is reported every 128 sectors; for example, at i = 1024 of 2048
                    // with a 0..10 range the value is 5.
                    if ((i & 127) == 0) _progress(progLo + (progHi - progLo) * i / n);
                }
            }
            if (report)
            {
                _progress(progHi);
                // Integer division to tenths, then a double: 15432 ms becomes 154, then 15.4
                // seconds.
                double s = (Environment.TickCount - t0) / 100 / 10.0;
                _log("  ECU digests: " + n + " sectors in " + s + " s" + (pipelined ? " (" + PipelineDepth + " requests in flight)" : " (one at a time)"));
            }
            return res;
        }

        // n sectors from baseAddr: up to PipelineDepth requests go out back to back,
        // then the ACK/data answers are read in order and matched to the sector they
        // belong to. Missed requests are not resent - the caller redoes any gaps one
        // at a time.
        void ReadDigestsPipelined(int baseAddr, int n, byte[][] res, int progLo, int progHi)
        {
            // sent counts requests issued and gotN counts digests received in order; answers are
            // always consumed for sector gotN, the oldest request still open.
            int sent = 0, gotN = 0;
            while (gotN < n)
            {
                // Keep the link full, but never run more than PipelineDepth sectors ahead.
                while (sent < n && sent - gotN < PipelineDepth)
                {
                    CheckCancel();
                    Send(Ems23WriteProtocol.SectorDigestRequest(baseAddr + sent * 2048));
                    sent++;
                }
                int a = baseAddr + gotN * 2048;
                byte[] want = Ems23WriteProtocol.SectorDigestAck(a);
                // Any 8-byte frame starting 0x8A is taken as an acknowledgement and then must
                // equal the expected ack for sector gotN; an ack for another sector means requests
                // and answers no longer line up, so the fast mode is abandoned.
                byte[] ack = ReceiveUntil(delegate(byte[] f)
                    { return f.Length == 8 && f[0] == 0x8A; }, DigestTimeoutMs);
                if (ack == null || !Ems23WriteProtocol.SameBytes(ack, want))
                    throw new Ems23WriteException(ack == null
                        ? "no acknowledgement for sector 0x" + a.ToString("X6")
                        : "unexpected reply " + Ems23WriteProtocol.ToHex(ack) +
                            " instead of the acknowledgement for sector 0x" + a.ToString("X6"));
                // The data step accepts any 8-byte frame, so the check below catches the case
                // where the next sector's acknowledgement arrived in place of this sector's
                // digest.
                byte[] data = ReceiveUntil(delegate(byte[] f) { return f.Length == 8; }, DigestTimeoutMs);
                if (data == null)
                    throw new Ems23WriteException("no digest data for sector 0x" + a.ToString("X6"));
                // The NEXT sector's acknowledgement in place of the data: the digest is missing.
                if (data[0] == 0x8A &&
                    Ems23WriteProtocol.SameBytes(data, Ems23WriteProtocol.SectorDigestAck(a + 2048)))
                    throw new Ems23WriteException("the digest of sector 0x" + a.ToString("X6") + " is missing (next acknowledgement came first)");
                if (_stepVerb != null) StepIfBlockStart(a);
                res[gotN++] = data;
                // Progress every 128 received sectors, scaled the same way as in the one-at-a-time
                // loop.
                if ((gotN & 127) == 0) _progress(progLo + (progHi - progLo) * gotN / n);
            }
        }

        // Lock commands (each answered by an 89), select until READY (40 01), erase,
        // then wait for the erase-complete reply. Fails loudly on any missing reply.
        public void EraseWindow(int index)
        {
            // Lock, select and erase follow one strict order; a missing reply at any stage throws
            // before the erase command is sent.
            CheckCancel();
            int baseAddr = Ems23WriteProtocol.Regions[index][0];
            int length = Ems23WriteProtocol.Regions[index][1];
            foreach (byte[][] cmd in Ems23WriteProtocol.RegionLockCommands(index))
            {
                foreach (byte[] fr in cmd) Send(fr);
                // The expected 89 reply must repeat the second byte of the command group's first
                // frame, which ties each reply to its own lock command.
                byte sub = cmd[0][1];
                if (ReceiveUntil(delegate(byte[] f)
                    { return f.Length == 8 && f[0] == 0x89 && f[1] == sub; },
                    _ackTimeoutMs) == null)
                    throw new Ems23WriteException("no 89 reply to lock-register command " +
                        Ems23WriteProtocol.ToHex(cmd[0]) + " - NOT erasing");
            }
            bool ready = false;
            // Up to 100 select rounds with 200 ms pauses, so a slow ECU gets about 20 seconds plus
            // reply waits to report ready; any reply other than 40 01 counts as not ready yet.
            for (int attempt = 0; attempt < 100 && !ready; attempt++)
            {
                CheckCancel();
                foreach (byte[] sel in Ems23WriteProtocol.RegionSelectFrames(index)) Send(sel);
                byte[] ack = ReceiveUntil(delegate(byte[] f)
                    { return f.Length == 8 && f[0] == 0x40; }, _ackTimeoutMs);
                if (ack == null) throw new Ems23WriteException("no reply to select for window 0x" + baseAddr.ToString("X6") + " - NOT erasing");
                // Only the exact 40 01 reply lets the erase proceed; no reply at all is treated as
                // a hard failure, not as "busy".
                if (ack[1] == 0x01) { ready = true; break; }
                // Not ready yet: wait before the next select.
                Thread.Sleep(200);
            }
            if (!ready) throw new Ems23WriteException("ECU never reported ready (40 01) for window 0x" + baseAddr.ToString("X6") + " - NOT erasing");
            // The erase covers the whole window from its base address, and completion is accepted
            // only from a reply that WindowEraseDone ties to this base and length.
            Send(Ems23WriteProtocol.WindowErase(baseAddr, length));
            byte[] done = ReceiveUntil(
                f => Ems23WriteProtocol.WindowEraseDone(f, baseAddr, length),
                _eraseTimeoutMs);
            if (done == null)
                throw new Ems23WriteException("no erase-complete (0x88) reply for window 0x" + baseAddr.ToString("X6") +
                    " len 0x" + length.ToString("X6") + " - NOT programming");
            WindowsErased++;
            // Recorded only after the erase-complete reply, so the list holds windows the ECU
            // confirmed erased.
            if (!ErasedWindowIndexes.Contains(index)) ErasedWindowIndexes.Add(index);
        }

        // Every sector of the window must read as the blank sector.
        public void VerifyWindowBlank(int baseAddr, int length)
        {
            // A silent digest read of the window; the first sector whose digest differs from
            // BlankSectorDigest stops the run before any programming.
            byte[][] digs = ReadDigests(baseAddr, length, -1, -1);
            for (int a = baseAddr; a < baseAddr + length; a += 2048)
            {
                byte[] got = digs[(a - baseAddr) / 2048];
                if (!Ems23WriteProtocol.SameBytes(got, Ems23WriteProtocol.BlankSectorDigest))
                    throw new Ems23WriteException("sector 0x" + a.ToString("X6") + " is not blank after erase (digest " +
                        Ems23WriteProtocol.ToHex(got) + ") - NOT programming");
                SectorsVerifiedBlank++;
            }
        }

        /// <summary>
        /// Two handshakes per block: after the three header frames the ECU must echo them, and
        /// after the payload frames it must confirm the last one; either silence throws.
        /// </summary>
        public void ProgramBlock(int address, byte[] payload)
        {
            CheckCancel();
            List<byte[]> frames = Ems23WriteProtocol.ProgramBlock(address, payload);
            for (int i = 0; i < 3; i++) Send(frames[i]);    // header frames
            // The expected header acknowledgement is 0x87 followed by bytes 1 to 7 of the third
            // header frame.
            byte[] hdrAck = new byte[8]; hdrAck[0] = 0x87;
            Array.Copy(frames[2], 1, hdrAck, 1, 7);
            if (ReceiveUntil(delegate(byte[] f)
                { return Ems23WriteProtocol.SameBytes(f, hdrAck); },
                _ackTimeoutMs) == null)
                throw new Ems23WriteException("no header acknowledgement for block 0x" + address.ToString("X6"));
            // The payload frames are sent back to back with no per-frame acknowledgement; only the
            // final frame is confirmed.
            for (int i = 3; i < frames.Count; i++) Send(frames[i]);
            byte[] last = frames[frames.Count - 1];
            byte[] doneAck = new byte[8]; doneAck[0] = 0x87;
            Array.Copy(last, 1, doneAck, 1, 7);
            // The completion ack gets a floor of 1 s so a scheduling gap on the PC is
            // never mistaken for a dead ECU.
            if (ReceiveUntil(delegate(byte[] f)
                { return Ems23WriteProtocol.SameBytes(f, doneAck); },
                Math.Max(_ackTimeoutMs, 1000)) == null)
                throw new Ems23WriteException("no block-done acknowledgement for block 0x" + address.ToString("X6"));
            Programmed++;
        }

        // The 512 B blocks inside a window that are not blank.
        public static List<int> BlocksInWindow(byte[] image, int baseAddr, int length)
        {
            // Blocks that are entirely 0xFF already equal an erased window, so only non-blank
            // blocks are programmed; a 64 KB window of which half is 0xFF yields 64 blocks, not
            // 128.
            List<int> blocks = new List<int>();
            for (int b = baseAddr; b < baseAddr + length; b += 512)
                if (!AllErased(image, b, 512)) blocks.Add(b);
            return blocks;
        }
        public static List<int> BlocksToWrite(byte[] image)
        {
            List<int> blocks = new List<int>();
            for (int b = 0; b < image.Length; b += 512)
                if (!AllErased(image, b, 512)) blocks.Add(b);
            return blocks;
        }
        /// <summary>
        /// The caller must keep offset + count within the image; a single non-0xFF byte makes the
        /// range non-blank.
        /// </summary>
        static bool AllErased(byte[] image, int offset, int count)
        {
            for (int i = 0; i < count; i++) if (image[offset + i] != 0xFF) return false;
            return true;
        }
        /// <summary>
        /// Runs before the ECU is touched: each non-blank 512-byte block must start inside some
        /// region window, otherwise the whole run stops with nothing erased or written.
        /// </summary>
        public static void AssertCovered(byte[] image)
        {
            foreach (int b in BlocksToWrite(image))
            {
                bool inside = false;
                foreach (int[] reg in Ems23WriteProtocol.Regions)
                    if (b >= reg[0] && b < reg[0] + reg[1]) { inside = true; break; }
                if (!inside)
                    throw new Ems23WriteException("image has data at 0x" + b.ToString("X6") +
                        ", which lies outside all " + Ems23WriteProtocol.Regions.Length +
                        " region windows; this engine refuses to write it - NOTHING was erased or written");
            }
        }

        /// <summary>
        /// Returns a fresh copy, so the block handed to ProgramBlock is independent of later
        /// changes to the image array.
        /// </summary>
        static byte[] Slice(byte[] image, int offset, int count)
        {
            byte[] d = new byte[count];
            Array.Copy(image, offset, d, 0, count);
            return d;
        }

        // One complete update cycle:
        //  1. full-image digest comparison: nothing differs -> the ECU already equals
        //     the file, nothing is erased or written.
        //  2. otherwise erase exactly the windows that differ and verify them blank.
        //  3. write the non-blank blocks of those windows and verify each window
        //     against the file; L0 is the LAST window to be written.
        public void RunSimple(byte[] image) { RunSimple(image, null); }

        /// <summary>
        /// The image actually used by the last RunSimple: the L0-patched copy in KeepEcuL0 mode and
        /// the backup-filled copy when stray gap sectors were taken over.
        /// </summary>
        public byte[] LastEffectiveImage { get; private set; }

        public void RunSimple(byte[] image, byte[] backup)
        {
            RunSimple(image, backup, L0Mode.Strict);
        }

        public void RunSimple(byte[] image, byte[] backup, L0Mode mode)
        {
            RunSimple(image, backup, mode, null);
        }
        public void RunSimple(byte[] image, byte[] backup, L0Mode mode, byte[][] ecuDigests)
        {
            // The tool always reads the full ECU first and hands those digests here:
            // the check then uses the reading it already has. A call without them
            // reads the digests itself.
            if (ecuDigests != null && ecuDigests.Length != 2048)
                throw new Ems23WriteException("internal: digest list must hold all 2048 sectors - NOTHING was erased or written");
            // Exactly 4194304 bytes, which is 2048 sectors of 2048 bytes and matches the required
            // digest count.
            if (image == null || image.Length != 4194304)
                throw new Ems23WriteException("image must be exactly 4 MB");
            // The backup may be longer than 4 MB; only its first 4 MB are compared and copied.
            if (backup != null && backup.Length < 4194304)
                throw new Ems23WriteException("backup is shorter than 4 MB (" + backup.Length +
                    " bytes) - NOTHING was erased or written");

            // ReplaceEcu: keep the connected ECU's OWN first 16 KB (bootloader +
            // identity) and take everything else from the file. The backup IS that
            // 16 KB, so no backup means nothing to keep.
            if (mode == L0Mode.KeepEcuL0)
            {
                if (backup == null)
                    throw new Ems23WriteException("REPLACE ECU (keep this ECU's L0) needs a verified backup read of THIS ECU - NOTHING was erased or written");
                // The caller's array is cloned before its first 16384 bytes are overwritten with
                // the ECU's own, so the caller's file data stays unchanged in this mode.
                byte[] img = (byte[])image.Clone();
                Array.Copy(backup, 0, img, 0, 16384);
                _log("  REPLACE ECU mode: this ECU keeps its OWN L0 (serial " + UnitSerial(backup) +
                    ": bootloader + hardware constants);");
                _log("  software and data come from the file (serial " + UnitSerial(image) + ", software " + SoftwareId(image) + ").");
                image = img;
            }

            // Set before the checksum repairs and possibly reset later when stray sectors are
            // taken from the backup.
            LastEffectiveImage = image;
            // Known recomputable checksum/CRC fields are repaired before anything else;
            // the backup (the ECU's own copy) is handed over as the repair source.
            List<string> fixes = Checksums.RepairStructure(ChecksumFamily.Welvetro, image, backup);
            // Repair messages that begin with "fixed" count as repaired; every other message
            // counts as a field that was left alone.
            int nFix = 0, nLeft = 0;
            foreach (string f in fixes)
            {
                _log("  checksum auto-correct: " + f);
                if (f.StartsWith("fixed")) nFix++; else nLeft++;
            }
            if (fixes.Count == 0)
                _log("  checksum auto-correct: every block self-check pair already agrees - nothing to fix.");
            else if (nLeft > 0)
                _log("  checksum auto-correct: " + nFix + " repaired, " + nLeft +
                    " left alone (unprovable). Those blocks are written EXACTLY as they are in the file - the ECU's 0x4A digest still verifies every sector.");
            else
                _log("  checksum auto-correct: " + nFix + " field(s) repaired from the ECU's own copy.");
            // Container CRCs belong to the program IMAGE ONLY: the EEPROM part of an
            // _All file is never read, written or checksummed here.
            foreach (string c in Checksums.RepairContainer(image))
                _log("  container checksum: " + c);
            _log("  checksum scope: the container CRC-32 above belongs to the IntFl part only;");
            _log("  the EEPROM part of an _All file is NOT read, written or checksummed by this path.");
            // Block-address check: every software header must name the block it is written to.
            List<string> bm = FlashMap.ValidateBlockHeaders(ChecksumFamily.Welvetro, image);
            if (bm.Count > 0)
            {
                foreach (string m in bm) _log("  BLOCK CHECK: " + m);
                throw new Ems23WriteException("the file does not belong at these block addresses (" + bm[0] +
                    ") - NOTHING was erased or written");
            }
            _log("  block check: every software header names the block it is being written to - OK.");
            // Only logged, never fatal: the sector-by-sector digest comparison and per-window
            // verification still decide what is written and whether it succeeded.
            string why = Ems23WriteProtocol.CheckImageStructure(image);
            if (why != null)
                _log("  structure check after auto-correction still reports: " + why + " - the ECU is still verified sector-by-sector (0x4A digest) before and after writing.");
            else
                _log("  structure check after auto-correction: OK.");

            // Image data may lie only inside the region windows.
            AssertCovered(image);

            _log("Comparing ECU with file (0x4A digest of all " + (image.Length / 2048) + " sectors, read-only" +
                (ecuDigests != null ? ", using the ECU digests just read in this session" : "") + ") ...");
            // Reads all 2048 digests with progress 0 to 10 when the caller supplied none; supplied
            // digests are used as they are.
            if (ecuDigests == null) ecuDigests = ReadDigests(0, image.Length, 0, 10);

            // One flag per 2048-byte sector; a sector in any window that is set here makes that
            // whole window get erased and rewritten.
            bool[] differ = new bool[image.Length / 2048];
            int diffs = 0, firstBadBackup = -1;
            for (int a = 0; a < image.Length; a += 2048)
            {
                CheckCancel();
                byte[] ecu = ecuDigests[a / 2048];
                // UnknownDigest is matched by reference, not by content, so only sectors
                // ReadDigests skipped count here; they also skip the backup comparison below,
                // since there is no ECU digest to compare against.
                if (ReferenceEquals(ecu, UnknownDigest))
                {
                    differ[a / 2048] = true;   // repair mode: unreadable area, always rewritten
                    diffs++;
                    continue;
                }
                // The file's digest is computed locally with the same algorithm the ECU uses, so
                // equal digests mean the sector needs no erase and no write.
                if (!Ems23WriteProtocol.SameBytes(ecu, Ems23WriteProtocol.ComputeSectorDigest(image, a)))
                {
                    differ[a / 2048] = true;
                    diffs++;
                }
                // The backup must equal the ECU before it is accepted as a rollback.
                if (backup != null && firstBadBackup < 0 && !Ems23WriteProtocol.SameBytes(ecu, Ems23WriteProtocol.ComputeSectorDigest(backup, a)))
                    firstBadBackup = a;
            }
            // The comparison stage ends at 10 %; the writing loop reports from 10 to 99 %.
            _progress(10);
            _log("  " + diffs + " sector(s) differ from the file");

            if (backup != null)
            {
                // "valid rollback for everything OUTSIDE the damaged area" only when this
                // run actually has such an area (repair mode): the damaged sectors were
                // not compared, so claiming full validity there would be wrong.
                if (firstBadBackup >= 0)
                    throw new Ems23WriteException("the backup read does NOT match the ECU at sector 0x" +
                        firstBadBackup.ToString("X6") + " - it would not be a valid rollback, so NOTHING was erased or written. The backup must be a READ of THIS ECU" +
                        (firstBadBackup < 16384 ? " (L0 differs: this file is not this ECU's own read)" : "") +
                        " - if unsure, answer NO = QUICK BACKUP.");
                // The run reaches this point only when every compared sector of the backup equals
                // the ECU.
                _log(DamagedWindows.Count == 0
                    ? "  backup verified: all " + differ.Length + " sectors of the backup equal the ECU (valid rollback)"
                    : "  backup verified for every sector OUTSIDE the damaged area (the damaged area has no rollback)");
            }
            // A sector that differs outside every region window is a hard stop, except a
            // blank file sector when AllowStrayGapData is set: it takes the backup's
            // bytes, which the ECU already holds, so it needs no erase and no write.
            int stray = 0;
            for (int a = 0; a < image.Length; a += 2048)
            {
                if (!differ[a / 2048]) continue;
                bool inRegion = false;
                foreach (int[] reg in Ems23WriteProtocol.Regions)
                    if (a >= reg[0] && a < reg[0] + reg[1]) { inRegion = true; break; }
                if (inRegion) continue;
                // The backup was already proven equal to the ECU at every compared sector, so
                // copying its bytes into a blank file sector makes that sector equal to the ECU
                // and removes it from the differing set.
                if (AllowStrayGapData && backup != null && AllErased(image, a, 2048))
                {
                    // The image is cloned once, on the first stray sector, so the caller's array
                    // and any earlier reference are not changed by the copies.
                    if (stray == 0) image = (byte[])image.Clone();
                    Array.Copy(backup, a, image, a, 2048);
                    differ[a / 2048] = false;
                    diffs--;
                    stray++;
                    continue;
                }
                throw new Ems23WriteException("sector 0x" + a.ToString("X6") + " differs from the file but lies outside " +
                    "every window KT200 writes - NOTHING was erased or written");
            }
            if (stray > 0)
            {
                LastEffectiveImage = image;
                _log("=== NOTE: " + stray + " sector(s) in a never-written area hold stray data in this ECU where the file is blank. They are left untouched. ===");
            }

            // Region indexes are collected in region order, with each window added once as soon as
            // its first differing sector is found.
            var diffWin = new List<int>();
            for (int i = 0; i < Ems23WriteProtocol.Regions.Length; i++)
            {
                int b = Ems23WriteProtocol.Regions[i][0], l = Ems23WriteProtocol.Regions[i][1];
                for (int a = b; a < b + l; a += 2048)
                    if (differ[a / 2048]) { diffWin.Add(i); break; }
            }
            if (diffWin.Count == 0)
            {
                // Nothing is erased or written.
                _log("ECU already holds exactly this file - nothing erased, nothing written (same as KT200).");
                _progress(100);
                return;
            }

            // L0 (window 0x000000) holds the bootloader and the ECU's own serial: its
            // serial is checked here and it is programmed LAST.
            int l0Region = -1;
            // If several regions start at address 0, the last one found is taken as L0.
            for (int i = 0; i < Ems23WriteProtocol.Regions.Length; i++)
                if (Ems23WriteProtocol.Regions[i][0] == 0) l0Region = i;
            if (l0Region >= 0 && diffWin.Contains(l0Region))
            {
                if (backup == null)
                    throw new Ems23WriteException("L0 (bootloader block that holds the ECU's own serial) differs from the file, and no backup read was given to compare the serials - NOTHING was erased or written");
                // In KeepEcuL0 mode the first 16 KB were copied from the backup, so both serials
                // come from the same bytes and this check always passes.
                string serEcu = UnitSerial(backup), serImg = UnitSerial(image);
                // A serial mismatch is allowed only in CloneFileL0 mode; Strict mode stops here
                // before anything is erased.
                if (serEcu != serImg)
                {
                    if (mode != L0Mode.CloneFileL0)
                        throw new Ems23WriteException("this file belongs to ANOTHER ECU: its L0 serial is '" + serImg +
                            "' but this ECU's is '" + serEcu + "'. " +
                            "Writing it would replace this ECU's bootloader identity - NOTHING was erased or written. " +
                            "Use THIS ECU's own backup, or (replacing an ECU) choose REPLACE ECU mode");
                    _log("  CLONE mode: this ECU's L0 (serial " + serEcu + ") will be REPLACED by the file's L0 (serial " + serImg + ") - written LAST.");
                }
                else
                    _log("  L0 differs but the serial matches (" + serEcu + "): same unit - L0 will be updated (last).");
            }

            if (backup != null)
            {
                string curSw = SoftwareId(backup), newSw = SoftwareId(image);
                _log("  ECU serial " + UnitSerial(backup) + ", software in ECU: " + curSw + ", in file: " + newSw +
                    (curSw != newSw ? "  (NOTE: the file holds a DIFFERENT software)" : ""));
            }

            // L0 is moved to the end of the list so every other window is erased, written and
            // verified before the bootloader window is touched.
            int l0at = diffWin.FindIndex(delegate(int ri) { return Ems23WriteProtocol.Regions[ri][0] == 0; });
            if (l0at >= 0 && l0at != diffWin.Count - 1)
            {
                int ri = diffWin[l0at];
                diffWin.RemoveAt(l0at);
                diffWin.Add(ri);
                _log("  L0 (0x000000, bootloader + boot word) differs: it will be written LAST, after all other windows verified.");
            }
            if (DamagedWindows.Count > 0)
                _log("=== REPAIR MODE: " + DamagedWindows.Count + " damaged area(s) are erased without being read first, then rewritten from the file and verified. ===");
            // Total blocks to program across all differing windows, used as the denominator for
            // write progress.
            int writeBlocks = 0;
            foreach (int ri in diffWin)
                writeBlocks += BlocksInWindow(image, Ems23WriteProtocol.Regions[ri][0], Ems23WriteProtocol.Regions[ri][1]).Count;
            _log(diffWin.Count + " of " + Ems23WriteProtocol.Regions.Length + " windows differ and will be written (" +
                writeBlocks + " blocks); the rest are skipped.");

            // From here on a stop request is NOTED but ignored: stopping halfway through
            // these windows would make the ECU worse, while finishing them from the file
            // cannot.
            int donePulses = 0;
            // The last point where a stop request can still abort the run; right after it,
            // _noCancel turns later requests into a log note.
            CheckCancel();
            _noCancel = true;
            foreach (int ri in diffWin)
            {
                int b = Ems23WriteProtocol.Regions[ri][0], l = Ems23WriteProtocol.Regions[ri][1];
                // donePulses at the start of this window, restored on each retry so progress does
                // not count blocks twice; for example, 40 blocks done and a window that fails
                // after 10 restarts from 40, not 50.
                int done0 = donePulses;
                for (int attempt = 1; ; attempt++)
                {
                    try
                    {
                        // A failed attempt leaves this window half-erased, so its
                        // programming pulses from that attempt must be forgotten
                        // before it is erased again.
                        donePulses = done0;
                        _log("Window 0x" + b.ToString("X6") + " len 0x" + l.ToString("X6") +
                            (attempt > 1 ? "  (attempt " + attempt + "/3)" : ""));
                        Step("Erasing", b);
                        EraseWindow(ri);
                        // Removed before the blank check so VerifyWindowBlank actually reads this
                        // window's digests instead of getting UnknownDigest for them.
                        DamagedWindows.Remove(ri);   // an erased area only reads 0xFF from here on
                        VerifyWindowBlank(b, l);
                        _log("  erased, " + (l / 2048) + " sectors verified blank");

                        List<int> wblocks = BlocksInWindow(image, b, l);
                        bool stepped = false;
                        foreach (int addr in wblocks)
                        {
                            CheckCancel();
                            if (!stepped) { stepped = true; Step("Writing", b); }
                            ProgramBlock(addr, Slice(image, addr, 512));
                            donePulses++;
                            // Write progress runs from 10 to 99 and is capped at 99, for example
                            // 200 of 400 blocks gives 10 + 45 = 55; 100 is reported only after the
                            // final window is verified.
                            _progress(Math.Min(99, 10 + (writeBlocks > 0 ? donePulses * 90 / writeBlocks : 90)));
                        }
                        Step("Verifying", b);
                        VerifyWindowMatches(image, b, l);
                        _log("  programmed " + wblocks.Count + " block(s), all " + (l / 2048) + " sectors verified equal to the file");
                        break;
                    }
                    catch (Ems23WriteException ex)
                    {
                        // Only Ems23WriteException triggers a retry; the third failure ends the
                        // run, with the message depending on whether the failed window is L0 at
                        // address 0.
                        if (attempt >= 3)
                            throw new Ems23WriteException("window 0x" + b.ToString("X6") + " failed 3 times (" + ex.Message +
                                "). " + (b == 0
                                    ? "L0 (bootloader + boot word) is NOT complete - recover the ECU with BAM Recovery 'REPAIR L0'."
                                    : "The bootloader (L0) was not touched: switch the ECU OFF/ON and run Write again - it continues with the windows that still differ."));
                        _log("  window 0x" + b.ToString("X6") + " attempt " + attempt + " failed: " + ex.Message +
                            " -> waiting 1 s, then erasing this window again");
                        // Pauses one second, then drains stray replies for 300 ms so the next
                        // erase attempt starts on a quiet link.
                        Thread.Sleep(1000);
                        ReceiveUntil(delegate { return false; }, 300);   // flush strays before the retry
                    }
                }
            }
            _progress(100);
            // No final all-sector re-read: every written window was verified against
            // the file above.
        }

        // Compares every sector of the ECU flash with expected; returns the base
        // addresses of differing sectors. Read-only.
        public List<int> CompareAllSectors(byte[] expected) { return CompareAllSectors(expected, null); }
        public List<int> CompareAllSectors(byte[] expected, string stepVerb)
        {
            // Only the first 4 MB of a longer image are compared.
            if (expected == null || expected.Length < 4194304)
                throw new Ems23WriteException("compare image must be at least 4 MB");
            List<int> diff = new List<int>();
            // Block steps are reported only when a handler is attached; clearing _stepped lets
            // each compare report every block again.
            _stepVerb = SectorStep != null ? stepVerb : null;
            _stepped.Clear();
            byte[][] ecu;
            // finally clears the verb even when the read throws, so later digest reads in
            // RunSimple or a verify never report block steps.
            try { ecu = ReadDigests(0, 4194304, 0, 100); }
            finally { _stepVerb = null; }
            for (int a = 0; a < 4194304; a += 2048)
                if (!Ems23WriteProtocol.SameBytes(ecu[a / 2048], Ems23WriteProtocol.ComputeSectorDigest(expected, a)))
                    diff.Add(a);
            // Kept for the quick backup, which reuses these digests.
            LastEcuDigests = ecu;
            return diff;
        }
        /// <summary>
        /// Digests from the most recent CompareAllSectors, indexed by sector number;
        /// BuildQuickBackup reads them right after its own compare call.
        /// </summary>
        public byte[][] LastEcuDigests { get; private set; }

        // Quick backup: a 4 MB rollback built from the file. Every sector that differs
        // from the ECU is taken from a hint only when that hint's digest AT THE SAME
        // ADDRESS equals the ECU's digest; otherwise it is read from the ECU and checked
        // against the ECU's digest (3 tries). Sectors of a damaged window are never
        // taken from a hint and cannot be read, so they keep the file's copy.
        public byte[] BuildQuickBackup(byte[] image, Func<int, byte[]> readSector, out List<int> diff)
        { return BuildQuickBackup(image, readSector, null, out diff); }

        public byte[] BuildQuickBackup(byte[] image, Func<int, byte[]> readSector, IList<KeyValuePair<string, byte[]>> hints, out List<int> diff)
        {
            // The result starts as a clone of the file, so every sector that equals the ECU
            // already holds the correct bytes without being read.
            if (image == null || image.Length != 4194304)
                throw new Ems23WriteException("image must be exactly 4 MB");
            _log("QUICK BACKUP 1/3: ECU digest of all 2048 sectors vs the file (read-only, about 15 s) ...");
            diff = CompareAllSectors(image);
            _log("  " + diff.Count + " sector(s) differ from the file" + (diff.Count > 0 ? ": " + DescribeDiffs(diff) : ""));
            byte[] back = (byte[])image.Clone();
            if (diff.Count == 0) return back;      // file and ECU equal everywhere: file itself is the rollback
            // Triage: with hints, every changed sector whose ECU digest equals the same
            // address in a hint is taken from there - the ECU is never read for it.
            // Everything else goes on to the ECU read. Changed sectors of a damaged
            // window always stay on the ECU path.
            List<int> needEcu = new List<int>();
            int taken = 0;
            // Per-hint count of sectors taken from it, logged afterwards under each hint's key.
            int[] from = new int[hints != null ? hints.Count : 0];
            foreach (int a in diff)
            {
                CheckCancel();
                // Damaged sectors and runs without hints go straight to the ECU path; the ECU loop
                // then leaves damaged sectors at the file's copy.
                if (IsDamaged(a) || hints == null) { needEcu.Add(a); continue; }
                byte[] ecuDig = LastEcuDigests[a / 2048];
                bool copied = false;
                for (int h = 0; h < hints.Count && !copied; h++)
                {
                    byte[] hb = hints[h].Value;
                    // Hints that are null or shorter than 4 MB are skipped; the first usable hint
                    // whose sector digest at the same address equals the ECU's wins.
                    if (hb == null || hb.Length < 4194304) continue;
                    if (Ems23WriteProtocol.SameBytes(Ems23WriteProtocol.ComputeSectorDigest(hb, a), ecuDig))
                    {
                        Array.Copy(hb, a, back, a, 2048);
                        copied = true;
                        taken++;
                        from[h]++;
                    }
                }
                if (!copied) needEcu.Add(a);
            }
            if (taken > 0)
            {
                _log("  " + taken + " of " + diff.Count + " sector(s) taken from your saved read - each one is checked against the ECU itself:");
                for (int h = 0; h < from.Length; h++)
                    if (from[h] > 0) _log("    from your saved read: " + hints[h].Key + ": " + from[h] + " sector(s)");
            }

            // Damaged sectors remain in needEcu, but they are not read, so they are left out of
            // the read count and the time estimate.
            int n = needEcu.FindAll(delegate(int x) { return !IsDamaged(x); }).Count;            // only these are read from the ECU
            // Each sector is 2 KB; the logged estimate assumes about 5 KB per second, so 100
            // sectors = 200 KB gives about 40 s, with a minimum of 1 s.
            int kb = n * 2;
            _log("QUICK BACKUP 2/3: reading ONLY " + n + " sector(s) = " + kb +
                " KB from the ECU (at most about " + Math.Max(1, kb / 5) +
                " s); every other sector already equals the file or your saved read (proven by the ECU's own digest) ...");
            _log("  " + n + " sector(s) to read from the ECU");
            int read = 0;      // sectors of needEcu handled so far
            uint lastBlock = uint.MaxValue;
            foreach (int a in needEcu)
            {
                CheckCancel();
                // Counted as handled so the progress fraction still reaches 100 %, but the file's
                // bytes stay in place for this sector.
                if (IsDamaged(a)) { read++; continue; }   // the ECU cannot be read/verified here: file's copy stays
                if (SectorStep != null)
                {
                    // A Reading step is reported once per block start, each time the block changes
                    // between consecutive sectors.
                    uint bs = TdFormat.BlockStartOf((uint)a);
                    if (bs != lastBlock) { lastBlock = bs; Step("Reading", (int)TdFormat.EcuAddress(bs)); }
                }
                byte[] expect = LastEcuDigests[a / 2048];
                bool gotGood = false;
                // A read is accepted only if it is exactly 2048 bytes and its digest equals the
                // ECU's digest from the compare; after three rejected reads the backup fails as a
                // whole.
                for (int attempt = 1; attempt <= 3 && !gotGood; attempt++)
                {
                    byte[] sec = readSector(a);
                    // A failed read comes back as null.
                    if (sec != null && sec.Length == 2048 &&
                        Ems23WriteProtocol.SameBytes(Ems23WriteProtocol.ComputeSectorDigest(sec, 0), expect))
                    {
                        Array.Copy(sec, 0, back, a, 2048);
                        gotGood = true;
                    }
                    else if (attempt < 3)
                        _log("  sector 0x" + a.ToString("X6") + ": read does not match the ECU digest - reading it again (" +
                            (attempt + 1) + "/3)");
                }
                if (!gotGood)
                    throw new Ems23WriteException("QUICK BACKUP: sector 0x" + a.ToString("X6") +
                        " could not be read correctly (3 tries) - NOTHING was erased or written");
                read++;
                // Progress and a log line every 64 handled sectors and at the last one, so the
                // final report always shows 100 %.
                if (read % 64 == 0 || read == needEcu.Count)
                {
                    _log("  read " + read + " / " + needEcu.Count + " sectors");
                    _progress(read * 100 / needEcu.Count);
                }
            }
            // With no sector needing the ECU, or a damaged last one, the loop never reports its
            // end, so 100 % is set here.
            if (needEcu.Count == 0 || IsDamaged(needEcu[needEcu.Count - 1])) _progress(100);
            if (DamagedWindows.Count > 0)
                _log("QUICK BACKUP 3/3: done - valid rollback for everything OUTSIDE the damaged area; the damaged area itself could not be read.");
            else
                _log("QUICK BACKUP 3/3: done - backup = file + " + taken + " sector(s) from your saved read + " + n +
                    " sector(s) read from the ECU; all 2048" +
                    " sectors equal the ECU's own digest (valid 4 MB rollback).");
            return back;
        }

        /// <summary>
        /// Groups differing sector addresses by region, for example 5 sectors become "5 sector(s)
        /// [0x000000: 2, outside windows: 3]".
        /// </summary>
        public static string DescribeDiffs(List<int> diff)
        {
            if (diff.Count == 0) return "none";
            List<string> parts = new List<string>();
            int outside = 0;
            foreach (int[] reg in Ems23WriteProtocol.Regions)
            {
                int c = diff.FindAll(delegate(int a) { return a >= reg[0] && a < reg[0] + reg[1]; }).Count;
                if (c > 0) parts.Add("0x" + reg[0].ToString("X6") + ": " + c);
            }
            outside = diff.FindAll(delegate(int a)
            {
                foreach (int[] reg in Ems23WriteProtocol.Regions)
                    if (a >= reg[0] && a < reg[0] + reg[1]) return false;
                return true;
            }).Count;
            if (outside > 0) parts.Add("outside windows: " + outside);
            return diff.Count + " sector(s) [" + string.Join(", ", parts.ToArray()) + "]";
        }

        // Serial from L0 (the 22 bytes at 8..29, non-printable bytes shown as '?')
        // and the software identifier at 0x40006. Used for display and for the L0
        // serial check.
        public static string UnitSerial(byte[] img)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            for (int i = 8; i < 8 + 22 && i < img.Length; i++)
                sb.Append(img[i] < 0x20 || img[i] >= 0x7F ? '?' : (char)img[i]);
            return sb.ToString();
        }
        public static string SoftwareId(byte[] img)
        {
            // Needs at least 0x40040 bytes and the marker byte 0x76 at 0x40000; otherwise it
            // returns "(none)".
            if (img.Length < 0x40040 || img[0x40000] != 0x76) return "(none)";
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            // Copies printable characters from 0x40006 and stops at 0x3B, at the first
            // non-printable byte or at 0x40030, so the result holds at most 42 characters.
            for (int i = 0x40006; i < 0x40030 && img[i] != 0x3B && img[i] >= 0x20 && img[i] < 0x7F; i++) sb.Append((char)img[i]);
            return sb.ToString();
        }

        /// <summary>
        /// Silent digest read of the window; the first sector whose ECU digest differs from the
        /// file's computed digest throws, which RunSimple treats as a failed attempt and retries.
        /// </summary>
        public void VerifyWindowMatches(byte[] image, int baseAddr, int length)
        {
            byte[][] digs = ReadDigests(baseAddr, length, -1, -1);
            for (int a = baseAddr; a < baseAddr + length; a += 2048)
            {
                byte[] got = digs[(a - baseAddr) / 2048];
                if (!Ems23WriteProtocol.SameBytes(got, Ems23WriteProtocol.ComputeSectorDigest(image, a)))
                    throw new Ems23WriteException("VERIFY FAILED: sector 0x" + a.ToString("X6") + " digest " +
                        Ems23WriteProtocol.ToHex(got) + " does not match the file after programming");
            }
        }
        // Placeholder result for sectors of a damaged area that are not read.
        // RunSimple recognises it by reference and always rewrites such sectors.
        public static readonly byte[] UnknownDigest = new byte[8];
    }
}
