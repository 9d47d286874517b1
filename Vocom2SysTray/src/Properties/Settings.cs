namespace Vocom2SysTray.Properties
{
    /// <summary>
    /// Application settings; the value can be overridden in the program's .config file.
    /// </summary>
    internal sealed class Settings : global::System.Configuration.ApplicationSettingsBase
    {
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        /// <summary>
        /// How long a balloon tip of the tray icon stays, in milliseconds.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("5000")]
        public int BalloonTimeOut
        {
            get { return ((int)(this["BalloonTimeOut"])); }
        }
    }
}
