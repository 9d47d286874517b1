using System;
using System.IO;
using System.Windows.Forms;
using Vocom2SysTrayInterface;
using Vocom2SysTrayInterface.Data;
using Windows.Data.Xml.Dom;
using Windows.UI.Notifications;

namespace Vocom2SysTray.Utils.Win10
{
    /// <summary>
    /// Shows Windows toast notifications. The ToolTipIcon argument is ignored; the picture is
    /// chosen from the device variant instead.
    /// </summary>
    internal class Win10Toaster : IToaster
    {
        #region Private members

        private readonly Control m_dispatcher;
        private readonly ToastNotifier m_tnToaster;

        #endregion

        /// <summary>
        /// Initializes a new instance of the <see cref="Win10Toaster"/> class.
        /// </summary>
        /// <param name="dispatcher">The dispatcher.</param>
        public Win10Toaster(Control dispatcher)
        {
            m_dispatcher = dispatcher;

            // The notifier is bound to this application ID string. It must match the ID the app is
            // registered under, or Windows shows no toast.
            m_tnToaster = ToastNotificationManager.CreateToastNotifier("brivefen.vocom2.vciconfig");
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
            ShowToast(variant, title, message, autoDismiss);
        }

        /// <summary>
        /// Shows the toast.
        /// </summary>
        /// <param name="variant">The variant.</param>
        /// <param name="title">The title.</param>
        /// <param name="message">The message.</param>
        /// <param name="autoDismiss">if set to <c>true</c> [automatic dismiss].</param>
        private void ShowToast(Variants variant, string title, string message, bool autoDismiss)
        {
            // This template holds one image and two text elements: the first is the title line,
            // the second the body. Only indices 0 and 1 are filled, so further text elements would
            // stay empty.
            XmlDocument toastXml = ToastNotificationManager.GetTemplateContent(ToastTemplateType.ToastImageAndText02);
            XmlNodeList toastTexts = toastXml.GetElementsByTagName("text");
            for (int i = 0; i < toastTexts.Length; ++i)
            {
                switch (i)
                {
                    case 0:
                        toastTexts[i].AppendChild(toastXml.CreateTextNode(title));
                        break;
                    case 1:
                        toastTexts[i].AppendChild(toastXml.CreateTextNode(message));
                        break;
                    default:
                        break;
                }
            }

            XmlNodeList toastImages = toastXml.GetElementsByTagName("image");
            // Writes an absolute file path into the first image's src.
            toastImages[0].Attributes.GetNamedItem("src").NodeValue = GetToastImagePath(variant);

            ToastNotification toast = new ToastNotification(toastXml);

            if (autoDismiss)
            {
                // Only auto-dismissed toasts get the handler. All others remain in the
                // notification center after they time out.
                toast.Dismissed += DiscardTimedOutToast;
            }

            m_tnToaster.Show(toast);
        }

        /// <summary>
        /// Discards the timed-out toast.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="ToastDismissedEventArgs"/> instance containing the event data.</param>
        private void DiscardTimedOutToast(ToastNotification sender, ToastDismissedEventArgs e)
        {
            // Only timeouts are handled. A user dismissal or an application hide has already taken
            // the toast off screen, while a timed-out toast stays in the notification center until
            // hidden.
            if (e.Reason == ToastDismissalReason.TimedOut)
            {
                try
                {
                    // Dismissed can arrive on a thread other than the UI thread, so Hide is run on
                    // the dispatcher control's thread. Invoke throws if that control has no handle
                    // or is disposed; the exception is swallowed and the toast stays.
                    m_dispatcher.Invoke(new Action(() =>
                    {
                        m_tnToaster.Hide(sender); 
                        return;
                    }));
                }
                catch { }
            }
        }

        /// <summary>
        /// Gets the toast image path.
        /// </summary>
        /// <param name="variant">The variant.</param>
        /// <returns>the result</returns>
        private static string GetToastImagePath(Variants variant)
        {
            // Uses the enum's numeric value. A variant whose value is 2 maps to
            // "Vocom2SysTrayToastIconVocom2.png" under Toaster.ResourcesPath, so renumbering
            // Variants changes which file is loaded.
            return Path.Combine(Toaster.ResourcesPath, $"Vocom2SysTrayToastIconVocom{(int)variant}.png");
        }

        /// <summary>
        /// Toasts the activated.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="object"/> instance containing the event data.</param>
        private static void ToastActivated(ToastNotification sender, object e)
        {
        }

        /// <summary>
        /// Toasts the dismissed.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="ToastDismissedEventArgs"/> instance containing the event data.</param>
        private static void ToastDismissed(ToastNotification sender, ToastDismissedEventArgs e)
        {
            switch (e.Reason)
            {
                case ToastDismissalReason.ApplicationHidden:
                    break;
                case ToastDismissalReason.UserCanceled:
                    break;
                case ToastDismissalReason.TimedOut:
                    break;
                default:
                    string.Concat("Unknown toast dismissal reason: ", e.Reason);
                    break;
            }
        }

        /// <summary>
        /// Toasts the failed.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="ToastFailedEventArgs"/> instance containing the event data.</param>
        private static void ToastFailed(ToastNotification sender, ToastFailedEventArgs e)
        {
        }
    }
}
