/*
 * The main part of the bench engine: its settings, the RP1210 client it opens through the driver
 * that config/rp1210.ini names, single CAN frames in the RP1210 layout, single-frame ISO-TP, the
 * guided power cycle with the boot knock, the loader start-up and its block read, the static hooks
 * the windows install, the auto-identify of EMS2.2 / EMS2.3 / EMS2.4 and the EMS2.4 entry points.
 * Loader frames go out on LdrCmdId and come back on LdrDatId. A block read is
 * 4B a3 a2 a1 a0 80 LL LL (the shape of the EMS2.2 1 KB read), answered by LL LL bytes in 8-byte
 * frames; the boot knock is the EMS2.2 knock frame on LdrCmdId, answered by the boot ROM with
 * 8F 00 00 00 and its flash size; the loader upload is 46 00 00 00 + length, answered by 86, then
 * the loader in 8-byte frames, answered by 86 00 00 00 + the CRC-32 of what arrived.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace Welvetro {
    public sealed partial class BenchRead {
        /// <summary>Log and progress sinks; never null, so the read code calls them without a check.</summary>
        public Action<string> Log = delegate { };
        public Action<int> Progress = delegate { };
        /// <summary>(verb, ECU address) of the block a step is on; null = no step lines.</summary>
        public Action<string, uint> SectorStep;
        /// <summary>The file address of each block start a read reaches; nothing sets it today.</summary>
        public Action<uint> BlockStart;
        public short DeviceId = 16;
        public int Channel = 1;
        /// <summary>0: the RP1210 CAN layout (type byte, 2-byte id, or 4 bytes for a 29-bit id); 1: the 4-byte id field for every id.</summary>
        public int TxFormat;
        public int Baud = 500000;
        public int ConnectAttempts = 3;
        public bool AutoDetect;
        public int BootWaitSeconds;
        public bool Simulate;
        volatile bool cancelRequested;
        /// <summary>The Stop button; set from the UI thread.</summary>
        public bool CancelRequested { get { return cancelRequested; } set { cancelRequested = value; } }
        public int[] DamagedWindows;
        public bool ByteCheckAfterWrite = true;
        public string ByteCheckIncomplete;
        public IList<KeyValuePair<string, byte[]>> BackupHints;
        /// <summary>The guided power cycle: up to GuidedCycles tries, each GuidedOffSeconds OFF and a GuidedOnWindow-second window to catch the boot.</summary>
        public bool Guided;
        public int GuidedCycles = 8, GuidedOffSeconds = 4, GuidedOnWindow = 10;
        /// <summary>Waits of the loader talk: the drain after a short answer, the drain before a ping, the longest gap inside a block answer.</summary>
        public int LifeListenMs = 300, ProbeFirstMs = 100, BlockTimeoutMs = 500;
        /// <summary>Get ID: each identity row the moment it is read, and the family the boot answer shows.</summary>
        public Action<string, string> InfoField;
        public Action<EcuFamilyId> FamilyDetected;

        /// <summary>Raised with true when the adapter opens, false when it fails.</summary>
        public static Action<bool> AdapterUi;
        /// <summary>The guided power-cycle notice: (phase, seconds, cycle, cycles), phases as PowerCycleWindow reads them.</summary>
        public static Action<int, int, int, int> PowerCycleUi;
        /// <summary>Asked before a power cycle while Ems24BootBlockAtRisk; true = go on.</summary>
        public static Func<bool> ConfirmPowerCycleWithBootRisk;
        /// <summary>Set when an EMS2.4 write starts erasing the boot block; cleared by a later good write or a passed Ems24Resume.Check.</summary>
        public static bool Ems24BootBlockAtRisk;

        internal Ems24Identity LastEms24Identity { get; private set; }
        internal Ems22Identity LastEms22Identity;
        internal DateTime LastEms22ReadEnd;
        internal Ems22Link LastEms22Link;
        internal Ems22RunInfo LastEms22Run;

        static readonly int ReadBlock = 0x100;
        const uint LdrCmdId = 0x7E0, LdrDatId = 0x7E8;
        const uint ShadowTailStart = 0x400000;
        static readonly short[] DeviceIdCandidates = { 16, 1 };
        static readonly int[] ChannelCandidates = { 1, 2 };
        static readonly int[] TxFormatCandidates = { 0, 1 };
        static readonly double MsPerTick = 1000.0 / Stopwatch.Frequency;
        readonly HashSet<uint> paddedShadow = new HashSet<uint>();
        Rp1210Native _dll;
        short _cid = -1;
        int _hwSent, _hwReconnects, _hwForeign;
        /// <summary>The flash size the boot ROM gave in its answer to the knock.</summary>
        int _bootFlashSize;

        [DllImport("winmm.dll", EntryPoint = "timeBeginPeriod")] static extern uint TimeBeginPeriod(uint ms);
        [DllImport("winmm.dll", EntryPoint = "timeEndPeriod")] static extern uint TimeEndPeriod(uint ms);
        [DllImport("kernel32.dll")] static extern uint SetThreadExecutionState(uint flags);
        // winmm is Windows-only: guarded like SetThreadExecutionState, so a run elsewhere goes on.
        static void timeBeginPeriod(uint ms) { try { TimeBeginPeriod(ms); } catch { } }
        static void timeEndPeriod(uint ms) { try { TimeEndPeriod(ms); } catch { } }

        static void Idle(int ms) { if (ms > 0) Thread.Sleep(ms); }

        void CheckCancel() { if (CancelRequested) throw new OperationCanceledException("Stopped by user."); }

        // Cancel-aware wait in 50 ms slices.
        void Wait(int ms) {
            int until = Environment.TickCount + ms;
            while (Environment.TickCount - until < 0) { CheckCancel(); Idle(Math.Min(50, until - Environment.TickCount)); }
        }

        void Step(string verb, int ecuAddr) { var f = SectorStep; if (f != null) { try { f(verb, (uint)ecuAddr); } catch { } } }

        static void Raise<T>(Action<T> hook, T value) { if (hook != null) { try { hook(value); } catch { } } }

        static void Ui(int phase, int seconds, int cycle, int cycles) { var f = PowerCycleUi; if (f != null) { try { f(phase, seconds, cycle, cycles); } catch { } } }

        /// <summary>Loads the driver config/rp1210.ini names (once) and opens the CAN client, ConnectAttempts tries.</summary>
        void Connect() {
            string error = null;
            try {
                if (_dll == null) _dll = new Rp1210Native(Rp1210Setup.LoadProfile().DllPath);
                for (int attempt = 1; attempt <= Math.Max(1, ConnectAttempts); attempt++) {
                    if (Ems22ClientOpen(Baud, out error)) break;
                    Log("  adapter open " + attempt + "/" + ConnectAttempts + " failed: " + error);
                    Idle(200);
                }
                if (_cid < 0) throw new Exception("the adapter did not open CAN at " + Baud + " bit/s on channel " + Channel + " (device " + DeviceId + "): " + error);
            } catch { Raise(AdapterUi, false); throw; }
            if (error != null) Log("  " + error);
            Log("Adapter open: " + _dll.LoadedPath + ", device " + DeviceId + ", CAN " + Baud + " bit/s, channel " + Channel);
            Raise(AdapterUi, true);
        }

        void Disconnect() {
            if (_dll != null && _cid >= 0) { try { _dll.ClientDisconnect(_cid); } catch { } }
            _cid = -1;
        }

        // Re-opens the client at Baud; on failure _cid stays -1.
        void ReconnectClient() {
            string error;
            _hwReconnects++;
            if (!Ems22ClientOpen(Baud, out error)) Log("  adapter re-open failed: " + error);
        }

        void ReleaseDll() {
            Disconnect();
            if (_dll != null) { try { _dll.Dispose(); } catch { } _dll = null; }
        }

        /// <summary>The RP1210 CAN message: type (0 = 11-bit, 1 = 29-bit id), the id big-endian, the data.</summary>
        byte[] BuildCanTx(uint id, byte[] data8) {
            bool ext = id > 0x7FF;
            int idLen = ext || TxFormat == 1 ? 4 : 2;
            var m = new byte[1 + idLen + data8.Length];
            m[0] = (byte)(ext ? 1 : 0);
            for (int i = 0; i < idLen; i++) m[idLen - i] = (byte)(id >> (8 * i));
            Array.Copy(data8, 0, m, 1 + idLen, data8.Length);
            return m;
        }

        /// <summary>One received RP1210 CAN message: timestamp (4), the echo byte when echo is on, type, id (2 or 4), data.</summary>
        internal static bool ParseCanRx(byte[] b, int n, bool echo, out uint id, out byte[] data, out bool ours) {
            id = 0; data = null; ours = false;
            int p = 4;
            if (echo) { if (n <= p) return false; ours = b[p++] != 0; }
            if (n <= p) return false;
            int idLen = b[p++] != 0 ? 4 : 2;
            if (n < p + idLen) return false;
            for (int i = 0; i < idLen; i++) id = id << 8 | b[p++];
            data = new byte[n - p];
            Array.Copy(b, p, data, 0, data.Length);
            return true;
        }

        internal void TxFrame(uint id, byte[] data) {
            if (_dll == null || _cid < 0) throw new Exception("the adapter is not open");
            byte[] tx = BuildCanTx(id, data);
            short rc = _dll.SendMessage(_cid, tx, (short)tx.Length, 0, 0);
            if (rc != 0) throw new Exception("the adapter did not take a frame (SendMessage rc=" + rc + ": " + _dll.GetErrorMsg(rc) + ")");
        }

        /// <summary>The next frame (on wantId when onlyWantId) within timeoutMs; false on timeout.</summary>
        internal bool RxFrame(int timeoutMs, uint wantId, bool onlyWantId, out uint gotId, out byte[] data) {
            var buf = new byte[64];
            int until = Environment.TickCount + timeoutMs;
            do {
                short n = _dll == null || _cid < 0 ? (short)0 : _dll.ReadMessage(_cid, buf, (short)buf.Length, 0);
                bool ours;
                if (n > 0) { if (ParseCanRx(buf, n, false, out gotId, out data, out ours) && (!onlyWantId || gotId == wantId)) return true; }
                else Idle(1);
            } while (Environment.TickCount - until < 0);
            gotId = 0; data = null;
            return false;
        }

        // Single-frame ISO-TP on the loader ids (the probe and its answer fit one frame).
        void IsoTpSend(byte[] payload) {
            if (payload.Length > 7) throw new ArgumentException("ISO-TP: only single frames are sent here");
            var f = new byte[8];
            f[0] = (byte)payload.Length;
            Array.Copy(payload, 0, f, 1, payload.Length);
            TxFrame(LdrCmdId, f);
        }

        byte[] IsoTpRecv(int timeoutMs) {
            int until = Environment.TickCount + timeoutMs;
            uint id; byte[] d;
            while (RxFrame(Math.Max(1, until - Environment.TickCount), LdrDatId, true, out id, out d))
                if (d.Length > 0 && d[0] >= 1 && d[0] <= 7 && d[0] < d.Length) { var p = new byte[d[0]]; Array.Copy(d, 1, p, 0, p.Length); return p; }
            return null;
        }

        // The next frame on LdrDatId whose first byte is op, or null.
        byte[] Answer(byte op, int timeoutMs) {
            int until = Environment.TickCount + timeoutMs;
            uint id; byte[] d;
            while (RxFrame(Math.Max(1, until - Environment.TickCount), LdrDatId, true, out id, out d))
                if (d.Length == 8 && d[0] == op) return d;
            return null;
        }

        /// <summary>The 8-byte block read request: 4B, the address (32 bits), 80, the length (16 bits).</summary>
        internal static byte[] ReadRequest(uint addr, int len) {
            return new byte[] { 0x4B, (byte)(addr >> 24), (byte)(addr >> 16), (byte)(addr >> 8), (byte)addr, 0x80, (byte)(len >> 8), (byte)len };
        }

        /// <summary>One ReadBlock block; never null - a short array is a short answer.</summary>
        byte[] ReadBlockAt(uint ecuAddr) {
            TxFrame(LdrCmdId, ReadRequest(ecuAddr, ReadBlock));
            var buf = new byte[ReadBlock];
            int n = 0;
            uint id; byte[] d;
            while (n < ReadBlock && RxFrame(BlockTimeoutMs, LdrDatId, true, out id, out d)) {
                int k = Math.Min(d.Length, ReadBlock - n);
                Array.Copy(d, 0, buf, n, k);
                n += k;
            }
            if (n < ReadBlock) Array.Resize(ref buf, n);
            return buf;
        }

        // len bytes from addr; throws when the loader answers short.
        byte[] ReadBackExact(uint addr, int len) {
            var r = new byte[len];
            for (int o = 0; o < len; o += ReadBlock) {
                byte[] b = ReadBlockAt((uint)(addr + o));
                if (b.Length < ReadBlock) throw new Exception("the loader answered only " + b.Length + " of " + ReadBlock + " bytes at 0x" + (addr + o).ToString("X6"));
                Array.Copy(b, 0, r, o, Math.Min(ReadBlock, len - o));
            }
            return r;
        }

        // A replayed write group starts with the first program header, 47 01.
        bool IsWriteSetupTrigger(byte[,] F, long i) { return F[i, 0] == 0x47 && F[i, 1] == 0x01; }

        /// <summary>
        /// Guided power cycle: OFF for GuidedOffSeconds (or the relay does it), ON, then the boot
        /// knock for the window until the boot ROM answers; start() runs in boot mode. Throws
        /// neverBootedMessage when no cycle caught the boot.
        /// </summary>
        void BootAndStart(Action start, string neverBootedMessage, int bootWaitSeconds) {
            // The ECU of an EMS2.4 write that left its boot block incomplete would not start again.
            if (Ems24BootBlockAtRisk) {
                Func<bool> ask = ConfirmPowerCycleWithBootRisk;
                if (ask == null || !ask()) throw new Exception("Stopped: the last EMS2.4 write did not complete the boot block - nothing was sent. Do not switch that ECU off; get help.");
            }
            PowerRelay found = PowerRelay.Find();
            IBenchPower relay = found != null ? new RelayPower(found) : null;
            int cycles = Guided ? Math.Max(1, GuidedCycles) : 1;
            int window = Guided ? GuidedOnWindow : bootWaitSeconds;
            _hwSent = _hwReconnects = _hwForeign = 0;
            try {
                for (int cycle = 1; cycle <= cycles; cycle++) {
                    CheckCancel();
                    if (relay != null) {
                        Log(">>> power cycle " + cycle + " / " + cycles + ": the " + relay.Name + " switches the ECU OFF and ON - do not touch the power switch.");
                        string err = relay.Set(false);
                        if (err == null) { Wait(relay.OffMs); err = relay.Set(true); }
                        if (err != null) { Log("  the " + relay.Name + " failed (" + err + ") - switch the power by hand."); relay.Set(true); relay = null; }
                    }
                    if (relay == null && Guided) {
                        Log(">>> power cycle " + cycle + " / " + cycles + ": switch the ECU OFF now - ON again in " + GuidedOffSeconds + " s.");
                        for (int s = GuidedOffSeconds; s > 0; s--) { Ui(cycle == 1 ? 6 : 8, s, cycle, cycles); Wait(1000); }
                        Log(">>> switch the ECU ON now.");
                        Ui(1, window, cycle, cycles);
                    }
                    if (Knock(window * 1000)) {
                        Ui(2, 0, cycle, cycles);
                        Log("  boot mode reached (power cycle " + cycle + ", " + _hwSent + " knock(s))");
                        start();
                        Ui(9, 0, cycle, cycles);
                        return;
                    }
                    Log("  no boot answer in power cycle " + cycle + " / " + cycles + " (" + _hwSent + " knock(s)" + (_hwForeign > 0 ? ", " + _hwForeign + " frame(s) from other ids" : "") + ")");
                }
            } catch { Ui(4, 0, 0, 0); throw; }
            Ui(3, 0, cycles, cycles);
            throw new Exception(neverBootedMessage);
        }

        // Knocks every 20 ms until the boot ROM answers (8F, flash size in bytes 4-7) or the window ends.
        bool Knock(int windowMs) {
            int until = Environment.TickCount + windowMs;
            do {
                CheckCancel();
                TxFrame(LdrCmdId, Ems22Protocol.BootKnock());
                _hwSent++;
                int slice = Environment.TickCount + 20;
                uint id; byte[] d;
                while (RxFrame(Math.Max(1, slice - Environment.TickCount), 0u, false, out id, out d)) {
                    if (id != LdrDatId) { _hwForeign++; continue; }
                    if (d.Length == 8 && d[0] == 0x8F) { _bootFlashSize = d[4] << 24 | d[5] << 16 | d[6] << 8 | d[7]; return true; }
                }
            } while (Environment.TickCount - until < 0);
            return false;
        }

        /// <summary>Phase 1: hands the loader to the boot ROM, which confirms it by its CRC-32 and starts it.</summary>
        void UploadLoader(byte[] loader) {
            Log("Phase 1: uploading the loader (" + loader.Length + " bytes) on 0x" + LdrCmdId.ToString("X3"));
            TxFrame(LdrCmdId, Ems23WriteProtocol.AddrFrame(0x46, 0, loader.Length));
            if (Answer(0x86, 1000) == null) throw new Exception("the boot ROM did not take the loader upload (no 86 answer)");
            for (int o = 0; o < loader.Length; o += 8) {
                var f = new byte[8];
                Array.Copy(loader, o, f, 0, Math.Min(8, loader.Length - o));
                TxFrame(LdrCmdId, f);
            }
            byte[] sum = Answer(0x86, 2000);
            uint crc = Checksums.Crc32(loader, 0, loader.Length);
            if (sum == null || (uint)(sum[4] << 24 | sum[5] << 16 | sum[6] << 8 | sum[7]) != crc)
                throw new Exception("the loader upload was not confirmed (CRC-32 " + crc.ToString("X8") + (sum == null ? ", no answer" : ", ECU " + Ems23WriteProtocol.ToHex(sum)) + ")");
            Log("  loader taken (CRC-32 " + crc.ToString("X8") + ")");
        }

        // Frames left from the knock and the upload must not be read as the first block.
        void ReadBlockPrelude() { DrainRx(ProbeFirstMs); }

        void LoaderInit() {
            if (!LoaderAlive()) throw new Exception("the loader does not answer its ping (40 -> 80) after the upload");
            Log("  loader running (ping 40 -> 80)");
        }

        void OperationFinishedOk() { Log("=== Finished OK. ==="); }

        void ReadOnlyEnd() { Log("Loader session ended (nothing was written). Switch the ECU OFF and ON before normal use."); }

        void WriteEndNote() { Log("Loader session ended. Switch the ECU OFF, wait 5 s and switch it ON: it then starts with what is in its flash now."); }

        /// <summary>
        /// Get ID: the guided boot; the boot answer's flash size gives EMS2.3 or EMS2.4, whose
        /// loader then reads the boot sector and software headers. Without a boot answer the
        /// EMS2.2 identify runs. Each row goes to InfoField as it is found.
        /// </summary>
        public void AutoIdentify() {
            Action<string, string> field = (k, v) => { var f = InfoField; if (f != null && !string.IsNullOrEmpty(v)) { try { f(k, v); } catch { } } };
            EcuFamily fam = null;
            Connect();
            try {
                BootAndStart(() => {
                    foreach (EcuFamily f in EcuFamily.All) if (f.Id != EcuFamilyId.Ems22 && f.AcceptsImageSize(_bootFlashSize)) fam = f;
                    if (fam == null) throw new Exception("the boot ROM reported a flash of 0x" + _bootFlashSize.ToString("X") + " bytes - not an EMS2.3 or EMS2.4");
                    Log("  " + fam.Name + " (" + fam.Micro + ", " + fam.FlashSizeText + ")");
                    Raise(FamilyDetected, fam.Id);
                    UploadLoader(fam.Id == EcuFamilyId.Ems24 ? Ems24Protocol.LoaderBytes : Loader831.Bytes); ReadBlockPrelude(); LoaderInit();
                }, "no EMS2.3 / EMS2.4 boot answer", BootWaitSeconds);
            } catch (Exception ex) {
                Disconnect();
                if (fam != null || ex is OperationCanceledException) throw;
                Log("  " + ex.Message + " - trying EMS2.2");
            }
            if (fam == null) {
                Ems22Identity e22 = RunEms22Identify(new Ems22Options { DeviceId = DeviceId, Channel = Channel, OffSeconds = GuidedOffSeconds, OnSeconds = GuidedOnWindow, Cycles = GuidedCycles }, new ManualEms22Power(Log));
                Ui(9, 0, 0, 0);
                Raise(FamilyDetected, EcuFamilyId.Ems22);
                field("Hardware number", e22.Hardware);
                field("Software part no. (0x040000)", e22.Software);
                field("Software (0x1E0000)", e22.UpdateSoftware);
                field("VIN", e22.Vin);
                return;
            }
            try {
                bool e24 = fam.Id == EcuFamilyId.Ems24;
                var heads = new List<KeyValuePair<int, byte[]>>();
                foreach (int a in e24 ? Ems24Protocol.SoftwareHeaderAddrs : new[] { 0x040000, 0x060000 })
                    heads.Add(new KeyValuePair<int, byte[]>(a, ReadBackExact((uint)a, 1024)));
                Ems24Identity id = Ems24Format.IdentityFromBlocks(ReadBackExact(e24 ? 0x800000u : 0u, 1024), heads);
                if (e24) LastEms24Identity = id;
                field("Unit serial", id.Serial);
                field("Hardware number", id.Hardware);
                foreach (string[] h in id.Headers) { field("Software (0x" + h[0] + ")", h[1]); field("Date (d=)", h[3]); }
                field("Chassis number", id.Chassis);
                field("VIN", id.Vin);
                OperationFinishedOk();
            } finally {
                ReadOnlyEnd();
                Disconnect();
            }
        }

        Ems24Writer NewEms24Writer() {
            return new Ems24Writer(new BenchReadVendorLink(this), Log, Progress, () => CancelRequested) { SectorStep = SectorStep };
        }

        /// <summary>EMS2.4 quick safe write (backup, write, verify, byte check) in one loader session.</summary>
        internal Ems24WriteResult RunEms24QuickWrite(Ems24Input input, Ems24Area area, string backupDir, IList<KeyValuePair<string, byte[]>> hints, Func<int, int, string, bool, bool> retryPrompt) {
            Ems24WriteResult result = null;
            RunWithLoader(Ems24Protocol.LoaderBytes, () => {
                Ems24Writer w = NewEms24Writer();
                w.KeepTrying = retryPrompt;
                w.BootBlockStarting = () => { Ems24BootBlockAtRisk = true; };
                if (Ems24BootBlockAtRisk) {
                    string serial;
                    string why = Ems24Resume.Check(LoaderAlive, ReadSectorForBackup, w.FreshDigest, out serial);
                    Log(why == null ? "  resume check: the ECU answers and its boot sector reads back (serial " + serial + ")" : "  resume check: " + why);
                    if (why == null) Ems24BootBlockAtRisk = false;
                }
                var session = new Ems24QuickSession(w, ReadSectorForBackup, w.FreshDigest, LoaderAlive, () => DrainLoaderRx(300), CheckCancel,
                    () => { if (!CancelRequested) return false; CancelRequested = false; return true; }, Log, Progress, SectorStep);
                session.ByteCheckAfterWrite = ByteCheckAfterWrite;
                result = session.Run(input, area, backupDir, hints);
                Ems24BootBlockAtRisk = false;
            });
            return result;
        }

        /// <summary>Read-only compare of the chosen banks with image; returns the ECU addresses of the sectors that differ.</summary>
        internal List<int> RunEms24Verify(byte[] image, bool code, bool data) {
            List<int> diff = null;
            RunWithLoader(Ems24Protocol.LoaderBytes, () => { diff = NewEms24Writer().CompareSectors(image, code, data, "Verifying"); }, true);
            return diff;
        }

        /// <summary>Reads an EMS2.4 area into rawPath (code then data, Ems24Format.RawSize bytes), verified by the ECU's sector digests.</summary>
        internal void RunEms24ReadArea(Ems24Area area, string rawPath) {
            LastEms24Identity = null;
            var ranges = new List<int[]>();
            if (area != Ems24Area.Eeprom) ranges.Add(new[] { 0x800000, Ems24Format.CodeSize, 0 });
            ranges.Add(new[] { 0, Ems24Format.DataSize, area != Ems24Area.Eeprom ? Ems24Format.CodeSize : 0 });
            var starts = new HashSet<int>();
            foreach (var b in Ems24WriteProtocol.Blocks) starts.Add(b.EcuBase);
            RunWithLoader(Ems24Protocol.LoaderBytes, () => {
                byte[] raw = new byte[Ems24Format.RawSize(area)];
                for (int i = 0; i < raw.Length; i++) raw[i] = 0xFF;
                Log("Phase 2: reading " + (raw.Length / 1024) + " KB in 0x" + ReadBlock.ToString("X") + " blocks");
                int done = 0, lastPct = -1;
                foreach (int[] r in ranges)
                    for (int k = 0; k < r[1]; k += ReadBlock) {
                        CheckCancel();
                        int a = r[0] + k;
                        if (starts.Contains(a)) Step("Reading", a);
                        byte[] blk = ReadBlockAt((uint)a);
                        for (int t = 1; blk.Length < ReadBlock && t <= 2; t++) { DrainLoaderRx(LifeListenMs); blk = ReadBlockAt((uint)a); }
                        // As in ReadToFile: a short block while the loader answers is left to the verify; a loader that stopped ends the read.
                        if (blk.Length < ReadBlock && !LoaderAlive()) {
                            string partial = rawPath + "_PARTIAL_upto_" + a.ToString("X6");
                            byte[] part = new byte[Ems24Format.PartialLength(r[2] + k)];
                            Array.Copy(raw, part, part.Length);
                            File.WriteAllBytes(partial, part);
                            throw new Exception("READ STOPPED at 0x" + a.ToString("X6") + ": the loader no longer answers. Data read so far (analysis ONLY, never for writing):\n" + partial);
                        }
                        Array.Copy(blk, 0, raw, r[2] + k, blk.Length);
                        done += ReadBlock;
                        int pct = (int)((long)done * 100 / raw.Length);
                        if (pct != lastPct) { lastPct = pct; Progress(pct); }
                    }
                int rereads;
                string why = Ems24ReadVerify.Run(raw, ranges, NewEms24Writer().FreshDigest, ReadSectorForBackup, () => DrainLoaderRx(300), CheckCancel, Log, Progress, SectorStep, out rereads);
                if (why != null) {
                    File.WriteAllBytes(rawPath + "_UNVERIFIED", raw);
                    throw new Exception("READ NOT VERIFIED: " + why + ". The data was saved ONLY as\n" + rawPath + "_UNVERIFIED\n(not under the normal name). Do NOT use it for writing; read again.");
                }
                File.WriteAllBytes(rawPath, raw);
                if (area != Ems24Area.Eeprom) LastEms24Identity = Ems24Format.IdentityFromImage(raw);
                Log("Saved -> " + rawPath);
            }, true);
        }

        internal sealed partial class Ems22Link {
            // One adapter message: ReadFrame (id, data), ReadSkipped (our echo or not understood), ReadNone, ReadError.
            private int ReadOne(out uint id, out byte[] data) {
                id = 0; data = null;
                short n = _br._dll.ReadMessage(_br._cid, _buf, (short)_buf.Length, 0);
                if (n == 0) return ReadNone;
                if (n < 0) {
                    ReadErrors++;
                    if (n != _lastReadError || _readLogged < 5) { _readLogged++; Say("read error rc=" + n); }
                    _lastReadError = n;
                    return ReadError;
                }
                bool ours;
                if (!ParseCanRx(_buf, n, _echoActive, out id, out data, out ours)) {
                    OddMessages++;
                    if (_oddLogged++ < 5) Say("a message was not understood (" + n + " bytes)");
                    return ReadSkipped;
                }
                if (ours) { Acked++; return ReadSkipped; }
                Received++;
                if (id == 0x7E8u) ReceivedEcu++; else ReceivedOther++;
                return ReadFrame;
            }

            /// <summary>The next frame on id within timeoutMs, or null; frames on other ids are dropped.</summary>
            public byte[] Receive(uint id, int timeoutMs) {
                double end = NowMs + timeoutMs;
                while (_baud != 0 && _br._dll != null && _br._cid >= 0) {
                    uint got; byte[] d;
                    int r = ReadOne(out got, out d);
                    if (r == ReadFrame) {
                        if (got == id) return d;
                        if (_dropLogged++ < 5) Say("frame on 0x" + got.ToString("X") + " dropped: " + Ems22Fmt.Bytes(d));
                        continue;
                    }
                    if (r == ReadSkipped) continue;
                    if (NowMs >= end) break;
                    Idle((int)Math.Min(end - NowMs + 1, _baud == 500000 ? BusyPollBulkMs : BusyPollStartMs));
                }
                return null;
            }

            // Frames still waiting in the adapter when the client is re-opened are lost; count them.
            private void NoteWaitingAsDropped() {
                if (_baud == 0 || _br._dll == null || _br._cid < 0) return;
                for (int i = 0; i < 4096; i++) {
                    uint id; byte[] d;
                    int r = ReadOne(out id, out d);
                    if (r == ReadNone || r == ReadError) break;
                    if (r != ReadFrame) continue;
                    DroppedAtReopen++;
                    if (id == 0x7E0u || id == 0x112AFFE0u) { OursDroppedAtReopen++; if (_dropOursLogged++ < 5) Say("own frame dropped at a re-open: " + Ems22Fmt.Bytes(d)); }
                    else if (_dropAckLogged++ < 5) Say("frame on 0x" + id.ToString("X") + " dropped at a re-open: " + Ems22Fmt.Bytes(d));
                }
            }
        }
    }

    /// <summary>Ems23SafeWriter's and Ems24Writer's loader traffic over BenchRead's client (out on 0x7E0, in on 0x7E8).</summary>
    internal sealed class BenchReadVendorLink : IEms23Link, IEms24Link {
        private readonly BenchRead _br;
        public BenchReadVendorLink(BenchRead br) { _br = br; }
        public void Send(uint id, byte[] frame) { _br.TxFrame(id, frame); }
        public byte[] Receive(uint id, int timeoutMs) { uint got; byte[] d; return _br.RxFrame(timeoutMs, id, true, out got, out d) ? d : null; }
        public void Send(byte[] frame) { Send(0x7E0u, frame); }
        public byte[] Receive(int timeoutMs) { return Receive(0x7E8u, timeoutMs); }
    }
}
