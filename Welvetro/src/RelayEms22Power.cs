/*
 * Drives the ECU bench power through a PowerRelay and hands every step to a fallback power once
 * the relay reports an error. Set returns null on success and an error text otherwise. The first
 * error sets _failed for the life of the object, tries to switch the power back on and routes that
 * call and every later call to the fallback. _announced records that the relay has been used, so
 * Finished switches off only a relay that was switched before.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Threading;

namespace Welvetro
{
    /// <summary>Switches the bench power of the ECU through a relay. After the first
    /// relay failure every step goes to the fallback - manual power switching - for
    /// the rest of the read.</summary>
    internal sealed class RelayEms22Power : IEms22Power
    {
        private readonly PowerRelay _relay;
        private readonly IEms22Power _fallback;
        private readonly Action<string> _log;
        private readonly Func<bool> _cancel;
        /// <summary>
        /// Never cleared: once set, every call goes to the fallback.
        /// </summary>
        private bool _failed;
        /// <summary>
        /// Set by the first Off, so the notice is given once per object.
        /// </summary>
        private bool _announced;

        public RelayEms22Power(PowerRelay relay, IEms22Power fallback, Action<string> log, Func<bool> cancel)
        {
            if (relay == null) throw new ArgumentNullException("relay");
            if (fallback == null) throw new ArgumentNullException("fallback");
            _relay = relay;
            _fallback = fallback;
            _log = log;
            _cancel = cancel;
        }

        /// <summary>True while the relay is switching the ECU on and off; false after
        /// any relay failure.</summary>
        public bool Automatic { get { return !_failed; } }

        private void Say(string s) { try { if (_log != null) _log(s); } catch { } }

        /// <summary>The first relay failure ends automatic switching for good, tries to
        /// switch the power back on, and says so.</summary>
        private void Fail(string what, string err)
        {
            // Set first, so every later call goes to the fallback whatever the lines below do.
            _failed = true;
            Say("  The power relay " + what + ": " + err);
            // Leaves the ECU powered for the manual steps; a failure of this attempt is ignored.
            try { _relay.Set(true); } catch { }
            Say(">>> AUTOMATIC POWER FAILED - from now on switch the ECU power by hand: follow the OFF / ON messages.");
        }

        /// <summary>Waits ms milliseconds in 20 ms slices, broken off by cancel.</summary>
        private void Wait(int ms)
        {
            var w = Stopwatch.StartNew();
            while (w.ElapsedMilliseconds < ms)
            {
                var stop = false;
                // Cancel is asked every 20 ms, and a throwing query counts as no cancel; a cancel
                // ends the wait early, so the OFF time can be shorter than ms.
                try { stop = _cancel != null && _cancel(); } catch { }
                if (stop) return;
                Thread.Sleep(20);
            }
        }

        public void Off(int seconds, int cycle, int cycles)
        {
            if (_failed) { _fallback.Off(seconds, cycle, cycles); return; }
            if (!_announced)
            {
                _announced = true;
                Say("");
                Say(">>> AUTOMATIC POWER: the " + _relay.Name + " switches the ECU OFF and ON - do not touch the power switch.");
            }
            var err = _relay.Set(false);
            // The failing step is handed to the fallback at once, so this power cycle goes on by
            // hand.
            if (err != null) { Fail("did not switch OFF", err); _fallback.Off(seconds, cycle, cycles); return; }
            // OffMs from the relay's configuration, or 3000 ms without one; the message shows it
            // in seconds, so 3000 gives "3" and 2500 gives "2.5".
            var ms = _relay.Config != null ? _relay.Config.OffMs : 3000;
            Say("    ... power cycle " + cycle + " / " + cycles + ": ECU power is OFF (at least " + (ms / 1000.0).ToString("0.#", CultureInfo.InvariantCulture) + " s)");
            Wait(ms);
        }

        /// <summary>Switches the power on through the relay; the fallback takes over
        /// when the relay fails.</summary>
        public void On(int holdSeconds, int cycle, int cycles)
        {
            if (_failed) { _fallback.On(holdSeconds, cycle, cycles); return; }
            var err = _relay.Set(true);
            if (err != null) { Fail("did not switch ON", err); _fallback.On(holdSeconds, cycle, cycles); return; }
            Say("    ... ECU power is ON - catching the boot");
        }

        /// <summary>
        /// While the relay is in charge nothing needs doing when the boot is caught.
        /// </summary>
        public void Caught() { if (_failed) _fallback.Caught(); }

        public void NotCaught(int cycle, int cycles)
        {
            if (_failed) { _fallback.NotCaught(cycle, cycles); return; }
            Say("  automatic cycle " + cycle + " / " + cycles + ": the ECU did not enter service mode.");
        }

        /// <summary>End of a read: when the relay was in charge, switch the ECU power
        /// off and say whether the read finished or stopped.</summary>
        public void Finished(bool ok)
        {
            if (_failed) { _fallback.Finished(ok); return; }
            // A relay that was never used in this read is not switched.
            if (!_announced) return;
            var err = _relay.Set(false);
            if (err != null) { Fail("did not switch OFF at the end", err); _fallback.Finished(ok); return; }
            Say(">>> " + (ok ? "Finished" : "Stopped") + ": the relay switched the ECU power OFF.");
        }
    }
}
