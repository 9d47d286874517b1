using Vocom2SysTray.Utils;
using Vocom2SysTrayInterface.Data;
using System;

namespace Vocom2SysTray.ViewModel.Data
{
    /// <summary>
    /// The class <see cref="QualityNotificationData"/> contains a
    /// battery and wlan quality hysteresis. With the quality update from
    /// <see cref="Update(DeviceModel)"/> the battery and wlan hysteresis can be updated
    /// with the battery and wlan quality of the device model. The hysteresis
    /// <see cref="BatteryHysteresis"/> and <see cref="WlanHysteresis"/> raise up
    /// after stable battery and wlan qualities.
    /// 
    /// <para>An after stabled battery quality triggers up if the battery state has been
    /// insufficient for the battery hysteresis count. In this case
    /// <see cref="ShowBatteryNotification"/> and <see cref="AutomaticOpenBatteryNotification"/>
    /// are set to true and <see cref="ShowBatteryError"/> is true if the quality was
    /// <see cref="eBatteryQualities.LOW"/> or <see cref="eBatteryQualities.NOT_CHARGING"/>.</para>
    /// 
    /// <para>In case of a critical battery state <see cref="eBatteryQualities.LOW"/> or
    /// <see cref="eBatteryQualities.NOT_CHARGING"/> the
    /// <see cref="BatteryHysteresis"/> keeps decreasing as long as <see cref="ShowBatteryError"/>
    /// is <c>false</c>, so a critical state still raises the error after a stable insufficient state.</para>
    /// 
    /// <para>An after stabled wlan quality triggers up if the detected wlan quality
    /// differs from the last stable one for the <see cref="WlanHysteresis"/> count.
    /// This give us the possibility to define the ShowWlanNotification and
    /// AutomaticOpenWlanNotification like this:</para>
    /// 
    /// <list type="table">
    /// <listheader>
    ///   <term>DetectedWlanQuality</term>
    ///   <term>ShowWlanNotification</term>
    ///   <term>AutomaticOpenWlanNotification</term>
    /// </listheader>
    /// <item>
    ///   <term><see cref="DetectedWlanQuality.OutOfRange"/></term>
    ///   <term>False</term>
    ///   <term>False</term>
    /// </item>
    /// <item>
    ///   <term><see cref="DetectedWlanQuality.Weak"/></term>
    ///   <term>True</term>
    ///   <term>True</term>
    /// </item>
    /// <item>
    ///   <term><see cref="DetectedWlanQuality.Sufficient"/></term>
    ///   <term>False</term>
    ///   <term>False</term>
    /// </item>
    /// </list>
    /// 
    /// <para>A weak wlan quality sets <see cref="OverrideShowWlanNotification"/>, which shows
    /// the wlan notification once the hysteresis has elapsed; a sufficient quality clears it.</para>
    ///
    /// <para>If no device model is passed to <see cref="Update(DeviceModel)"/>, a monitored wlan
    /// device is rated <see cref="DetectedWlanQuality.OutOfRange"/> and reset after the wlan
    /// hysteresis, while a monitored USB device is reset immediately.</para>
    /// </summary>
    class QualityNotificationData
    {
        /// <summary>
        /// Internal detected wlan quality which can only be
        /// <see cref="OutOfRange"/>, <see cref="Weak"/> or <see cref="Sufficient"/>.
        /// 
        /// <para><see cref="Weak"/> if Wlan.Quality = <see cref="eWLANQualities.LOW"/></para>
        /// <para><see cref="Sufficient"/> otherwise</para>
        /// </summary>
        public enum DetectedWlanQuality
        {
            /// <summary>
            /// The detected wlan quality is out of range
            /// </summary>
            OutOfRange,

            /// <summary>
            /// The detected wlan quality is weak
            /// </summary>
            Weak,

            /// <summary>
            /// The detected wlan quality is sufficient
            /// </summary>
            Sufficient
        }


