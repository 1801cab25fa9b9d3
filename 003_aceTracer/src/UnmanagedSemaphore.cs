using System;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace ace.Tracer
{
    /// <summary>
    /// Wraps a semaphore created or opened through the Win32 API,
    /// which can be used to synchronize threads.
    /// </summary>
    internal class UnmanagedSemaphore : WaitHandle
    {
        #region Member Variables

        /// <summary>
        /// Holds a local variable for determining whether the semaphore
        /// is owned by the current instance.
        /// </summary>
        private bool _isOwner;

        #endregion

        #region Imports

        /// <summary>
        /// Creates a named or unnamed semaphore object.
        /// </summary>
        /// <param name="lpSecurityAttributes">The security attributes of the semaphore.</param>
        /// <param name="lInitialCount">The initial count value.</param>
        /// <param name="lMaximumCount">The maximum count value.</param>
        /// <param name="lpName">The name of the semaphore.</param>
        /// <returns>A safe handle to the semaphore.</returns>
        [DllImport("kernel32.dll", EntryPoint = "CreateSemaphore", SetLastError = true)]
        internal static extern SafeWaitHandle CreateSemaphore(IntPtr lpSecurityAttributes, int lInitialCount, int lMaximumCount, string lpName);

        /// <summary>
        /// Opens a named semaphore object.
        /// </summary>
        /// <param name="dwDesiredAccess">The access desired.</param>
        /// <param name="bInheritHandle">True if the handle can be inherited, otherwise false.</param>
        /// <param name="lpName">The name of the semaphore.</param>
        /// <returns>A safe handle to the semaphore.</returns>
        [DllImport("kernel32.dll", EntryPoint = "OpenSemaphore", SetLastError = true)]
        private static extern SafeWaitHandle OpenSemaphore(SemaphoreRights dwDesiredAccess, [MarshalAs(UnmanagedType.Bool)]bool bInheritHandle, string lpName);

        /// <summary>
        /// Releases the semaphore by the given amount.
        /// </summary>
        /// <param name="hSemaphore">The handle to the semephore.</param>
        /// <param name="lReleaseCount">The amount to release the semaphore by.</param>
        /// <param name="lpPreviousCount">The resulting amount the semaphore was released by.</param>
        /// <returns>True if successful, otherwise false.</returns>
        [DllImport("kernel32.dll", EntryPoint = "ReleaseSemaphore", SetLastError = true)]
        private static extern bool ReleaseSemaphore(SafeWaitHandle hSemaphore, int lReleaseCount, out int lpPreviousCount);

        #endregion

        #region Constructor, Finalise Code

        /// <summary>
        /// Initialises a new instance of the <see cref="UnmanagedSemaphore"/> class.
        /// </summary>
        /// <param name="handle">A handle to the semaphore.</param>
        private UnmanagedSemaphore(SafeWaitHandle handle)
        {
            SafeWaitHandle = handle;
        }

        #endregion

        #region Public Methods

		/// <summary>
		/// Creates or opens a named or unnamed semaphore object.
		/// </summary>
		/// <param name="lpSecurityAttributes">The security attributes of the semaphore.</param>
		/// <param name="lInitialCount">The initial count value.</param>
		/// <param name="lMaximumCount">The maximum count value.</param>
		/// <param name="lpName">The name of the semaphore.</param>
		/// <returns>A safe handle to the semaphore.</returns>
        public static UnmanagedSemaphore CreateOrOpen(NativeMethods.SECURITY_ATTRIBUTES lpSecurityAttributes, int lInitialCount, int lMaximumCount, string lpName)
        {
            UnmanagedSemaphore us = null;

            // The attributes are copied into unmanaged memory because CreateSemaphore takes a raw
            // pointer; the block is freed right after the call, which has copied it.
            IntPtr securityAttr = Marshal.AllocCoTaskMem(Marshal.SizeOf(lpSecurityAttributes));
            Marshal.StructureToPtr(lpSecurityAttributes, securityAttr, false);
           
            SafeWaitHandle sh = CreateSemaphore(securityAttr, lInitialCount, lMaximumCount, lpName);
            Marshal.FreeCoTaskMem(securityAttr);
            if (!sh.IsInvalid)
            {
                // CreateSemaphore returns a valid handle even when the name already exists and
                // sets the last error for that case, so a zero error means this call created the
                // semaphore.
                bool owner = Marshal.GetLastWin32Error() == 0;
                us = new UnmanagedSemaphore(sh);
				// Ownership is set after construction because the private constructor takes only
				// the handle.
				us._isOwner = owner;
			}
            // Null is returned when the handle is invalid; callers must check for it.
            return us;
        }

		/// <summary>
		/// Opens a named semaphore object.
		/// </summary>
		/// <param name="dwDesiredAccess">The access desired.</param>
		/// <param name="bInheritHandle">True if the handle can be inherited, otherwise false.</param>
		/// <param name="lpName">The name of the semaphore.</param>
		/// <returns>A safe handle to the semaphore.</returns>
        public static UnmanagedSemaphore Open(SemaphoreRights dwDesiredAccess, bool bInheritHandle, string lpName)
        {
            UnmanagedSemaphore us = null;

            SafeWaitHandle sh = OpenSemaphore(dwDesiredAccess, bInheritHandle, lpName);
            if (!sh.IsInvalid)
            {
                // OpenSemaphore only opens an existing object and never creates one, so this
                // instance is never the owner.
                us = new UnmanagedSemaphore(sh);
				us._isOwner = false;
			}
            return us;
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Gets a local variable for determining whether the semaphore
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
        /// Releases the semaphore by 1.
        /// </summary>
        /// <returns>The resulting amount the semaphore was released by.</returns>
        public int Release()
        {
            return Release(1);
        }

        /// <summary>
        /// Releases the semaphore by the given amount.
        /// </summary>
        /// <param name="releaseCount">The amount to release the semaphore by.</param>
        /// <returns>The resulting amount the semaphore was released by.</returns>
        public int Release(int releaseCount)
        {
            int prevCount = 0;
            // A count of zero or less makes no native call and returns 0.
            if (releaseCount > 0)
            {
                if (!ReleaseSemaphore(SafeWaitHandle, releaseCount, out prevCount))
                {
                    int errNo = Marshal.GetLastWin32Error();
                    // On Win32 error 298 the previous count is reported as 63 instead of the value
                    // returned by the failed call.
                    if (errNo == 298)
                    {
                        prevCount = 63;
                    }
                }
            }

            // On any other failure this holds whatever the failed call wrote into prevCount.
            return prevCount;
        }

        /// <summary>
        /// Releases the semaphore as much as possible.
        /// </summary>
        public void ReleaseAll()
        {
            int prevCount = 0;
            // Releases one at a time until ReleaseSemaphore fails, which leaves the semaphore at
            // its maximum count.
            do
            {
            } while (ReleaseSemaphore(SafeWaitHandle, 1, out prevCount));
        }
        #endregion
    }
}
