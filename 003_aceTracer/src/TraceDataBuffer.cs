/*
 * Collects TraceData records in a fixed-size array and hands the batch to Flush subscribers, then
 * refills from index zero. A flush happens when the array fills, on an InitTrace record, when a
 * stack trace started by a Nuke record ends, and when the auto-flush timer expires. Clear,
 * Dispose, a shrinking Resize and a change of AutoFlushPeriod also flush. Add, the timer callback
 * and the other mutators lock on the instance, so a flush never overlaps an add.
 */
using System;
using System.Threading;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;

namespace ace.Tracer
{
    [Serializable]
    public class TraceDataBuffer : IEnumerable<TraceData>, IDisposable
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private UInt32 _autoFlushPeriod = 0;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private TraceData[] _buffer = null;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private Int32 _curPos = 0;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private Boolean _waitForStackTrace = false;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private Timer _flushTimer = null;

        public event EventHandler<BufferedTraceReceivedEventArgs> Flush;

        #region "Constructor/Destructor"

        /// <summary>
        /// Uses an auto-flush period of 100 milliseconds.
        /// </summary>
        public TraceDataBuffer(Int32 size) : this(size, 100)
        { }

        public TraceDataBuffer(Int32 size, UInt32 autoFlushPeriod)
        {
            if (size <= 0)
                throw new ArgumentOutOfRangeException("size");

            // init buffer
            _buffer = new TraceData[size];
            _curPos = 0;
            _autoFlushPeriod = autoFlushPeriod;
            // Created stopped; Add arms it as a one-shot timer.
            _flushTimer = new System.Threading.Timer(FlushTimerCallback, null, Timeout.Infinite, Timeout.Infinite);
        }

        #endregion "Constructor/Destructor"

        #region "Indexer"

        public TraceData this[Int32 index]
        {
            get
            {
                if (index < 0)
                    throw new ArgumentOutOfRangeException("index");
                // Only filled slots can be read: valid indexes run from 0 to Count - 1, even when
                // the array is larger.
                if (index >= _curPos)
                    throw new ArgumentOutOfRangeException("index");
                return _buffer[index];
            }
        }

        #endregion "Indexer"

        #region "Properties"

        public UInt32 AutoFlushPeriod
        {
            get { return _autoFlushPeriod; }
            set
            {
                // A different value flushes the current contents first; 0 stops later adds from
                // arming the timer.
                if (value != _autoFlushPeriod)
                {
                    lock (this)
                    {
                        _autoFlushPeriod = value;
                        OnFlush();
                    }
                }
            }
        }

        public Int32 Count
        {
            get { return _curPos; }
        }

        public Int32 Size
        {
            get { return _buffer.Length; }
        }

        #endregion "Properties"

        #region "Event handling"

        /// <summary>
        /// Stops the timer first so a pending expiry does not flush the next batch. Handler
        /// exceptions are swallowed, so the position and stack-trace state are always reset.
        /// </summary>
        protected virtual void OnFlush()
        {
            // Stop the timer
            _flushTimer.Change(Timeout.Infinite, Timeout.Infinite);

			if (Flush != null) 
			{
				try 
				{
					Flush(this, new BufferedTraceReceivedEventArgs(_buffer, _curPos));
				}
				catch { }
			}
            _curPos = 0;
            _waitForStackTrace = false;
        }

        #endregion "Event handling"

        #region "Public methods"

        /// <summary>
        /// An add that does not flush restarts the one-shot timer, so it fires autoFlushPeriod
        /// milliseconds after the last add. Example with size 3: the third add makes Count 3,
        /// RequiresFlush sees 3 &gt;= 3 and flushes, so the next add starts at slot 0.
        /// </summary>
        public void Add(TraceData data)
        {
		    lock ( this )
		    {
			    _buffer[_curPos] = data;
			    _curPos++;
			    if (RequiresFlush(data))
			    {
				    OnFlush();
			    }
			    else if (_autoFlushPeriod != 0)
			    {
				    _flushTimer.Change(_autoFlushPeriod, Timeout.Infinite);
			    }
            }
        }

        public void Clear()
        {
            lock (this)
            {
                OnFlush();
            }
        }

        /// <summary>
        /// Shrinking flushes and starts with an empty array. Growing, or keeping the same size,
        /// copies every old slot and keeps Count.
        /// </summary>
        public void Resize(Int32 newSize)
        {
            if (newSize <= 0)
                throw new ArgumentOutOfRangeException("newSize");
            lock (this)
            {
                if (newSize < _buffer.Length)
                {
                    // all data will be destroyed soon
                    OnFlush();
                    _buffer = new TraceData[newSize];
                }
                else
                {
                    TraceData[] oldBuffer = _buffer;
                    _buffer = new TraceData[newSize];
                    Array.Copy(oldBuffer, _buffer, oldBuffer.Length);
                }
            }
        }

        #endregion "Public methods"

        #region "Private methods"

        private void FlushTimerCallback(Object state)
        {
            lock (this)
            {
                OnFlush();
            }
        }

        /// <summary>
        /// Runs after the record is stored and Count is incremented, so the full check sees the new
        /// Count.
        /// </summary>
        private Boolean RequiresFlush(TraceData data)
        {
            // buffer full
            if (_curPos >= _buffer.Length)
                return true;

            // we do not allow InitTrace, it would complicate things without any real solution 
            // (dont know what computer was init, would require to cache init also, etc)
            if (data.MsgType == MessageType.InitTrace)
                return true;

            // check for the stack trace here
            if (data.MsgType == MessageType.Nuke)
            {
                _waitForStackTrace = true;
            }
            else if (_waitForStackTrace == true)
            {
                // After a Nuke, Info lines and lines at or below dl_stack count as part of the
                // stack trace. The first other line ends it and triggers a flush that includes
                // that line.
                if (data.MsgType != MessageType.Info && data.MessageLevel > (byte)TraceDefaultLevel.dl_stack)
                    // the stack trace is complete, we must flush now
                    // we allow high verbosity lines to pass a bit
                    return true;
            }
            return false;
        }

        #endregion "Private methods"
        
        #region "IEnumerable<TraceData>"

        public IEnumerator<TraceData> GetEnumerator()
        {
            // The enumerator gets the current array and Count, so it covers only filled slots.
            return new TraceDataBufferEnumerator(_buffer, _curPos, false);
        }

        System.Collections.IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }

        #endregion "IEnumerable<TraceData>"

        #region "IDisposable"

        /// <summary>
        /// Remaining records are flushed before the array is dropped.
        /// </summary>
        public void Dispose()
        {
            lock (this)
            {
                OnFlush();
                _buffer = null;
            }
        }

        #endregion "IDisposable"
    }
}