        /// <summary>
        /// Construct an object of <see cref="QualityNotificationData"/> with the
        /// <paramref name="hysteresisMilliseconds"/> and the <paramref name="intervalMilliseconds"/>
        /// </summary>
        /// <param name="hysteresisMilliseconds">The hysteresis duration in milliseconds</param>
        /// <param name="intervalMilliseconds">The interval in milliseconds</param>
        public QualityNotificationData(long hysteresisMilliseconds, long intervalMilliseconds)
        {
            // -1 leaves both hysteresis objects stopped. Enabled stays false, so Update returns at
            // once.
            int hysteresisCount = -1;
            if (hysteresisMilliseconds > 0 && intervalMilliseconds > 0)
            {
                this.Enabled = true;
                // Integer division, e.g. 5000 ms at a 2000 ms interval gives 2 consecutive
                // deviating updates. At least 1, so a hysteresis shorter than the interval elapses
                // on the first deviation. Capped for the int cast.
                long hysteresisCountLong = hysteresisMilliseconds / intervalMilliseconds;
                hysteresisCount = (int)Math.Max(1, Math.Min(hysteresisCountLong, int.MaxValue));
            }
            // Both must exist before ResetMonitoredDevice, because SetMonitoredDevice calls Reset
            // on them.
            this.BatteryHysteresis = new Hysteresis(hysteresisCount, true);
            this.WlanHysteresis = new Hysteresis(hysteresisCount, true);
            ResetMonitoredDevice();
        }

        /// <summary>
        /// Indicates whether a notification reaction is enabled
        /// </summary>
        public bool Enabled { get; private set; }

        /// <summary>
        /// The battery hysteresis
        /// </summary>
        protected Hysteresis BatteryHysteresis { get; private set; }

        /// <summary>
        /// The wlan hysteresis
        /// </summary>
        protected Hysteresis WlanHysteresis { get; private set; }

        /// <summary>
        /// The serial number of the device monitored by this <see cref="QualityNotificationData"/>
        /// </summary>
        public string SerialNumber { get; private set; }

        /// <summary>
        /// The <see cref="Variants"/> of the device monitored by this <see cref="QualityNotificationData"/>
        /// </summary>
        public Variants Variant { get; private set; }

        /// <summary>
        /// The name of the device monitored by this <see cref="QualityNotificationData"/>
        /// </summary>
        public string DeviceName { get; private set; }

        /// <summary>
        /// Is the device a USB device?
        /// </summary>
        public bool IsUsbDevice { get; private set; }

        /// <summary>
        /// The last detected battery quality of the device
        /// which is monitored by this <see cref="QualityNotificationData"/>
        /// </summary>
        protected eBatteryQualities BatteryQuality { get; set; }

        /// <summary>
        /// The last detected battery voltage of the device in volt
        /// which is monitored by this <see cref="QualityNotificationData"/>
        /// </summary>
        public float BatteryVoltage { get; private set; }

        /// <summary>
        /// The last detected wlan quality of the device
        /// which is monitored by this <see cref="QualityNotificationData"/>
        /// </summary>
        protected eWLANQualities WlanQuality { get; set; }

        /// <summary>
        /// Indicates whether the last stable battery state is sufficient
        /// </summary>
        protected bool LastStableIsBatterySufficient { get; private set; }

        /// <summary>
        /// The last stable detected wlan quality of the device
        /// which is monitored by this <see cref="QualityNotificationData"/>
        /// </summary>
        protected DetectedWlanQuality LastStableDetectedWlanQuality { get; private set; }

        /// <summary>
        /// Indicates whether a device is monitored by this <see cref="QualityNotificationData"/>
        /// </summary>
        public bool IsDeviceMonitored { get { return !string.IsNullOrWhiteSpace(this.SerialNumber); } }

        /// <summary>
        /// Indicates whether the device's battery state has been changed after the last update
        /// </summary>
        public bool AutomaticHasBatteryStateChanged { get; private set; }

        /// <summary>
        /// Indicates whether the device's wlan state has been changed after the last update
        /// </summary>
        public bool AutomaticHasWlanStateChanged { get; private set; }

