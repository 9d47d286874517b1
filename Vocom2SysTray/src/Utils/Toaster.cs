using Vocom2SysTray.Utils.Win7;
using Vocom2SysTray.Utils.Win10;
using Vocom2SysTrayInterface.Data;
using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace Vocom2SysTray.Utils
{
    /// <summary>
    /// Utility class to access the toast framework - creation factory class
    /// </summary>
    class Toaster : IToaster
    {
        #region Attributes

        internal const string APP_ID = "brivefen.vocom2.vciconfig";

        internal static string ResourcesPath { get; private set; }

        /// <summary>
        /// Flag indicates whether the OS version supports toaster messages,
        /// lookup during static initalization
        /// </summary>
        private static readonly bool canToast;

        /// <summary>
        /// The <see cref="IToaster"/> instance of the concrete type for
        /// the used OS version
        /// </summary>
        private readonly IToaster instance;

        #endregion

        #region Constructor

        /// <summary>
        /// Initialize global settings
        /// </summary>
        static Toaster()
        {
            // 6.1 is Windows 7, so 6.2 and above take the toast path. Without a compatibility
            // manifest, later Windows versions report 6.2, which still passes.
            Version version = Environment.OSVersion.Version;
            Toaster.canToast = (version.Major > 6 ||
                version.Major == 6 &&
                version.Minor > 1);

            // ToastIcons folder next to the executing assembly, resolved once for all instances.
            ResourcesPath = Path.Combine(
                Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "ToastIcons");
        }

        /// <summary>
        /// Create a toaster instance with the notify icon used for Win 7
        /// and the current dispatcher for Win10
        /// </summary>
        /// <param name="dispatcher">The current dispatcher to use in Win10 implementation</param>
        /// <param name="notifyIcon">The notify icon used vor Win 7 implementation</param>
        public Toaster(Control dispatcher, NotifyIcon notifyIcon)
        {
            // OS is newer than Win7 => toast is supported
            if (Toaster.canToast)
                this.instance = new Win10Toaster(dispatcher);
            else
                this.instance = new Win7Toaster(notifyIcon);
        }

        #endregion

        #region Interface Members

        /// <summary>
        /// Show a message for Win7 or a toast for Win10 as background information
        /// </summary>
        /// <param name="icon">The icons <see cref="ToolTipIcon"/></param>
        /// <param name="variant">Variant of the VOCOM device</param>
        /// <param name="title">The title of the dialog(only Win7)</param>
        /// <param name="message">The message of the dialog</param>
        /// <param name="autoDismiss">Indicates whether the dialog/toast should disappear with it's lifespan (extended only)</param>
        public void ShowMessage(ToolTipIcon icon, Variants variant, string title, string message, bool autoDismiss = false)
        {
            // The Win10 or Win7 implementation was chosen once in the constructor.
            this.instance.ShowMessage(icon, variant, title, message, autoDismiss);
        }

        #endregion
    }
}
