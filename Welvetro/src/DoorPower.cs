/*
 * Switches the bench relay through one lock and a rising order number, so the newest request wins
 * and an older one gives up when its thread finally reaches Set. On and Off each run their order
 * on a new thread, while OffNow and the keeper run theirs on the calling thread. Set is the only
 * path to the relay: under Gate it drops stale orders, refuses an OFF while the Version 2 process
 * runs, and leaves the power on while the boot block flag or a fresh not-complete note says so. A
 * refused OFF starts a hidden copy of this program, which runs Keep and switches off after Version
 * 2 and this program have both closed.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Net.Security;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Welvetro {
// Switches the reader's power relay on and off. While Version 2 is still open the power is
// not switched off; a separate keeper process switches it off once that manager has closed.
internal static class DoorPower
{
    /// <summary>
    /// The Local\ prefix keeps the name to this Windows session; ProgramIsOpen only opens this name
    /// and never creates it.
    /// </summary>
    internal const string ProgramMutex = @"Local\ECU-Studio-RW-Studio";
    /// <summary>
    /// The first process whose Mutex constructor creates this name becomes the keeper; any later
    /// one sees notYet false and leaves.
    /// </summary>
    const string KeeperMutex = @"Local\TeldevoProTool.PowerKeeper";
    /// <summary>
    /// StartKeeper passes this argument to the hidden copy it starts.
    /// </summary>
    internal const string KeeperArgument = "--power-keeper";

    // The one object every switching is asked for. Held for fractions of a second.
    static readonly object Gate = new object();

    // Rises each time anything wants the power on or off. Every order puts its number up first;
    // a switching is carried out only while its number is still the newest one there is.
    static int wish;

    /// <summary>
    /// Takes the order number before the thread starts.
    /// </summary>
    public static void On(string why) { Begin(true, why); }

    public static void Off(string why) { Begin(false, why); }

    // A new operation is beginning on the door: every order not yet carried out becomes stale,
    // so that when its thread finally obtains Gate it gives up.
    public static void OperationStarts() { NewWish(); }

    // Switched off straight away, on the calling thread, as the newest order.
    public static void OffNow(string why)
    {
        try { Set(false, NewWish(), why); }
        catch { }
    }

    // Starts the keeper on a thread of its own: ask it, then forget it.
    public static void OffWhenVersion2Closes()
    {
        try { new Thread(StartKeeper).Start(); }
        catch { }
    }

    // Takes the next order number.
    static int NewWish()
    {
        // Raised and returned inside the lock, so two callers never share a number: from 4, they
        // get 5 and 6, and the holder of 5 is already stale.
        lock (Gate) return ++wish;
    }

    static void Begin(bool on, string why)
    {
        try
        {
            // The number is taken here on the caller's thread, so call order decides which order
            // is newest: On then Off take 7 and 8, and if On's thread reaches Set last it finds
            // wish at 8 and drops out.
            int mine = NewWish();
            new Thread(() => Run(on, mine, why)).Start();
        }
        catch { }
    }

    static void Run(bool on, int mine, string why)
    {
        try
        {
            // Set returns false only for an OFF refused because Version 2 is open.
            if (Set(on, mine, why)) return;
            // No relay found, so there is nothing worth waiting for.
            if (PowerRelay.Find() == null) return;
            // Version 2 still holds the power: the keeper is started and this thread keeps
            // trying in the background until the order is carried out or dropped.
            SessionLog.Write("power: " + why + " - Version 2 is still open: OFF when it has closed.");
            // A background thread does not keep the process alive, so this waiting loop cannot
            // hold the program open.
            Thread.CurrentThread.IsBackground = true;
            // The keeper is a separate process and can still switch off after this one exits; the
            // loop below ends once Set returns true, which includes any newer order taking the
            // number.
            StartKeeper();
            while (!Set(on, mine, why)) Thread.Sleep(500);
        }
        catch { }
    }

    // Tells the relay, and logs the outcome. Returns TRUE when there is nothing left to do
    // (switched, nothing to switch, or dropped because its order is no longer the newest);
    // FALSE means it could not be switched off while Version 2 is open, and the caller goes
    // on trying.
    static bool Set(bool on, int mine, string why)
    {
        lock (Gate)
        {
            // A stale order counts as done, so the caller's retry loop stops.
            if (wish != mine) return true;
            // An OFF is refused while Version 2 is still open.
            if (!on && Version2IsOpen()) return false;
            PowerRelay relay = PowerRelay.Find();
            if (relay == null) return true;
            // The power is left on while the boot block note exists.
            if (!on && BenchRead.Ems24BootBlockAtRisk)
            {
                SessionLog.Write("power: " + why + " - left as it is (the boot block note exists).");
                return true;
            }
            // A flash of Version 2 that did not complete leaves the power on as well.
            if (!on && Version2FlashNotComplete())
            {
                SessionLog.Write("power: " + why + " - left as it is (a flash of Version 2 is not complete).");
                return true;
            }
            // A null result is read as success and any other text as the error, as in the log line
            // below.
            string failed = relay.Set(on);
            // A relay that is still settling can refuse a command; tried up to three more times.
            for (int attempt = 0; failed != null && attempt < 3; attempt++)
            {
                Thread.Sleep(300);
                failed = relay.Set(on);
            }
            // Returns true even after a failure: a switch that failed is logged, never retried.
            SessionLog.Write("power: " + why + " - " + (failed == null ? "switched " + (on ? "ON" : "OFF") : "NOT switched: " + failed));
            return true;
        }
    }


    // The note Version 2 can leave behind when a flash did not complete. Fresh for a day, so an
    // old note does not keep the power on forever.
    static bool Version2FlashNotComplete()
    {
        try
        {
            FileInfo note = new FileInfo(Path.Combine(EcuFamily.RootFolder, "version2-flash-not-complete.txt"));
            // Age is taken from the last write time in UTC: a note written 23 hours ago keeps the
            // power on, one 25 hours old does not. Any error reading it counts as no note.
            return note.Exists && (DateTime.UtcNow - note.LastWriteTimeUtc).TotalHours < 24;
        }
        catch { return false; }
    }

    // Starts a hidden copy of this very program with the keeper argument, which waits for
    // Version 2 to close and then switches the relay off.
    static void StartKeeper()
    {
        try
        {
            // No relay, nothing to wait for: do not even start the second copy.
            if (PowerRelay.Find() == null) return;
            // Application.ExecutablePath starts this same program again.
            ProcessStartInfo info = new ProcessStartInfo(Application.ExecutablePath, KeeperArgument);
            info.UseShellExecute = false;
            info.CreateNoWindow = true;
            info.WorkingDirectory = Path.GetDirectoryName(Application.ExecutablePath);
            // The process handle is released at once; the keeper is never waited for.
            using (Process.Start(info)) { }
        }
        catch (Exception ex) { SessionLog.Write("power: the keeper did not start: " + ex.Message); }
    }

    // The keeper itself. Looks every half second; once Version 2 has stayed closed for 3 looks
    // after it was seen open, or for 40 looks when it never was, the power is switched off -
    // but only while this program itself is no longer running.
    public static void Keep()
    {
        try
        {
            bool notYet;
            // With initiallyOwned true, notYet comes back true only when this call created the
            // mutex.
            using (Mutex keeper = new Mutex(true, KeeperMutex, out notYet))
            {
                if (!notYet) return;        // another keeper is already on watch
                bool wasOpen = false;
                int quietFor = 0;
                while (true)
                {
                    Thread.Sleep(500);
                    // Any sighting of Version 2 restarts the count.
                    if (Version2IsOpen()) { wasOpen = true; quietFor = 0; continue; }
                    quietFor++;
                    // At one look per 500 ms, 3 looks is about 1.5 s after Version 2 closed and 40
                    // looks about 20 s when it never appeared.
                    if (quietFor >= (wasOpen ? 3 : 40))
                    {
                        // NewWish here belongs to the keeper's own process. While this program is
                        // open, or Set refuses, the count keeps rising and the test repeats every
                        // half second.
                        if (!ProgramIsOpen() && Set(false, NewWish(), "Version 2 closed")) break;
                    }
                }
                // Keeps the mutex object reachable until the loop ends, so the name stays owned
                // for the whole watch.
                GC.KeepAlive(keeper);
            }
        }
        catch { }
    }

    // Is the program itself running? Its mutex is held for the whole of its life, so the
    // keeper can ask instead of guessing.
    static bool ProgramIsOpen()
    {
        try
        {
            // Opening succeeds only while some process still holds a handle to the name.
            using (Mutex.OpenExisting(ProgramMutex)) return true;
        }
        catch (WaitHandleCannotBeOpenedException) { return false; }
        catch (Exception) { return true; }   // keep it if the question cannot be asked
    }

    // Is Version 2 running? Asked by its process name.
    static bool Version2IsOpen()
    {
        try
        {
            // The process name is given without .exe; each returned Process is disposed and only
            // the count is used.
            Process[] all = Process.GetProcessesByName("Teldevo Flash Manager");
            foreach (Process p in all) p.Dispose();
            return all.Length > 0;
        }
        catch { return true; }   // keep the power on if the question cannot be asked
    }
}
}
