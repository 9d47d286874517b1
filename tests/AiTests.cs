/*
 * Starts the AiService program under mono on a free loopback port with a temporary settings file,
 * and points AiClient at it. The tests then drive the fault search dialog, the AI settings dialog,
 * VIN reading from a photo and the client's error keys against that process. The constructor waits
 * for one line of the service's output before any test calls the client.
 * ServiceRefusalsMapToTheirMessages rewrites the settings file between calls and expects the next
 * answer to change with it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Windows.Forms;
using Welvetro;
using Xunit;

namespace Tests
{
    // Fault search, VIN from a photo and the AI settings against the AI service stand-in on a
    // loopback port; its settings file says which licences it accepts.
    [Collection("Dialogs")]
    public class AiTests : IDisposable
    {
        /// <summary>
        /// Temporary settings file handed to the service on its command line; each test may rewrite
        /// it.
        /// </summary>
        readonly string settings = Path.GetTempFileName();
        readonly string server;
        readonly Process service;

        public AiTests()
        {
            // Binding to port 0 lets the system pick a free port; the listener is stopped right
            // away so the service can bind the same number.
            var l = new TcpListener(IPAddress.Loopback, 0); l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
            server = "http://127.0.0.1:" + port;
            File.WriteAllText(settings, "licence=SHOP-1\n");
            // Climbs four folders up from the test output folder to reach the built AiService.exe.
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs", "AiService", "bin", "Debug", "net48", "AiService.exe");
            // Arguments are the quoted exe path, the port and the settings path; output is
            // redirected so the ready line can be read.
            service = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" " + port + " " + settings) { UseShellExecute = false, RedirectStandardOutput = true });
            // Blocks until the service prints its first line, so no test calls the client before
            // then.
            service.StandardOutput.ReadLine();
            // Every test starts from the server and the licence the settings file accepts.
            AiClient.Save(server, "SHOP-1");
        }

        /// <summary>
        /// Kill throws if the process has already exited (ServiceRefusalsMapToTheirMessages kills
        /// it), so the catch lets the settings file still be deleted.
        /// </summary>
        public void Dispose() { try { service.Kill(); } catch { } File.Delete(settings); }

        /// <summary>
        /// Reads the private blocks list of the dialog's FaultView by reflection; the tests use [0]
        /// of an entry as its heading and [1] as its text.
        /// </summary>
        static List<string[]> Blocks(FaultSearchDialog d)
        {
            var view = Ui.Find<FaultView>(d);
            return (List<string[]>)typeof(FaultView).GetField("blocks", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(view);
        }

        static void Search(FaultSearchDialog d, string code)
        {
            // The first TextBox of the dialog is taken as the code field.
            Ui.All(d).OfType<TextBox>().First().Text = code;
            Ui.Find<Button>(d, "Search").PerformClick();
        }

        [Fact]
        public void FaultSearchShowsTheAnswerToTheCodeAndRefusesAnEmptyOne()
        {
            using (var d = new FaultSearchDialog(VinInfoDialog.TruckOf("YV2RT40C1KA850111"), "EMS2.3") { Log = s => { } })
            {
                d.Show();
                // A code of blanks only must leave the view empty, with no answer shown.
                Search(d, "  ");
                Assert.Empty(Blocks(d));
                Search(d, "MID 128 PID 94 FMI 1");
                // The answer arrives later, so the test waits until more than two blocks are
                // shown.
                Ui.Until(() => Blocks(d).Count > 2);
                Assert.StartsWith("MID 128 PID 94 FMI 1", Blocks(d)[0][1]);
                Assert.Contains(Blocks(d), b => b[0] == "Where to look");
            }
        }

        [Fact]
        public void ARefusedLicenceOpensTheSettingsOnTheNextSearch()
        {
            // Saves a licence the service's settings do not list.
            AiClient.Save(server, "OTHER");
            using (var d = new FaultSearchDialog("", "") { Log = s => { } })
            {
                d.Show();
                Search(d, "PID 94 FMI 1");
                // The refusal shows as a single block whose text is the NoLicence key.
                Ui.Until(() => Blocks(d).Count == 1 && Blocks(d)[0][1] == AiException.NoLicence);
                bool settingsOpened = false;
                // The second search opens AiSettingsDialog modally, which holds PerformClick; this
                // WinForms timer ticks inside that modal loop, notes that the dialog appeared and
                // closes it.
                var t = new Timer { Interval = 100 };
                t.Tick += delegate { foreach (var f in Application.OpenForms.OfType<AiSettingsDialog>().ToList()) { settingsOpened = true; f.Close(); } };
                t.Start();
                Search(d, "PID 94 FMI 1");
                t.Dispose();
                Assert.True(settingsOpened);
            }
        }

        [Fact]
        public void SavedSettingsWriteAiIniAndTheNextCallUsesThem()
        {
            // An unreachable server and no licence, so only the values saved through the dialog
            // can make the final call succeed.
            AiClient.Save("127.0.0.1:1", "");
            using (var d = new AiSettingsDialog())
            {
                var inputs = Ui.All(d).OfType<SaveReadDialog.FrameInput>().ToList();
                // Inputs are taken in order: server first, then licence.
                Ui.Drive(d, new List<string>(), () => { inputs[0].Value = server; inputs[1].Value = "SHOP-1"; Ui.Find<Button>(d, "Save").PerformClick(); });
            }
            // The dialog writes ai.ini into EcuFamily.RootFolder, with the keys server= and
            // license=.
            string ini = File.ReadAllText(Path.Combine(EcuFamily.RootFolder, "ai.ini"));
            Assert.Contains("server=" + server, ini);
            Assert.Contains("license=SHOP-1", ini);
            Assert.True(AiClient.Fault("SPN 110 FMI 0", "", "").Understood);
        }

        [Fact]
        public void APhotoGivesTheVinItCarriesAndATooLargeOneIsRefused()
        {
            string png = Path.GetTempFileName() + ".png";
            // A PNG signature followed by a tEXt chunk whose text carries the VIN after the word
            // Chassis.
            File.WriteAllBytes(png, Encoding.ASCII.GetBytes("\u0089PNG\r\n\u001a\ntEXtComment\0Chassis YV2RT40C1KA850111"));
            string note;
            Assert.Equal("YV2RT40C1KA850111", AiClient.ReadVinFromPhoto(png, out note));
            // 8 MiB plus one byte, one byte over the size the client accepts.
            File.WriteAllBytes(png, new byte[8 * 1024 * 1024 + 1]);
            Assert.Equal(AiException.PhotoTooLarge, Assert.Throws<AiException>(() => AiClient.ReadVinFromPhoto(png, out note)).UserKey);
            File.Delete(png);
        }

        [Fact]
        public void ServiceRefusalsMapToTheirMessages()
        {
            // Asks without a VIN and returns the UserKey of the AiException the call must throw.
            Func<string> ask = () => Assert.Throws<AiException>(() => AiClient.Ask("Which gearbox?", "")).UserKey;
            AiClient.Save(server, "OTHER");
            Assert.Equal(AiException.NoLicence, ask());
            AiClient.Save(server, "SHOP-1");
            // limit=1 lets one request through: the Ask with a VIN uses it, so the next ask gets
            // TooMany.
            File.WriteAllText(settings, "licence=SHOP-1\nlimit=1\n");
            AiClient.Ask("Which gearbox?", "YV2RT40C1KA850111");
            Assert.Equal(AiException.TooMany, ask());
            File.WriteAllText(settings, "licence=SHOP-1\nactive=0\n");
            Assert.Equal(AiException.NotActive, ask());
            // WaitForExit ensures nothing listens any more when the client tries again.
            service.Kill(); service.WaitForExit();
            Assert.Equal(AiException.NoServer, ask());
        }
    }
}
