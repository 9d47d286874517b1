using System;
using System.Runtime.InteropServices;

namespace Vocom2SysTray.Utils
{
    /// <summary>
    /// Finds another top-level window by its exact title and sends it messages registered by name.
    /// The stop message is how a separate process asks the tray app to exit.
    /// </summary>
    internal class WindowsMessageHelper
    {
        #region Message identifier(s)

        /// <summary>
        /// The message sent by console app to tell SysTray app to stop.
        /// </summary>
        public const string MessageStopSysTrayApp = "StopSysTrayApp";

        /// <summary>
        /// The stop sys tray application message identifier
        /// </summary>
        public static int MessageStopSysTrayAppID;

        #endregion

        #region DLL Imports

        /// <summary>
        /// Sends the message.
        /// </summary>
        /// <param name="hWnd">The h WND.</param>
        /// <param name="wMsg">The w MSG.</param>
        /// <param name="wParam">The w parameter.</param>
        /// <param name="lParam">The l parameter.</param>
        /// <returns>the result</returns>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern int SendMessage(IntPtr hWnd, int wMsg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// Posts the message.
        /// </summary>
        /// <param name="hWnd">The h WND.</param>
        /// <param name="wMsg">The w MSG.</param>
        /// <param name="wParam">The w parameter.</param>
        /// <param name="lParam">The l parameter.</param>
        /// <returns>the result</returns>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern int PostMessage(IntPtr hWnd, int wMsg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// Finds the window.
        /// </summary>
        /// <param name="lpClassName">Name of the lp class.</param>
        /// <param name="lpWindowName">Name of the lp window.</param>
        /// <returns>the result</returns>
        [DllImport("user32.dll")]
        public static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        /// <summary>
        /// Registers the window message.
        /// </summary>
        /// <param name="msgName">Name of the MSG.</param>
        /// <returns>the result</returns>
        [DllImport("user32.dll")]
        public static extern int RegisterWindowMessage(string msgName);

        #endregion

        /// <summary>
        /// Initializes the <see cref="WindowsMessageHelper"/> class.
        /// </summary>
        static WindowsMessageHelper()
        {
            // Runs once per process, before first use of the class. The same name yields the same
            // ID in every process of the session, so sender and receiver agree without sharing a
            // number. A return of 0 means registration failed; outside Windows the call throws and
            // the ID stays 0 as well.
            try { MessageStopSysTrayAppID = WindowsMessageHelper.RegisterWindowMessage(MessageStopSysTrayApp); } catch { }
        }

        /// <summary>
        /// Registers the message.
        /// </summary>
        /// <param name="_strMsgName">Name of the string MSG.</param>
        /// <returns>the result</returns>
        public static int RegisterMessage(string _strMsgName)
        {
            // Calling this twice with the same name returns the same ID.
            try { return WindowsMessageHelper.RegisterWindowMessage(_strMsgName); } catch { return 0; }
        }

        /// <summary>
        /// Sends the message.
        /// </summary>
        /// <param name="_strWindowTitle">The string window title.</param>
        /// <param name="_nMsgId">The n MSG identifier.</param>
        public static void SendMessage(string _strWindowTitle, int _nMsgId)
        {
            // The outcome is discarded. If no window has the title, nothing happens.
            WindowsMessageHelper.SendMessage(_strWindowTitle, _nMsgId, IntPtr.Zero, IntPtr.Zero);
        }

        /// <summary>
        /// Sends the message.
        /// </summary>
        /// <param name="_strWindowTitle">The string window title.</param>
        /// <param name="_nMsgId">The n MSG identifier.</param>
        /// <param name="_wParam">The w parameter.</param>
        /// <param name="_lParam">The l parameter.</param>
        /// <returns>
        /// the result
        /// </returns>
        public static bool SendMessage(string _strWindowTitle, int _nMsgId, IntPtr _wParam, IntPtr _lParam)
        {
            bool bResult = false;

            // Outside Windows the calls throw and the result stays false.
            try
            {
                // A null class name matches any top-level window whose title equals the string. Only
                // the first match is used.
                IntPtr hWindow = WindowsMessageHelper.FindWindow(null, _strWindowTitle);

                if (hWindow != IntPtr.Zero)
                {
                    // The call blocks until the target's window procedure returns. The method returns
                    // true only when the window was found and its handler replied 0. A delivered
                    // message with a nonzero reply gives false.
                    bResult = WindowsMessageHelper.SendMessage(hWindow, _nMsgId, _wParam, _lParam) == 0 ? true : false;
                }
            }
            catch { }

            return bResult;
        }
    }
}
