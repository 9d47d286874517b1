using System;
using Microsoft.Win32;

namespace Vocom2SysTray.Utils
{
    /// <summary>
    /// Reads settings through Registry.GetValue using full key paths and never writes them. Device
    /// settings come from the machine-wide key; only the tray language is read per user.
    /// </summary>
    internal class Vocom2Registry
    {
        /// <summary>
        /// The registry Vocom2
        /// </summary>
        private const string registryVocom2 = @"HKEY_LOCAL_MACHINE\SOFTWARE\TALRIRIX TORBERA GmbH\VOCOM II";

        /// <summary>
        /// The registry roaming Vocom2
        /// </summary>
        private const string registryRoamingVocom2 = @"HKEY_CURRENT_USER\SOFTWARE\TALRIRIX TORBERA GmbH\VOCOM II";

        /// <summary>
        /// The registry key locate DLL
        /// </summary>
        private const string registryKeyLocateDll = "Locate Dll";

        /// <summary>
        /// The registry key configuration DLL
        /// </summary>
        private const string registryKeyConfigDll = "Config Dll";

        /// <summary>
        /// The registry key firmware file
        /// </summary>
        private const string registryKeyFirmwareFile = "Firmware File";

        /// <summary>
        /// The registry key firmware version
        /// </summary>
        private const string registryKeyFirmwareVersion = "Firmware Version";

        /// <summary>
        /// The registry key wlan response valid time
        /// </summary>
        private const string registryKeyWLANResponseValidTime = "WLANResponseValidTime";

        /// <summary>
        /// The registry key usb response valid time
        /// </summary>
        private const string registryKeyUSBResponseValidTime = "USBResponseValidTime";

        /// <summary>
        /// The registry key monitor hysteresis time
        /// </summary>
        private const string registryKeyMonitorHysteresisTime = "MonitorHysteresisTime";

        /// <summary>
        /// The registry key time after reboot
        /// </summary>
        private const string registryKeyTimeAfterReboot = "TimeAfterReboot";

        /// <summary>
        /// The registry key device list update time
        /// </summary>
        private const string registryKeyDeviceListUpdateTime = "DeviceListUpdateTime";

        /// <summary>
        /// The registry key firmware update check
        /// </summary>
        private const string registryKeyFirmwareUpdateCheck = "Firmware Update Check";

        /// <summary>
        /// The registry key modal firmware update notification
        /// </summary>
        private const string registryKeyModalFirmwareUpdateNotification = "Modal Firmware Update Notification";

        /// <summary>
        /// The registry key configuration disable WLAN settings
        /// </summary>
        private const string registryKeyConfigDisableWlanSettings = "ConfigDisableWLANSettings";

        /// <summary>
        /// The registry key configuration disable self test menu
        /// </summary>
        private const string registryKeyConfigDisableSelfTestMenu = "ConfigDisableSelfTestMenu";

        /// <summary>
        /// The registry key firmware update check confirmation count
        /// </summary>
        private const string registryKeyFirmwareUpdateCheckConfirmationCount = "FirmwareUpdateCheckConfirmationCount";

        /// <summary>
        /// The registry vocom2 sys tray language
        /// </summary>
        private const string registryVocom2SysTrayLanguage = "Vocom2SysTray Language";

        /// <summary>
        /// The default device list update time
        /// </summary>
        private const long defaultDeviceListUpdateTime = 500;

        /// <summary>
        /// The default WLAN response valid time
        /// </summary>
        private const long defaultWLANResponseValidTime = 0;

        /// <summary>
        /// The default usb response valid time
        /// </summary>
        private const long defaultUSBResponseValidTime = 0;

        /// <summary>
        /// The default monitor hysteresis time
        /// </summary>
        private const long defaultMonitorHysteresisTime = 5000;

        /// <summary>
        /// The default time after reboot
        /// </summary>
        private const long defaultTimeAfterReboot = 30000;

        /// <summary>
        /// The default firmware update check
        /// </summary>
        private const int defaultFirmwareUpdateCheck = 1;

        /// <summary>
        /// The default modal firmware update notification
        /// </summary>
        private const int defaultModalFirmwareUpdateNotification = 1;

        /// <summary>
        /// The default configuration disable WLAN settings
        /// </summary>
        private const int defaultConfigDisableWlanSettings = 0;

