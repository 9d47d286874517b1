/*
 * One EMS2.2 bench session over an IEms22Link. Start catches the boot through the power cycles
 * of the IEms22Power (the 29-bit knock at 250 kbit/s), sends the start frames and the reader, and
 * at 500 kbit/s reads the four identity blocks. ReadAll reads the 2 MB flash and the shadow block
 * in 1 KB reads, then reads everything a second time as the verify: both reads must be equal.
 * What is in hand when a read stops stays in PartialImage / UnverifiedDtf for the analysis file.
 * Every reply comes on 0x7E8 with the command's opcode plus 0x40. ManualEms22Power is the power
 * switched by hand, told through the log.
 */
using System;
using System.Threading;

namespace Welvetro
{
    internal sealed class Ems22Session
    {
        private const uint KnockId = 0x112AFFE0u, TxId = 0x7E0u, RxId = 0x7E8u;
        private const int Kb = 0x400;
        private const uint ShadowAddr = 0xFFFC00u;

        private readonly IEms22Link _link;
        private readonly IEms22Power _power;
        private readonly Ems22Options _o;
        private readonly Action<string> _log;
        private readonly Action<int> _progress;
        private readonly Action<string, uint> _step;
        private readonly Func<bool> _cancel;
        private Ems22Identity _id;
        private bool _ended;

        public Action<string> TraceLine { get; set; }
        /// <summary>A read that stopped in its first pass: the image so far, read up to PartialUpTo.</summary>
        public byte[] PartialImage;
        public uint PartialUpTo;
        /// <summary>A whole first read whose second read was not equal or did not finish.</summary>
        public byte[] UnverifiedDtf, UnverifiedShadow;

        public Ems22Session(IEms22Link link, IEms22Power power, Ems22Options o, Action<string> log, Action<int> progress,
                            Action<string, uint> step, Func<bool> cancel)
        {
            _link = link; _power = power; _o = o; _log = log; _progress = progress; _step = step; _cancel = cancel;
        }

        private void Cancel()
        {
            if (_cancel()) throw new OperationCanceledException("Stopped by user.");
        }

        private void Send(uint id, byte[] f)
        {
            if (TraceLine != null) TraceLine("TX 0x" + id.ToString("X") + "  " + Ems22Fmt.Bytes(f));
            if (!_link.TrySend(id, f)) throw new Exception("EMS2.2: the adapter did not take a frame (" + Ems22Fmt.Bytes(f) + ").");
        }

        // The next 8-byte answer starting with op within ms, or null.
        private byte[] Answer(int op, int ms)
        {
            double end = _link.NowMs + ms;
            for (;;)
            {
                byte[] d = _link.Receive(RxId, (int)Math.Max(1, end - _link.NowMs));
                if (d == null) return null;
                if (TraceLine != null) TraceLine("RX 0x7E8  " + Ems22Fmt.Bytes(d));
                if (d.Length == 8 && d[0] == op) return d;
                if (_link.NowMs >= end) return null;
            }
        }

        private byte[] Ask(byte[] f)
        {
            Send(TxId, f);
            byte[] a = Answer(f[0] + 0x40, 500);
            if (a == null) throw new Exception("EMS2.2: no answer to " + Ems22Fmt.Bytes(f) + ".");
            return a;
        }

        /// <summary>Catches the boot, starts the reader and reads the identity.</summary>
        public Ems22Identity Start()
        {
            _log("EMS2.2: catching the boot (knock on 0x112AFFE0 at 250 kbit/s) ...");
            _link.Open(250000);
            int cycles = Math.Max(1, _o.Cycles);
            bool caught = false;
            for (int cycle = 1; cycle <= cycles && !caught; cycle++)
            {
                Cancel();
                _power.Off(_o.OffSeconds, cycle, cycles);
                _power.On(_o.OnSeconds, cycle, cycles);
                double end = _link.NowMs + _o.OnSeconds * 1000.0;
                do
                {
                    Cancel();
                    Send(KnockId, Ems22Protocol.BootKnock());
                    caught = Answer(0x8F, 20) != null;
                } while (!caught && _link.NowMs < end);
                if (caught) _power.Caught(); else _power.NotCaught(cycle, cycles);
            }
            if (!caught) throw new Exception("EMS2.2: the ECU did not answer the boot knock in " + cycles + " power cycle(s). Nothing was read.");
            // The chip id answer names the micro: 81 55 54 = MPC5554.
            byte[] chip = Ask(Ems22Protocol.ChipIdReq());
            Ask(Ems22Protocol.SecReq());
            Ask(Ems22Protocol.ReadCfgTd());
            Ask(Ems22Protocol.ReadStartTd());
            foreach (byte[] f in Ems22Protocol.UploadFrameList) Send(TxId, f);
            Ask(new byte[] { 0x32, 0, 0, 0, 0, 0, 0, 0 });   // run the reader
            _link.Open(500000);
            Ask(Ems22Protocol.Ping());
            Ask(Ems22Protocol.DataReq());
            int[] at = Ems22Format.IdentityBlocks();
            var b = new byte[at.Length][];
            for (int i = 0; i < at.Length; i++) b[i] = ReadKbOrStop((uint)at[i], 0);
            _id = Ems22Format.IdentityFromBlocks(b[0], b[1], b[2], b[3]);
            _id.ChipOk = chip[1] == 0x55 && chip[2] == 0x54;
            _log("  reader running: hardware " + (_id.Hardware ?? "?") + ", software " + (_id.Software ?? "?") + ", VIN " + (_id.Vin ?? "?") + (_id.ChipOk ? ", MPC5554" : ", micro not recognised"));
            return _id;
        }

