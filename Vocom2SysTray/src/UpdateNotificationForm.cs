using System;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Windows.Forms;
using Vocom2SysTray.Controls;
using Vocom2SysTray.Utils;
using Vocom2SysTray.ViewModel.Data;

namespace Vocom2SysTray
{
    /// <summary>
    /// Borderless, topmost window over the screen's working area that hosts the
    /// firmware update popup; the popup places itself in its bottom-right corner and shows or
    /// hides the window itself.
    /// </summary>
    class UpdateNotificationForm : Form
    {
        private readonly VocomUpdateNotificationControl notificationControl = new VocomUpdateNotificationControl();

        public event EventHandler<ReminderButtonClickedEventArgs> ReminderButtonClicked;

        public UpdateNotificationForm(ObservableCollection<VocomUpdateItem> items)
        {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            TopMost = true;
            StartPosition = FormStartPosition.Manual;
            Bounds = Screen.PrimaryScreen.WorkingArea;
            Controls.Add(notificationControl);
            // Only the popup's own area belongs to the window, so the rest of the screen stays
            // visible and usable; until the popup is placed, nothing does.
            Region = new Region(Rectangle.Empty);
            EventHandler clip = (sender, e) => Region = new Region(notificationControl.Bounds);
            notificationControl.Move += clip;
            notificationControl.Resize += clip;
            // The collection is still empty here, so the popup sees every item arrive.
            notificationControl.SetObservedItems(items);
            notificationControl.ReminderButtonClicked += (sender, e) => ReminderButtonClicked?.Invoke(this, e);
            LocalizationHelper.LanguageChanged += notificationControl.UpdateLocalization;
            Disposed += (sender, e) => LocalizationHelper.LanguageChanged -= notificationControl.UpdateLocalization;
        }

        public void ShowNotification()
        {
            notificationControl.ShowNotification();
        }

        public void HideNotification()
        {
            notificationControl.HideNotification();
        }
    }

    /// <summary>
    /// The screen position of the popup's bottom-right corner, for other tray windows to place
    /// themselves beside it; Point.Empty while the popup is hidden.
    /// </summary>
    static class UpdateFormInteraction
    {
        public static Point BottomRightLocation { get; private set; }

        public static void SetBottomRightLocation(Point location)
        {
            BottomRightLocation = location;
        }
    }
}
