// Stand-in for the VOCOM II device-management backend (the vendor's native locate and config
// libraries and the adapters they reach over USB or WLAN). It serves the devices of a small
// settings file: a header line of DeviceModel property names, then one line per device, fields
// separated by ';' ('#' starts a comment line). The file is read on every call, so the list can be
// edited while the tray runs; the commands change the device with the given IP address and write
// the file back. The library paths are not used.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Vocom2SysTrayInterface;
using Vocom2SysTrayInterface.Data;

namespace Vocom2SysTray.Stubs
{
    class DeviceManagement : IDeviceManagement
    {
        private readonly string file;

        /// <summary>
        /// Serves <paramref name="file"/>, or Vocom2Devices.txt beside the program when it is null.
        /// </summary>
        public DeviceManagement(string file)
        {
            this.file = file ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Vocom2Devices.txt");
        }

        public List<DeviceModel> GetDeviceList(string _strLocateDllPath, string _strConfigDllPath, string _strSerialNoMonitoredDevice, bool _fIsMonitoredDeviceUpdating)
        {
            return Read(out _);
        }

        public string GetDeviceStatus(string _strLocateDllPath, string _strSerialNumber)
        {
            return Read(out _).FirstOrDefault(device => device.SerialNumber == _strSerialNumber)?.DeviceState ?? "Error";
        }

        /// <summary>
        /// The first line of the firmware file is taken as the package version it brings.
        /// </summary>
        public bool RunUpdate(string _strConfigDllPath, bool _fIsIPv4Address, string _strIPAddress, string _strFirmwareFile, IntPtr _iptrCallback)
        {
            return File.Exists(_strFirmwareFile)
                && Change(_fIsIPv4Address, _strIPAddress, device => device.PackageVersion = File.ReadLines(_strFirmwareFile).First().Trim());
        }

        public bool Reboot(string _strConfigDllPath, bool _fIsIPv4Address, string _strIPAddress)
        {
            return Change(_fIsIPv4Address, _strIPAddress, device => device.DeviceState = "IDLE");
        }

        public bool FactoryReset(string _strConfigDllPath, bool _fIsIPv4Address, string _strIPAddress)
        {
            return Change(_fIsIPv4Address, _strIPAddress, device =>
            {
                device.IsPaired = false;
                device.NetworkName = "";
                device.DeviceState = "IDLE";
            });
        }

        public bool SetDeviceTime(string _strConfigDllPath, bool _fIsIPv4Address, string _strIPAddress, string _timestamp)
        {
            DateTime time;
            return DateTime.TryParseExact(_timestamp, "yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out time)
                && Change(_fIsIPv4Address, _strIPAddress, device => device.LastUpdated = time);
        }

        private List<DeviceModel> Read(out PropertyInfo[] columns)
        {
            string[] lines = File.Exists(file)
                ? File.ReadAllLines(file).Where(line => line.Trim().Length > 0 && !line.StartsWith("#")).ToArray()
                : new string[0];
            columns = lines.Take(1).SelectMany(line => line.Split(';')).Select(name => typeof(DeviceModel).GetProperty(name.Trim())).ToArray();
            var header = columns;
            return lines.Skip(1).Select(line =>
            {
                var device = new DeviceModel { LastUpdated = DateTime.Now };
                string[] fields = line.Split(';');
                for (int i = 0; i < header.Length && i < fields.Length; i++)
                {
                    Type type = header[i].PropertyType;
                    string field = fields[i].Trim();
                    header[i].SetValue(device, type.IsEnum ? Enum.Parse(type, field) : Convert.ChangeType(field, type, CultureInfo.InvariantCulture));
                }
                return device;
            }).ToList();
        }

        private bool Change(bool isIPv4, string ip, Action<DeviceModel> change)
        {
            PropertyInfo[] columns;
            List<DeviceModel> devices = Read(out columns);
            DeviceModel target = devices.FirstOrDefault(device => (isIPv4 ? device.IPv4Address : device.IPv6Address) == ip);
            if (target == null)
                return false;
            change(target);
            File.WriteAllLines(file, new[] { string.Join(";", columns.Select(column => column.Name)) }
                .Concat(devices.Select(device => string.Join(";", columns.Select(column => Convert.ToString(column.GetValue(device), CultureInfo.InvariantCulture))))));
            return true;
        }
    }
}
