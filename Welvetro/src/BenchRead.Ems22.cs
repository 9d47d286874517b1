/*
 * Decides which recorded write frames can be skipped because the ECU already holds their bytes,
 * runs an EMS2.2 read or identify session, and provides the adapter link that session uses.
 * RunEms22 saves the bench's DeviceId, Channel, Baud and ConnectAttempts, lets Ems22Run.Execute
 * drive an Ems22Link, and restores all four in a finally, where the link is also closed. Ems22Link
 * opens the adapter once with a full Connect; later opens and Reopen only replace the client, and
 * Reopen throws unless Open came first. Every outgoing frame passes the FrameProblem tripwire
 * before SendMessage. Counters on the link feed the Summary logged at Close.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;

namespace Welvetro
{
    public sealed partial class BenchRead
    {
        // Splits the write frames into groups (each opened by a 49 01 frame), collects the
        // chunks every group writes and marks the whole group as skippable when the ECU
        // already holds exactly the bytes the image would write there.
        private bool[] ComputeSkipUnchangedGroups(byte[,] F, long start, long N, byte[] image, uint imageBase,
            byte[] baseline, uint baselineBase, out long totalGroups, out long skippedGroups, out long skippedFrames)
        {
            // skip is indexed by absolute frame number and sized N, so entries before start always
            // stay false.
            var skip = new bool[N];
            totalGroups = 0;
            skippedGroups = 0;
            skippedFrames = 0;

            var groupStarts = new List<long>();
            for (long i = start; i < N; i++)
                if (F[i, 0] == 0x49 && F[i, 1] == 0x01) groupStarts.Add(i);
            // With no 49 01 frame, nothing is skipped and all three counters stay zero.
            if (groupStarts.Count == 0) return skip;

            for (int gi = 0; gi < groupStarts.Count; gi++)
            {
                long gStart = groupStarts[gi];
                // A group runs from its 49 01 frame up to the next one, and the last group runs to
                // N; for example, starts 10 and 40 with N 70 give frames 10..39 and 40..69.
                long gEnd = gi + 1 < groupStarts.Count ? groupStarts[gi + 1] : N;
                totalGroups++;

                var chunks = new List<uint[]>();
                // state 0 waits for a write-setup trigger, 1 passes over the frame right after it,
                // 2 reads the chunk header, and 3 counts 8-byte data frames until len is reached.
                int state = 0;
                uint addr = 0;
                int len = 0;
                int seen = 0;
                for (long m = gStart; m < gEnd; m++)
                {
                    if (state == 1)
                    {
                        state = 2;
                    }
                    else if (state == 2)
                    {
                        // The address is 24-bit big-endian from bytes 1 to 3, and byte 6 counts
                        // 256-byte units; for example, header bytes 01 02 00 with byte 6 = 04 give
                        // 0x010200 and 1024 bytes, which is 128 data frames.
                        addr = (uint)F[m, 1] << 16 | (uint)F[m, 2] << 8 | F[m, 3];
                        len = F[m, 6] * 256;
                        seen = 0;
                        // A header with length zero adds no chunk and goes back to waiting for a
                        // trigger.
                        state = len > 0 ? 3 : 0;
                        if (len > 0) chunks.Add(new uint[] { addr, (uint)len });
                    }
                    else if (state == 3)
                    {
                        seen += 8;
                        if (seen >= len) state = 0;
                    }
                    else if (IsWriteSetupTrigger(F, m))
                    {
                        state = 1;
                    }
                }
                // A group with no chunk still counts in totalGroups but is never skipped.
                if (chunks.Count == 0) continue;

                // lo and hi (exclusive) span all chunks of the group, gaps included; gap bytes are
                // read but never compared.
                uint lo = chunks[0][0];
                uint hi = chunks[0][0] + chunks[0][1];
                foreach (var c in chunks)
                {
                    if (c[0] < lo) lo = c[0];
                    if (c[0] + c[1] > hi) hi = c[0] + c[1];
                }

                bool same = true;
                byte[] current = null;
                // The baseline is used only when the whole span lies inside it; otherwise the span
                // is read back from the ECU, and a failing read keeps the group.
                if (baseline != null && lo >= baselineBase && hi - baselineBase <= (uint)baseline.Length)
                {
                    current = new byte[hi - lo];
                    Array.Copy(baseline, lo - baselineBase, current, 0L, current.Length);
                }
                else
                {
                    try { current = ReadBackExact(lo, (int)(hi - lo)); }
                    catch { same = false; }
                }

                if (same)
                {
                    foreach (var c in chunks)
                    {
                        uint cAddr = c[0];
                        int cLen = (int)c[1];
                        // A chunk that starts below imageBase or runs past the image end makes the
                        // whole group not skippable.
                        long imgOfs = cAddr >= imageBase ? (long)(cAddr - imageBase) : -1;
                        if (imgOfs < 0 || imgOfs + cLen > image.Length) { same = false; break; }
                        // rel is the chunk's offset inside the span held in current.
                        int rel = (int)(cAddr - lo);
                        for (int y = 0; y < cLen; y++)
                        {
                            if (current[rel + y] != image[imgOfs + y]) { same = false; break; }
                        }
                        if (!same) break;
                    }
                }

                if (same)
                {
                    skippedGroups++;
                    // Every frame of the group is marked, including its 49 01 frame and its
                    // trigger frames.
                    for (long f = gStart; f < gEnd; f++)
                    {
                        skip[f] = true;
                        skippedFrames++;
                    }
                    var last = chunks[chunks.Count - 1];
                    // The range logged runs from the first chunk's start to the last chunk's end
                    // in frame order, which is not always lo..hi.
                    Log("  block @0x" + chunks[0][0].ToString("X6") + ".." + (last[0] + last[1]).ToString("X6") +
                        " (" + chunks.Count + " chunk(s)) already matches - skipping erase+write (like KT200).");
                }
            }
            return skip;
        }

        /// <summary>
        /// The delegate is copied into each run's Ems22RunInfo when the run starts, so setting it
        /// during a run does not reach that run.
        /// </summary>
        internal Action<string> Ems22TraceLine { get; set; }
        internal Ems22ReadResult RunEms22Read(Ems22Options o, IEms22Power power)
        {
            return RunEms22(o, power, false);
        }
        internal Ems22Identity RunEms22Identify(Ems22Options o, IEms22Power power)
        {
            // The read result is discarded; the identity comes from LastEms22Identity, which the
            // finally sets from the run.
            RunEms22(o, power, true);
            return LastEms22Identity;
        }
        private Ems22ReadResult RunEms22(Ems22Options o, IEms22Power power, bool identifyOnly)
        {
            // Both checks run before any bench setting is changed.
            if (o == null) throw new ArgumentNullException("o");
            if (power == null) throw new ArgumentNullException("power");
            // In Simulate mode it throws before any setting is changed or any frame is sent.
            if (Simulate)
            {
                throw new InvalidOperationException(
                    "EMS2.2: the built-in EMS2.3 simulator cannot be used here (the offline test is the command 'ems22-sim'). Nothing was sent.");
            }
            LastEms22Identity = null;
            LastEms22ReadEnd = DateTime.MinValue;
            // The four settings are restored in the finally, so the session's DeviceId, Channel,
            // baud and its 5 connect attempts do not outlast it.
            int ob = Baud, oc = Channel, oa = ConnectAttempts;
            short od = DeviceId;
            DeviceId = o.DeviceId;
            Channel = o.Channel;
            ConnectAttempts = 5;
            var link = new Ems22Link(this);
            LastEms22Link = link;
            var run = new Ems22RunInfo();
            run.TraceLine = Ems22TraceLine;
            LastEms22Run = run;
            timeBeginPeriod(1);
            // 0x80000003 is ES_CONTINUOUS with system and display required, which keeps the PC and
            // screen awake; the finally releases it with ES_CONTINUOUS alone.
            try { SetThreadExecutionState(0x80000003u); } catch { }
            try
            {
                // SectorStep is read once into h, so the handler is only called when it was
                // present at that moment.
                return Ems22Run.Execute(link, power, o,
                    delegate(string s) { Log(s); },
                    delegate(int p) { Progress(p); },
                    delegate(string ph, uint a) { var h = SectorStep; if (h != null) h(ph, a); },
                    delegate { return CancelRequested; }, identifyOnly, run);
            }
            finally
            {
                // Identity and read end are copied even when Execute throws, so a failed run still
                // reports what it got.
                LastEms22Identity = run.Identity;
                LastEms22ReadEnd = run.ReadEnd;

                try { link.Close(); } catch { }      // do NOT let the adapter continue (safety + the adapter is a single client)
                try { SetThreadExecutionState(0x80000000u); } catch { }
                timeEndPeriod(1);
                Baud = ob;
                Channel = oc;
                DeviceId = od;
                ConnectAttempts = oa;
            }
        }

        /// <summary>
        /// Drops any existing client, then connects a new one at the given baud with a CAN protocol
        /// string such as "CAN:Baud=500000,Channel=1".
        /// </summary>
        private bool Ems22ClientOpen(int baud, out string error)
        {
            error = null;
            if (_dll == null) { error = "the RP1210 driver is not loaded"; return false; }
            try { if (_cid >= 0) _dll.ClientDisconnect(_cid); } catch { }
            _cid = -1;
            Baud = baud;
            string p = "CAN:Baud=" + Baud + ",Channel=" + Channel;
            short c = _dll.ClientConnect(DeviceId, p, 0x10000, 0x10000, 0);
            // Only a return code from 0 to 127 is taken as a client id; anything else gives an
            // error with the driver's message when it has one.
            if (c < 0 || c > 127)
            {
                string m = ""; try { m = _dll.GetErrorMsg(c); } catch { }
                error = "rc=" + c + (string.IsNullOrEmpty(m) ? "" : ": " + m);
                return false;
            }
            _cid = c;
            // A failing or throwing command 3 still returns true, with error set, and Open logs it
            // as a warning.
            short f = -1; try { f = _dll.SendCommand(3, _cid, new byte[0], 0); } catch { }
            if (f != 0) error = "filters pass-all rc=" + f;
            return true;
        }

        private sealed class RelayPower : IBenchPower
        {
            private readonly PowerRelay _relay;
            public RelayPower(PowerRelay relay) { _relay = relay; }
            public string Name { get { return _relay.Name; } }
            /// <summary>
            /// 4000 ms is used when the relay has no Config.
            /// </summary>
            public int OffMs { get { return _relay.Config == null ? 4000 : _relay.Config.OffMs; } }
            public string Set(bool ecuOn) { return _relay.Set(ecuOn); }
        }

        private sealed class FloodStats
        {
            public int Knocks, Reconnects, Foreign, Parts;
            public int FirstForeignMs = -1;
            /// <summary>
            /// Each call adds one part's _hw counters; FirstForeignMs is set only once, clamped at
            /// zero, for the first part that saw a foreign frame.
            /// </summary>
            public void Add(BenchRead b, int startTick)
            {
                Knocks += b._hwSent; Reconnects += b._hwReconnects; Foreign += b._hwForeign; Parts++;
                if (b._hwForeign > 0 && FirstForeignMs < 0)
                    FirstForeignMs = Math.Max(0, Environment.TickCount - startTick);
            }
        }

        internal sealed partial class Ems22Link : IEms22Link, IEms22EchoLink
        {
            private const int ReadNone = 0;
            private const int ReadFrame = 1;
            private const int ReadSkipped = 2;
            private const int ReadError = 3;

            private readonly BenchRead _br;
            private bool _everOpened;
            private bool _closed;
            private int _baud;
            private int _wantBaud;
            private bool _echoOn;
            private bool _echoActive;

            /// <summary>
            /// These counters only grow and are reported by Summary.
            /// </summary>
            public int Opens;
            public int Reopens;
            public int ReopenFallbacks;
            public int Sent;
            public int SendRefused;
            public int Received;
            public int ReceivedEcu;
            public int ReceivedOther;
            public int ReadErrors;
            public int OddMessages;
            public int DroppedAtReopen;
            public int TripwireStops;
            public int Acked;
            public int EchoCommands;
            public int EchoRefused;
            public int OursDroppedAtReopen;

            private double _reopenSumMs;
            private double _reopenMaxMs;
            private int _sendLogged;
            private int _readLogged;
            private int _oddLogged;
            private int _dropLogged;
            private int _dropAckLogged;
            private int _dropOursLogged;
            private short _lastReadError;
            /// <summary>
            /// Static, so it is shared by every link and built only once, on first use.
            /// </summary>
            private static HashSet<ulong> _uploadSet;
            /// <summary>
            /// NowMs counts from the moment the link was constructed.
            /// </summary>
            private readonly long _t0 = Stopwatch.GetTimestamp();
            private readonly byte[] _buf = new byte[512];
            private int _echoLogged = -1;

            public int OpenAttempts = 1;
            public int OpenRetryGapMs = 100;
            public int BusyPollBulkMs = 30;
            public int BusyPollStartMs = 5;

            public Ems22Link(BenchRead br)
            {
                if (br == null) throw new ArgumentNullException("br");
                _br = br;
            }

            public int Baud { get { return _baud; } }

            public double NowMs { get { return (Stopwatch.GetTimestamp() - _t0) * MsPerTick; } }

            public bool EchoOn
            {
                get { return _echoOn; }
                set { _echoOn = value; }
            }

            public bool EchoActive
            {
                // True only while echo was accepted and the link is open at a baud with a client
                // id.
                get { return _echoActive && _baud != 0 && !_closed && _br._cid >= 0; }
            }

            private void Say(string s)
            {
                try { _br.Log(NowMs.ToString("0.0", CultureInfo.InvariantCulture).PadLeft(10) + "  [adapter] " + s); }
                catch { }
            }

            public void Open(int baud)
            {
                if (baud != 250000 && baud != 500000)
                    throw new ArgumentException("EMS2.2 link: only 250000 and 500000 bit/s are used (asked for " + baud + ").");

                double started = NowMs;
                // _baud stays zero until the open completes, so TrySend refuses every frame during
                // the open.
                _closed = false;
                _baud = 0;
                _echoActive = false;
                _wantBaud = baud;
                // A full Connect runs on the first open or when no driver is loaded; later opens
                // only replace the client through Ems22ClientOpen.
                if (!_everOpened || _br._dll == null)
                {
                    Say("opening the VOCOM (device " + _br.DeviceId + ", channel " + _br.Channel + ") ...");
                    _br.Disconnect();
                    _br.Baud = baud;
                    try
                    {
                        _br.Connect();
                    }
                    catch (Exception)
                    {
                        Say("the VOCOM does not answer: check its USB cable and close HPT / capture / Tech Tool");
                        throw;
                    }
                    _everOpened = true;
                }
                else
                {
                    string error = null;
                    bool ok = false;
                    // At least one attempt runs even when OpenAttempts is zero or less; for
                    // example, 3 attempts with a 100 ms gap wait before the second and third.
                    for (int attempt = 0; attempt < Math.Max(1, OpenAttempts) && !ok; attempt++)
                    {
                        if (attempt > 0) Idle(OpenRetryGapMs);
                        ok = _br.Ems22ClientOpen(baud, out error);
                    }
                    if (!ok)
                        throw new Exception("the adapter could not be opened at " + baud + " bit/s (" + error + ")");
                    // An error with ok set means only the filter command failed, so the open goes
                    // on with a warning.
                    if (error != null)
                        Say("open at " + baud + " bit/s, but " + error);
                }
                ApplyEcho();
                _baud = baud;
                Opens++;
                Say("open at " + baud + " bit/s, channel " + _br.Channel + ", device " + _br.DeviceId +
                    (_echoOn ? ", echo " + (_echoActive ? "on" : "OFF") : "") +
                    " (took " + (NowMs - started).ToString("0.0", CultureInfo.InvariantCulture) + " ms)");
            }

            public void Reopen()
            {
                if (!_everOpened || _wantBaud == 0)
                    throw new InvalidOperationException("EMS2.2 link: Reopen() before Open().");
                double started = NowMs;
                NoteWaitingAsDropped();
                _closed = false;
                _baud = 0;
                _echoActive = false;
                _br.Baud = _wantBaud;
                _br.ReconnectClient();
                // With no client after ReconnectClient, a full Connect is tried with 10 attempts,
                // and the previous count is restored even when it throws.
                if (_br._cid < 0)
                {
                    ReopenFallbacks++;
                    int attempts = _br.ConnectAttempts;
                    _br.ConnectAttempts = 10;
                    try { _br.Connect(); }
                    finally { _br.ConnectAttempts = attempts; }
                }
                ApplyEcho();
                _baud = _wantBaud;
                Reopens++;
                // took feeds the average and longest re-open times in Summary.
                double took = NowMs - started;
                _reopenSumMs += took;
                if (took > _reopenMaxMs) _reopenMaxMs = took;
            }

            public void Close()
            {
                // A second Close returns at once, and the summary is logged only when the link was
                // ever opened.
                if (_closed) return;
                _closed = true;
                _echoActive = false;
                try { _br.Disconnect(); } catch { }
                try { _br.ReleaseDll(); } catch { }
                _baud = 0;
                if (_everOpened) Say("closed. " + Summary());
            }

            private void ApplyEcho()
            {
                _echoActive = false;
                // With echo off, no driver or no client, nothing is sent and no echo command is
                // counted.
                if (!_echoOn || _br._dll == null || _br._cid < 0) return;
                short rc = -1;
                string msg = null;
                try
                {
                    rc = _br._dll.SendCommand(16, _br._cid, new byte[] { 1 }, 1);
                }
                catch (Exception ex)
                {
                    rc = -1;
                    msg = ex.Message;
                }
                EchoCommands++;
                _echoActive = rc == 0;
                if (!_echoActive) EchoRefused++;
                // Only a change of outcome is logged; _echoLogged starts at -1, so the first
                // outcome is always logged while repeated refusals are only counted.
                int state = _echoActive ? 1 : 0;
                if (state == _echoLogged) return;
                _echoLogged = state;
                if (_echoActive)
                {
                    Say("echo (RP1210 command 16): ON");
                    return;
                }
                if (msg == null)
                {
                    // A negative code is negated before its message is looked up.
                    try { msg = _br._dll.GetErrorMsg(rc < 0 ? (short)(-rc) : rc); }
                    catch { msg = null; }
                }
                Say("echo (RP1210 command 16): REFUSED rc=" + rc + (string.IsNullOrEmpty(msg) ? "" : " " + msg));
            }

            public string Summary()
            {
                CultureInfo ci = CultureInfo.InvariantCulture;
                // The average is printed only when Reopens is above zero, which avoids dividing by
                // zero; for example, 2 re-opens totalling 30 ms show "average 15.0 ms".
                return "opens " + Opens + ", re-opens " + Reopens +
                    (Reopens > 0
                        ? " (average " + (_reopenSumMs / Reopens).ToString("0.0", ci) + " ms, longest " + _reopenMaxMs.ToString("0.0", ci) + " ms" +
                          (ReopenFallbacks > 0 ? ", " + ReopenFallbacks + " needed a full connect" : "") + ")"
                        : "") +
                    ", frames queued " + Sent + " (not taken by the adapter " + SendRefused + ")" +
                    (EchoCommands > 0
                        ? ", acknowledged on the bus (echo) " + Acked + " (echo accepted by " + (EchoCommands - EchoRefused) + " of " + EchoCommands + " client opens)"
                        : "") +
                    ", frames received " + Received + " (0x7E8: " + ReceivedEcu + ", other ids: " + ReceivedOther + "), read errors " + ReadErrors +
                    ", messages not understood " + OddMessages + ", dropped at a re-open " + DroppedAtReopen +
                    (OursDroppedAtReopen > 0 ? " (on our own ids, not our acknowledged frames: " + OursDroppedAtReopen + ")" : "") +
                    ", tripwire stops " + TripwireStops;
            }

            public bool TrySend(uint id, byte[] data8)
            {
                // A link that is not open, has no driver or has no client counts the frame as
                // refused and returns false, without a tripwire check.
                if (_baud == 0 || _br._dll == null || _br._cid < 0)
                {
                    SendRefused++;
                    return false;
                }
                // A refused frame throws instead of returning false, so the tripwire ends the run
                // before anything reaches the adapter.
                string problem = FrameProblem(_baud, id, data8);
                if (problem != null)
                {
                    TripwireStops++;
                    Say("TRIPWIRE: a frame was refused before the adapter: " + problem);
                    throw new Ems22GuardException("EMS2.2 link tripwire refused a frame: " + problem + ".");
                }
                byte[] tx = _br.BuildCanTx(id, data8);
                short rc = _br._dll.SendMessage(_br._cid, tx, (short)tx.Length, 0, 0);
                if (rc == 0)
                {
                    Sent++;
                    return true;
                }
                SendRefused++;
                // The first 5 refusals are logged, then every 200th; for example, refusals 1–5,
                // 200 and 400 are logged.
                if (_sendLogged < 5 || SendRefused % 200 == 0)
                {
                    _sendLogged++;
                    string msg = "";
                    try { msg = _br._dll.GetErrorMsg(rc); } catch { }
                    Say("a frame was not taken (SendMessage rc=" + rc + (string.IsNullOrEmpty(msg) ? "" : " " + msg) + "; " + SendRefused + " so far)");
                }
                return false;
            }

            private static ulong Pack(byte[] d)
            {
                // The first eight bytes are packed big-endian, so equal frames give equal keys.
                ulong v = 0;
                for (int i = 0; i < 8; i++) v = v << 8 | d[i];
                return v;
            }

            private static bool IsUploadFrame(byte[] d)
            {
                try
                {
                    // Any exception, including one while building the set, makes the frame count
                    // as not an upload frame.
                    var set = _uploadSet;
                    if (set == null)
                    {
                        set = new HashSet<ulong>();
                        byte[][] frames = Ems22Protocol.UploadFrameList;
                        for (int i = 0; i < frames.Length; i++) set.Add(Pack(frames[i]));
                        _uploadSet = set;
                    }
                    return set.Contains(Pack(d));
                }
                catch (Exception)
                {
                    return false;
                }
            }

            private static bool Same(byte[] a, byte[] b)
            {
                // A null array or a different length counts as different.
                if (a == null || b == null || a.Length != b.Length) return false;
                for (int i = 0; i < a.Length; i++)
                    if (a[i] != b[i]) return false;
                return true;
            }

            // The tripwire: only the frames the reader itself uses may reach the adapter.
            internal static string FrameProblem(int baud, uint id, byte[] d)
            {
                // Returns null when the frame may be sent, or else the reason it is refused.
                if (baud != 250000 && baud != 500000)
                    return "the link is not open at 250000 or 500000 bit/s";
                if (d == null || d.Length != 8)
                    return "a frame must be exactly 8 bytes";
                // The 29-bit id is allowed only for the exact boot knock frame and only at 250k.
                if (id == 0x112AFFE0u)
                {
                    if (baud != 250000 || !Same(d, Ems22Protocol.BootKnock()))
                        return "only the boot knock may use the 29-bit id, at 250k";
                    return null;
                }
                // Every other frame must use id 0x7E0.
                if (id != 0x7E0u)
                    return "id 0x" + id.ToString("X") + " is not used by the reader";
                if (baud == 500000)
                {
                    if (Same(d, Ems22Protocol.Ping()) || Same(d, Ems22Protocol.DataReq())) return null;
                    if (d[0] != 0x4B)
                        return "opcode 0x" + d[0].ToString("X2") + " is not a read command (500k)";
                    // A read request has a big-endian address in bytes 1 to 4 and ends 80 04 00.
                    // For example, 0x123400 is 1 KB aligned and not above 0x1FFC00, so it passes;
                    // 0x123500 fails the alignment check.
                    uint addr = (uint)d[1] << 24 | (uint)d[2] << 16 | (uint)d[3] << 8 | d[4];
                    bool addrOk = (addr & 0x3FFu) == 0 && (addr <= 0x1FFC00u || addr == 0xFFFC00u);
                    if (d[5] != 0x80 || d[6] != 0x04 || d[7] != 0x00 || !addrOk)
                        return "not a valid 1 KB read request";
                    return null;
                }
                // At 250k, a frame passes only when it equals one of the fixed start frames,
                // starts with 0x32, or equals an upload frame.
                bool known = Same(d, Ems22Protocol.Ping()) || Same(d, Ems22Protocol.SecReq()) || Same(d, Ems22Protocol.ChipIdReq()) ||
                             Same(d, Ems22Protocol.ReadCfgTd()) || Same(d, Ems22Protocol.ReadStartTd()) || d[0] == 0x32 || IsUploadFrame(d);
                if (!known)
                    return "frame " + Ems22Fmt.Bytes(d) + " is not a start frame of the reader (250k)";
                return null;
            }
        }
    }
}
