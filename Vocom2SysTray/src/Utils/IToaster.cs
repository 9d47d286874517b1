using System.Windows.Forms;
using Vocom2SysTrayInterface.Data;

namespace Vocom2SysTray.Utils
{
    /// <summary>
    /// Shows a background message about a device: a toast, or a balloon tip of the tray icon.
    /// </summary>
    interface IToaster
    {
        void ShowMessage(ToolTipIcon icon, Variants variant, string title, string message, bool autoDismiss = false);
    }
}
