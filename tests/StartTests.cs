/*
 * Runs the start paths in separate processes under mono and python3, with paths resolved from the
 * repository root. Helpers print their first lines on standard output: a port, a library path or a
 * readiness line, which the tests read before going on. Config files are written beside the
 * binaries that read them and are deleted in finally blocks, together with killing the processes.
 * Private members of the licence code are reached through reflection.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using Welvetro;
using Xunit;

namespace Tests
{
    // The start roads: the licence gate against the licence service stand-in, the version
    // chooser by door, and the picture switches of Welvetro.exe.
    [Collection("Dialogs")]
    public class StartTests
    {
        /// <summary>
        /// Four directory levels up from the test output folder is taken as the repository root;
        /// every executable and stub path is joined to it.
        /// </summary>
        static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", ".."));

        static Process Mono(string exe, string args, string env = null)
        {
            // The path is quoted so that spaces survive. Standard output is redirected so the
            // caller can read the lines the child prints.
            var info = new ProcessStartInfo("mono", "\"" + Path.Combine(Root, exe) + "\" " + args) { UseShellExecute = false, RedirectStandardOutput = true };
            // env is one NAME=VALUE pair set only in the child's environment.
            if (env != null) info.EnvironmentVariables[env.Split('=')[0]] = env.Split('=')[1];
            return Process.Start(info);
        }

        static int FreePort()
        {
            // Port 0 lets the system pick a free port. The listener stops at once so the licence
            // service can bind that port.
            var l = new TcpListener(IPAddress.Loopback, 0); l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
            return port;
        }

        [Fact]
        public void ActivationRefusesAnEmptyIdAndShowsTheServiceRefusal()
        {
            int port = FreePort();
            Process service = Mono("stubs/LicenceServer/bin/Debug/net48/LicenceServer.exe", port.ToString());
            // Reading one line blocks until the service has printed its first output, so the
            // dialog does not ask it before it listens.
            service.StandardOutput.ReadLine();
            string config = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config");
            Directory.CreateDirectory(config);
            // The licence.ini beside the test binaries points the service URL at the chosen port;
            // it is deleted in the finally block.
            File.WriteAllText(Path.Combine(config, "licence.ini"), "[Service]\nUrl=http://127.0.0.1:" + port + "\n");
            try
            {
                using (var d = new ActivationDialog(null))
                {
                    d.Show();
                    var boxes = Ui.All(d).OfType<SaveReadDialog.FrameInput>().ToList();
                    // The status label is a private field, read by reflection.
                    var status = (Label)typeof(ActivationDialog).GetField("statusLabel", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(d);
                    Ui.Find<Button>(d, "Activate").PerformClick();
                    // Activate with both boxes empty must only ask for input.
                    Assert.Equal("Enter the ID and the secret code.", status.Text);
                    boxes[0].Value = "SHOP-1"; boxes[1].Value = "secret";
                    Ui.Find<Button>(d, "Activate").PerformClick();
                    // Pumps messages until the status leaves the checking text; Until fails the
                    // test after 15 seconds.
                    Ui.Until(() => status.Text != "Checking your subscription…");
                    Assert.Equal("This ID was not found. Check what you typed.", status.Text);
                    // A refused ID must grant no studio door and must not close the dialog with
                    // OK.
                    Assert.False(License.Has("studio"));
                    Assert.NotEqual(DialogResult.OK, d.DialogResult);
                }
            }
            finally { service.Kill(); File.Delete(Path.Combine(config, "licence.ini")); }
        }

        [Fact]
        public void TheChooserOpensOnlyTheDoorsOfTheSubscription()
        {
            // The licence is set directly with only the studio door; the finally block resets it
            // to an empty result so later tests start without doors.
            License.Current = new LicenseResult { Ok = true };
            License.Current.Doors.Add("studio");
            try
            {
                using (var f = new VersionLauncher())
                {
                    f.Show();
                    // With only studio granted, Version 2 is disabled, while Version 3 / 4 still
                    // answers a click with its choice.
                    Assert.False(Ui.Find<Button>(f, "Version 2").Enabled);
                    Ui.Find<Button>(f, "Version 3 / 4").PerformClick();
                    Assert.Equal(LauncherChoice.Version34, f.Choice);
                }
            }
            finally { License.Current = new LicenseResult(); }
        }

        [Fact]
        public void LicenceAnswersOpenDoorsOnlyForABooleanOk()
        {
            // Parse is private and static; it takes the answer as a dictionary and fills the given
            // result in place.
            var parse = typeof(License).GetMethod("Parse", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
            Func<object, LicenseResult> answer = ok =>
            {
                var r = new LicenseResult();
                parse.Invoke(null, new object[] { new Dictionary<string, object> { { "ok", ok }, { "doors", new object[] { new Dictionary<string, object> { { "door", "v2" } } } } }, r });
                return r;
            };
            // The answer names the door "v2", yet a lookup of "V2" must succeed.
            Assert.True(answer(true).Doors.Contains("V2"));
            // A string "true" is not a boolean, so Ok stays false.
            Assert.False(answer("true").Ok);
            Assert.Empty(answer(false).Doors);
        }

        [Fact]
        public void TheKeeperSwitchesTheRelayOffOnceVersion2HasClosed()
        {
            string state = Path.GetTempFileName();
            string ini = Path.Combine(Root, "Welvetro", "bin", "Debug", "net48", "config", "relay.ini");
            // relay.py gets the state file path. Its first output line is the port written to
            // relay.ini; its second is the LD_PRELOAD value passed to the keeper below.
            var relay = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(Root, "stubs", "Relay", "relay.py") + "\" " + state) { UseShellExecute = false, RedirectStandardOutput = true });
            Directory.CreateDirectory(Path.GetDirectoryName(ini));
            File.WriteAllText(ini, "[Relay]\nPort=" + relay.StandardOutput.ReadLine() + "\n");
            var version2 = Process.Start(Path.Combine(Root, "Welvetro", "bin", "Debug", "net48", "Version2", "Teldevo Flash Manager.exe"));
            Process keeper = Mono("Welvetro/bin/Debug/net48/Welvetro.exe", "--power-keeper", "LD_PRELOAD=" + relay.StandardOutput.ReadLine());
            try
            {
                // While version 2 is still running after 3 seconds, the state file must still be
                // empty: nothing has been switched yet.
                System.Threading.Thread.Sleep(3000);
                Assert.Equal("", File.ReadAllText(state));
                version2.Kill();
                // Killing version 2 must let the keeper exit within 15 seconds, leaving OFF in the
                // state file.
                Assert.True(keeper.WaitForExit(15000));
                Assert.Equal("OFF", File.ReadAllText(state).Trim());
            }
            finally { foreach (Process p in new[] { relay, version2, keeper }) try { p.Kill(); } catch { } File.Delete(ini); File.Delete(state); }
        }

        [Theory]
        [InlineData("--menu-preview {0}/menu.png de night", "menu.png")]
        [InlineData("--splash-frames {0} 0.5", "frame-000.png")]
        [InlineData("--splash-live {0} 300", "live-000.png")]
        [InlineData("--ui-preview {0}", "fault-waiting.png")]
        [InlineData("--preview {0}/bench.png bench", "bench.png")]
        [InlineData("--preview {0}/info.png YV2RT40C1KA850111", "info.png")]
        public void EachPictureSwitchWritesItsPicture(string args, string picture)
        {
            // Each row's {0} becomes a fresh directory. Welvetro.exe must exit within 60 seconds
            // and leave the named picture there; if it does not, the failure message lists the
            // files it did write.
            string dir = Path.Combine(Path.GetTempPath(), "pictures-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            using (Process p = Mono("Welvetro/bin/Debug/net48/Welvetro.exe", string.Format(args, dir)))
                Assert.True(p.WaitForExit(60000));
            Assert.True(File.Exists(Path.Combine(dir, picture)), string.Join(", ", Directory.GetFiles(dir).Select(Path.GetFileName)));
            Directory.Delete(dir, true);
        }
    }
}
