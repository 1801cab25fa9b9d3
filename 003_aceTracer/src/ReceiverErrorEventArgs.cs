using System;
using System.Diagnostics;

namespace ace.Tracer
{
    /// <summary>
    /// Provides the details for a Receiver Method Error event.
    /// </summary>
    [Serializable]
    public class ReceiverErrorEventArgs : EventArgs
    {
        /// <summary>
        /// Holds the default action when an error has occured.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private ReceiverErrorResult _action;

        /// <summary>
        /// Holds the exception generated from the error.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private Exception _exception;

        /// <summary>
        /// Holds the name of the listener raising the error.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string _name;

        /// <summary>
        /// Holds the method raising the error;
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private ReceiverErrorMethod _method;

        /// <summary>
        /// Holds a reference to the receiver raising the error.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private IReceiver _receiver;

        /// <summary>
        /// Initalises a new instance of the <see cref="ReceiverErrorEventArgs"/> class.
        /// </summary>
        /// <param name="method">The <see cref="ReceiverErrorMethod">method</see> that triggered the error.</param>
        /// <param name="name">The name of the <paramref name="receiver"/> listener.</param>
        /// <param name="receiver">The <see cref="IReceiver">receiver</see> that triggered the error.</param>
        /// <param name="ex">An <see cref="Exception">exception</see> representing the error.</param>
        public ReceiverErrorEventArgs(ReceiverErrorMethod method, string name, IReceiver receiver, Exception ex)
        {
            // The arguments are stored as given, with no null checks, so each property may return
            // null.
            _method = method;
            _name = name;
            _receiver = receiver;
            _exception = ex;
            // Errors default to being ignored; a handler must set Action to ask for anything else.
            _action = ReceiverErrorResult.Ignore;
        }

        /// <summary>
        /// Gets or sets the required action to be taken as a result of the error.
        /// </summary>
        public ReceiverErrorResult Action
        {
            get
            {
                return _action;
            }
            set
            {
                // Handlers can overwrite this value, so the one that runs last decides the action
                // the raiser sees.
                _action = value;
            }
        }

        /// <summary>
        /// Gets the <see cref="Exception">exception</see> reprenting the error.
        /// </summary>
        public Exception Exception
        {
            get
            {
                return _exception;
            }
        }

        /// <summary>
        /// Gets the name of the <see cref="IReceiver">receiver</see> that triggered the error.
        /// </summary>
        public string Name
        {
            get
            {
                return _name;
            }
        }

        /// <summary>
        /// Gets the <see cref="IReceiver">receiver</see> that triggered the error.
        /// </summary>
        public IReceiver Receiver
        {
            get
            {
                return _receiver;
            }
        }

        /// <summary>
        /// Gets the <see cref="ReceiverErrorMethod">method</see> that triggered the error.
        /// </summary>
        public ReceiverErrorMethod Method 
        {
            get
            {
                return _method;
            }
        }
    }
}