        /// <summary>
        /// Indicates whether the battery notification automatically opens after the last
        /// update
        /// </summary>
        public bool AutomaticOpenBatteryNotification { get; private set; }

        /// <summary>
        /// Indicates whether the wlan notification automatically opens after the last
        /// update
        /// </summary>
        public bool AutomaticOpenWlanNotification { get; private set; }

        /// <summary>
        /// Indicates whether a low battery critical error message shall be shown
        /// Only if both are <c>true</c> the error message will be shown
        /// </summary>
        public bool ShowBatteryError { get; private set; }

        /// <summary>
        /// Indicates whether the battery shall be shown (visibility stable)
        /// Only if both are <c>true</c> the error message will be shown
        /// </summary>
        public bool ShowBatteryNotification { get; private set; }

        /// <summary>
        /// Indicates whether the wlan notification shall be shown (visibility stable)
        /// </summary>
        public bool ShowWlanNotification { get; private set; }

        /// <summary>
        /// Indicates whether a critical battery quality has been detected.
        /// The value is taken over to ShowBatteryError when the battery state
        /// becomes insufficient after hysteresis
        /// </summary>
        protected bool OverrideShowBatteryError { get; private set; }

        /// <summary>
        /// Indicates whether a weak wlan quality has been detected.
        /// If <c>true</c> the ShowWlanNotification will be set to <c>true</c>
        /// after hysteresis
        /// </summary>
        protected bool OverrideShowWlanNotification { get; private set; }

        /// <summary>
        /// Resets all states of this <see cref="QualityNotificationData"/>
        /// causing visible states to be invisible
        /// </summary>
        public void ResetMonitoredDevice()
        {
            SetMonitoredDevice(null);
        }

        /// <summary>
        /// Sets all states of this <see cref="QualityNotificationData"/>
        /// to the device state <paramref name="dmDevice"/> if present
        /// otherwise resets all states
        /// </summary>
        /// <param name="dmDevice">The device to monitor or <c>null</c>
        /// to reset the monitored device</param>
        private void SetMonitoredDevice(DeviceModel dmDevice)
        {
            // The defaults describe a healthy battery, so only a deviating reading from the new
            // device starts a countdown.
            this.BatteryQuality = eBatteryQualities.OK;
            this.BatteryVoltage = 0;
            this.LastStableIsBatterySufficient = true;

            // UNKNOWN differs from any other reported quality, so the first real reading is
            // reported as a change.
            this.WlanQuality = eWLANQualities.UNKNOWN;
            this.OverrideShowWlanNotification = false;

            if (dmDevice == null)
            {
                this.SerialNumber = null;
                this.Variant = Variants.Unknown;
                this.DeviceName = null;

                this.IsUsbDevice = false;
                this.LastStableDetectedWlanQuality = DetectedWlanQuality.OutOfRange;
            }
            else
            {
                this.SerialNumber = dmDevice.SerialNumber;
                this.Variant = dmDevice.Variant;
                this.DeviceName = dmDevice.DeviceName;
                this.IsUsbDevice = (dmDevice.ConnectionType == "USB");
                // Only qualities above LOW start as Sufficient. A LOW link starts as OutOfRange
                // and must pass the hysteresis before its notification shows.
                this.LastStableDetectedWlanQuality = (dmDevice.WlanQuality > eWLANQualities.LOW
                    ? DetectedWlanQuality.Sufficient : DetectedWlanQuality.OutOfRange);
            }
            // Counters restart and all visible flags are cleared, so a new or reset device never
            // inherits the previous notifications.
            this.BatteryHysteresis.Reset();
            this.ShowBatteryNotification = false;
            this.ShowBatteryError = false;
            this.WlanHysteresis.Reset();
            this.ShowWlanNotification = false;
            // Set after Update cleared the flags, so a reset inside Update is still reported as a
            // change on that call.
            this.AutomaticHasBatteryStateChanged = true;
            this.AutomaticHasWlanStateChanged = true;
            this.AutomaticOpenBatteryNotification = false;
            this.AutomaticOpenWlanNotification = false;
        }

