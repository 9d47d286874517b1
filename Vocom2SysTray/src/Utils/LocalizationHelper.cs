using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Vocom2SysTray.Utils
{
    /// <summary>
    /// Utility class to manage localization (see <see cref="LanguageChanged"/>)
    /// </summary>
    static class LocalizationHelper
    {
        #region Attributes

        /// <summary>
        /// Ensures the watcher task is started only once per process.
        /// </summary>
        private static bool watchActive;

        #endregion

        #region Events

        /// <summary>
        /// Gets or sets the delegate to notify reception of a language change
        /// </summary>
        public static event Action LanguageChanged;

        #endregion

        #region Public Methods

        /// <summary>
        /// Start watch language changes with <paramref name="dispatcher"/> to access
        /// the current thread where it is started and where you want to
        /// bind the raised <see cref="LanguageChanged"/> event.
        /// </summary>
        /// <param name="dispatcher">a control used for the used thread</param>
        public static void WatchLanguage(Control dispatcher)
        {
            if (dispatcher == null)
                return;


            if (!watchActive)
            {
                watchActive = true;

                // The initial language is applied synchronously before the watcher runs.
                CultureHelper.SetLanguage(Vocom2Registry.Vocom2SysTrayLanguage);

                Task.Run(() =>
                {
                    // Named AutoReset event shared with the configurator. Each signal releases
                    // this waiter once and then resets itself.
                    SystemEvent seEvent = new SystemEvent("VOCOM II Configurator Language Changed",
                        false, EventResetMode.AutoReset, false);

                    // Runs for the lifetime of the process.
                    while (true)
                    {
                        if (seEvent.WaitOne()) // block until system event is set
                        {
                            // Invoke runs the update on the dispatcher's thread and blocks this
                            // task until it finishes. Without a captured execution context the
                            // culture set there stays on that thread after the call.
                            using (ExecutionContext.SuppressFlow())
                            dispatcher.Invoke(new Action(() =>
                            {
                                CultureHelper.SetLanguage(Vocom2Registry.Vocom2SysTrayLanguage);
                                LanguageChanged?.Invoke();
                            }));
                        }
                    }
                });
            }
        }
        #endregion
    }
}
