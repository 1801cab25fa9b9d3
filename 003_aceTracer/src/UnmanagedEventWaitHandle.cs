using System;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Threading;
using System.Runtime.Versioning;
using System.Security.Permissions;
using System.Security.Principal;
using System.Runtime.ConstrainedExecution;
using System.Runtime.CompilerServices;
using System.Runtime.Remoting;
using Microsoft.Win32.SafeHandles;

namespace ace.Tracer
{
    /// <summary>
    /// Wraps an event created or opened through the Win32 API,
    /// which can be used to synchronize threads.
    /// </summary>
    internal class UnmanagedEventWaitHandle : WaitHandle
    {
        #region Member Variables

        /// <summary>
        /// Holds a local variable for determining whether the event
        /// is owned by the current instance.
        /// </summary>
        private bool _isOwner;

        /// <summary>
        /// Holds a local variable representing the name of the event.
        /// </summary>
        private string _name;

        #endregion

        #region Imports

        /// <summary>
        /// Creates an event object.
        /// </summary>
        /// <param name="lpSecurityAttributes">The security attributes of the event.</param>
        /// <param name="bManualReset">True for a manual reset, otherwise false.</param>
        /// <param name="bInitialState">True for the initial state, otherwise false.</param>
        /// <param name="lpName">The name of the event.</param>
        /// <returns>A safe handle to the event.</returns>
        [DllImport("kernel32.dll", EntryPoint = "CreateEvent", SetLastError = true)]
        private static extern SafeWaitHandle CreateEvent(IntPtr lpSecurityAttributes, [MarshalAs(UnmanagedType.Bool)]bool bManualReset, [MarshalAs(UnmanagedType.Bool)]bool bInitialState, string lpName);
        /// <summary>
        /// Opens a event object.
        /// </summary>
        /// <param name="dwDesiredAccess">The access mask.</param>
        /// <param name="bInheritHandle">True if the handle can be inherited, otherwise false.</param>
        /// <param name="lpName">The name of the event.</param>
        /// <returns>A safe handle to the event.</returns>
        [DllImport("kernel32.dll", EntryPoint = "OpenEvent", SetLastError = true)]
        private static extern SafeWaitHandle OpenEvent(EventWaitHandleRights dwDesiredAccess, [MarshalAs(UnmanagedType.Bool)]bool bInheritHandle, string lpName);
        /// <summary>
        /// Resets the state of the event to non-signaled.
        /// </summary>
        /// <param name="handle">The handle of the event.</param>
        /// <returns>True if successful, otherwise false.</returns>
        [DllImport("kernel32.dll", EntryPoint = "ResetEvent", SetLastError = true)]
        private static extern bool ResetEvent(SafeWaitHandle handle);
        /// <summary>
        /// Sets the state of the event to signaled.
        /// </summary>
        /// <param name="handle">The handle of the event.</param>
        /// <returns>True if successful, otherwise false.</returns>
        [DllImport("kernel32.dll", EntryPoint = "SetEvent", SetLastError = true)]
        private static extern bool SetEvent(SafeWaitHandle handle);

        #endregion

        #region Constructor, Finalise Code

        /// <summary>
        /// Initialises a new instance of the <see cref="UnmanagedEventWaitHandle"/> class.
        /// </summary>
        /// <param name="handle">A handle to the event.</param>
        private UnmanagedEventWaitHandle(SafeWaitHandle handle)
        {
            // The SafeWaitHandle passed in becomes owned by this WaitHandle and is closed when it
            // is disposed.
            SafeWaitHandle = handle;
        }

        /// <summary>
        /// Releases the resources held by the event.
        /// </summary>
        /// <param name="explicitDisposing">True if called explicitly, otherwise false.</param>
        protected override void Dispose(bool explicitDisposing)
        {
            // Nothing is added to the base behaviour; the handle is released by WaitHandle.
            base.Dispose(explicitDisposing);
        }

