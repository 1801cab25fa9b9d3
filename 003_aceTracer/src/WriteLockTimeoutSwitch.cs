using System.Diagnostics;

namespace ace.Tracer
{
    /// <summary>
    /// Provides a switch that helps prevent the deadlock between the
    /// read and write locks.
    /// </summary>
    public class WriteLockTimeoutSwitch : Switch
    {
        /// <summary>
        /// Represents the default integer value the switch is to be 
        /// set to if the switch is not initialised.
        /// </summary>
        public const int INT_DEFAULT_LOCK_TIMEOUT = 2000;

        /// <summary>
        /// Holds the read lock timeout value.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private int _timeout;

        /// <summary>
        /// Holds the write lock timeout value.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private int _unlockTimeout;

        /// <summary>
        /// Initialises a new instance of the <see cref="WriteLockTimeoutSwitch"/> class.
        /// </summary>
        public WriteLockTimeoutSwitch()
            : base("ace.Tracer.WriteLockTimeout", "ace Tracer LockTimeout Switch")
        {
            // The value read here is kept even when it is zero, so LockTimeout can stay zero until
            // OnSwitchSettingChanged runs with a non-zero setting.
            _timeout = SwitchSetting;
            if (_timeout == 0)
            {
                // Writing SwitchSetting again raises OnSwitchSettingChanged, which is where the
                // timeout fields are actually filled in.
                SwitchSetting = INT_DEFAULT_LOCK_TIMEOUT;
            }
        }

        /// <summary>
        /// Gets the read lock timeout value.
        /// </summary>
        public int LockTimeout
        {
            get
            {
                return _timeout;
            }
        }

        /// <summary>
        /// Gets the write lock timeout value.
        /// </summary>
        public int UnlockLockTimeout
        {
            get
            {
                return _unlockTimeout;
            }
        }

        /// <summary>
        /// Event called when the switch has been changed.
        /// </summary>
        protected override void OnSwitchSettingChanged()
        {
            int newSetting = SwitchSetting;

            if (_timeout != newSetting)
            {
                if (newSetting != 0)
                {
                    _timeout = newSetting;
                    if (_timeout != -1)
                    {
                        // The write lock waits twice as long as the read lock; for example a
                        // timeout of 2000 gives 4000.
                        _unlockTimeout = _timeout * 2;
                    }
                    else
                    {
                        // -1 is passed through unchanged instead of being doubled to -2.
                        _unlockTimeout = -1;
                    }
                }
                else
                {
                    // A zero setting is replaced by the default, which raises this handler again
                    // with 2000.
                    SwitchSetting = INT_DEFAULT_LOCK_TIMEOUT;
                }
            }
        }
    }
}
