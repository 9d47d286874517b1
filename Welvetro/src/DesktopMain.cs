/*
 * Starts the program and decides which of three roads a run takes. Hidden switches render the
 * launcher, the loading screen, the work window or the operation windows and dialogs into picture
 * files and then exit. A plain start keeps one copy per session, passes the activation gate, shows
 * the version chooser and, for Version 3/4, opens the work window behind the loading screen. The
 * loading screen hands over to that window once its message queue is idle, or after a short cap.
 * The guided power-cycle notice is fed through hooks that the work side calls from other threads.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

using TeldevoShared;

namespace Welvetro {

    // Shows the unlock screen when there is no owner key, and stops the program when the
    // activation code is wrong. Returning false means the program ends without opening.
    internal static class LicenseGate {
        /// <summary>
        /// An owner key skips the dialog completely. Otherwise the activation dialog gets the
        /// loaded licence, and any result other than OK, including closing it, makes Run return
        /// before the version chooser.
        /// </summary>
        public static bool Pass() {
            if (License.OwnerKeyPresent()) {
                License.GrantOwner();
                return true;
            }
            using (ActivationDialog a = new ActivationDialog(License.Load()))
                return a.ShowDialog() == DialogResult.OK;
        }
    }

    /// <summary>
    /// Entry point and the start-up roads, the offline picture renderers and the loading-screen
    /// handover.
    /// </summary>
    internal static class DesktopMain {
        /// <summary>
        /// The Win32 calls below can fail or be missing on some systems; every call site wraps them
        /// in try/catch so start-up never stops on them.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);
        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, int cmd);
        [DllImport("user32.dll")]
        private static extern bool SetProcessDPIAware();
        [DllImport("shell32.dll", SetLastError = true)]
        private static extern int SetCurrentProcessExplicitAppUserModelID([MarshalAs(UnmanagedType.LPWStr)] string AppID);

        /// <summary>
        /// Windows Forms and the common dialogs need a single-threaded apartment on the main
        /// thread.
        /// </summary>
        [STAThread]
        public static void Main(string[] args) {
            // Re-launched by ourselves (flip/hold mechanism): power only, no UI.
            if (args.Length == 1 && args[0] == "--power-keeper") {
                // Returns before the identity, DPI and mutex steps, so this helper process never
                // takes the single-instance mutex that the running copy holds.
                DoorPower.Keep();
                return;
            }
            // Give the program its own Windows identity before any window exists. Windows keys
            // the icon, the taskbar grouping and Jump Lists on it, and it must be set
            // before the first window appears or it is simply never adopted.
            try { SetCurrentProcessExplicitAppUserModelID("Teldevo.ProTool"); } catch { }
            // Set before any window is created, so forms are laid out at real pixel size instead
            // of being scaled by Windows.
            try { SetProcessDPIAware(); } catch { }
            // Rendering previews must not raise the single-instance window or create the mutex:
            // the person may be using the real program at the same moment.
            bool preview = args.Length >= 1 && (args[0] == "--preview" || args[0] == "--demo-cycle" || args[0] == "--splash-frames" || args[0] == "--splash-live" || args[0] == "--ui-preview" || args[0] == "--menu-preview");
            // Starts as true so preview runs, which create no mutex, never reach the
            // duplicate-instance branch.
            bool created = true;
            Mutex guard = null;
            // The mutex is owned from creation. Its Local\ name is per logon session, so another
            // user session can still run its own copy.
            if (!preview) guard = new Mutex(true, @"Local\ECU-Studio-RW-Studio", out created);
            // A using on a null reference is legal and disposes nothing, which covers the preview
            // case.
            using (guard) {
                // One real instance: a running copy raises its own window and a duplicate simply goes away.
                if (!created) {
                    // Looks for other processes with the same executable name, skips itself and
                    // any process without a main window, and raises only the first match.
                    Process me = Process.GetCurrentProcess();
                    foreach (Process p in Process.GetProcessesByName(me.ProcessName)) {
                        if (p.Id == me.Id || p.MainWindowHandle == IntPtr.Zero) continue;
                        // 9 is the Win32 restore command, so a minimised copy comes back before it
                        // is brought to the front.
                        try { ShowWindow(p.MainWindowHandle, 9); SetForegroundWindow(p.MainWindowHandle); } catch { }
                        break;
                    }
                    // The duplicate ends here; leaving the using block closes its mutex handle.
                    return;
                }
                // Blocks until the whole program, launcher and work window included, has finished.
                Run(args);
                // Keeps the mutex reachable until Run has returned, so the name stays held for the
                // program's whole life.
                GC.KeepAlive(guard);
            }
        }

        private static Func<string, LiveOperationWindow> OpWindow;
        private static Action LiveNotifyStop;
        private static Action LiveNotifyDone;

        /// <summary>
        /// Writes one PNG per state into the folder, named after the first argument of each
        /// capture. It needs no adapter, licence or mutex.
        /// </summary>
        private static void UiPreview(string folder) {
            Directory.CreateDirectory(folder);
            // Each window is shown off-screen, given time to paint and captured through DrawToBitmap.
            Action<string, Form, int> snap = delegate(string name, Form f, int ms) {
                // Zero opacity and no taskbar entry keep the capture invisible. Manual positioning
                // makes the off-screen Location below take effect.
                f.ShowInTaskbar = false; f.Opacity = 0; f.StartPosition = FormStartPosition.Manual;
                // Shown invisibly and moved off-screen, so it paints without appearing.
                if (!f.Visible) f.Show();
                f.Location = new Point(-9000, -9000);
                // Pumps messages for the given milliseconds. The int subtraction of tick counts
                // stays correct across the tick counter's wrap. For example, 300 ms is about
                // thirty rounds of a 10 ms sleep.
                for (int t0 = Environment.TickCount; Environment.TickCount - t0 < ms; ) { Application.DoEvents(); Thread.Sleep(10); }
                // The bitmap covers the whole form, frame included. DrawToBitmap paints it even
                // though it lies off-screen.
                using (Bitmap bm = new Bitmap(f.Width, f.Height))
                { f.DrawToBitmap(bm, new Rectangle(Point.Empty, f.Size)); bm.Save(Path.Combine(folder, name + ".png")); }
            };
            // Builds an operation window whose stop callback does nothing, so nothing in a capture
            // can act on a device.
            Func<string, LiveOperationWindow> op = delegate(string name) {
                return new LiveOperationWindow(name, EcuDashboard.DisplayName(name), delegate { })
                    { StartPosition = FormStartPosition.Manual };
            };
            // All the face pictures are drawn by these same windows, offline.
            using (LiveOperationWindow g = op("Get ID · auto-detect")) { g.SetStage("Catching boot"); snap("op-getid", g, 300); g.Finish(true, false, null); snap("op-getid-done", g, 100); }
            // Each SetStage, Note and SetProgress call changes the window before the capture that
            // follows it. The first progress picture waits 1500 ms, the later ones only 100 ms.
            using (LiveOperationWindow w = op("EMS2.4 · Read · MICRO")) {
                w.SetStage("Catching boot"); snap("op-read-start", w, 300);
                w.Note(">>> Let's do it once more (3/8)");
                w.Note(">>> NOW BY HAND: switch the ECU OFF"); snap("op-read-hand", w, 100);
                w.SetStage("Starting session"); w.SetStage("Reading");
                w.SetProgress(12, false); snap("op-read-12", w, 1500);
                w.SetProgress(43, false); snap("op-read-43", w, 100);
                w.SetStage("Verifying read");
                w.SetProgress(100, false); w.Finish(true, false, null);
                w.Note("MICRO: Read operation completed successfully");
                w.Note("Duration of the operation: 00:04:31");
                // The result panel is opened by hand so the picture is the same on every machine.
                snap("op-read-saving", w, 100);
                w.SetSaved(@"C:\Users\tech\Desktop\HPT-Files\EMS2.4\Reads\VP382375");
                // The button's action is empty; it only has to appear in the picture. Settle is
                // called after the last change and before the final capture.
                w.AddResultButton("Open folder", "\uE838", delegate { });
                w.Settle();
                snap("op-read-done", w, 100);
            }
            // This window is captured in the middle of writing and after the alarm note, without
            // Finish; disposal closes it.
            using (LiveOperationWindow w = op("EMS2.4 · Write · ECU (everything)")) {
                w.SetStage("Catching boot"); w.SetStage("Backup: read");
                w.SetProgress(100, false); w.SetStage("Comparing"); w.SetStage("Writing");
                w.SetProgress(57, false); snap("op-write-57", w, 1200);
                w.Note("!!! THE BOOT BLOCK IS NOT COMPLETE"); snap("op-write-alarm", w, 100);
            }
            using (LiveOperationWindow w = op("EMS2.4 · Write · TUNING FILE")) {
                w.SetStage("Catching boot"); w.SetStage("Comparing"); w.SetStage("Verifying");
                w.Note("TUNING FILE: Write operation completed successfully");
                w.Note("Duration of the operation: 00:02:10");
                w.Finish(true, false, null);
                snap("op-write-done", w, 300);
            }
            using (LiveOperationWindow w = op("EMS2.3 · Read · EEPROM")) {
                w.SetStage("Catching boot"); w.Note("ERROR: never entered boot mode");
                // Finish with false gives the failed end state for the same kind of window.
                w.Finish(false, false, null);
                snap("op-read-failed", w, 300);
            }
            // The read/write area choice of both ECU generations.
            EcuFamily ems24 = EcuFamily.ById(EcuFamilyId.Ems24);
            // The flag is false for the picture saved as area-read and true for the two area-write
            // pictures.
            using (AreaDialog ar = EcuDashboard.MakeAreaDialog(ems24, false)) snap("area-read", ar, 200);
            using (AreaDialog ar = EcuDashboard.MakeAreaDialog(ems24, true)) snap("area-write", ar, 200);
            using (AreaDialog ar = EcuDashboard.MakeAreaDialog(EcuFamily.ById(EcuFamilyId.Welvetro), true)) snap("area-write-23", ar, 200);
            // The save dialog. Shown like that it only draws - its Save button opens a picker.
            using (SaveReadDialog d = new SaveReadDialog(ems24, "MICRO", new string[] { ".mpc", ".dtf" },
                true, "Also save KT200 files (_All / _IntFl / _EEprom)",
                L.T("Do not write this .mpc / .dtf with TransData: it holds this ECU's real identity."),
                "VP382375", @"C:\Users\tech\Desktop\HPT-Files\EMS2.4\Reads", "YV2RT40C1KA850111",
                L.T("Software") + ": 23756684P01   ·   " + L.T("Serial") + ": 81481A1510202020421673")) snap("save", d, 300);
            using (SaveReadDialog d = new SaveReadDialog(EcuFamily.ById(EcuFamilyId.Welvetro), EcuArea.Tuning, "VP420227",
                @"C:\Users\tech\Desktop\HPT-Files\EMS2.3\Reads", null, "EMS2.3"))
                snap("save-tuning", d, 300);
            // The explanation a person reads before deciding what a vehicle is.
            using (VinInfoDialog d = new VinInfoDialog("YV2RT40C1KA850111")) snap("vin", d, 300);
            // The dialogs that answer a question before anything is sent or written.
            using (AiSettingsDialog d = new AiSettingsDialog()) snap("ai-settings", d, 200);
            // Each notice box is built with the same buttons, icon and default button that it uses
            // in real work, so the pictures match what a person sees.
            using (NoticeBox d = new NoticeBox(L.T("Press Get ID first - it recognises the connected ECU automatically. Nothing was sent."), L.T("Get ID first"), MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1)) snap("box-info", d, 100);
            using (NoticeBox d = new NoticeBox(L.T("The operation is still running.\r\n\r\nStop it now?"), L.T("ECU-Studio"), MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2)) snap("box-ask", d, 100);
            using (NoticeBox d = new NoticeBox(L.T("THE BOOT BLOCK IS NOT COMPLETE.\r\n\r\nDo NOT switch the ECU off and do not disconnect the adapter: without a complete boot block the ECU will NOT start again, and this program has no recovery for it. Get help before anything is switched off."), "EMS2.4", MessageBoxButtons.OK, MessageBoxIcon.Error)) snap("box-stop", d, 100);
            // The count 3 fills the {0} placeholder of the translated text.
            using (NoticeBox d = new NoticeBox(string.Format(L.T("The boot block is not complete: {0} tries did not succeed.\r\n\r\nThe ECU must stay switched ON and connected - without a complete boot block it will NOT start again, and this program cannot continue this write once the session is closed. Check the cable and the adapter while this question is open.\r\n\r\nYES = try again now (recommended)\r\nNO  = stop trying (you are asked once more)"), 3), L.T("ECU-Studio"), MessageBoxButtons.YesNo, MessageBoxIcon.Warning)) snap("box-again", d, 100);
            using (NoticeBox d = new NoticeBox(L.T("A file with this name already exists. Replace it?") + "\n\nC:\\Users\\tech\\Desktop\\HPT-Files\\EMS2.4\\Reads\\VP382375\\VP382375.mpc\nC:\\Users\\tech\\Desktop\\HPT-Files\\EMS2.4\\Reads\\VP382375\\VP382375.dtf", L.T("Save the read"), MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2)) snap("box-replace", d, 100);
            using (NoticeBox d = new NoticeBox(L.T("FULL WRITE") + "  ·  " + L.T("ECU (everything)") + "\n" + L.T("ECU") + ":   EMS2.3  (NXP MPC5674F)\n\n" + L.T("File") + ":   VP420227.mpc\n     " + L.T("Serial") + ":   81481A1510202020421673\n     " + L.T("Software") + ":   23756684P01\n     " + L.T("File check") + ":   OK  ✓\n\n" + L.T("The whole flash is written, incl. the boot area. A read afterwards = the file.") + "\n\n" + L.T("Steps") + ":\n  1. " + L.T("Automatic backup of this ECU before anything is erased") + "\n  2. " + L.T("Compare ECU and file") + "\n  3. " + L.T("Write every area that differs, boot area last") + "\n  4. " + L.T("Verify all 2048 sectors") + "\n  5. " + L.T("Read back everything written and compare it byte by byte") + "\n\n" + L.T("Keep power and VOCOM connected until it is finished.") + "\n\n" + L.T("Start writing?"), "EMS2.3 · " + L.T("FULL WRITE"), MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1)) snap("box-write", d, 100);
            // The fault search: empty, waiting, a problem and an answer.
            using (FaultSearchDialog d = new FaultSearchDialog("", "")) snap("fault-empty", d, 200);
            // Shown explicitly because Preview is called before the first capture; snap sees it is
            // already visible and does not show it again.
            using (FaultSearchDialog d = new FaultSearchDialog(VinInfoDialog.TruckOf("YV2RT40C1KA850111"), "EMS2.3")) {
                d.Show();
                // The same dialog is driven into each state in turn through Preview: a fault code
                // alone, then a problem text, then an answer.
                d.Preview("MID 128 PID 94 FMI 1", null, null, 0);
                snap("fault-waiting", d, 400);
                d.Preview("MID 128 PID 94 FMI 1", null, L.T("The AI service cannot be reached. Check the internet connection and try again."), 0);
                snap("fault-problem", d, 100);
                string sample = Path.Combine(folder, "fault-sample.json");
                // The answer pictures need a sample JSON file in the output folder. Without one
                // they are skipped and the run still ends normally.
                if (File.Exists(sample)) {
                    // The JSON is read into a plain dictionary and turned into an answer by the
                    // same parser the live service replies go through.
                    FaultAnswer answer = AiClient.ParseFault(new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(sample)));
                    d.Preview("MID 128 PID 94 FMI 1", answer, null, 0);
                    snap("fault-answer", d, 100);
                    // The same answer at the end of its display.
                    d.Preview("MID 128 PID 94 FMI 1", answer, null, 100000);
                    snap("fault-answer-end", d, 100);
                }
            }
        }

        private static void Run(string[] args) {
            // Visual styles must be enabled before the first form is created, or controls keep the
            // classic look.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Day at first start; the tick on the screen changes this on the machine itself.
            Theme.Apply(ThemeChoice.Day);
            // Extra rendering selection: menu animation first frame. This is an offline CI
            // rendering path only and is not executed by the program for the user.
            if (args.Length >= 2 && args[0] == "--menu-preview") {
                if (args.Length >= 3 && Array.IndexOf(L.Codes, args[2]) >= 0) L.Code = args[2];
                // An optional "day"/"night" word sets the colours the picture is drawn in.
                foreach (string a in args) { string k = a.ToLowerInvariant(); if (k == "day" || k == "night") Theme.Apply(k == "day"); }
                using (VersionLauncher f = new VersionLauncher()) {
                    // A single DoEvents lets the launcher paint before it is captured.
                    f.Show(); Application.DoEvents();
                    using (Bitmap b = new Bitmap(f.Width, f.Height))
                    { f.DrawToBitmap(b, new Rectangle(Point.Empty, f.Size)); b.Save(args[1]); }
                    // Returning inside the using block still disposes the launcher.
                    f.Close(); return;
                }
            }
            // Extra rendering selection: the studio loading splash (same mechanism as TeldevoERF).
            if (args.Length >= 2 && (args[0] == "--splash-frames" || args[0] == "--splash-live")) {
                try {
                    if (args[0] == "--splash-frames") {
                        double sec;
                        // The seconds are parsed with the invariant culture, so "2.5" works on
                        // machines whose decimal separator is a comma. A missing, unreadable, zero
                        // or negative value becomes 1.5.
                        if (args.Length < 3 || !double.TryParse(args[2], NumberStyles.Float, CultureInfo.InvariantCulture, out sec) || sec <= 0) sec = 1.5;
                        // The optional code comes fourth here, because the third argument holds
                        // the seconds.
                        if (args.Length >= 4 && Array.IndexOf(L.Codes, args[3]) >= 0) L.Code = args[3];
                        TeldevoShared.TeldevoSplash.DevFrames(StudioSplash(), args[1], sec);
                    } else {
                        int ms;
                        // A missing, unreadable or negative value becomes 2600 ms; zero is kept.
                        if (args.Length < 3 || !int.TryParse(args[2], out ms) || ms < 0) ms = 2600;
                        TeldevoShared.TeldevoSplash.DevLive(StudioSplash(), args[1], ms);
                    }
                } catch (Exception ex) { try { File.WriteAllText(args[1] + ".error.txt", ex.ToString()); } catch { } }
                return;
            }
            // Extra rendering selection: pictures of the screens that are drawn by the live
            // ECU-operation window and the dialogs around it.
            // Offline only; the program never takes this road.
            if (args.Length >= 2 && args[0] == "--ui-preview") {
                if (args.Length >= 3 && Array.IndexOf(L.Codes, args[2]) >= 0) L.Code = args[2];
                // The error file goes inside the output folder. If the folder itself could not be
                // created, that write fails too and is ignored.
                try { UiPreview(args[1]); } catch (Exception ex) { try { File.WriteAllText(Path.Combine(args[1], "error.txt"), ex.ToString()); } catch { } }
                return;
            }
            // This list differs from the one in Main: --damaged is not there, so a --damaged run
            // still creates the mutex and counts as the one real instance.
            bool preview = args.Length >= 1 && (args[0] == "--preview" || args[0] == "--demo-cycle" || args[0] == "--damaged");
            // Preview and rehearsal runs go straight to the work window.
            if (preview) {
                RunDashboard(args);
                return;
            }
            // Only a start with no arguments at all calls this; a run with unrecognised arguments
            // goes on without it.
            if (args.Length == 0) DoorPower.Off("the program was started");
            // Licence checking happens before the version chooser, so a failed activation never
            // shows it.
            if (!LicenseGate.Pass()) return;
            LauncherChoice choice;
            // Application.Run blocks until the chooser closes. The choice is read before the using
            // block disposes the form.
            using (VersionLauncher f = new VersionLauncher()) { Application.Run(f); choice = f.Choice; }
            // Any other choice ends the program here.
            if (choice == LauncherChoice.Version34) {
                RunDashboard(new string[0]);
                // Finished VOCOM work never leaves the lamps and door watch behind.
                DoorPower.OffNow("Version 3/4 closed");
            }
        }

        // Opens the Version 3/4 work window; with preview arguments it is drawn into a picture instead.
        private static void RunDashboard(string[] args) {
            // Only --preview with an output file, and an optional third word, becomes a picture. A
            // bare --preview opens the window normally but without the loading screen.
            bool asPicture = (args.Length == 2 || args.Length == 3) && args[0] == "--preview";
            bool preview = args.Length >= 1 && (args[0] == "--preview" || args[0] == "--demo-cycle");
            // The screenshots must not open a marketing window too.
            if (!preview) StartStudioSplash();
            // An empty array is what Run passes on the launcher road.
            if (args.Length == 0) DoorPower.Off("Version 3/4 opened");
            if (preview) {
                // The variable is read only on preview runs and accepted only when it appears in
                // L.Codes.
                string pl = Environment.GetEnvironmentVariable("HPT_PREVIEW_LANG");
                if (pl != null && Array.IndexOf(L.Codes, pl) >= 0) L.Code = pl;
            }
            // The finally block closes the loading screen whatever happens, including a
            // constructor that throws or the early return of the picture road.
            try { using (EcuDashboard dash = new EcuDashboard(!preview)) {
                if (asPicture) {
                    // "bench" selects the bench summary; any other third word is passed on as
                    // preview information.
                    if (args.Length == 3 && args[2] == "bench") dash.PreviewBenchSummary();
                    else if (args.Length == 3) dash.LoadPreviewInformation(args[2]);
                    dash.Show(); Application.DoEvents();
                    using (Bitmap b = new Bitmap(dash.Width, dash.Height))
                    { dash.DrawToBitmap(b, new Rectangle(Point.Empty, dash.Size)); b.Save(args[1]); }
                    dash.Close(); return;
                }
                // Tokens that are not plain hex are skipped; a "0x" prefix is not accepted by
                // HexNumber. For example, "1A00,zz,20000" marks 0x001A00 and 0x020000. X6 pads to
                // six digits, and larger values print wider.
                if (args.Length == 2 && args[0] == "--damaged") {
                    // Marks the given hex offsets as places where a read stopped.
                    foreach (string t in args[1].Split(',')) {
                        int o;
                        if (int.TryParse(t, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out o))
                            dash.NoteDamagedArea("READ STOPPED at 0x" + o.ToString("X6"));
                    }
                }
                // The rehearsal runs on its own thread and starts after a 1.2 s delay, so the
                // window is already running when the first phase arrives.
                if (args.Length >= 1 && args[0] == "--demo-cycle")
                    // An optional words argument selects the outcome: "end", "missed",
                    // "fail" or "restart".
                    PowerCyclePopup.Demo(args.Length >= 2 ? args[1] : "");
                // Let the opening screen stay visible for its minimum time, then hand it over
                // without a gap or a second opening.
                TeldevoShared.TeldevoSplash.WaitMinimum();
                // The Load and Shown handlers must be attached before Application.Run shows the
                // form, or those events would fire without them.
                HandOverTo(dash);
                Application.Run(dash);
            } } finally { TeldevoShared.TeldevoSplash.CloseNow(); }
        }

        // The studio's own opening screen: the same mechanism and the same brand as the car
        // tool, but its own subtitle. The picture files are embedded resources.
        // Also used by the offline picture renderer, so the real opening screen can be
        // looked at without running it.
        internal static TeldevoShared.SplashOptions StudioSplash() {
            TeldevoShared.SplashOptions o = new TeldevoShared.SplashOptions();
            o.EmblemPng = ResourceBytes("Welvetro.TeldevoEmblem");
            o.WordmarkPng = ResourceBytes("Welvetro.TeldevoWordmark");
            o.Line1 = "Version 3 / 4   •   EMS2.3   •   EMS2.4";
            o.Line2 = L.T("IDENTIFY & READ") + "   •   " + L.T("WRITE") + "   •   " + L.T("RECOVERY");
            o.Status = L.T("Loading");
            o.RightToLeft = L.RightToLeft;
            // Development mode only: a text log of the opening animation's progress.
            if (LogPrivacy.DevMode) o.Log = SplashLog;
            return o;
        }

        /// <summary>
        /// The lock keeps appends and the size check from different callers from interleaving on
        /// the same file.
        /// </summary>
        private static readonly object SplashLogGate = new object();

        private static void SplashLog(string text) {
            try {
                lock (SplashLogGate) {
                    string file = Path.Combine(EcuFamily.RootFolder, "splash-log.txt");
                    try {
                        // Past 200 * 1024 = 204800 bytes the file is deleted before the append, so
                        // it starts again fresh and stays near that size plus one line.
                        if (File.Exists(file) && new FileInfo(file).Length > 200 * 1024) File.Delete(file);
                    } catch { }
                    // Local time with milliseconds, so closely spaced animation steps can be told
                    // apart.
                    File.AppendAllText(file, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "  " + text + Environment.NewLine);
                }
            } catch { }
        }

        // Starts the opening screen before any heavy form, so the marketing window covers
        // that wait instead of appearing after it.
        internal static void StartStudioSplash() {
            // If the loading screen cannot start, the program continues without it.
            try { TeldevoShared.TeldevoSplash.Start(StudioSplash()); } catch { }
        }

        // Lets the opening screen fade onto the work form once that form is ready, instead of
        // closing early or staying over a form that is already on screen.
        private static void HandOverTo(Form form) {
            // Without an active loading screen no handlers are attached and the form opens on its
            // own.
            if (!TeldevoShared.TeldevoSplash.IsActive) return;
            // Tell the splash which window it will hand over to as soon as the form loads.
            form.Load += delegate { try { TeldevoShared.TeldevoSplash.Expect(form.Handle); } catch { } };
            // Once the main message pump is idle (the form has no more work queued), release
            // the opening screen. A fixed wait would not fit every PC: on a slower one the
            // form may still be busy for longer, so the message queue itself is asked, and
            // the person is never taken out of a form that is still painting.
            bool done = false;
            // cap and go are declared before go is assigned, so the delegate can remove itself
            // from Idle and stop the timer that also calls it.
            System.Windows.Forms.Timer cap = null;
            EventHandler go = null;
            go = delegate {
                // The Idle event and the timer both call go; the done flag lets only the first one
                // act. For example, if Idle arrives after 120 ms the timer is stopped, and if the
                // form stays busy the timer fires at 400 ms.
                if (done) return;
                done = true;
                Application.Idle -= go;
                try { if (cap != null) { cap.Stop(); cap.Dispose(); } } catch { }
                try {
                    // If the form is already gone or has no handle, the loading screen is simply
                    // closed instead of faded.
                    if (!form.IsDisposed && form.IsHandleCreated) TeldevoShared.TeldevoSplash.Finish(form.Handle);
                    else TeldevoShared.TeldevoSplash.CloseNow();
                } catch { }
            };
            form.Shown += delegate {
                // Wait for an idle queue only once the window is on screen, so the work it
                // does while showing is finished too.
                Application.Idle += go;
                // And a hard cap so a form that keeps itself busy can never hold the person
                // onto the opening screen: the loading screen is always left.
                try {
                    // A Windows Forms timer ticks on the UI thread, the same thread as Idle, so
                    // the done flag needs no lock.
                    cap = new System.Windows.Forms.Timer();
                    cap.Interval = 400;          // the hard cap after which the window always opens
                    cap.Tick += go;
                    cap.Start();
                } catch { }
            };
        }

        /// <summary>
        /// Returns null for a missing resource, a short read or any error, and callers receive that
        /// null as is.
        /// </summary>
        private static byte[] ResourceBytes(string name) {
            try {
                using (System.IO.Stream s = typeof(DesktopMain).Assembly.GetManifestResourceStream(name)) {
                    if (s == null) return null;
                    byte[] b = new byte[s.Length];
                    // Read may return fewer bytes than asked, so it loops until the buffer is full
                    // or the stream ends. Only a completely filled buffer is returned.
                    int o = 0, n;
                    while (o < b.Length && (n = s.Read(b, o, b.Length - o)) > 0) o += n;
                    return o == b.Length ? b : null;
                }
            } catch { return null; }
        }
    }

    // The notice shown over the window during a guided power cycle, with the seconds left
    // and the attempt's number.
    internal static class PowerCyclePopup {
        /// <summary>
        /// At most one notice exists at a time. It is only touched inside Show, which always runs
        /// on the host's UI thread.
        /// </summary>
        private static PowerCycleWindow window;

        /// <summary>
        /// Installs two static hooks on BenchRead, and both capture this host. A later call
        /// replaces the earlier hooks.
        /// </summary>
        public static void Attach(Form host) {
            // The hook can be called from a worker thread. BeginInvoke moves the work onto the UI
            // thread without making the caller wait.
            BenchRead.PowerCycleUi = delegate(int phase, int seconds, int cycle, int cycles) {
                try {
                    // No update is made once the host is disposed or has no handle. An exception
                    // from a host closing at that moment is caught and dropped.
                    if (host.IsDisposed || !host.IsHandleCreated) return;
                    host.BeginInvoke(new Action(delegate { Show(host, phase, seconds, cycle, cycles); }));
                } catch { }
            };
            // A read whose boot block did not finish must not go through the normal power-
            // cycle prompt silently: this popup is where that question always happens, so the
            // answer lives here too. Returns false until the person says yes.
            BenchRead.ConfirmPowerCycleWithBootRisk = delegate {
                try {
                    if (host.IsDisposed || !host.IsHandleCreated) return false;
                    bool yes = false;
                    host.Invoke(new Action(delegate {
                        // The question is owned by the active form when there is one, so it
                        // appears above an open dialog rather than behind it.
                        Form owner = Form.ActiveForm ?? host;
                        yes = MessageBox.Show(owner,
                                L.T("The last EMS2.4 write did not complete the boot block.\r\n\r\n" +
                                    "If THAT ECU is still connected, do NOT switch it off: it would not start again. " +
                                    "Press NO and get help.\r\n\r\n" +
                                    "Press YES only if this is ANOTHER ECU, or if you were told to go on - the program " +
                                    "then guides you through switching the power OFF / ON.\r\n\r\n" +
                                    "YES = go on\r\nNO  = stop, nothing is sent (recommended)"),
                                L.T("ECU-Studio"), MessageBoxButtons.YesNo, MessageBoxIcon.Error,
                                MessageBoxDefaultButton.Button2, L.RightToLeft ? (MessageBoxOptions.RtlReading | MessageBoxOptions.RightAlign) : 0)
                            == DialogResult.Yes;
                    }));
                    return yes;
                } catch { return false; }
            };
        }

        /// <summary>
        /// Phase 4 closes the notice and phase 9 always replaces it. Phases 2 and 3 only update a
        /// notice already on screen; any other phase opens one if none exists.
        /// </summary>
        private static void Show(Form host, int phase, int seconds, int cycle, int cycles) {
            bool alive = window != null && !window.IsDisposed;
            // The field is cleared so the next phase starts from nothing.
            if (phase == 4) { if (alive) window.Close(); window = null; return; }
            if (phase == 9) {
                // The final phase always starts a fresh notice.
                if (alive) { window.Close(); window = null; alive = false; }
            }
            if (!alive) {
                // Phases 2 and 3 do not open a notice that is not already up.
                if (phase == 2 || phase == 3) return;
                // The final phase sits in a corner of the main window; every other phase is
                // centred on the active window.
                Form owner = (phase == 9) ? host : (Form.ActiveForm ?? host);
                window = new PowerCycleWindow();
                if (phase == 9)
                    window.Location = new Point(L.RightToLeft ? owner.Left + Dpi.S(24) : owner.Right - window.Width - Dpi.S(24),
                                                owner.Top + Dpi.S(90));
                else
                    window.Location = new Point(owner.Left + (owner.Width - window.Width) / 2,
                                                owner.Top + (owner.Height - window.Height) / 2);
                window.Show(owner);
            }
            // Every phase that did not return above ends here, whether the notice is new or
            // reused.
            window.SetPhase(phase, seconds, cycle, cycles);
        }

        // Offline rehearsal for looking at the notice without a vehicle.
        public static void Demo(string kind) {
            // A null kind is treated like an empty one, which runs the default sequence.
            kind = kind ?? "";
            // A background thread ends with the process, so the rehearsal never keeps the program
            // open after the window closes. Its calls go through the hook, which moves them onto
            // the UI thread.
            new System.Threading.Thread(delegate () {
                System.Threading.Thread.Sleep(1200);
                // "end" goes straight to the final phase.
                if (kind != "end") {
                    // Sends phase 6 with 3, 2 and 1 seconds, one second apart, then phase 1 with
                    // 60 seconds.
                    for (int s = 3; s > 0; s--) {
                        BenchRead.PowerCycleUi(6, s, 1, 0);
                        System.Threading.Thread.Sleep(1000);
                    }
                    BenchRead.PowerCycleUi(1, 60, 1, 0);
                    System.Threading.Thread.Sleep(2600);
                    // "missed" adds phase 8 with 30 seconds, then returns to phase 1 with 28.
                    if (kind == "missed") {
                        BenchRead.PowerCycleUi(8, 30, 1, 0);
                        System.Threading.Thread.Sleep(3000);
                        BenchRead.PowerCycleUi(1, 28, 1, 0);
                        System.Threading.Thread.Sleep(2000);
                    }
                    // "fail" ends at phase 3 and never reaches phase 9.
                    if (kind == "fail") {
                        BenchRead.PowerCycleUi(3, 0, 0, 0);
                        return;
                    }
                    BenchRead.PowerCycleUi(2, 0, 0, 0);
                    // "restart" adds phase 7 and then phase 2 again. Words that are not recognised
                    // take the same road as an empty one.
                    if (kind == "restart") {
                        System.Threading.Thread.Sleep(800);
                        BenchRead.PowerCycleUi(7, 3, 0, 0);
                        System.Threading.Thread.Sleep(1500);
                        BenchRead.PowerCycleUi(2, 0, 0, 0);
                    }
                    System.Threading.Thread.Sleep(2500);
                }
                BenchRead.PowerCycleUi(9, 0, 0, 0);
            }) { IsBackground = true }.Start();
        }
    }
}