        #endregion

        #region Public Methods

		/// <summary>
		/// Creates or opens an event object.
		/// </summary>
		/// <param name="lpSecurityAttributes">The security attributes of the event.</param>
		/// <param name="bManualReset">True for a manual reset, otherwise false.</param>
		/// <param name="bInitialState">True for the initial state, otherwise false.</param>
		/// <param name="lpName">The name of the event.</param>
		/// <returns>A safe handle to the event.</returns>
        public static UnmanagedEventWaitHandle CreateOrOpen(NativeMethods.SECURITY_ATTRIBUTES lpSecurityAttributes, bool bManualReset, bool bInitialState, string lpName)
        {
            UnmanagedEventWaitHandle ue = null;

            // The attributes are copied into unmanaged memory because CreateEvent takes a raw
            // pointer; the block is freed right after the call, which has copied it.
            IntPtr securityAttr = Marshal.AllocCoTaskMem(Marshal.SizeOf(lpSecurityAttributes));
            Marshal.StructureToPtr(lpSecurityAttributes, securityAttr, false);

            SafeWaitHandle sh = CreateEvent(securityAttr, bManualReset, bInitialState, lpName);
            Marshal.FreeCoTaskMem(securityAttr);
            if (!sh.IsInvalid)
            {
                // CreateEvent returns a valid handle for an existing name and sets the last error
                // for that case, so zero means this call created the event.
                bool owner = Marshal.GetLastWin32Error() == 0;
                ue = new UnmanagedEventWaitHandle(sh);
				ue._isOwner = owner;
				// The name is kept, but it is never read in this class.
				ue._name = lpName;
			}
       
            // Null is returned when the handle is invalid; callers must check for it.
            return ue;
        }

		/// <summary>
		/// Opens an event object.
		/// </summary>
		/// <param name="dwDesiredAccess">The access mask.</param>
		/// <param name="bInheritHandle">True if the handle can be inherited, otherwise false.</param>
		/// <param name="lpName">The name of the event.</param>
		/// <returns>A safe handle to the event.</returns>
        public static UnmanagedEventWaitHandle Open(EventWaitHandleRights dwDesiredAccess, bool bInheritHandle, string lpName)
        {
            UnmanagedEventWaitHandle ue = null;

            SafeWaitHandle sh = OpenEvent(dwDesiredAccess, bInheritHandle, lpName);
            if (!sh.IsInvalid)
            {
                // OpenEvent never creates an object, so this instance is never the owner.
				ue = new UnmanagedEventWaitHandle(sh);
				ue._isOwner = false;
				ue._name = lpName;
            }
            return ue;
        }
        #endregion

        #region Public Properties

        /// <summary>
        /// Gets a local variable for determining whether the event
        /// is owned by the current instance.
        /// </summary>
        public bool IsOwner
        {
            get
            {
                return _isOwner;
            }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Resets the state of the event to non-signaled.
        /// </summary>
        /// <returns>True if successful, otherwise false.</returns>
        public bool Reset()
        {
            bool result = false;

            // Checks the handle first so that a closed or invalid handle gives false instead of
            // going into the native call.
            if (!SafeWaitHandle.IsClosed && !SafeWaitHandle.IsInvalid)
            {
                // The raw Win32 result is returned, and the last error is not read here.
                result = ResetEvent(SafeWaitHandle);
            }
  
            return result;
        }

        /// <summary>
        /// Sets the state of the event to signaled.
        /// </summary>
        /// <returns>True if successful, otherwise false.</returns>
        public bool Set()
        {
            bool result = false;
            
            // Checks the handle first so that a closed or invalid handle gives false instead of
            // going into the native call.
            if (!SafeWaitHandle.IsClosed && !SafeWaitHandle.IsInvalid)
            {
                result = SetEvent(SafeWaitHandle);
            }
  
            return result;
        }
        #endregion
    }
}
