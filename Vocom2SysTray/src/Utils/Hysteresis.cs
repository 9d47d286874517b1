namespace Vocom2SysTray.Utils
{
    /// <summary>
    /// General <see cref="Hysteresis"/> implementation for those which are down to zero once
    /// </summary>
    class Hysteresis
    {
        /// <summary>
        /// Construct a <see cref="Hysteresis"/> with a <paramref name="hysteresisCount"/> as count to start.
        /// Set this <see cref="Hysteresis"/> active if <paramref name="activate"/> is <c>true</c>
        /// </summary>
        /// <param name="hysteresisCount">Count to start with <see cref="Reset"/>.
        /// If <paramref name="hysteresisCount"/> is less than 0 the hysteresis is stopped anyway</param>
        /// <param name="activate">Indicates whether the hysteresis is active after construction (<c>true</c>)
        /// otherwise stopped (<c>false</c>)</param>
        public Hysteresis(int hysteresisCount, bool activate = true)
        {
            // A negative StartValue makes Reset land on or below STOPPED, so the hysteresis never
            // counts. A StartValue of 0 is elapsed right after Reset.
            StartValue = hysteresisCount;
            if (activate)
                Reset();
            else
                Stop();
        }

        /// <summary>
        /// The count which <see cref="Hysteresis"/> can <see cref="Reset()"/> to
        /// </summary>
        public int StartValue { get; private set; }

        /// <summary>
        /// The count which <see cref="Hysteresis"/> runs between resetted state <see cref="StartValue"/>
        /// and elapsed state.
        /// </summary>
        public int Value { get; private set; }

        #region hysteresis methods and properties
        /// <summary>
        /// Indicates whether this <see cref="Hysteresis"/> is resetted to <see cref="StartValue"/> and not stopped/ ready to count down.
        /// </summary>
        public bool IsReset { get { return Value == StartValue; } }

        /// <summary>
        /// Indicates whether this <see cref="Hysteresis"/> is not elapsed,
        /// not resetted and not stopped
        /// </summary>
        public bool IsActive { get { return Value > ELAPSED && !IsReset; } }

        /// <summary>
        /// Indicates whether this <see cref="Hysteresis"/> is elapsed and needs to be
        /// <see cref="Reset"/> by the inheritor or maintainer (e.g. timer)
        /// </summary>
        public bool IsElapsed { get { return Value == ELAPSED; } }

        /// <summary>
        /// Indicates whether this <see cref="Hysteresis"/> is stopped and not to handle
        /// with logic using this <see cref="Hysteresis"/>
        /// </summary>
        public bool IsStopped { get { return Value <= STOPPED; } }

        /// <summary>
        /// Reset this <see cref="Hysteresis"/> to <see cref="StartValue"/>
        /// </summary>
        public void Reset()
        {
            Value = StartValue;
        }

        /// <summary>
        /// Decrease this <see cref="Hysteresis.Value"/> by one (--) if <see cref="Hysteresis"/>
        /// is not stopped.
        /// </summary>
        /// <returns><c>true</c> if and only if <see cref="IsElapsed"/> is <c>true</c>
        /// otherwise <c>false</c></returns>
        public bool Decrease()
        {
            // Stopped values are not lowered. At ELAPSED (0) one more call moves to STOPPED (-1),
            // where IsElapsed is false, so callers reset right after elapsing.
            if (!IsStopped)
                Value--;
            return IsElapsed;
        }

        /// <summary>
        /// Stop this <see cref="Hysteresis"/> to stopped state
        /// </summary>
        public void Stop()
        {
            Value = STOPPED;
        }

        // values to handle Decrease() down to ELAPSED and STOPPED:
        private const int ELAPSED = 0;
        /// <summary>
        /// Any value at or below -1 counts as stopped.
        /// </summary>
        private const int STOPPED = -1;
        #endregion hysteresis methods and properties
    }
}
