using System;

namespace Vocom2SysTray.ViewModel.Data
{
    /// <summary>
    /// EventArgs for the reminder button of the notification window
    /// </summary>
    public class ReminderButtonClickedEventArgs : EventArgs
    {
        /// <summary>
        /// Gets or sets the minutes for the active reminder time
        /// </summary>
        /// <value>The reminder time</value>
        public int Minutes { get; set; }
    }
}
