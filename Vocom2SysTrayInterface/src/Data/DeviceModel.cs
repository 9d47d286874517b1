using System;

namespace Vocom2SysTrayInterface.Data
{
    /// <summary>
    /// Data record for one adapter. Its equality comes from CompareTo, which checks identity and
    /// some live status fields but not all members.
    /// </summary>
    public class DeviceModel : IComparable
    {
        #region public members

        public string       SerialNumber       { get; set; }
        public string       DeviceName         { get; set; }
        public string       DeviceID           { get; set; }
        public Variants     Variant            { get; set; }

        public string       NetworkName        { get; set; }
        public string       IPv4Address        { get; set; }
        public string       IPv6Address        { get; set; }
        public uint         WlanSNR            { get; set; }
        public string       DeviceState        { get; set; }
        public eBatteryQualities    BatteryQuality { get; set; }
        public eWLANQualities   WlanQuality    { get; set; }
        public uint         BatteryVoltage     { get; set; }
        public bool         IsPaired           { get; set; }

        public string ConnectionType            { get; set; }
        public string       PackageVersion     { get; set; }
        public DateTime     LastUpdated        { get; set; }

        #endregion

        #region constructors

        /// <summary>
        /// Every string starts non-null, so comparisons and ToString work before a caller assigns
        /// anything. Variant is set explicitly because Variants' value 0 is Unknown.
        /// </summary>
        public DeviceModel()
        {
            SerialNumber   = "12345678";
            DeviceName     = "Vocom 2";
            DeviceID       = "00";
            Variant        = Variants.Variant1;

            NetworkName    = "";
            IPv4Address    = "";
            IPv6Address    = "";
            WlanSNR        = 0;
            DeviceState    = "IDLE";
            BatteryQuality = eBatteryQualities.Unknown;
            WlanQuality    = eWLANQualities.Unknown;
            BatteryVoltage = 0;
            IsPaired       = false;

            ConnectionType   = "AP";
            PackageVersion = "00.00.00.000";
            LastUpdated    = DateTime.MinValue;
        }

        /// <summary>
        /// Returns 0 when every compared member matches and 1 otherwise; it never returns a
        /// negative value. Null or a non-DeviceModel argument also gives 1.
        /// </summary>
        public int CompareTo(object obj)
        {
            int nResult = 1;

            // as yields null for an object of another type, so such an argument takes the same
            // path as null.
            DeviceModel objDeviceNew = obj as DeviceModel;

            //check if same nullptr is passed -> exit
            if(objDeviceNew != null)
            {
                //check single members of the class -> relation like ||else-if ends ones there is no difference to handle 
                //-> handling may be more greedy as required but doesn't matter performance is more important in this case

                //check serial no
                if (this.SerialNumber == objDeviceNew.SerialNumber)
                {
                    //same serial no than check device name
                    if(this.DeviceName == objDeviceNew.DeviceName)
                    {
                        //same device name than check device id
                        if(this.DeviceID == objDeviceNew.DeviceID)
                        {
                            //same device id than check variant
                            if(this.Variant == objDeviceNew.Variant)
                            {
                                //same variant (can't differ)

                                //ignores a possible difference of the network name because after switching between networks no
                                //device might change the Network name even if there is changed network

                                //ignores a possible difference of the ip address because if the device gets access later
                                //the ip address is changed to a valid valid address

                                //ignores a possible differenc of the package version because if a device in standby is connected and a package will
                                //be send the device will update it's version number and will be considered as changed device

                                //=> ignores assembly members of this class : 'NetworkName','IPv4Address','IPv6Address','PackageVersion'

                                //check wlan snr
                                if(this.WlanSNR == objDeviceNew.WlanSNR)
                                {
                                    //check device state
                                    if(this.DeviceState == objDeviceNew.DeviceState)
                                    {
                                        //check battery quality
                                        if(this.BatteryQuality == objDeviceNew.BatteryQuality)
                                        {
                                            //check battery voltage
                                            if(this.BatteryVoltage == objDeviceNew.BatteryVoltage)
                                            {
                                                //same battery voltage -> no differences anymore!
                                                nResult = 0;
                                            }
                                        }
                                    }

                                }
                            }
                        }
                    }
                }
            }

            // Besides the members named above, WlanQuality, IsPaired, ConnectionType and
            // LastUpdated are not compared either.
            return nResult;
        }

        /// <summary>
        /// Two models that differ only in network name, addresses, package version, WLAN quality,
        /// pairing, connection type or LastUpdated count as equal here. A change in those alone is
        /// therefore not seen as a changed device.
        /// </summary>
        public override bool Equals(object _objToCompare)
        {
            return CompareTo(_objToCompare) == 0;
        }
        
        // overriden because of compiler warning to avoid errors if called in an colection for instance ...
        // Equal models share their serial number, so it gives equal hash codes.
        public override int GetHashCode()
        {
            return SerialNumber == null ? 0 : SerialNumber.GetHashCode();
        }

        override public String ToString()
        {
            // LastUpdated is not part of this text.
            return String.Format("SerialNumber: {0}, DeviceName: {1}, DeviceID: {2}, Variant: {3}, NetworkName: {4}, IPv4Address: {5}, IPv6Address: {6}, WlanSNR: {7}, " +
                                 "DeviceState: {8}, BatteryQuality: {9}, WlanQuality: {10}, BatteryVoltage: {11}, IsPaired: {12}, ConnectionType: {13}, PackageVersion: {14}",

                                 SerialNumber, DeviceName, DeviceID, Variant, NetworkName, IPv4Address, IPv6Address, WlanSNR, DeviceState,
                                 BatteryQuality, WlanQuality, BatteryVoltage, IsPaired, ConnectionType, PackageVersion);
        }

        #endregion
    }

    /// <summary>
    /// Unknown (0) means no device. The constructor sets Variant1.
    /// </summary>
    public enum Variants
    {
        Variant1 = 1,
        Variant2 = 2,
        Variant3 = 3,
        Unknown = 0,
        V1 = Variant1,
        V2 = Variant2,
        V3 = Variant3,
        WLANDongle = 4
    }

    /// <summary>
    /// Unknown is 0, which matches both the enum default and the constructor's starting value.
    /// </summary>
    public enum eBatteryQualities
    {
        Unknown = 0,
        Critical_Low = 1,
        Low = 2,
        Normal = 3,
        High = 4,
        Critical_High = 5,
        OK = Normal,
        LOW = Critical_Low,
        CHARGING = 6,
        NOT_CHARGING = 7
    }

    public enum eWLANQualities
    {
        Unknown = 0,
        Weak = 1,
        Reasonable = 2,
        Good = 3,
        Excellent = 4,
        UNKNOWN = Unknown,
        LOW = Weak,
    }
}
