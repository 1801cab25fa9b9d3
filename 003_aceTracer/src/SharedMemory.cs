/*
 * Shares trace records between processes through a named, paging-file-backed memory block of
 * DEBUG_MEMORY_SIZE bytes, coordinated by named global events, mutexes and a semaphore. The owner
 * creates the mapping and the owner-closed event. It waits on data-ready, reads each TraceData
 * from the block, raises TraceReceived, then signals buffer-ready so the next write can go ahead.
 * Writers hold the debug mutex while open and call WriteTraceData, which waits for buffer-ready,
 * copies the record in and sets data-ready. Slaves copy records under a semaphore handshake and
 * poll the owner-closed event so one of them can take over when the owner goes away.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Threading;
using ace.Tracer.Resources;

namespace ace.Tracer
{
    /// <summary>
    /// The role comes from the factory method used: Create for owner, OpenExistingForWriting for
    /// writer, OpenAsSlave for slave. It is kept in _openingType, and Dispose uses it to decide
    /// which handles to release.
    /// </summary>
    [Factory( typeof( SharedMemoryFactory ) )]
    public sealed class SharedMemory : ITraceReceiver
    {
        // shared memory constants
        private const int INT_WAIT_OWNERCLOSED = 1000;
        /// <summary>
        /// Byte size both of the named mapping created by Init and of every view mapped by
        /// MapSharedMemory; records are marshalled to and from the start of that view.
        /// </summary>
        public const int DEBUG_MEMORY_SIZE = 16384;

        // global kernels objects names
        public const String STR_EV_DEBUG_BUFFER_READY = @"Global\ACE_DEBUG_BUFFER_READY";
        /// <summary>
        /// The Global\ prefix puts these objects in the machine-wide namespace, so processes in
        /// different sessions open the same objects by these names.
        /// </summary>
        public const String STR_EV_DEBUG_DATA_READY = @"Global\ACE_DEBUG_DATA_READY";
        public const String STR_EV_DEBUG_OWNER_CLOSED = @"Global\ACE_DEBUG_OWNER_CLOSED";
        public const String STR_EV_DEBUG_SLAVE_READY = @"Global\ACE_DEBUG_SLAVE_READY";
        public const String STR_EV_DEBUG_SLAVE_SYNC = @"Global\ACE_DEBUG_SLAVE_SYNC";
        /// <summary>
        /// Names a semaphore with 64 slots, not an event; see OpenSlaveHandles.
        /// </summary>
        public const String STR_EV_DEBUG_SLAVE_SYNC_FINISHED = @"Global\ACE_DEBUG_SLAVE_SYNC_FINISHED";
        public const String STR_DEBUG_BUFFER = @"Global\ACE_DEBUG_BUFFER";
        /// <summary>
        /// Cross-process write lock. A writer holds it for as long as it is open, and the owner
        /// takes it while upgrading or disposing, so no write runs during the switch.
        /// </summary>
        public const String STR_DEBUG_MUTEX = @"Global\aceDebugMutex";
        /// <summary>
        /// Held by the current owner, which creates it initially owned; slaves that time out on the
        /// owner-closed event probe for it by name.
        /// </summary>
        public const String STR_OWNER_MUTEX = @"Global\ACE_OWNER_MUTEX";

        // kernel objects
        [DebuggerBrowsable( DebuggerBrowsableState.Never )]
        private UnmanagedEventWaitHandle _bufferReady = null;
        /// <summary>
        /// Debug mutex, opened by every role; writers and the owner's upgrade and dispose paths
        /// wait on it.
        /// </summary>
        [DebuggerBrowsable( DebuggerBrowsableState.Never )]
        private UnmanagedMutex _debugMutex = null;
        /// <summary>
        /// True after Create or after a slave upgrades; selects the owner or slave branch in
        /// StartListening and StopListening.
        /// </summary>
        [DebuggerBrowsable( DebuggerBrowsableState.Never )]
        private Boolean _isOwner = false;
        [DebuggerBrowsable( DebuggerBrowsableState.Never )]
        private SharedMemoryType _openingType;
        /// <summary>
        /// Created new by the owner and opened by slaves; the owner sets it on dispose, which wakes
        /// every slave's wait.
        /// </summary>
        [DebuggerBrowsable( DebuggerBrowsableState.Never )]
        private UnmanagedEventWaitHandle _ownerClosed = null;
        /// <summary>
        /// Repeating thread-pool wait on the owner-closed event with a timeout, so
        /// OwnerClosedCallback also runs periodically while no signal arrives.
        /// </summary>
        [DebuggerBrowsable( DebuggerBrowsableState.Never )]
        private RegisteredWaitHandle _ownerClosedCallback = null;
        [DebuggerBrowsable( DebuggerBrowsableState.Never )]
        private UnmanagedMutex _ownerMutex = null;
        /// <summary>
        /// Data-ready event: set by WriteTraceData after a record is copied in, and waited on by
        /// the owner's one-shot registration that drives ReadReadyCallback.
        /// </summary>
        [DebuggerBrowsable( DebuggerBrowsableState.Never )]
        private UnmanagedEventWaitHandle _readReady = null;
        [DebuggerBrowsable( DebuggerBrowsableState.Never )]
        private UnmanagedEventWaitHandle _slaveReady = null;
        [DebuggerBrowsable( DebuggerBrowsableState.Never )]
        private UnmanagedSemaphore _slaveSync = null;
        [DebuggerBrowsable( DebuggerBrowsableState.Never )]
        private UnmanagedEventWaitHandle _slaveSyncFinished = null;
        [DebuggerBrowsable( DebuggerBrowsableState.Never )]
        private IntPtr _sharedFileHandle = IntPtr.Zero;
        /// <summary>
        /// Base address of the mapped view: read-only for owners and slaves, write-only for
        /// writers.
        /// </summary>
        [DebuggerBrowsable( DebuggerBrowsableState.Never )]
        private IntPtr _sharedMemory = IntPtr.Zero;
        /// <summary>
        /// Shared by every instance in the process, built on first construction, and passed to each
        /// named object this class creates.
        /// </summary>
        [DebuggerBrowsable( DebuggerBrowsableState.Never )]
        private static NativeMethods.SECURITY_ATTRIBUTES _sa;
        [DebuggerBrowsable( DebuggerBrowsableState.Never )]
        private static Boolean _saInitialized = false;
        /// <summary>
        /// Current one-shot thread-pool wait, on data-ready for an owner or slave-ready for a
        /// slave; each callback unregisters it and registers a new one.
        /// </summary>
        [DebuggerBrowsable( DebuggerBrowsableState.Never )]
        private RegisteredWaitHandle _waitHandle = null;
        /// <summary>
        /// Held debug-mutex lock. A writer keeps it from LockAndOpen until Dispose, and the
        /// obsolete AquireWriteLock returns the same object while it is set.
        /// </summary>
        [DebuggerBrowsable( DebuggerBrowsableState.Never )]
        private IDisposable _writeLock = null;
        /// <summary>
        /// When true, TraceReceived handlers start on the thread pool through BeginInvoke; slave
        /// and writer opening set it, owner setup and upgrade clear it.
        /// </summary>
        [DebuggerBrowsable( DebuggerBrowsableState.Never )]
        private Boolean _useAsyncReceivedHandler = false;
        /// <summary>
        /// While false, the read callbacks keep their waits registered but neither read the buffer
        /// nor raise records.
        /// </summary>
        [DebuggerBrowsable( DebuggerBrowsableState.Never )]
        private Boolean _isListening = false;
        /// <summary>
        /// Guards listening state and wait registrations between thread-pool callbacks and
        /// StartListening, StopListening, upgrade and dispose, which can run at the same time.
        /// </summary>
        [DebuggerBrowsable( DebuggerBrowsableState.Never )]
        private Object _internalSyncObject = null;


        // prevent initialization
        private SharedMemory()
        {
            // Created before anything can register a callback, since every callback locks on it.
            _internalSyncObject = new Object();

            // create debug security attributes
            if (!_saInitialized) InitSecurityAttribute();

            // not listening yet
            _isListening = false;
        }

        /// <summary>
        /// Makes this process the owner. If the mapping or owner-closed event already exists, Init
        /// throws GlobalObjectExistsException; the partly opened handles are released before the
        /// exception is rethrown.
        /// </summary>
        public static SharedMemory Create()
        {
            SharedMemory res = new SharedMemory();
            try
            {
                res.Init();
            }
            catch
            {
                res.Dispose();
                throw;
            }
            return res;
        }

        /// <summary>
        /// Returns null instead of throwing when the debug mutex or the mapping cannot be opened,
        /// as when no owner has created them.
        /// </summary>
        public static SharedMemory OpenAsSlave()
        {
            SharedMemory res = new SharedMemory();
            if (!res.Open())
            {
                res.Dispose();
                return null;
            }
            return res;
        }

        /// <summary>
        /// Returns null when the debug mutex cannot be taken within the configured lock timeout, or
        /// when buffer-ready, data-ready or the mapping is missing. On success the instance holds
        /// the debug mutex until disposed, so other writers opened this way wait.
        /// </summary>
        public static SharedMemory OpenExistingForWriting()
        {
            SharedMemory res = new SharedMemory();
            if (!res.LockAndOpen())
            {
                res.Dispose();
                return null;
            }
            return res;
        }



        #region "Events"


        public event EventHandler<TraceReceivedEventArgs> TraceReceived;

        /// <summary>
        /// An owner raises synchronously on the callback thread, so the next read waits for the
        /// handlers; in async mode each handler is started separately and the callback continues at
        /// once.
        /// </summary>
        private void OnTraceReceived(TraceData data)
        {
            if (TraceReceived != null)
            {
                if (_useAsyncReceivedHandler)
                {
                    // BeginInvoke takes a single target only, so each handler is started on its own
                    foreach (EventHandler<TraceReceivedEventArgs> handler in TraceReceived.GetInvocationList())
                        handler.BeginInvoke(this, new TraceReceivedEventArgs(data), null, null);
                }
                else
                    TraceReceived(this, new TraceReceivedEventArgs(data));
            }
        }


        public event EventHandler UpgradedToOwner;

        /// <summary>
        /// Handlers always start on the thread pool, whatever UseAsyncReceivedHandler is set to.
        /// </summary>
        private void OnUpgradedToOwner()
        {
            if (UpgradedToOwner != null)
            {
                // BeginInvoke takes a single target only, so each handler is started on its own
                foreach (EventHandler handler in UpgradedToOwner.GetInvocationList())
                    handler.BeginInvoke(this, EventArgs.Empty, null, null);
            }
        }

        /// <summary>
        /// Runs when owner-closed is signalled, or every INT_WAIT_OWNERCLOSED milliseconds
        /// otherwise. A signal means the owner disposed, so this slave upgrades. On a timeout it
        /// probes for the owner mutex, so an owner that ended without signalling is also noticed.
        /// </summary>
        private void OwnerClosedCallback(Object state, Boolean timedOut)
        {
            if (!timedOut)
            {
                // owner has closed, so we will become now
                _ownerClosedCallback.Unregister(null);
                _ownerClosedCallback = null;
                UpgradeToOwner();
            }
            else
            {
                // check for opened owner mutex
                if (_ownerClosed != null)
                {
                    // Only Synchronize rights are asked for because this is a probe: a found
                    // handle is closed at once, and a null result is taken to mean no owner is
                    // alive.
                    UnmanagedMutex ownerMutex = UnmanagedMutex.Open(MutexRights.Synchronize, false, STR_OWNER_MUTEX);
                    if (ownerMutex == null)
                    {
                        // owner mutex not found, this seems to be wait handle leftover
                        _ownerClosedCallback.Unregister(null);
                        _ownerClosedCallback = null;
                        UpgradeToOwner();
                    }
                    else
                        ownerMutex.Close();
                }
            }
        }

        /// <summary>
        /// Owner's handler for one data-ready signal or timeout. A signalled record is read and
        /// either raised or, while its text continues in later parts, passed as the wait state to
        /// the next registration. A timeout sets buffer-ready so a writer left waiting can proceed.
        /// Either way RegisterOwnerListening re-arms the one-shot wait.
        /// </summary>
        private void ReadReadyCallback(Object state, Boolean timedOut)
        {
            lock (_internalSyncObject)
            {
                // A null wait handle means StopListening, dispose or an upgrade has already
                // unregistered this wait, so a late callback does nothing.
                if (_waitHandle != null)
                {
                    _waitHandle.Unregister(null);
                    // The pending partial record from earlier parts, or null when no multi-part
                    // text is waiting.
                    Nullable<TraceData> data = state as Nullable<TraceData>;

                    // if we got signal - not timeout
                    if (!timedOut)
                    {
                        Boolean isComplete = false;
                        // The notifier is acquired before reading, and when non-null, WaitFinished
                        // is called after the record is handled, inside the same using block.
                        using (SlaveReadNotifier readNotifier = SlaveReadNotifier.Aquire())
                        {
                            // ReadTraceData returns true while more parts follow, so isComplete is
                            // false only for a last or single part. Example: parts "ab" with
                            // HasMoreData 1 and then "cd" with 0, at version 5 or later, give one
                            // event with "abcd".
                            if (_isListening)
                            {
                                // also read buffer
                                isComplete = ReadTraceData(ref data);

                                // handle the full buffer
                                if (data != null && !isComplete)
                                {
                                    OnTraceReceived(data.Value);
                                    // Cleared after raising, so the next registration starts with
                                    // no pending text.
                                    data = null;
                                }
                            }

                            // release notify writes
                            if (readNotifier != null)
                                readNotifier.WaitFinished(Timeout.Infinite, false);
                        }
                    }
                    else
                    {
                        // signal buffer ready for another read
                        _bufferReady.Set( );
                    } // timeout

                    // start waiting once again
                    RegisterOwnerListening(data);
                } // handle closed and currently upgrading
            }
        }

        /// <summary>
        /// Slave's handler for the slave-ready event, registered without timeout. It reads only if
        /// ReadLock.Aquire succeeds within INT_WAIT_OWNERCLOSED milliseconds using the semaphore
        /// and both slave events. A null lock skips the read but still re-registers, and multi-part
        /// text is carried in the wait state as in ReadReadyCallback.
        /// </summary>
        private void ReadSlaveReadyCallback(Object state, Boolean timedOut)
        {
            // A callback queued before UpgradeToOwner took over sees _isOwner and returns without
            // touching the owner's wait.
            lock (_internalSyncObject)
            {
                // do nothing when the mem object has become owner
                if (!_isOwner && _waitHandle != null)
                {
                    _waitHandle.Unregister(null);

                    // read buffer, we dont signal bufferReady, so owner will just write over, never wait
                    Nullable<TraceData> data = state as Nullable<TraceData>;
                    Boolean isComplete = false;
                    using (IDisposable shareLock = ReadLock.Aquire(_slaveSync, _slaveReady, _slaveSyncFinished, INT_WAIT_OWNERCLOSED))
                    {
                        // only handle buffer if we got the signal
                        if (_isListening && shareLock != null)
                        {
                            // read now
                            isComplete = ReadTraceData(ref data);

                            // handle the full buffer
                            if (!isComplete)
                            {
                                OnTraceReceived(data.Value);
                                data = null;
                            }
                        }
                    }

                    // start waiting once again
                    RegisterSlaveListening(data);
                }
            }
        }

        #endregion "Events"

        #region "Properties"


        /// <summary>
        /// Switches to true when a slave upgrades; OpeningType changes with it.
        /// </summary>
        public Boolean IsOwner
        {
            get { return _isOwner; }
        }

        public SharedMemoryType OpeningType
        {
            get { return _openingType; }
        }

        /// <summary>
        /// Read by OnTraceReceived for each record. Opening and upgrading overwrite it, so a
        /// caller's setting must come after those.
        /// </summary>
        public Boolean UseAsyncReceivedHandler
        {
            get { return _useAsyncReceivedHandler; }
            set { _useAsyncReceivedHandler = value; }
        }

        #endregion "Properties"


        #region "Methods"

        [Obsolete]
        public IDisposable AquireWriteLock()
        {
            // Uses the shared configured lock timeout.
            return AquireWriteLock(_lockTimeout.LockTimeout);
        }

        /// <summary>
        /// Returns the lock already held if there is one, otherwise tries the debug mutex. Null
        /// means no mutex is open or the wait did not succeed.
        /// </summary>
        [Obsolete]
        public IDisposable AquireWriteLock(Int32 timeOut)
        {
            // only get the lock on owner and if we dont already own the lock
            if (_writeLock == null && _debugMutex != null)
            {
                _writeLock = AquireWriteLockInternal(timeOut);
            }
            // return lock
            return _writeLock;
        }

        /// <summary>
        /// Copies the record at the start of the view, with no locking and no joining of multi-part
        /// text.
        /// </summary>
        [Obsolete]
        public System.Nullable<TraceData> ReadTraceData()
        {
            return (TraceData) Marshal.PtrToStructure(_sharedMemory, typeof(TraceData));
        }

        /// <summary>
        /// Only sets the flag: waits registered by StartListening keep running while suspended, and
        /// records signalled during a suspension are skipped, not queued.
        /// </summary>
        public void ResumeListening()
        {
            _isListening = true;
        }

        /// <summary>
        /// An owner creates buffer-ready and data-ready and throws GlobalObjectExistsException if
        /// either already exists. A slave opens owner-closed and creates or opens the slave
        /// objects; if owner-closed cannot be opened, no wait is registered.
        /// </summary>
        public void StartListening()
        {
            lock (_internalSyncObject)
            {
                if (_isOwner)
                {
                    OpenOwnerHandles(true);
                    RegisterOwnerListening(null);
                }
                else
                {
                    OpenSlaveHandles();
                    RegisterSlaveListening(null);
                }
                _isListening = true;
            }
        }

        /// <summary>
        /// The pending wait is unregistered before its handles are closed. Closing an owner's
        /// handles also sets buffer-ready, which releases a waiting writer.
        /// </summary>
        public void StopListening()
        {
            lock (_internalSyncObject)
            {
                _isListening = false;
                if (_waitHandle != null)
                {
                    _waitHandle.Unregister(null);
                    _waitHandle = null;
                }
                if (_isOwner)
                    CloseOwnerHandles();
                else
                    CloseSlaveHandles();
            }
        }

        /// <summary>
        /// Pauses handling without unregistering waits; records signalled meanwhile are dropped.
        /// </summary>
        public void SuspendListening()
        {
            _isListening = false;
        }

        /// <summary>
        /// Waits up to the configured lock timeout for buffer-ready; false means the buffer was not
        /// freed in time and nothing was written. True means the record is in the view and
        /// data-ready is set, not that it has been read. Needs buffer-ready and data-ready open, as
        /// after OpenExistingForWriting.
        /// </summary>
        public Boolean WriteTraceData(TraceData data)
        {
            Boolean isComplete = false;
            if (_bufferReady.WaitOne(_lockTimeout.LockTimeout))
            {
                Marshal.StructureToPtr(data, _sharedMemory, true);
                isComplete = true;
                _readReady.Set();
            }
            return isComplete;
        }

        #endregion "Methods"

        #region "Helper methods"

        /// <summary>
        /// An AbandonedMutexException is caught and treated like a timeout, so the result is null.
        /// </summary>
        private IDisposable AquireWriteLockInternal(Int32 timeOut)
        {
            WriteLock writeLock = null;
            Boolean gotMutex = false;
            try
            {
                gotMutex = _debugMutex.WaitOne(timeOut);
            }
            catch (AbandonedMutexException) { }
            if (gotMutex)
            {
                // got the lock, write our data to mapped memory                                        
                writeLock = new WriteLock(_debugMutex);
            }
            // return lock
            return writeLock;
        }

        /// <summary>
        /// The internal lock is re-entrant, so UpgradeToOwner and DisposeSlave can call this while
        /// already holding it.
        /// </summary>
        private void CloseSlaveHandles()
        {
            lock (_internalSyncObject)
            {
                if (_ownerClosedCallback != null && _ownerClosed != null)
                {
                    _ownerClosedCallback.Unregister(null);
                    _ownerClosedCallback = null;
                    _ownerClosed.Close();
                    _ownerClosed = null;
                }

                Boolean releasedCompletely = false;
                if (_slaveSync != null)
                {
                    // take a slot before releasing it, so no slot is released that was not waited on
                    Int32 retCnt = _slaveSync.WaitOne(0) ? _slaveSync.Release() : 0;
                    // Release returns the count before releasing. A lone slave takes one of 64
                    // slots (64 to 63), and Release returns 63. If another slave holds a slot, it
                    // returns 62. So releasedCompletely means no other slave held a slot.
                    releasedCompletely = (retCnt == 63);
                    _slaveSync.Close();
                    _slaveSync = null;
                }
                if (_slaveReady != null)
                {
                    _slaveReady.Close();
                    _slaveReady = null;
                }

                if (_slaveSyncFinished != null)
                {
                    // if we were the only one, ensure that the handle is set and owner can write
                    if (releasedCompletely)
                        _slaveSyncFinished.Set();
                    _slaveSyncFinished.Close();
                    _slaveSyncFinished = null;
                }
            }
        }

        private void CloseOwnerHandles()
        {
            if (_readReady != null)
            {
                _readReady.Close();
                _readReady = null;
            }
            if (_bufferReady != null)
            {
                // Set before closing, so a writer blocked in WriteTraceData is released instead of
                // waiting out its timeout.
                _bufferReady.Set();
                _bufferReady.Close();
                _bufferReady = null;
            }
        }

        /// <summary>
        /// The view is unmapped before the mapping handle is closed; the named mapping lasts until
        /// no process keeps a handle or view on it.
        /// </summary>
        private void CloseSharedMemory()
        {
            // destroy memory mapped file
            if (_sharedMemory != IntPtr.Zero)
            {
                NativeMethods.UnmapViewOfFile(_sharedMemory);
                _sharedMemory = IntPtr.Zero;
            }
            if (_sharedFileHandle != IntPtr.Zero)
            {
                NativeMethods.CloseHandle(_sharedFileHandle);
                _sharedFileHandle = IntPtr.Zero;
            }

            // close owner closed event handle, its accessed by all process
            if (_ownerClosed != null)
            {
                _ownerClosed.Close();
                _ownerClosed = null;
            }
        }

        /// <summary>
        /// The ownership checks run in order. The mapping must be new, then the owner-closed event
        /// must be newly created, and only then is the owner mutex claimed.
        /// </summary>
        private void Init()
        {
            _isOwner = true;
            _openingType = SharedMemoryType.Owner;
            _useAsyncReceivedHandler = false;

            _debugMutex = UnmanagedMutex.CreateOrOpen(_sa, false, STR_DEBUG_MUTEX);
            // A file handle of -1 backs the mapping with the paging file, sized 0 in the high word
            // and DEBUG_MEMORY_SIZE in the low word.
            _sharedFileHandle = NativeMethods.CreateFileMapping(new IntPtr(-1), ref _sa, NativeMethods.PageProtection.PAGE_READWRITE, 0, DEBUG_MEMORY_SIZE, STR_DEBUG_BUFFER);
            if (_sharedFileHandle == IntPtr.Zero)
                throw new Win32Exception(Marshal.GetLastWin32Error(), String.Format(Strings.ERR_UNABLE_CREATE_OBJECT, STR_DEBUG_BUFFER));
            // CreateFileMapping returns a handle even for an existing name but sets the last
            // error, so any nonzero value is treated as another owner being present.
            if (Marshal.GetLastWin32Error() != 0)
                throw new GlobalObjectExistsException(STR_DEBUG_BUFFER);
            // The owner only reads records, so its view is read-only.
            if (!MapSharedMemory(NativeMethods.FileMapAccess.FILE_MAP_READ))
                throw new Win32Exception(Marshal.GetLastWin32Error(), Strings.ERR_UNABLE_MAP_MEMORY);
            _ownerClosed = UnmanagedEventWaitHandle.CreateOrOpen(_sa, false, false, STR_EV_DEBUG_OWNER_CLOSED);
            if (!_ownerClosed.IsOwner)
                throw new GlobalObjectExistsException(STR_EV_DEBUG_OWNER_CLOSED);
            // Created initially owned and kept until DisposeOwner, so slaves probing by name find
            // it while this owner lives.
            _ownerMutex = UnmanagedMutex.CreateOrOpen(_sa, true, STR_OWNER_MUTEX);
        }

        /// <summary>
        /// Builds a descriptor with a DACL that is present but null, which Windows treats as
        /// allowing every access request. The descriptor is copied into unmanaged memory that the
        /// static _sa points to for the rest of the process.
        /// </summary>
        private void InitSecurityAttribute()
        {
            // create global security attr for debug buffer
            _sa = new NativeMethods.SECURITY_ATTRIBUTES( );

            //allocate sufficient memory for the SECURITY_DESCRIPTOR.
            NativeMethods.SECURITY_DESCRIPTOR securityDescriptor;
            Boolean ret = NativeMethods.InitializeSecurityDescriptor(out securityDescriptor, NativeMethods.SECURITY_DESCRIPTOR_REVISION);
            if (!ret)
            {
                Int32 lastError = Marshal.GetLastWin32Error();
            }
            ret = NativeMethods.SetSecurityDescriptorDacl(ref securityDescriptor, true, IntPtr.Zero, false);
            if (!ret)
            {
                Int32 lastError = Marshal.GetLastWin32Error();
            }

            //copy the security descriptor into the StructureToPtr'ed memory block
            IntPtr buffer = Marshal.AllocCoTaskMem(Marshal.SizeOf(securityDescriptor));
            Marshal.StructureToPtr(securityDescriptor, buffer, false);

            //pass an Initialized SECURITY_ATTRIBUTES structure to the API call
            _sa.Length = Marshal.SizeOf(_sa);
            _sa.SecurityDescriptor = buffer;
            // A nonzero InheritHandle lets child processes inherit handles created with these
            // attributes.
            _sa.InheritHandle = 1;
            _saInitialized = true;
        }

        /// <summary>
        /// Each object is opened only if the one before it succeeded. On any failure ok stays false
        /// and the caller's Dispose closes what was opened, including the held write lock.
        /// </summary>
        private Boolean LockAndOpen()
        {
            Boolean ok = false;
            _isOwner = false;
            _openingType = SharedMemoryType.Writer;
            _useAsyncReceivedHandler = true;

            _debugMutex = UnmanagedMutex.OpenAndLock( MutexRights.Synchronize | MutexRights.Modify, false, STR_DEBUG_MUTEX, _lockTimeout.LockTimeout );
            // when we got the write lock
            if( _debugMutex != null ) {
                _writeLock = new WriteLock(_debugMutex);
                _bufferReady = UnmanagedEventWaitHandle.Open( EventWaitHandleRights.Synchronize | EventWaitHandleRights.Modify, false, STR_EV_DEBUG_BUFFER_READY );                
                if( _bufferReady != null ) {
                    _readReady = UnmanagedEventWaitHandle.Open( EventWaitHandleRights.Synchronize | EventWaitHandleRights.Modify, false, STR_EV_DEBUG_DATA_READY ); 
                    if( _readReady != null ) {
                        _sharedFileHandle = NativeMethods.OpenFileMapping( NativeMethods.FileMapAccess.FILE_MAP_READWRITE, false, STR_DEBUG_BUFFER );
                        // The mapping is opened with read-write access, but the view is mapped
                        // write-only.
                        if( _sharedFileHandle != IntPtr.Zero && MapSharedMemory( NativeMethods.FileMapAccess.FILE_MAP_WRITE ) ) {                
                            ok = true;
                        }
                    }
                }
            }            
            return ok;
        }

        /// <summary>
        /// A slave needs only the debug mutex and a read-only view here; the events it waits on are
        /// opened by StartListening.
        /// </summary>
        private Boolean Open()
        {
            _isOwner = false;
            _openingType = SharedMemoryType.Slave;
            Boolean ok = false;
            _useAsyncReceivedHandler = true;

            _debugMutex = UnmanagedMutex.Open(MutexRights.Synchronize | MutexRights.Modify, false, STR_DEBUG_MUTEX);
            if (_debugMutex != null)
            {
                _sharedFileHandle = NativeMethods.OpenFileMapping(NativeMethods.FileMapAccess.FILE_MAP_READWRITE, false, STR_DEBUG_BUFFER);
                if (_sharedFileHandle != IntPtr.Zero && MapSharedMemory(NativeMethods.FileMapAccess.FILE_MAP_READ))
                    ok = true;
            }
            return ok;
        }

        /// <summary>
        /// Creating both events, rather than opening existing ones, is what claims the owner side.
        /// With throwException false, as during an upgrade, an existing event only makes the result
        /// false and its opened handle is kept.
        /// </summary>
        private Boolean OpenOwnerHandles(Boolean throwException)
        {
            Boolean ok = true;
            _bufferReady = UnmanagedEventWaitHandle.CreateOrOpen(_sa, false, false, STR_EV_DEBUG_BUFFER_READY);
            if (!_bufferReady.IsOwner)
            {
                if (throwException)
                    throw new GlobalObjectExistsException(STR_EV_DEBUG_BUFFER_READY);
                ok = false;
            }

            _readReady = UnmanagedEventWaitHandle.CreateOrOpen(_sa, false, false, STR_EV_DEBUG_DATA_READY);
            if (!_readReady.IsOwner)
            {
                if (throwException)
                    throw new GlobalObjectExistsException(STR_EV_DEBUG_DATA_READY);
                ok = false;
            }
            return ok;
        }

        /// <summary>
        /// Without the owner-closed event, no slave objects are made and the result is false. The
        /// semaphore is created with 64 of 64 slots free, and all slaves share it by name.
        /// </summary>
        private Boolean OpenSlaveHandles()
        {
            Boolean ok = false;

            // add a wait on owner closing the shared memory
            _ownerClosed = UnmanagedEventWaitHandle.Open(EventWaitHandleRights.Modify | EventWaitHandleRights.Synchronize, false, STR_EV_DEBUG_OWNER_CLOSED);
            if (_ownerClosed != null)
            {
                // Not executed once only, so the callback repeats every INT_WAIT_OWNERCLOSED
                // milliseconds until it is unregistered.
                _ownerClosedCallback = ThreadPool.RegisterWaitForSingleObject(_ownerClosed, OwnerClosedCallback, null, 
                                                                            INT_WAIT_OWNERCLOSED, false);

                _slaveReady = UnmanagedEventWaitHandle.CreateOrOpen(_sa, true, false, STR_EV_DEBUG_SLAVE_READY);
                _slaveSync = UnmanagedSemaphore.CreateOrOpen(_sa, 64, 64, STR_EV_DEBUG_SLAVE_SYNC);
                _slaveSyncFinished = UnmanagedEventWaitHandle.CreateOrOpen(_sa, true, false, STR_EV_DEBUG_SLAVE_SYNC_FINISHED);
                ok = true;
            }
            return ok;
        }

        /// <summary>
        /// Maps DEBUG_MEMORY_SIZE bytes from offset zero. On failure _sharedMemory is zero and
        /// callers read the last Win32 error.
        /// </summary>
        private Boolean MapSharedMemory(NativeMethods.FileMapAccess fileMapAccess)
        {
            _sharedMemory = NativeMethods.MapViewOfFile(_sharedFileHandle, fileMapAccess, 0, 0, DEBUG_MEMORY_SIZE);
            return _sharedMemory != IntPtr.Zero;
        }

        /// <summary>
        /// Text is prepended only when the pending part has version 5 or later and HasMoreData set;
        /// all other fields come from the newest part. Returns false and leaves data unchanged when
        /// not listening or no mapping is open.
        /// </summary>
        private Boolean ReadTraceData(ref Nullable<TraceData> data)
        {
            Boolean moreData = false;
            if (_isListening && _sharedFileHandle != System.IntPtr.Zero)
            {
                // copy data
                TraceData traceData = (TraceData)Marshal.PtrToStructure(_sharedMemory, typeof(TraceData));

                // maybe its more trace text
                if (data != null && data.Value.Version >= 5 && data.Value.HasMoreData != 0)
                    traceData.TextBuffer = data.Value.TextBuffer + traceData.TextBuffer;
                data = new Nullable<TraceData>(traceData);
                moreData = (data.Value.HasMoreData != 0);
            }
            return moreData;
        }

        /// <summary>
        /// Registers a one-shot wait on data-ready with twice the unlock timeout, passing any
        /// pending partial record as state, then sets buffer-ready so one writer may write. Does
        /// nothing once either event is closed, which ends the owner loop.
        /// </summary>
        private void RegisterOwnerListening(Nullable<TraceData> data)
        {
            if (_readReady != null && _bufferReady != null)
            {
                _waitHandle = ThreadPool.RegisterWaitForSingleObject(_readReady, ReadReadyCallback, data, _lockTimeout.UnlockLockTimeout*2, true);
                _bufferReady.Set();
            }
        }

        /// <summary>
        /// Does nothing once slave-ready has been closed, which ends the slave loop.
        /// </summary>
        private void RegisterSlaveListening(Nullable<TraceData> data)
        {
            if (_slaveReady != null)
            {
                _waitHandle = ThreadPool.RegisterWaitForSingleObject(_slaveReady, ReadSlaveReadyCallback, data, Timeout.Infinite, true);
            }
        }

        /// <summary>
        /// Holds the debug mutex, so no writer is mid-write, and the internal lock while roles
        /// change. It claims the owner mutex, replaces the slave's owner-closed handle and drops
        /// the slave wait and handles. It then opens owner events without throwing, and resumes
        /// listening as owner only if a slave wait was active. UpgradedToOwner is raised after both
        /// locks are released.
        /// </summary>
        private void UpgradeToOwner()
        {
            using (new WriteLock(_debugMutex))
            {
                lock (_internalSyncObject)
                {
                    // create owner mutex
                    _ownerMutex = UnmanagedMutex.CreateOrOpen(_sa, true, STR_OWNER_MUTEX);
                    // close the owner closed event opened as slave before it is replaced
                    if (_ownerClosed != null)
                        _ownerClosed.Close();
                    _ownerClosed = UnmanagedEventWaitHandle.CreateOrOpen(_sa, false, false, STR_EV_DEBUG_OWNER_CLOSED); 

                    // close slave handles
                    Boolean wasListening = (_waitHandle != null);
                    if (wasListening)
                        _waitHandle.Unregister(null);
                    CloseSlaveHandles();


                    // configure owner
                    _isOwner = true;
                    _useAsyncReceivedHandler = false;
                    _openingType = SharedMemoryType.Owner;
                    // open owner handles if this is no error
                    OpenOwnerHandles(false);

                    // re-register, this time with handles                        
                    if (wasListening)
                        RegisterOwnerListening(null);
                }
            }
            OnUpgradedToOwner();            
        }

        #endregion "Helper methods"

        #region "IDisposable"

        /// <summary>
        /// Chooses the release path by role; a slave that upgraded has OpeningType Owner and is
        /// released as an owner.
        /// </summary>
        public void Dispose()
        {
            switch (_openingType)
            {
                case SharedMemoryType.Owner:
                    // dispose owner objects
                    DisposeOwner();
                    break;
                case SharedMemoryType.Slave:
                    DisposeSlave();
                    break;
                case SharedMemoryType.Writer:
                    DisposeWriter();
                    break;
                default:
                    DisposeAll();
                    break;
            }
        }

        /// <summary>
        /// Used for any other OpeningType value; releases every kind of handle and signals
        /// owner-closed only if this instance is the owner.
        /// </summary>
        private void DisposeAll()
        {
            // release write lock
            if (_writeLock != null)
            {
                _writeLock.Dispose();
                _writeLock = null;
            }
            _isListening = false;

            // unregister now
            if (_waitHandle != null)
            {
                _waitHandle.Unregister(null);
                _waitHandle = null;
            }

            // signal buffer ready if owner
            if (_isOwner)
            {
                // close owner handles
                CloseOwnerHandles();
            }

            // close global handles
            if (_debugMutex != null)
            {
                _debugMutex.Close();
                _debugMutex = null;
            }

            // signal
            if (_isOwner && _ownerClosed != null)
                _ownerClosed.Set();

            // close slave handles
            CloseSlaveHandles();

            // close shared memory
            CloseSharedMemory();
        }


        /// <summary>
        /// Under the debug mutex and internal lock, it stops listening, frees a waiting writer by
        /// setting buffer-ready, and sets owner-closed before closing it so slave waits see the
        /// signal. The debug and owner mutexes are closed last, after the write lock is released.
        /// </summary>
        private void DisposeOwner()
        {
            // release write lock
            using (new WriteLock(_debugMutex))
            {
                lock (_internalSyncObject)
                {
                    _isListening = false;

                    // unregister now
                    if (_waitHandle != null)
                    {
                        _waitHandle.Unregister(null);
                        _waitHandle = null;
                    }

                    // close owner handles
                    CloseOwnerHandles();

                    // signal closed handle
                    if (_ownerClosed != null)
                        _ownerClosed.Set();

                    // close shared memory
                    CloseSharedMemory();
                }
            }

            // close global read/write lock
            if (_debugMutex != null)
            {
                _debugMutex.Close();
                _debugMutex = null;
            }

            // close owner mutex, so slaves no longer see an owner
            if (_ownerMutex != null)
            {
                _ownerMutex.Close();
                _ownerMutex = null;
            }
        }

        /// <summary>
        /// Holds the internal lock throughout, so a read callback cannot run in the middle of
        /// teardown.
        /// </summary>
        private void DisposeSlave()
        {
            lock (_internalSyncObject)
            {
                // release write lock
                if (_writeLock != null)
                {
                    _writeLock.Dispose();
                    _writeLock = null;
                }
                _isListening = false;

                // unregister now
                if (_waitHandle != null)
                {
                    _waitHandle.Unregister(null);
                    _waitHandle = null;
                }

                // close global read/write lock
                if (_debugMutex != null)
                {
                    _debugMutex.Close();
                    _debugMutex = null;
                }

                // close slave handles
                CloseSlaveHandles();

                // close shared memory
                CloseSharedMemory();
            }
        }

        /// <summary>
        /// Releases the write lock first, which lets another OpenExistingForWriting take the debug
        /// mutex, then closes the handles this writer opened.
        /// </summary>
        private void DisposeWriter()
        {
            // release write lock
            if (_writeLock != null)
            {
                _writeLock.Dispose();
                _writeLock = null;
            }

            // close global read/write lock
            if (_debugMutex != null)
            {
                _debugMutex.Close();
                _debugMutex = null;
            }

            if (_readReady != null)
            {
                _readReady.Close();
                _readReady = null;
            }

            if (_bufferReady != null)
            {
                _bufferReady.Close();
                _bufferReady = null;
            }

            // close shared memory
            CloseSharedMemory();
        }

        #endregion "IDisposable"

        /// <summary>
        /// Static and shared by all instances; LockTimeout bounds writer waits, and
        /// UnlockLockTimeout, doubled, bounds the owner's data-ready wait.
        /// </summary>
        private static WriteLockTimeoutSwitch _lockTimeout = new WriteLockTimeoutSwitch( );
    }
}
