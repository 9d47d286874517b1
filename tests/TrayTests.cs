/*
 * Tests the tray program's firmware update popup, its quality warnings, its language switch and
 * its stop message. xUnit makes a new instance for each test, so the constructor writes the PC
 * firmware version into the registry before every test and Dispose removes it afterwards. Each
 * popup is taken from the adapter's private field by reflection. Tests send window messages
 * straight to a control's WindowTarget, then pump the message loop until a condition holds or ten
 * seconds pass.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Vocom2SysTray;
using Vocom2SysTray.Controls;
using Vocom2SysTray.LangResources;
using Vocom2SysTray.Stubs;
using Vocom2SysTray.Utils;
using Vocom2SysTray.ViewModel.Data;
using Vocom2SysTrayInterface.Data;
using Xunit;

namespace Tests
{
    public class TrayTests : IDisposable
    {
        const string Key = @"SOFTWARE\TALRIRIX TORBERA GmbH\VOCOM II";
        /// <summary>
        /// A device list file name that these tests never create.
        /// </summary>
        const string NoDevices = "no-such-device-list.txt";

        // The PC holds firmware 4.2.0.100; devices below it are outdated.
        public TrayTests() => Registry.SetValue(@"HKEY_LOCAL_MACHINE\" + Key, "Firmware Version", "4.2.0.100");

        public void Dispose()
        {
            // DeleteValue with false does not throw when the value is already gone.
            using (var key = Registry.LocalMachine.OpenSubKey(Key, true))
                key.DeleteValue("Firmware Version", false);
        }

        [Fact]
        public void OutdatedDevicesShowThePopupWithOneTileEachAndTheirInstructions()
        {
            var adapter = new VocomUpdateAdapter();
            adapter.SyncLists(new List<DeviceModel> {
                Device("1", Variants.V1, "USB"), Device("2", Variants.V2, "AP"), Device("3", Variants.WLANDongle, "Infra", paired: false),
                Device("4", Variants.V3, "USB", "DIAGNOSIS"), Device("5", Variants.V2, "Direct", paired: false),
                Device("6", Variants.WLANDongle, "AP", version: "04.01.00.597"), Device("7", Variants.V1, "AP", version: "4.2.0.100") });
            var popup = PopupOf(adapter);
            WaitFor(() => Settled(popup));
            Assert.Equal(new[] { "1", "2", "3" }, Tiles(popup));
            // The USB, WLAN and dongle instructions must all show, one for each connection kind
            // among the three tiles.
            Assert.All(new[] { "UsbUpdateLabel", "WlanUpdateLabel", "DongleUpdateLabel" }, label => Assert.True(popup.Controls.Find(label, true)[0].Visible));
            popup.Hide();   // not disposed: a disposed popup's animation timer can still tick under Mono
            // A popup made for a collection that already holds items shows them too.
            Assert.Equal(new[] { "8" }, Tiles(new UpdateNotificationForm(new ObservableCollection<VocomUpdateItem> { new VocomUpdateItem("8", Variants.V1, "AP") })));
        }

        [Fact]
        public void UpToDateUnlistedOrIdleDevicesLeaveAndThePopupHidesWhenNoneIsLeft()
        {
            var adapter = new VocomUpdateAdapter();
            adapter.SyncLists(new List<DeviceModel> { Device("1", Variants.V1, "USB"), Device("2", Variants.V2, "AP"), Device("3", Variants.WLANDongle, "AP") });
            var popup = PopupOf(adapter);
            WaitFor(() => popup.Visible && Tiles(popup).Length == 3);
            // The WLAN device is up to date, the dongle is gone, the USB device is busy in a
            // diagnosis and stays until its confirmations have run out.
            var devices = new List<DeviceModel> { Device("1", Variants.V1, "USB", "DIAGNOSIS"), Device("2", Variants.V2, "AP", version: "4.2.0.100") };
            // The busy device must survive Vocom2Registry.FirmwareUpdateCheckConfirmationCount - 1
            // syncs and go on the next one. With a count of 3, for example, two syncs keep tile 1
            // and the third clears it and hides the popup.
            for (int sync = 1; sync < Vocom2Registry.FirmwareUpdateCheckConfirmationCount; sync++)
            {
                adapter.SyncLists(devices);
                WaitFor(() => Tiles(popup).SequenceEqual(new[] { "1" }));
            }
            adapter.SyncLists(devices);
            WaitFor(() => !popup.Visible && Tiles(popup).Length == 0);
            popup.Hide();
        }

        [Fact]
        public void EachReminderButtonHidesThePopupForItsMinutesAndANewDeviceCancelsIt()
        {
            var adapter = new VocomUpdateAdapter();
            var devices = new List<DeviceModel> { Device("1", Variants.V1, "AP") };
            adapter.SyncLists(devices);
            var popup = PopupOf(adapter);
            var minutes = new List<int>();
            // Records the minutes each reminder button reports, in click order.
            popup.ReminderButtonClicked += (sender, e) => minutes.Add(e.Minutes);
            foreach (var button in new[] { "SetReminder15Button", "SetReminder30Button", "SetReminder60Button", "SetReminder120Button" })
            {
                WaitFor(() => popup.Visible);
                ((Button)popup.Controls.Find(button, true)[0]).PerformClick();
                WaitFor(() => !popup.Visible);
                // Syncing the same list again during the reminder must keep the popup hidden for
                // the 300 ms pumped below.
                adapter.SyncLists(devices);
                Pump(() => false, 300);
                Assert.False(popup.Visible);
                // A serial not seen before, here the button's name, must end the reminder, so the
                // next pass waits for the popup to return.
                devices.Add(Device(button, Variants.V2, "AP"));
                adapter.SyncLists(devices);
            }
            WaitFor(() => Settled(popup));
            Assert.Equal(new[] { 15, 30, 60, 120 }, minutes);
            popup.Hide();
        }

        [Fact]
        public void WheelAndDragScrollTheTiles()
        {
            var adapter = new VocomUpdateAdapter();
            adapter.SyncLists(Enumerable.Range(1, 9).Select(i => Device(i.ToString(), Variants.V1, "AP")).ToList());
            var popup = PopupOf(adapter);
            var panel = popup.Controls.Find("VocomItemsPanel", true)[0];
            WaitFor(() => Settled(popup) && panel.Controls.Count == 9);
            // bottom is the lowest Top the panel may reach. For example, a parent 300 high with
            // tiles 50 high gives 300 - 450 = -150.
            int tile = panel.Controls[0].Height, bottom = panel.Parent.Height - 9 * tile;
            // Each wheel notch scrolls one tile down, but not past the last tile.
            for (int top = 0; top > bottom - tile; top -= tile)
            {
                // 0x20A is WM_MOUSEWHEEL; -120 in the high word of wParam is one notch toward the
                // user.
                Send(panel, 0x20A, -120 << 16, 0);
                // Each notch moves Top up one tile, clamped at bottom; the loop runs one extra
                // notch to prove the clamp.
                int expected = Math.Max(top - tile, bottom);
                WaitFor(() => panel.Top == expected);
            }
            // 0x201 and 0x200 are WM_LBUTTONDOWN and WM_MOUSEMOVE; wParam 1 marks the left button
            // held, and the high word of lParam carries y.
            Send(panel, 0x201, 1, 10 << 16); // press at y 10 and drag to y 60
            Send(panel, 0x200, 1, 60 << 16);
            // Dragging 50 pixels down from the bottom position must lower Top by the same 50.
            Assert.Equal(bottom + 50, panel.Top);
            popup.Hide();
        }

        [Fact]
        public void LowBatteryAndWeakWlanWarnOnceTheHysteresisHasRunOut()
        {
            string file = Path.GetTempFileName();
            // One device at the PC's firmware version reports LOW battery and LOW WLAN.
            File.WriteAllLines(file, new[] { "SerialNumber;Variant;ConnectionType;PackageVersion;BatteryQuality;WlanQuality", "20000001;V2;AP;4.2.0.100;LOW;LOW" });
            var log = new StringWriter();
            var console = Console.Out;
            // Notifications are checked through console output, so it is captured and then
            // restored after the tray is disposed.
            Console.SetOut(log);
            using (var tray = new SysTrayForm(new DeviceManagement(file)))
            {
                // The loop polls one time fewer than the hysteresis time divided by the update
                // time, and no toast may appear. With 10000 and 1000, for example, nine polls stay
                // quiet and the tenth must warn of both.
                for (long poll = 1; poll < Vocom2Registry.MonitorHysteresisTime / Vocom2Registry.DeviceListUpdateTime; poll++)
                    tray.Poll();
                Assert.DoesNotContain("Toast", log.ToString());
                tray.Poll();
            }
            Console.SetOut(console);
            File.Delete(file);
            Assert.Contains("Vocom 2 - " + Vocom2SysTrayLanguageResources.Error_BatteryLevel, log.ToString());
            Assert.Contains("Vocom 2 - " + Vocom2SysTrayLanguageResources.Warning_WlanLevel, log.ToString());
        }

        [Fact]
        public void ANewDeviceReportsTheClearedBatteryWarningAsAChange()
        {
            var quality = new QualityNotificationData(1, 1);
            quality.Update(new DeviceModel { SerialNumber = "1", BatteryQuality = eBatteryQualities.LOW });
            Assert.True(quality.ShowBatteryNotification);
            // A device with another serial and an OK battery must clear the warning and also
            // report the battery state as changed.
            quality.Update(new DeviceModel { SerialNumber = "2", BatteryQuality = eBatteryQualities.OK });
            Assert.False(quality.ShowBatteryNotification);
            Assert.True(quality.AutomaticHasBatteryStateChanged);
        }

        [Fact]
        public void EqualDeviceModelsAreOneKey()
            => Assert.Single(new HashSet<DeviceModel> { Device("1", Variants.V1, "USB"), Device("1", Variants.V1, "USB") });

        [Fact]
        public void LanguageChangeRelocalisesThePopupAndStaysOnTheTraysThread()
        {
            using (var tray = new SysTrayForm(new DeviceManagement(NoDevices)))
            using (var popup = new UpdateNotificationForm(new ObservableCollection<VocomUpdateItem>()))
            {
                var headline = popup.Controls.Find("HeadlineLabel", true)[0];
                // Emptying the headline first means the wait below only passes once the popup has
                // really been relocalised.
                headline.Text = "";
                LocalizationHelper.WatchLanguage(tray);
                Registry.SetValue(@"HKEY_CURRENT_USER\" + Key, "Vocom2SysTray Language", "de-DE");
                try
                {
                    // Setting the named system event, after the language is written for the
                    // current user, must relocalise the popup. It must also switch the test
                    // thread's culture to de-DE, which shows the handler runs on the tray's
                    // thread.
                    new SystemEvent("VOCOM II Configurator Language Changed", false, EventResetMode.AutoReset, false).Set();
                    WaitFor(() => headline.Text == Vocom2SysTrayLanguageResources.Reminder_Caption);
                    Assert.Equal("de-DE", Thread.CurrentThread.CurrentCulture.Name);
                }
                finally
                {
                    // The finally block removes the language value and returns to en-US, so later
                    // tests see English texts.
                    using (var key = Registry.CurrentUser.OpenSubKey(Key, true))
                        key.DeleteValue("Vocom2SysTray Language", false);
                    CultureHelper.SetLanguage("en-US");
                }
            }
        }

        [Fact]
        public void TheStopMessageClosesTheTrayWindow()
        {
            var tray = new SysTrayForm(new DeviceManagement(NoDevices));
            bool closed = false;
            tray.FormClosed += (sender, e) => closed = true;
            // Outside Windows the message cannot be registered; an id as Windows hands out stands in.
            if (WindowsMessageHelper.MessageStopSysTrayAppID == 0)
                WindowsMessageHelper.MessageStopSysTrayAppID = 0xC100;
            // Send delivers the message synchronously, so the close can be checked at once.
            Send(tray, WindowsMessageHelper.MessageStopSysTrayAppID, 0, 0);
            Assert.True(closed && tray.IsDisposed);
        }

        static DeviceModel Device(string serial, Variants variant, string connection, string state = "IDLE", string version = "4.1.0.50", bool paired = true)
            => new DeviceModel { SerialNumber = serial, Variant = variant, ConnectionType = connection, DeviceState = state, PackageVersion = version, IsPaired = paired };

        static UpdateNotificationForm PopupOf(VocomUpdateAdapter adapter)
            => (UpdateNotificationForm)typeof(VocomUpdateAdapter).GetField("notificationForm", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(adapter);

        // The popup has slid in and published its bottom-right corner.
        static bool Settled(Form popup)
            => popup.Visible && UpdateFormInteraction.BottomRightLocation == popup.Controls[0].PointToScreen(new Point(popup.Controls[0].Width, popup.Controls[0].Height));

        /// <summary>
        /// Serials are sorted so that the order of the tile controls in the panel does not matter.
        /// </summary>
        static string[] Tiles(Form popup)
            => popup.Controls.Find("VocomItemsPanel", true)[0].Controls.OfType<VocomUpdateItemControl>().Select(tile => tile.Item.SerialNumber).OrderBy(serial => serial).ToArray();

        static void Send(Control control, int message, int wParam, int lParam)
        {
            // Reading Handle creates the window if needed. OnMessage then handles the message
            // before Send returns, without going through the message queue.
            var m = Message.Create(control.Handle, message, (IntPtr)wParam, (IntPtr)lParam);
            control.WindowTarget.OnMessage(ref m);
        }

        static void Pump(Func<bool> done, int milliseconds = 10000)
        {
            // DoEvents runs every 5 ms until done holds or the time runs out. Pump never asserts,
            // so () => false gives a plain timed wait.
            for (var end = DateTime.Now.AddMilliseconds(milliseconds); !done() && DateTime.Now < end; Thread.Sleep(5))
                Application.DoEvents();
        }

        static void WaitFor(Func<bool> done)
        {
            // WaitFor gives the condition up to ten seconds of pumping and fails the test if it
            // still does not hold.
            Pump(done);
            Assert.True(done());
        }
    }
}
