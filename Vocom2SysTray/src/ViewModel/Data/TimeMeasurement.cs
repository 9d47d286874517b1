using System;

namespace Vocom2SysTray.ViewModel.Data
{
    /// <summary>
    /// Class to measure and save time between detection of a device and the moment when a firmware update is proposed
    /// </summary>
    class TimeMeasurement : IEquatable<TimeMeasurement>
    {
        #region Constructor

        /// <summary>
        /// Constructor method
        /// </summary>
        public TimeMeasurement()
        {
            // Starts as an empty string rather than null, so Equals and GetHashCode on a fresh
            // object can call into SerialNumber directly.
            SerialNumber = "";
            LastDateTime = DateTime.UtcNow;
            // 30 minutes between detecting a device and the next firmware update proposal.
            TimeIntervall = TimeSpan.FromMinutes(30);
        }

        #endregion

        #region Properties

        /// <summary>
        /// Serial number of the device
        /// </summary>
        public string SerialNumber { get; set; }

        /// <summary>
        /// Time of device detection
        /// </summary>
        public DateTime LastDateTime { get; set; }

        /// <summary>
        /// Time intervall between device detection and the next firmware check (30 minutes)
        /// </summary>
        public TimeSpan TimeIntervall { get; set; }
        #endregion

        #region Public Methods

        /// <summary>
        /// Compare current object with another TimeMeasurement object
        /// </summary>
        /// <param name="_objToCompare">the TimeMeasurement object to compare with</param>
        /// <returns>true: equals method is true, false: equal method is false</returns>
        public override bool Equals(object _objToCompare)
        {
            bool isEqual = false;

            TimeMeasurement tmMeasurement = _objToCompare as TimeMeasurement;
            if (tmMeasurement != null)
            {
                isEqual = this.Equals(tmMeasurement);
            }

            return isEqual;
        }

        /// <summary>
        /// Get hash code of serial number
        /// </summary>
        /// <returns>serial number hash code</returns>
        public override int GetHashCode()
        {
            // Only the serial number is hashed, matching Equals, so LastDateTime and TimeIntervall
            // never affect lookups in hash-based collections.
            return SerialNumber.GetHashCode();
        }

        /// <summary>
        /// Compare measurement entries
        /// </summary>
        /// <param name="other">entry to compare</param>
        /// <returns>true: entries are equal, false: entries are unequal</returns>
        public bool Equals(TimeMeasurement other)
        {
            bool e = false;

            if (other != null)
            {
                // Identity is the serial number alone. Two measurements with different times for
                // the same device are equal.
                e = SerialNumber.Equals(other.SerialNumber);
            }

            return e;
        }
        #endregion
    }
}
