using System;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;

namespace Vocom2SysTray.Utils
{
    /// <summary>
    /// Utility class provides methods to access a System Event
    /// </summary>
    public class SystemEvent : IDisposable
    {
        #region Attributes

        /// <summary>
        /// The system event wait handle object
        /// </summary>
        private EventWaitHandle systemEvent;

        #endregion

        #region Constructor

        /// <summary>
        /// Open or create a <see cref="SystemEvent"/> in state not set (non-signaled)
        /// with manual reset.
        /// </summary>
        /// <param name="systemEventName">The name of system event</param>
        public SystemEvent(string systemEventName)
            : this(systemEventName, false, EventResetMode.ManualReset, false)
        {
        }

        /// <summary>
        /// Create a instance of system event used for inter process communication.
        /// Use createNew, true if a new event is to be created or false if
        /// an existing event shall be opened; it is created if it does not exist yet.
        /// If createNew is true and the event already exists,
        /// a WaitHandleCannotBeOpenedException is thrown.
        /// The mode determines whether the event is to be set to automatically or manually unset in
        /// a thread which calls to wait for it.
        /// The initialState determines whether the event is set ("signaled") or unset ("unsignaled")
        /// </summary>
        /// <param name="systemEventName">The name of the system event</param>
        /// <param name="initialState"><c>true</c> to set initial state to signaled, <c>false</c> otherwise</param>
        /// <param name="mode">Two possibilities:
        /// <list type="bullet">
        /// <item><description><see cref="EventResetMode.AutoReset"/> - the event is reset automatically
        /// after releasing a single waiting thread</description></item>
        /// <item><description><see cref="EventResetMode.ManualReset"/> - the event stays signaled
        /// until it is reset.</description></item>
        /// </list> </param>
        /// <param name="createNew"><c>true</c> to create a new event, <c>false</c> to try
        /// to access an existing event</param>
        /// <exception cref="ArgumentException">The name is <c>null</c> or its length is out of the range 1-260.</exception>
        /// <exception cref="WaitHandleCannotBeOpenedException">Creating a new system event with the argument createNew set to true failed because it already exists.</exception>
        public SystemEvent(string systemEventName, bool initialState, EventResetMode mode, bool createNew)
        {
            if (systemEventName == null)
                throw new ArgumentException("Argument must not be null", nameof(systemEventName));
            // Limits are 1 to 260 characters, checked before any handle is touched.
            if (systemEventName.Length < 1 || systemEventName.Length > 260)
                throw new ArgumentException("Argument length must be within the range of 1 and 260 characters", nameof(systemEventName));

            SystemEventName = systemEventName;


            // opens the instance of a system event
            if (!createNew)
            {
                // On failure systemEvent stays null and creation below takes over. Modify and
                // Synchronize cover Set, Reset and WaitOne.
                EventWaitHandle.TryOpenExisting(systemEventName,
                    EventWaitHandleRights.Modify | EventWaitHandleRights.Synchronize, out systemEvent);
            }

            // Also reached whenever createNew is true, since opening is skipped then.
            if (systemEvent == null)
            {
                // creates the instance of a system event

                // Geräterechte für die Instanz des Systemereignisses anpassen:

                EventWaitHandleAccessRule waitHandleAccessRule =
                    new EventWaitHandleAccessRule(
                        new SecurityIdentifier(
                            WellKnownSidType.BuiltinUsersSid, null),
                        EventWaitHandleRights.Modify | EventWaitHandleRights.Synchronize,
                        AccessControlType.Allow);

                // Grants the built-in Users group Modify and Synchronize, so processes of other
                // users can signal and wait. This applies only when the event is actually created
                // here.
                EventWaitHandleSecurity waitHandleSecurity = new EventWaitHandleSecurity();
                waitHandleSecurity.AddAccessRule(waitHandleAccessRule);

                // No Exception vs throw WaitHandleCannotBeOpenedException() if event exists
                bool createdNew;
                // If another process creates the event after the open attempt, this call opens it
                // instead and createdNew is false. Initial state and security then come from the
                // existing event.
                systemEvent = new EventWaitHandle(initialState, mode, systemEventName, out createdNew, waitHandleSecurity);
                // An existing event is an error only when createNew was requested.
                if (createNew && !createdNew)
                {
                    systemEvent?.Dispose(); // dispose event that was possibly opened by EventWaitHandle constructor
                    throw new WaitHandleCannotBeOpenedException(
                        "Creation of new " + systemEventName
                        + " event failed, because \"createdNew\"-flag was returned as false");
                }
            }
        }
        #endregion

        #region Properties

        /// <summary>
        /// Gets the name of the system event
        /// </summary>
        public string SystemEventName { get; private set; }

        #endregion

        #region Public Methods

        /// <summary>
        /// Sets the state of the system event to signaled, allowing waiting processes to proceed
        /// </summary>
        public void Set()
        {
            systemEvent.Set();
        }

        /// <summary>
        /// Sets the state of the system event to non-signaled, causing other waiting processes to block
        /// </summary>
        public void Reset()
        {
            systemEvent.Reset();
        }

        /// <summary>
        /// Blocks and waits for an <see cref="SystemEvent"/> signal
        /// </summary>
        public bool WaitOne()
        {
            // Waits without a timeout and returns true once signaled.
            return systemEvent.WaitOne();
        }

        /// <summary>
        /// Blocks and waits an <see cref="SystemEvent"/> signal, using a 32-bit signed integer
        /// to measure the time intervall in milliseconds
        /// </summary>
        /// <param name="millisecondsTimeout">The number of milliseconds to wait, or Timeout.Infinite (-1) to wait indefinitely.</param>
        public bool WaitOne(int millisecondsTimeout)
        {
            return systemEvent.WaitOne(millisecondsTimeout);
        }

        /// <summary>
        /// Blocks and waits an <see cref="SystemEvent"/> signal,
        /// using <see cref="TimeSpan"/> to measure the time intervall in milliseconds
        /// </summary>
        /// <param name="timeout">A <see cref="TimeSpan"/> that represents the number of milliseconds to wait, or a <see cref="TimeSpan"/> that represents -1 milliseconds to wait indefinitely</param>
        public bool WaitOne(TimeSpan timeout)
        {
            return systemEvent.WaitOne(timeout);
        }
        #endregion

        #region IDisposable Members

        /// <summary>
        /// Releases all resources used by this <see cref="SystemEvent"/>
        /// </summary>
        public void Dispose()
        {
            // Repeated calls do nothing after the first.
            if (systemEvent != null)
            {
                systemEvent.Dispose();
                systemEvent = null;
            }
        }
        #endregion
    }
}