        /// <summary>
        /// Update the quality notification data with a possible different
        /// <see cref="DeviceModel"/> (serial number).
        /// If the <see cref="DeviceModel"/> is null, the <see cref="IsDeviceMonitored"/>
        /// and <see cref="IsUsbDevice"/> will be checked to reset
        /// the device monitored by this <see cref="QualityNotificationData"/>.
        /// If <see cref="Enabled"/> is <c>false</c> this method is finished.
        /// <para>If the serial number is changed, a new device will be monitored
        /// for battery and wlan quality.</para>
        /// </summary>
        /// <param name="dmDevice">The device which might be changed to monitor the
        /// battery and wlan quality.</param>
        public void Update(DeviceModel dmDevice)
        {
            // When disabled, every flag keeps the value set during construction.
            if (!this.Enabled)
                return;
            // These flags describe only the current call and are cleared each time.
            this.AutomaticHasBatteryStateChanged = false;
            this.AutomaticHasWlanStateChanged = false;
            this.AutomaticOpenBatteryNotification = false;
            this.AutomaticOpenWlanNotification = false;

            if (dmDevice == null)
            {
                // A missing USB device is reset at once. A missing WLAN device counts down as
                // OutOfRange and is reset only after the hysteresis, so a short dropout keeps its
                // notifications.
                if (IsDeviceMonitored)
                {
                    // use battery auto recover if device is USB
                    if (this.IsUsbDevice)
                        ResetMonitoredDevice();
                    else UpdateWlan(eWLANQualities.UNKNOWN, true); // not sensible for GUI but to determine out of range quality
                }
                // The battery state is not touched without a model.
                return;
            }

            // A different serial number restarts monitoring from defaults before this model's
            // values are applied.
            if (dmDevice.SerialNumber != this.SerialNumber)
            {
                SetMonitoredDevice(dmDevice);
            }

            UpdateBattery(dmDevice.BatteryQuality, dmDevice.BatteryVoltage);
            UpdateWlan(dmDevice.WlanQuality);
        }

        /// <summary>
        /// Update the battery information.
        /// After stable hysteresis the battery state will be changed.
        /// If the battery state becomes insufficient, the battery gets shown and
        /// ShowBatteryError will be <c>true</c> for a critical quality (low or not charging).
        /// If the battery state becomes sufficient, neither the battery nor the
        /// error will be shown
        /// </summary>
        /// <param name="batteryQuality">The battery quality from a device model</param>
        /// <param name="batteryVoltage">The battery voltage from a device model</param>
        private void UpdateBattery(eBatteryQualities batteryQuality, uint batteryVoltage)
        {
            // Compared before the stored quality is overwritten; a reset earlier in this Update
            // stays reported.
            this.AutomaticHasBatteryStateChanged |= (BatteryQuality != batteryQuality);
            this.BatteryQuality = batteryQuality;
            // Anything other than OK or CHARGING is insufficient. Only NOT_CHARGING and LOW are
            // also critical, so other insufficient qualities show the battery without the error.
            bool isSufficient = (batteryQuality == eBatteryQualities.OK || batteryQuality == eBatteryQualities.CHARGING);
            bool isCritical = (batteryQuality == eBatteryQualities.NOT_CHARGING
                || batteryQuality == eBatteryQualities.LOW);
            // Input is in millivolts, e.g. 12600 gives 12.6 V.
            this.BatteryVoltage = batteryVoltage / 1000f;

            // a critical quality requests the error display,
            // a sufficient quality withdraws this request
            if (isSufficient)
                this.OverrideShowBatteryError = false;
            else if (isCritical)
                this.OverrideShowBatteryError = true;

            // The count also runs while a critical quality is present but the error is not yet
            // shown. This lets a stable insufficient state that turns critical still raise the
            // error.
            if (isSufficient != this.LastStableIsBatterySufficient ||
                (isCritical && !this.ShowBatteryError))
            {
                BatteryHysteresis.Decrease();
            }
            else
            {
                // Any reading that matches the stable state restarts the count, so only
                // consecutive deviations elapse. A pending error request is dropped as well.
                BatteryHysteresis.Reset();
                this.OverrideShowBatteryError = false;
            }

            if (BatteryHysteresis.IsElapsed)
            {
                // The new state becomes stable and the counter is refilled for the next
                // transition.
                LastStableIsBatterySufficient = isSufficient;
                BatteryHysteresis.Reset();

                // handle sufficient battery state
                if (isSufficient)
                {
                    this.ShowBatteryNotification = false;
                    this.ShowBatteryError = false; // remove error if set

                    return;
                }

                // handle insufficient battery state
                if (!ShowBatteryError)
                {
                    // set error display state
                    this.ShowBatteryNotification = true;
                    this.AutomaticOpenBatteryNotification = true;
                    // The error appears only if the critical request survived the whole count.
                    // Otherwise the battery is shown without the error.
                    this.ShowBatteryError = this.OverrideShowBatteryError; // set error if wanted or keep as before
                }
            }
            return;
        }

