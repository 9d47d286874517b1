using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Vocom2SysTray.LangResources;
using Vocom2SysTray.Stubs;
using Vocom2SysTray.Utils;
using Vocom2SysTray.ViewModel.Data;
using Vocom2SysTrayInterface;
using Vocom2SysTrayInterface.Data;

namespace Vocom2SysTray
{
    /// <summary>
    /// The tray program's main window, which is never shown. It owns the tray icon, polls the
    /// device list on the UI thread for the update reminder and the battery/WLAN monitor of one
    /// device, and closes on the stop message, which ends the program. Its title is the AppName,
    /// by which a stopping process finds it.
    /// </summary>
    class SysTrayForm : Form
    {
        private readonly IDeviceManagement deviceManagement;
        private readonly NotifyIcon notifyIcon = new NotifyIcon();
        private readonly Timer pollTimer = new Timer();
        private readonly VocomUpdateAdapter updateAdapter = new VocomUpdateAdapter();
        private readonly QualityNotificationData qualityData
            = new QualityNotificationData(Vocom2Registry.MonitorHysteresisTime, Vocom2Registry.DeviceListUpdateTime);
        private readonly IToaster toaster;

        /// <summary>
        /// The optional argument is the device list file of the backend stand-in.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            var trayForm = new SysTrayForm(new DeviceManagement(args.FirstOrDefault()));
            LocalizationHelper.WatchLanguage(trayForm);
            // The window is never shown; the program ends when it closes.
            trayForm.FormClosed += (sender, e) => Application.ExitThread();
            Application.Run();
        }

        public SysTrayForm(IDeviceManagement deviceManagement)
        {
            this.deviceManagement = deviceManagement;
            Text = Vocom2SysTrayLanguageResources.AppName;
            CreateHandle();
            notifyIcon.Icon = SystemIcons.Application;
            notifyIcon.Text = Text;
            notifyIcon.ContextMenu = new ContextMenu(new[] { new MenuItem(Vocom2SysTrayLanguageResources.ContextMenu_Exit, ExitClicked) });
            notifyIcon.Visible = true;
            toaster = new Toaster(this, notifyIcon);
            pollTimer.Interval = (int)Vocom2Registry.DeviceListUpdateTime;
            pollTimer.Tick += (sender, e) => Poll();
            pollTimer.Start();
        }

        internal void Poll()
        {
            List<DeviceModel> devices = deviceManagement.GetDeviceList(Vocom2Registry.LocateDll, Vocom2Registry.ConfigDll, qualityData.SerialNumber, false);
            updateAdapter.SyncLists(devices);
            // The monitored device is kept while it is listed. A missing one is passed as null, so
            // its hysteresis decides when monitoring ends; only then the first listed one follows.
            DeviceModel device = devices.FirstOrDefault(model => model.SerialNumber == qualityData.SerialNumber)
                ?? (qualityData.IsDeviceMonitored ? null : devices.FirstOrDefault());
            qualityData.Update(device);
            if (qualityData.AutomaticOpenBatteryNotification)
                toaster.ShowMessage(qualityData.ShowBatteryError ? ToolTipIcon.Error : ToolTipIcon.Warning, qualityData.Variant, qualityData.DeviceName,
                    qualityData.ShowBatteryError ? Vocom2SysTrayLanguageResources.Error_BatteryLevel : Vocom2SysTrayLanguageResources.Warning_BatteryLevel);
            if (qualityData.AutomaticOpenWlanNotification)
                toaster.ShowMessage(ToolTipIcon.Warning, qualityData.Variant, qualityData.DeviceName, Vocom2SysTrayLanguageResources.Warning_WlanLevel);
            string toolTip = device == null ? Text : string.Join("\n",
                Vocom2SysTrayLanguageResources.ToolTip_SerialNumber + " " + device.SerialNumber,
                Vocom2SysTrayLanguageResources.ToolTip_DeviceStatus + " " + device.DeviceState,
                string.Format(Vocom2SysTrayLanguageResources.ToolTip_BatteryVoltage, qualityData.BatteryVoltage),
                string.Format(Vocom2SysTrayLanguageResources.ToolTip_SignalStrength, device.WlanSNR),
                Vocom2SysTrayLanguageResources.ToolTip_WlanQuality + " " + device.WlanQuality);
            // A tray tooltip holds at most 63 characters.
            notifyIcon.Text = toolTip.Length > 63 ? toolTip.Substring(0, 63) : toolTip;
        }

        protected override void WndProc(ref Message m)
        {
            // The id is 0 where the stop message could not be registered.
            if (m.Msg == WindowsMessageHelper.MessageStopSysTrayAppID && m.Msg != 0)
                Close();
            else
                base.WndProc(ref m);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                pollTimer.Dispose();
                notifyIcon.Dispose();
            }
            base.Dispose(disposing);
        }

        private void ExitClicked(object sender, EventArgs e)
        {
            if (MessageBox.Show(Vocom2SysTrayLanguageResources.MessageBox_Question_Exit, Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                Close();
        }
    }
}