        // One 1 KB read, three tries; null when it stays short.
        private byte[] ReadKb(uint a)
        {
            for (int t = 0; t < 3; t++)
            {
                Send(TxId, BenchRead.ReadRequest(a, Kb));
                var k = new byte[Kb];
                int n = 0;
                byte[] d;
                while (n < Kb && (d = _link.Receive(RxId, 200)) != null)
                {
                    Array.Copy(d, 0, k, n, Math.Min(d.Length, Kb - n));
                    n += d.Length;
                }
                if (n >= Kb) return k;
            }
            return null;
        }

        private byte[] ReadKbOrStop(uint a, uint upTo)
        {
            byte[] k = ReadKb(a);
            if (k != null) return k;
            PartialUpTo = upTo;
            throw new Exception("EMS2.2 READ STOPPED at 0x" + a.ToString("X6") + ": the ECU no longer answers (3 tries).");
        }

        /// <summary>The flash and the shadow block, read twice and equal both times.</summary>
        public Ems22ReadResult ReadAll()
        {
            var dtf = new byte[Ems22Format.DtfSize];
            PartialImage = dtf;
            _log("EMS2.2: reading 2 MB + the shadow block in 1 KB reads, twice (the second read is the verify) ...");
            for (uint a = 0; a < dtf.Length; a += Kb)
            {
                Cancel();
                if ((a & 0xFFFF) == 0) { _step("Reading", a); _progress((int)(a * 50L / dtf.Length)); }
                Array.Copy(ReadKbOrStop(a, a), 0, dtf, a, Kb);
            }
            byte[] shadow = ReadKbOrStop(ShadowAddr, (uint)dtf.Length);
            PartialImage = null;
            UnverifiedDtf = dtf; UnverifiedShadow = shadow;
            for (uint a = 0; a <= dtf.Length; a += Kb)
            {
                Cancel();
                if ((a & 0xFFFF) == 0) { _step("Verifying", a); _progress(50 + (int)(a * 50L / dtf.Length)); }
                uint at = a < dtf.Length ? a : ShadowAddr;
                byte[] again = ReadKbOrStop(at, 0), first = a < dtf.Length ? dtf : shadow;
                int off = a < dtf.Length ? (int)a : 0;
                for (int i = 0; i < Kb; i++)
                    if (again[i] != first[off + i]) throw new Exception("EMS2.2 READ NOT VERIFIED: block 0x" + at.ToString("X6") + " read differently twice.");
            }
            UnverifiedDtf = UnverifiedShadow = null;
            _progress(100);
            _log("  READ VERIFIED: both reads equal (2 MB + shadow block).");
            return new Ems22ReadResult { Dtf = dtf, Shadow = shadow, Id = _id };
        }

        /// <summary>Ends the session once; a second call does nothing.</summary>
        public void End(bool ok)
        {
            if (_ended) return;
            _ended = true;
            _power.Finished(ok);
        }
    }

    /// <summary>The ECU power switched by hand: each step is told through the log, and the OFF time is waited out.</summary>
    internal sealed class ManualEms22Power : IEms22Power
    {
        private readonly Action<string> _log;

        public ManualEms22Power(Action<string> log) { _log = log; }

        private void Say(string s) { try { if (_log != null) _log(s); } catch { } }

        public void Off(int seconds, int cycle, int cycles)
        {
            Say(">>> Power cycle " + cycle + " / " + cycles + ": switch the ECU OFF now and leave it off for " + seconds + " s.");
            Thread.Sleep(Math.Max(0, seconds) * 1000);
        }

        public void On(int holdSeconds, int cycle, int cycles) { Say(">>> Switch the ECU ON now (the boot is caught within " + holdSeconds + " s)."); }

        public void Caught() { Say("    ... the ECU answered - leave it ON."); }

        public void NotCaught(int cycle, int cycles) { Say("    ... no answer in power cycle " + cycle + " / " + cycles + "."); }

        public void Finished(bool ok) { Say(">>> " + (ok ? "Finished" : "Stopped") + ": you may switch the ECU OFF now."); }
    }
}