        /// <summary>
        /// The default configuration disable self test menu
        /// </summary>
        private const int defaultConfigDisableSelfTestMenu = 1;

        /// <summary>
        /// The default firmware update check confirmation count
        /// </summary>
        private const int defaultFirmwareUpdateCheckConfirmationCount = 4;

        /// <summary>
        /// The default vocom2 sys tray language
        /// </summary>
        private const string defaultVocom2SysTrayLanguage = "en-US";

        /// <summary>
        /// Gets the locate DLL.
        /// </summary>
        /// <value>
        /// The locate DLL.
        /// </value>
        public static string LocateDll
        {
            // No default is passed, so this returns null when the key or the value is missing, or
            // when the value is not a string.
            get { return GetValue<string>(registryVocom2, registryKeyLocateDll); }
        }

        /// <summary>
        /// Gets the configuration DLL.
        /// </summary>
        /// <value>
        /// The configuration DLL.
        /// </value>
        public static string ConfigDll
        {
            get { return GetValue<string>(registryVocom2, registryKeyConfigDll); }
        }

        /// <summary>
        /// Gets the firmware file.
        /// </summary>
        /// <value>
        /// The firmware file.
        /// </value>
        public static string FirmwareFile
        {
            get { return GetValue<string>(registryVocom2, registryKeyFirmwareFile); }
        }

        /// <summary>
        /// Gets the firmware version.
        /// </summary>
        /// <value>
        /// The firmware version.
        /// </value>
        public static string FirmwareVersion
        {
            get { return GetValue<string>(registryVocom2, registryKeyFirmwareVersion); }
        }

        /// <summary>
        /// Gets the WLAN response valid time.
        /// </summary>
        /// <value>
        /// The WLAN response valid time.
        /// </value>
        public static long WLANResponseValidTime
        {
            // Only a REG_QWORD value reaches the caller, because only it comes back as a boxed
            // long. A REG_DWORD comes back as int, fails the type check and yields the default,
            // here 0.
            get { return GetValue<long>(registryVocom2, registryKeyWLANResponseValidTime, defaultWLANResponseValidTime); }
        }

        /// <summary>
        /// Gets the usb response valid time.
        /// </summary>
        /// <value>
        /// The usb response valid time.
        /// </value>
        public static long USBResponseValidTime
        {
            get { return GetValue<long>(registryVocom2, registryKeyUSBResponseValidTime, defaultUSBResponseValidTime); }
        }

        /// <summary>
        /// Gets the monitor hysteresis time.
        /// </summary>
        /// <value>
        /// The monitor hysteresis time.
        /// </value>
        public static long MonitorHysteresisTime
        {
            // Missing or non-QWORD values yield 5000.
            get { return GetValue<long>(registryVocom2, registryKeyMonitorHysteresisTime, defaultMonitorHysteresisTime); }
        }

        /// <summary>
        /// Gets the time after reboot.
        /// </summary>
        /// <value>
        /// The time after reboot.
        /// </value>
        public static long TimeAfterReboot
        {
            // Missing or non-QWORD values yield 30000.
            get { return GetValue<long>(registryVocom2, registryKeyTimeAfterReboot, defaultTimeAfterReboot); }
        }

        /// <summary>
        /// Gets the device list update time.
        /// </summary>
        /// <value>
        /// The device list update time.
        /// </value>
        public static long DeviceListUpdateTime
        {
            // Missing or non-QWORD values yield 500.
            get { return GetValue<long>(registryVocom2, registryKeyDeviceListUpdateTime, defaultDeviceListUpdateTime); }
        }

        /// <summary>
        /// Gets a value indicating whether firmware update check is enabled.
        /// </summary>
        /// <value>
        ///   <c>true</c> if firmware update check; otherwise, <c>false</c>.
        /// </value>
        public static bool IsFirmwareUpdateCheckEnabled
        {
            // Must be stored as REG_DWORD. A string such as "0" fails the int check, so the
            // default of 1 applies and the check stays enabled. Any nonzero number means enabled.
            get { return GetValue<int>(registryVocom2, registryKeyFirmwareUpdateCheck, defaultFirmwareUpdateCheck) != 0; }
        }

        /// <summary>
        /// Gets a value indicating whether this instance is modal firmware update notification enabled.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is modal firmware update notification enabled; otherwise, <c>false</c>.
        /// </value>
        public static bool IsModalFirmwareUpdateNotificationEnabled
        {
            get { return GetValue<int>(registryVocom2, registryKeyModalFirmwareUpdateNotification, defaultModalFirmwareUpdateNotification) != 0; }
        }

