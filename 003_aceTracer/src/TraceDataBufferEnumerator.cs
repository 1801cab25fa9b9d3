using System;
using System.Collections;
using System.Collections.Generic;

namespace ace.Tracer
{
    /// <summary>
    /// Provides an enumerator over a <see cref="TraceData">TraceData</see> array.
    /// </summary>
    internal sealed class TraceDataBufferEnumerator : IEnumerator<TraceData>
    {
        /// <summary>
        /// Holds the inner enumerator.
        /// </summary>
        private TraceData[] _data;

        /// <summary>
        /// Holds the size of the array.
        /// </summary>
        private int _size;

        /// <summary>
        /// Holds the current position in the array.
        /// </summary>
        private int _pos;

        /// <summary>
        /// Initialies a new instance of <see cref="TraceDataBufferEnumerator">TraceDataBufferEnumerator</see>.
        /// </summary>
        /// <param name="buffer">An array of <see cref="TraceData">TraceData</see> to enumerate.</param>
        /// <param name="size">The size of the array.</param>
        /// <param name="clone">True to clone the internal array, False to use the provided array.</param>
        public TraceDataBufferEnumerator(TraceData[] buffer, int size, bool clone)
        {
            // The size can be smaller than the buffer; only the first size entries are enumerated.
            _size = size;
            _pos = -1;
            // Cloning takes a snapshot, so later writes to the buffer do not affect this
            // enumeration; without it the enumerator sees them.
            if (clone)
            {
                _data = new TraceData[size];
                // Throws if size is larger than the buffer length.
                Array.Copy(buffer, _data, size);
            }
            else
            {
                _data = buffer;
            }
        }

        #region Implementation of IEnumerator<TraceData>

        /// <summary>
        /// Gets the current item in the enumeration.
        /// </summary>
        public TraceData Current
        {
            // Reading before MoveNext or after the end uses an index outside the valid range; with
            // a position of -1 this always throws.
            get { return _data[_pos]; }
        }

        /// <summary>
        /// Gets the current item in the enumeration.
        /// </summary>
        object IEnumerator.Current
        {
            get { return Current; }
        }

        /// <summary>
        /// Moves to the next item in the enumeration.
        /// </summary>
        /// <returns>True if there are more items, otherwise false.</returns>
        public bool MoveNext()
        {
            _pos++;
            // The position keeps growing on each call past the end, but the result stays false.
            return _pos < _size;
        }

        /// <summary>
        /// Resets the enumeration.
        /// </summary>
        public void Reset()
        {
            _pos = -1;
        }

        #endregion

        #region Implementation of IDisposable

        /// <summary>
        /// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged
        /// resources.
        /// </summary>
        public void Dispose()
        {
            // After Dispose, reading Current throws a NullReferenceException.
            _data = null;
        }
        #endregion
    }
}
