using Vocom2SysTrayInterface.Data;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Vocom2SysTray.ViewModel.Data
{
    /// <summary>
    /// Class with the needed information for handling updates of the Vocom firmware
    /// </summary>
    public class VocomUpdateItem : IComparable, IComparable<VocomUpdateItem>
    {
        #region Constructor

        /// <summary>
        /// Default constructor, default values will be set in deriving constructors
        /// </summary>
        public VocomUpdateItem() { }

        /// <summary>
        /// Constructor with necessary information for device update handling
        /// </summary>
        /// <param name="serialNumber">serial number of the device</param>
        /// <param name="variant">device variant (see <see cref="Vocom2SysTrayInterface.Data.Variants"/>)</param>
        /// <param name="connectionType">connection type of the device</param>
        public VocomUpdateItem(string serialNumber, Variants variant, string connectionType) : this()
        {
            SerialNumber = serialNumber;
            Variant = variant;
            ConnectionType = connectionType;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets or sets the connection type of the device
        /// </summary>
        public string ConnectionType { get; set; }

        /// <summary>
        /// Gets or sets the serial number of the device
        /// </summary>
        public string SerialNumber { get; set; }

        /// <summary>
        /// Gets or sets the device variant (see <see cref="Vocom2SysTrayInterface.Data.Variants"/>)
        /// </summary>
        public Variants Variant { get; set; }

        /// <summary>
        /// Gets or sets the remaining confirmations of the USB idle state hysteresis
        /// </summary>
        public int UsbWaitIdleStateCounter { get; set; }

        #endregion

        #region Interface Members

        /// <summary>
        /// Compare the item with other items from the list to determine the sorted arrangement
        /// </summary>
        /// <param name="obj">other item</param>
        /// <returns>arrangement indicator</returns>
        public int CompareTo(object obj)
        {
            // Null and objects of other types compare as smaller, so they sort before every item.
            if (obj == null) return 1;

            if (!(obj is VocomUpdateItem))
                return 1;

            return CompareTo((VocomUpdateItem)obj);
        }

        /// <summary>
        /// Compare the item with other items from the list to determine the sorted arrangement
        /// </summary>
        /// <param name="other">other item</param>
        /// <returns>arrangement indicator</returns>
        public int CompareTo(VocomUpdateItem other)
        {
            if (other == null) return 1;

            // Null serial numbers compare as empty strings, so two null serials are equal and sort
            // first. string.CompareTo uses the current culture.
            return (SerialNumber ?? string.Empty).CompareTo(other.SerialNumber ?? string.Empty);
        }

        #endregion
    }

    /// <summary>
    /// Extension class with extension methods of <see cref="VocomUpdateItem"/>
    /// </summary>
    public static class VocomUpdateItemExtensions
    {
        #region Attributes

        /// <summary>
        /// Connection types are matched by exact, case-sensitive string equality.
        /// </summary>
        private static readonly List<string> usbConnectionTypes =
            new List<string>() { "USB" };

        /// <summary>
        /// Any other connection type, including null, is neither USB nor WLAN, so no notify check
        /// accepts it.
        /// </summary>
        private static readonly List<string> wlanConnectionTypes =
            new List<string>() { "Infra", "AP", "Direct" };

        /// <summary>
        /// The device state is matched as exact text.
        /// </summary>
        private static readonly List<string> blockedStates =
            new List<string>() { "DIAGNOSIS" };

        /// <summary>
        /// Listed package versions never trigger a dongle notification, even when older than the PC
        /// firmware.
        /// </summary>
        private static readonly List<string> ignoredPackageVersions =
            new List<string>() { "04.01.00.597" }; // ignore unused update packages

        #endregion

        #region Private Methods

        /// <summary>
        /// Check device for connection through USB interface
        /// </summary>
        /// <param name="connectionType">connection type</param>
        /// <returns>conection is using USB</returns>
        private static bool IsUsbConnectedDevice(string connectionType)
            =>        usbConnectionTypes.Contains(connectionType);

        /// <summary>
        /// Check device for connection through WLAN interface
        /// </summary>
        /// <param name="connectionType">connection type</param>
        /// <returns>connection is using WLAN</returns>
        private static bool IsWlanConnectedDevice(string connectionType)
            =>        wlanConnectionTypes.Contains(connectionType);


        /// <summary>
        /// Check for a blocked device state
        /// The device state is an agreed text message.
        /// </summary>
        /// <param name="deviceState">the state of the scanner device</param>
        /// <returns>the device is blocked and cannot be updated by the current state</returns>
        private static bool IsBlockedDevice(string deviceState)
            =>        blockedStates.Contains(deviceState);

        /// <summary>
        /// Check for ignored package version due to unused update packages
        /// </summary>
        /// <param name="packageVersion">the logic version of the device as string</param>
        /// <returns>The version is configured as ignored (unused update package)</returns>
        private static bool IsIgnoredPackageVersion(string packageVersion)
            =>        ignoredPackageVersions.Contains(packageVersion);

        /// <summary>
        /// Check for dongle device
        /// </summary>
        /// <param name="variant">the device variant</param>
        /// <returns>the variant is a usb dongle (<see cref="Variants.WLANDongle"/>)</returns>
        private static bool IsDongleDevice(Variants variant)
            =>        variant == Variants.WLANDongle;

        /// <summary>
        /// Check for outdated device firmware (compared with SW version of PC tool)
        /// </summary>
        /// <param name="packageVersion">the logic version of the device as string</param>
        /// <returns>the logic version of the device is lower than the logic software version of the PC application</returns>
        private static bool IsOutdatedDeviceFirmware(string packageVersion)
            =>        !Utils.Vocom2Registry.IsFirmwareVersionGE(packageVersion); // Perform notification of a firmware update if the device's firmware is older than the firmware installed on the PC tool system

        #endregion

        #region Public Methods

        /// <summary>
        /// Check device model for connection through USB interface
        /// </summary>
        /// <param name="dmDevice">device model</param>
        /// <returns>conection is using USB</returns>
        public static bool IsUsbConnectedDevice(this DeviceModel dmDevice)
        {
            // A null model counts as not connected instead of throwing. The notify checks rely on
            // this before reading other properties.
            return dmDevice != null && IsUsbConnectedDevice(dmDevice.ConnectionType);
        }

        /// <summary>
        /// Check device model for connection through WLAN interface
        /// </summary>
        /// <param name="dmDevice">device model</param>
        /// <returns>connection is using WLAN</returns>
        public static bool IsWlanConnectedDevice(this DeviceModel dmDevice)
        {
            return dmDevice != null && IsWlanConnectedDevice(dmDevice.ConnectionType);
        }

        /// <summary>
        /// Check whether devices connected via USB need a firmware update
        /// </summary>
        /// <param name="dmDevice">device model</param>
        /// <returns>the VOCOM device needs a firmware update</returns>
        public static bool IsUsbDeviceToNotify(this DeviceModel dmDevice)
        {
            // Details zur Herunterzählung des UsbWaitIdleStateCounter sind
            // in der Methode CheckAndPerformUsbIdleStateHysteresis zu finden!

            return
                IsUsbConnectedDevice(dmDevice)  // cable-based connection to update packages
             && !IsBlockedDevice(dmDevice.DeviceState)
             && IsOutdatedDeviceFirmware(     // different versions on both sides (device and master PC)
                dmDevice.PackageVersion);
        }

        /// <summary>
        /// Check whether a device connected with WLAN needs a firmware update
        /// </summary>
        /// <param name="dmDevice">device model</param>
        /// <returns>the paired device connected with WLAN needs a firmware update</returns>
        public static bool IsWlanDeviceToNotify(this DeviceModel dmDevice)
        {
            // The connection check comes first, so a null model returns false before Variant or
            // IsPaired is read.
            return
                IsWlanConnectedDevice(dmDevice) // WLAN interface update packages (maybe connected by bluetooth or wlan)
                && !IsDongleDevice(dmDevice.Variant)
                && dmDevice.IsPaired == true
                && IsOutdatedDeviceFirmware(    // different versions on both sides (device and master PC)
                    dmDevice.PackageVersion);
        }

        /// <summary>
        /// Check whether a detected WLAN dongle needs a firmware update
        /// </summary>
        /// <param name="dmDevice">device model</param>
        /// <returns>the detected dongle device needs a firmware update</returns>
        public static bool IsDongleDeviceToNotify(this DeviceModel dmDevice)
        {
            // Dongles are told apart from other WLAN devices only by Variant. Ignored versions are
            // excluded before the version comparison is made.
            return
                IsWlanConnectedDevice(dmDevice) // Dongles are connected by WLAN only
                && IsDongleDevice(dmDevice.Variant)
                && !IsIgnoredPackageVersion(dmDevice.PackageVersion) // ignore dongle without used package (missing in Diagnostic Application)
                && IsOutdatedDeviceFirmware(    // different versions on both sides (device and master PC)
                    dmDevice.PackageVersion);
        }


        /// <summary>
        /// Check item for connection through USB interface
        /// </summary>
        /// <param name="item">VocomUpdate item</param>
        /// <returns>conection is using USB</returns>
        public static bool IsUsbConnectedDevice(this VocomUpdateItem item)
        {
            // A null item counts as not connected.
            return item != null && IsUsbConnectedDevice(item.ConnectionType);
        }

        /// <summary>
        /// Check item for connection through WLAN interface
        /// </summary>
        /// <param name="item">VocomUpdate item</param>
        /// <returns>connection is using WLAN</returns>
        public static bool IsWlanConnectedDevice(this VocomUpdateItem item)
        {
            return item != null && IsWlanConnectedDevice(item.ConnectionType);
        }

        /// <summary>
        /// Check whether devices connected via USB need a firmware update
        /// </summary>
        /// <param name="item">VocomUpdate item</param>
        /// <returns>the VOCOM device needs a firmware update</returns>
        public static bool IsUsbDeviceToNotify(this VocomUpdateItem item)
        {
            // Items carry no device state or version. These were checked when the item was added,
            // so here only the connection type decides whether the USB countdown applies.
            return IsUsbConnectedDevice(item);
        }

        /// <summary>
        /// Check whether a device connected with WLAN needs a firmware update
        /// </summary>
        /// <param name="item">VocomUpdate item</param>
        /// <returns>the paired device connected with WLAN needs a firmware update</returns>
        public static bool IsWlanDeviceToNotify(this VocomUpdateItem item)
        {
            // Items have no pairing or version information, so only connection type and variant
            // are checked.
            return
                IsWlanConnectedDevice(item)
                && !IsDongleDevice(item.Variant);
        }

        /// <summary>
        /// Check whether a detected WLAN dongle needs a firmware update
        /// </summary>
        /// <param name="item">VocomUpdate item</param>
        /// <returns>the detected dongle device needs a firmware update</returns>
        public static bool IsDongleDeviceToNotify(this VocomUpdateItem item)
        {
            return
                IsWlanConnectedDevice(item)
                && IsDongleDevice(item.Variant);
        }

        #endregion
    }
}
