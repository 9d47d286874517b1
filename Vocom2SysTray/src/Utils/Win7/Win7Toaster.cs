using System.Windows.Forms;
using Vocom2SysTray.Properties;
using Vocom2SysTrayInterface;
using Vocom2SysTrayInterface.Data;

namespace Vocom2SysTray.Utils.Win7
{
    /// <summary>
    /// Balloon-tip notices on the tray icon. The variant and autoDismiss arguments are ignored;
    /// only the ToolTipIcon is used.
    /// </summary>
    internal class Win7Toaster : IToaster
    {
        #region Private members

        private readonly NotifyIcon m_niNotifyIcon;

        #endregion

        /// <summary>
        /// Initializes a new instance of the <see cref="Win7Toaster"/> class.
        /// </summary>
        /// <param name="notifyIcon">The notify icon.</param>
        public Win7Toaster(NotifyIcon notifyIcon)
        {
            m_niNotifyIcon = notifyIcon;
        }

        /// <summary>
        /// Shows the message.
        /// </summary>
        /// <param name="icon">The icon.</param>
        /// <param name="variant">The variant.</param>
        /// <param name="title">The title.</param>
        /// <param name="message">The message.</param>
        /// <param name="autoDismiss">if set to <c>true</c> [automatic dismiss].</param>
        public void ShowMessage(ToolTipIcon icon, Variants variant, string title, string message, bool autoDismiss = false)
        {
            ShowBalloon(icon, title, message);
        }

        /// <summary>
        /// Shows the balloon.
        /// </summary>
        /// <param name="icon">The icon.</param>
        /// <param name="title">The title.</param>
        /// <param name="message">The message.</param>
        private void ShowBalloon(ToolTipIcon icon, string title, string message)
        {
            // One NotifyIcon is shared by all calls. A new message overwrites title, icon and text
            // and replaces any balloon still showing.
            m_niNotifyIcon.BalloonTipTitle = title;
            m_niNotifyIcon.BalloonTipIcon = icon;
            m_niNotifyIcon.BalloonTipText = message;
            m_niNotifyIcon.ShowBalloonTip(Settings.Default.BalloonTimeOut);
        }
    }
}
