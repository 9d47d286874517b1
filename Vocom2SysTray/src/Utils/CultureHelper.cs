using System;
using System.Globalization;
using System.Threading;

namespace Vocom2SysTray.Utils
{
    /// <summary>
    /// Utility class to set the <see cref="Thread.CurrentCulture"/>
    /// and the <see cref="Thread.CurrentUICulture"/>
    /// </summary>
    static class CultureHelper
    {
        /// <summary>
        /// Set language by name with <see cref="CultureInfo"/>
        /// </summary>
        /// <param name="_langName">e.g. "EN"</param>
        public static void SetLanguage(string _langName)
        {
            // An unknown name throws before any assignment, so all four culture settings stay
            // unchanged.
            try
            {
                CultureInfo ci = CultureInfo.GetCultureInfo(_langName);
                Thread.CurrentThread.CurrentCulture = ci;
                Thread.CurrentThread.CurrentUICulture = ci;

                // Defaults also apply to threads started later, such as the language watcher task.
                CultureInfo.DefaultThreadCurrentCulture = ci;
                CultureInfo.DefaultThreadCurrentUICulture = ci;
            }
            catch (Exception)
            {
                // keep the current culture if the language is not available
            }

        }
    }
}
