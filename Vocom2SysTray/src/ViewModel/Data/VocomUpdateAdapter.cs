using Vocom2SysTray.Utils;
using Vocom2SysTrayInterface.Data;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Vocom2SysTray.ViewModel.Data
{
    /// <summary>
    /// Adapter class that encapsulates the list of shown devices for the information tray
    /// </summary>
    class VocomUpdateAdapter
    {
        #region Fields

        /// <summary>
        /// List consisting of devices that requires a firmware update
        /// </summary>
        private readonly ObservableCollection<VocomUpdateItem> notificationDeviceList
            = new ObservableCollection<VocomUpdateItem>();

        /// <summary>
        /// The required hysteresis count configured within the registry
        /// </summary>
        private readonly int usbWaitIdleStateCount
            = Vocom2Registry.FirmwareUpdateCheckConfirmationCount;

        /// <summary>
        /// List consisting of serial numbers and package versions of present devices
        /// </summary>
        private readonly List<string> knownDeviceList = new List<string>();

        /// <summary>
        /// The reminder time where no notification is shown
        /// </summary>
        private DateTime doNotRemindBefore = DateTime.MinValue;

        /// <summary>
        /// Form for firmware update notifications in the information tray
        /// </summary>
        private UpdateNotificationForm notificationForm = null;

        #endregion

        #region Private Methods

        /// <summary>
        /// Whether the reminder time is active
        /// and so the time is before the configured reminder time
        /// </summary>
        /// <returns></returns>
        private bool IsReminderActive()
        {
            // Prüfe, ob aktuelle Zeit vor der Zeit für die Erinnerung ist
            // jenes wird durch den Benutzer über den Ausblende-Button eingestellt
            //      (30 Minuten, 1 Stunde, ... bis 5 Stunden)

            bool isReminderActive;

            // MinValue marks "no reminder" (see StopReminder), so it is tested before any
            // comparison with the clock.
            if (this.doNotRemindBefore == DateTime.MinValue)
            {
                isReminderActive = false;
            }
            else if (this.doNotRemindBefore.CompareTo(DateTime.Now) > 0)
            {
                // Local time is used here and in SetReminder, so both sides of the comparison use
                // the same clock.
                isReminderActive = true;
            }
            else
            {
                // An expired reminder is cleared so later calls take the MinValue branch.
                StopReminder();
                isReminderActive = false;
            }

            return isReminderActive;
        }

        /// <summary>
        /// Remember a device by it's serial number and package version
        /// </summary>
        /// <param name="dmDevice">the device model</param>
        private void RememberDevice(DeviceModel dmDevice)
        {
            // Key of serial number and package version, e.g. "123" and "4.2" give "123_4.2". The
            // same device with a new package version counts as unknown again.
            string deviceIdentifier = dmDevice.SerialNumber + "_" + dmDevice.PackageVersion;

            if (!knownDeviceList.Contains(deviceIdentifier))
            {
                knownDeviceList.Add(deviceIdentifier);
                // A newly seen device or package version cancels any postponement, so its
                // notification can show on this sync.
                StopReminder();
            }
        }

        /// <summary>
        /// Set the reminder time through an addition to the current time
        /// </summary>
        /// <param name="minutes">addition of minutes</param>
        private void SetReminder(int minutes)
        {
            // Postpones from now. A later click replaces the deadline instead of extending it.
            doNotRemindBefore = DateTime.Now.AddMinutes(minutes);
            // The form exists only after a first device needed notification.
            notificationForm?.HideNotification(); // hide if form is not null
        }

        /// <summary>
        /// Stop current reminder time
        /// </summary>
        private void StopReminder()
        {
            doNotRemindBefore = DateTime.MinValue;
        }

        /// <summary>
        /// Execute a reminder (possibly periodically) for future notifications
        /// </summary>
        /// <param name="sender">the form with the reminder button</param>
        /// <param name="e">arguments for the reminder</param>
        private void ReminderButtonClicked(object sender, ReminderButtonClickedEventArgs e)
        {
            SetReminder(e.Minutes);
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Check the connected devices for contained to be updated devices and
        /// add, remove or notify these
        /// </summary>
        /// <param name="listShownDevices">the list with all detected devices</param>
        public void SyncLists(List<DeviceModel> listShownDevices)
        {
            // The hysteresis check is first in the chain, so its counter side effects run for
            // every listed device. Moving it after the other checks would skip it whenever they
            // are true. With the check disabled the list is empty, the removal loop clears every
            // entry and the form is hidden.
            List<DeviceModel> CheckedDeviceList
                = Vocom2Registry.IsFirmwareUpdateCheckEnabled
                    ? new List<DeviceModel>(
                        listShownDevices
                        .Where(dmDevice => CheckAndPerformUsbIdleStateHysteresis(dmDevice)
                                        || dmDevice.IsUsbDeviceToNotify()
                                        || dmDevice.IsWlanDeviceToNotify()
                                        || dmDevice.IsDongleDeviceToNotify()
                        )) // do not list devices that do not need notification because of connection type, device state or package version

                    : new List<DeviceModel>(); // no device needs notification

            // ensure that all handled devices are available within notification devices
            foreach (DeviceModel dmDevice in CheckedDeviceList)
            {
                // Matching uses the serial number only, so an existing entry is kept unchanged
                // even if variant or connection type differ.
                if (notificationDeviceList.All(item => item.SerialNumber != dmDevice.SerialNumber))
                {
                    // add device to notification device list

                    if (this.notificationForm == null)
                    {
                        // Created on the first device to notify. It receives this same collection
                        // instance, which later Add and Remove calls change.
                        this.notificationForm = new
                            UpdateNotificationForm(this.notificationDeviceList);

                        // Subscribed only when the form is created, so each click is handled once.
                        this.notificationForm.ReminderButtonClicked +=
                            new EventHandler<ReminderButtonClickedEventArgs>(ReminderButtonClicked);
                    }

                    this.notificationDeviceList.Add(new VocomUpdateItem(
                        dmDevice.SerialNumber, dmDevice.Variant, dmDevice.ConnectionType)
                        {
                            // Setzen des Hysterese-Anfangswertes anhand:
                            // - der gewünschten Hysteresetiefe und
                            // - der Art, ob ein USB-Device zur Zeit angeschlossen ist (Ja => ausreichende Bestätigungen gegeben!)

                            UsbWaitIdleStateCounter = dmDevice.IsUsbConnectedDevice()
                                ? usbWaitIdleStateCount // NOTE: Do not start with hysteresis countdown for confirmed connected USB devices
                                : 0                     //       otherwise detection delay for device states equals hysteresis * deviceUpdateIntervall
                        });

                    // Reached only for devices not yet in the notification list.
                    RememberDevice(dmDevice);
                }
            }

            // Falls der UpdateState für ein Device False liefert, muss dieses Device
            // von der Notification-Device-Liste gelöscht werden

            // ensure that values from notification devices conform with handled devices
            foreach (VocomUpdateItem vuiDevice in notificationDeviceList.ToArray()) // ToArray() avoids modification exceptions
            {
                // Entries whose device is gone or no longer qualifies are dropped. For USB entries
                // this happens only after the hysteresis counter runs out.
                if (CheckedDeviceList.All(item => item.SerialNumber != vuiDevice.SerialNumber))
                {
                    // remove device from notification device list
                    notificationDeviceList.Remove(vuiDevice);
                }
            }

            // IsReminderActive also clears an expired reminder. With a reminder running and
            // devices listed, neither branch runs and the form stays hidden from SetReminder.
            if (!IsReminderActive() && notificationForm != null && notificationDeviceList.Count > 0)
            {
                // show notification, if there are notification devices, this form is not null and the reminder time is not active
                notificationForm.ShowNotification();
            }
            else if (notificationForm != null && notificationDeviceList.Count == 0)
            {
                // hide notification, if there are no notification devices and this form is not null
                notificationForm.HideNotification();
            }
        }

        /// <summary>
        /// Check and support hysteresis states if device is connected via USB interface
        /// </summary>
        /// <param name="dmDevice">the detected device model</param>
        /// <returns>still maintain notification for this device</returns>
        private bool CheckAndPerformUsbIdleStateHysteresis(DeviceModel dmDevice)
        {
            // Unknown devices and non-USB entries get no extra retention from this check.
            bool maintainNotification = false;

            VocomUpdateItem vuItem = notificationDeviceList.FirstOrDefault(
                item => item.SerialNumber == dmDevice.SerialNumber);

            if (vuItem != null)
            {
                // While the device still plainly needs a USB update, the countdown is refilled.
                if (dmDevice.IsUsbDeviceToNotify())
                {
                    // assure start value
                    vuItem.UsbWaitIdleStateCounter = usbWaitIdleStateCount;
                }
                else if (vuItem.IsUsbDeviceToNotify())
                {
                    // Pre-decrement: with a count of 3 the entry is kept for two more syncs and
                    // dropped on the third. With a count of 0 or less it is dropped at once.
                    maintainNotification = 0 < --vuItem.UsbWaitIdleStateCounter;
                }
            }

            return maintainNotification;
        }

        #endregion
    }
}
