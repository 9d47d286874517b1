using System.Collections.Generic;
using Vocom2SysTrayInterface.Data;

namespace Vocom2SysTrayInterface
{
    /// <summary>
    /// The contract keeps no state, so every call passes the library paths it needs. Listing and
    /// status use the locate library, and status finds the device by serial number. Update, reboot,
    /// factory reset and setting the clock use the config library and reach the device by IP
    /// address, with a flag that tells IPv4 from IPv6. GetDeviceList takes the monitored serial
    /// number and its flashing flag, and it must not access that device while it updates.
    /// GetDeviceStatus reports failure as the string 'Error', while the other operations return
    /// false. SetDeviceTime expects its timestamp as 'yyyy-MM-ddThh:mm:ss'.
    /// </summary>
    public interface IDeviceManagement
    {
        /// <summary>To get list of available devices. Details of the device will be added vs serial number and device id.</summary>
        /// <param name="_strLocateDllPath">Path of the locate dll library.</param>
        /// <param name="_strConfigDllPath">Path of the config dll library.</param>
        /// <param name="_strSerialNoMonitoredDevice">Serial no of monitored devices at the moment.</param>
        /// <param name="_fIsMonitoredDeviceUpdating">Flag if the monitored devices is flashing at the moment. In this case no access is allowed to it during updating.</param>
        /// <returns>List of running vocom 2 devices.</returns>
        List<DeviceModel> GetDeviceList(string _strLocateDllPath, string _strConfigDllPath, string _strSerialNoMonitoredDevice, bool _fIsMonitoredDeviceUpdating);

        /// <summary>To get the status of the device.</summary>
        /// <param name="_strLocateDllPath">Path of the locate dll library.</param>
        /// <param name="_strSerialNumber">Serial Number of the device for which it needs the status.</param>
        /// <returns>State of the device; else 'Error'.</returns>
        string GetDeviceStatus(string _strLocateDllPath, string _strSerialNumber);
        
        /// <summary>To update the device.</summary>
        /// <param name="_strConfigDllPath">Path of the config dll library.</param>
        /// <param name="_fIsIPv4Address">Flag whether the passed ip address is a ip4 or ip6 address.</param>
        /// <param name="_strIPAddress">IP address which should be used to do the update.</param>
        /// <param name="_strFirmwareFile">Firmware file path used for the update.</param>
        /// <param name="_iptrCallback">Pointer to the callback function of the updating status.</param>
        /// <returns>True if successful, else False.</returns>
        bool RunUpdate(string _strConfigDllPath, bool _fIsIPv4Address, string _strIPAddress, string _strFirmwareFile, System.IntPtr _iptrCallback);

        /// <summary>To reboot the device.</summary>
        /// <param name="_strConfigDllPath">Path of the config dll library.</param>
        /// <param name="_fIsIPv4Address">Flag whether the passed ip address is a ip4 or ip6 address.</param>
        /// <param name="_strIPAddress">IP address which should be used to reboot the device.</param>
        /// <returns>True if successful, else False.</returns>
        bool Reboot(string _strConfigDllPath, bool _fIsIPv4Address, string _strIPAddress);

        /// <summary>To perform a factory reset d the device.</summary>
        /// <param name="_strConfigDllPath">Path of the config dll library.</param>
        /// <param name="_fIsIPv4Address">Flag whether the passed ip address is a ip4 or ip6 address.</param>
        /// <param name="_strIPAddress">IP address which should be used to reboot the device.</param>
        /// <returns>True if successful, else False.</returns>
        bool FactoryReset(string _strConfigDllPath, bool _fIsIPv4Address, string _strIPAddress);

        /// <summary>To set the PC timestamp on the device</summary>
        /// <param name="_strConfigDllPath">Path of the config dll library.</param>
        /// <param name="_fIsIPv4Address">Flag whether the passed ip address is a ip4 or ip6 address.</param>
        /// <param name="_strIPAddress">IP address which should be used to reboot the device.</param>
        /// <param name="_timestamp">Actual timestamp in format "yyyy-MM-ddThh:mm:ss"</param>
        /// <returns>True if successful, else False.</returns>
        bool SetDeviceTime(string _strConfigDllPath, bool _fIsIPv4Address, string _strIPAddress, string _timestamp);
    };
}
