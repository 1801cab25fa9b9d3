/*
 * Receiver factory that returns a SharedMemory receiver. It joins an existing shared memory as
 * slave when one can be opened, and creates a new one otherwise.
 */
using System;

namespace ace.Tracer {
    [Serializable]
    public sealed class SharedMemoryFactory : IReceiverFactory {
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private bool? _useAsyncReceivedHandler;

        #region Constructors

        /// <summary>
        /// Initalisiert eine neue Instanz der <see cref="SharedMemoryFactory"/> Klasse.
        /// </summary>
        public SharedMemoryFactory() {
        }

        #endregion

        #region IReceiverFactory Member
        public IReceiver CreateReceiverInstance() {
            SharedMemory mem = SharedMemory.OpenAsSlave();
            if (mem == null) {
                mem = SharedMemory.Create();
            }
            // Null leaves the receiver's own async-handler setting untouched; only an explicitly
            // set value is copied.
            if (_useAsyncReceivedHandler.HasValue) {
                mem.UseAsyncReceivedHandler = _useAsyncReceivedHandler.Value;
            }

            return mem;
        }

        public bool SupportsInterface(Type interfaceType) {
            // True for SharedMemory itself and for any base class or interface it implements.
            return interfaceType.IsAssignableFrom(typeof(SharedMemory));
        }
        #endregion

        public bool? UseAsyncReceivedHandler
        {
            get { return _useAsyncReceivedHandler; }
            set { _useAsyncReceivedHandler = value; }
        }
    }
}