        /// <summary>
        /// Gets a value indicating whether this instance is configuration WLAN settings enabled.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is configuration WLAN settings enabled; otherwise, <c>false</c>.
        /// </value>
        public static bool IsConfigWlanSettingsEnabled
        {
            // The stored flag disables, so the result is inverted: 0 means enabled. When the value
            // is missing, the default of 0 leaves WLAN settings enabled.
            get { return GetValue<int>(registryVocom2, registryKeyConfigDisableWlanSettings, defaultConfigDisableWlanSettings) == 0; }
        }

        /// <summary>
        /// Gets a value indicating whether this instance is configuration self test menu enabled.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is configuration self test menu enabled; otherwise, <c>false</c>.
        /// </value>
        public static bool IsConfigSelfTestMenuEnabled
        {
            // Unlike the WLAN flag, the default here is 1. The self-test menu is therefore
            // disabled unless the value exists and is exactly 0.
            get { return GetValue<int>(registryVocom2, registryKeyConfigDisableSelfTestMenu, defaultConfigDisableSelfTestMenu) == 0; }
        }

        /// <summary>
        /// Gets the firmware update check confirmation count.
        /// </summary>
        /// <value>
        /// The firmware update check confirmation count.
        /// </value>
        public static int FirmwareUpdateCheckConfirmationCount
        {
            // Yields 4 when the value is missing or not a REG_DWORD. No range check is applied, so
            // zero or negative numbers pass through.
            get { return GetValue<int>(registryVocom2, registryKeyFirmwareUpdateCheckConfirmationCount, defaultFirmwareUpdateCheckConfirmationCount); }
        }

        /// <summary>
        /// Gets the vocom2 sys tray language.
        /// </summary>
        /// <value>
        /// The vocom2 sys tray language.
        /// </value>
        public static string Vocom2SysTrayLanguage
        {
            // Read from the current user's hive, so each user can pick a language. Falls back to
            // "en-US".
            get { return GetValue<string>(registryRoamingVocom2, registryVocom2SysTrayLanguage, defaultVocom2SysTrayLanguage); }
        }

        /// <summary>
        /// Determines whether [is firmware version ge] [the specified device firmware version].
        /// </summary>
        /// <param name="deviceFirmwareVersion">The device firmware version.</param>
        /// <returns>
        ///   <c>true</c> if [is firmware version ge] [the specified device firmware version]; otherwise, <c>false</c>.
        /// </returns>
        public static bool IsFirmwareVersionGE(string deviceFirmwareVersion)
        {
            // Returns false unless both strings parse as Version. Null, empty, a single number
            // such as "5", or non-numeric parts all fail the parse.
            bool status = false;
            // Any exception, including one raised while reading the registry, also ends in false.
            try
            {
                Version currentVersion;
                if (Version.TryParse(deviceFirmwareVersion, out currentVersion))
                {
                    Version minVersion;
                    if (Version.TryParse(Vocom2Registry.FirmwareVersion, out minVersion))
                    {
                        // Components compare as numbers, so "2.1.10" is at least "2.1.9". An
                        // unspecified component counts as lower than 0, so "2.1" is below "2.1.0".
                        status = currentVersion.CompareTo(minVersion) >= 0;
                    }
                }
            }
            catch { }

            return status;
        }

        /// <summary>
        /// Gets the specified value from registry.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="registryKeyPath">The registry key path.</param>
        /// <param name="value">The value.</param>
        /// <param name="defaultValue">The default value.</param>
        /// <returns>
        /// the checked value
        /// </returns>
        public static T GetValue<T>(string registryKeyPath, string value, T defaultValue = default(T))
        {
            // The default is returned whenever the stored object is not exactly of type T. No
            // conversion is tried, so a REG_SZ "5" never becomes an int.
            T result = defaultValue;
            // Registry.GetValue returns null when the key path does not exist. It returns
            // defaultValue when the key exists but the value name does not. A null fails the "is
            // T" test, so both cases end in the default.
            var RegValue = Registry.GetValue(registryKeyPath, value, defaultValue);
            if (RegValue is T)
            {
                result = (T)RegValue;
            }

            return result;
        }
    }
}