        /// <summary>
        /// Update the wlan information
        /// After stable hysteresis the wlan quality will be changed.
        /// If the wlan quality changes to weak (or a weak quality has been detected
        /// meanwhile) the ShowWlanNotification will be <c>true</c>.
        /// If the wlan quality changes to out of range, the monitored device is reset,
        /// otherwise the ShowWlanNotification will be <c>false</c>
        /// </summary>
        /// <param name="wlanQuality">The wlan quality from a device model</param>
        /// <param name="wlanOutOfRange">Indicates whether the wlan connection is unknown because
        /// no wlan device model was detected - the LastStableDetectedWlanQuality
        /// is declared out of range</param>
        private void UpdateWlan(eWLANQualities wlanQuality, bool wlanOutOfRange = false)
        {
            // Compared before the stored quality is overwritten; a reset earlier in this Update
            // stays reported.
            this.AutomaticHasWlanStateChanged |= (WlanQuality != wlanQuality);
            this.WlanQuality = wlanQuality;
            // Only LOW is weak. Every other value, UNKNOWN included, counts as sufficient unless
            // wlanOutOfRange is passed.
            DetectedWlanQuality detectedWlanQuality =
                wlanOutOfRange ? DetectedWlanQuality.OutOfRange
                : (wlanQuality == eWLANQualities.LOW
                    ? DetectedWlanQuality.Weak : DetectedWlanQuality.Sufficient);

            // a weak quality requests the wlan notification,
            // a sufficient quality withdraws this request
            if (detectedWlanQuality == DetectedWlanQuality.Sufficient)
                this.OverrideShowWlanNotification = false;
            else if (detectedWlanQuality == DetectedWlanQuality.Weak)
                this.OverrideShowWlanNotification = true;

            // Same scheme as the battery: only consecutive readings that differ from the stable
            // quality count down.
            if (detectedWlanQuality != LastStableDetectedWlanQuality)
            {
                this.WlanHysteresis.Decrease();
            }
            else
            {
                this.WlanHysteresis.Reset();
                // A weak reading followed by a return to the stable quality leaves no pending
                // notification.
                this.OverrideShowWlanNotification = false;
            }
            if (WlanHysteresis.IsElapsed)
            {
                // The new quality becomes stable and the counter is refilled.
                LastStableDetectedWlanQuality = detectedWlanQuality;
                WlanHysteresis.Reset();

                // show or hide on some cases
                if (detectedWlanQuality == DetectedWlanQuality.Weak
                    || this.OverrideShowWlanNotification)
                {
                    // set notification display state
                    this.ShowWlanNotification = true;
                    // Set only on the update where the weak state became stable. A weak reading
                    // during the countdown also wins over an out-of-range result.
                    this.AutomaticOpenWlanNotification = true;
                    this.OverrideShowWlanNotification = false;

                }
                else if (detectedWlanQuality == DetectedWlanQuality.OutOfRange)
                {
                    // Monitoring ends here. IsDeviceMonitored becomes false, so later null updates
                    // do nothing.
                    ResetMonitoredDevice();
                }
                else
                    this.ShowWlanNotification = false;
            }
        }
    }
}
