using System;

namespace ace.Tracer
{
    /// <summary>
    /// Provides an exception that is generated when an operation fails at the shared memory level.
    /// </summary>
    public class SharedMemoryFailedException : ApplicationException
    {
        /// <summary>
        /// Initialises a new instance of the <see cref="SharedMemoryFailedException"/> class.
        /// </summary>
        /// <param name="message">The message the exception will hold.</param>
        public SharedMemoryFailedException(string message)
            :base(message) {}
            
        /// <summary>
        /// Initialises a new instance of the <see cref="SharedMemoryFailedException"/> class.
        /// </summary>
        /// <param name="message">The message the exception will hold.</param>
        /// <param name="innerException">The actual exception being wrapped.</param>
        public SharedMemoryFailedException(string message, Exception innerException)
            :base(message, innerException){}
    }
}
