/*
 * Wraps a named Win32 mutex, reached through P/Invoke, as a WaitHandle so processes can share it
 * by name. Instances come only from the static factories. CreateOrOpen creates or joins the mutex
 * and records whether this call created it, Open only joins it, and OpenAndLock joins it and waits
 * for ownership. Waits count an abandoned mutex as acquired, and disposing releases the mutex
 * before the handle closes.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32.SafeHandles;
using System.Security.AccessControl;

namespace ace.Tracer {
    /// <summary>Diese Klasse wrapped einen globalen Mutex</summary>
    internal class UnmanagedMutex : WaitHandle {

        /// <summary>
        /// True only when CreateOrOpen created the mutex; instances from Open or OpenAndLock keep
        /// false.
        /// </summary>
        private bool _isOwner;

        #region P/Invoke

        [DllImport("kernel32.dll", EntryPoint = "CreateMutex", SetLastError=true)]
        private static extern SafeWaitHandle CreateMutex(IntPtr lpSecurityAttributes, bool initialOwner, string name);

        [DllImport("kernel32.dll", EntryPoint = "OpenMutex", SetLastError = true)]
        private static extern SafeWaitHandle OpenMutex(MutexRights dwDesiredAccess, bool bInheritHandle, string lpName);

        [DllImport("kernel32.dll", EntryPoint = "ReleaseMutex", SetLastError = true)]
        private static extern bool ReleaseMutex(SafeWaitHandle hMutex);

        [DllImport("kernel32.dll", EntryPoint = "WaitForSingleObject", SetLastError=true)]
        private static extern uint WaitForSingleObject(SafeWaitHandle hHandle, int dwMilliseconds);

        #endregion

        public static UnmanagedMutex CreateOrOpen(NativeMethods.SECURITY_ATTRIBUTES lpSecurityAttributes, bool bInitialOwner, string lpName) {
            UnmanagedMutex ret = null;

            // CreateMutex takes the security attributes by pointer, so they are copied into
            // unmanaged memory, which the finally block frees whether or not creation succeeds.
            IntPtr secAttPtr = Marshal.AllocCoTaskMem(Marshal.SizeOf(lpSecurityAttributes));
            try {
                // The buffer is freshly allocated, so there is no earlier structure in it to free.
                Marshal.StructureToPtr(lpSecurityAttributes, secAttPtr, false);
                SafeWaitHandle handle = CreateMutex(secAttPtr, bInitialOwner, lpName);
                if (!handle.IsInvalid) {
                    // CreateMutex also returns a valid handle for an existing name and then sets
                    // the last error; this code reads a last error of zero as a newly created
                    // mutex.
                    bool created = (Marshal.GetLastWin32Error() == 0);
                    ret = new UnmanagedMutex(handle);
                    ret._isOwner = created;
                }
            }
            finally {
                Marshal.FreeCoTaskMem(secAttPtr);
            }

            return ret;
        }

        public static UnmanagedMutex Open(MutexRights dwDesiredAccess, bool bInheritHandle, string lpName) {
            UnmanagedMutex ret = null;
            SafeWaitHandle handle = OpenMutex(dwDesiredAccess, bInheritHandle, lpName);
            if (!handle.IsInvalid) {
                ret = new UnmanagedMutex(handle);
            }
            return ret;
        }

        /// <summary>
        /// Returns the mutex already acquired, also when it was abandoned, or null; on a timeout or
        /// failed wait the handle is closed so it does not leak.
        /// </summary>
        public static UnmanagedMutex OpenAndLock(MutexRights dwDesiredAccess, bool bInheritHandle, string lpName, int dwMillisecondsTimeout) {
            UnmanagedMutex ret = null;
            SafeWaitHandle handle = OpenMutex(dwDesiredAccess, bInheritHandle, lpName);
            if (!handle.IsInvalid) {
                uint res = WaitForSingleObject(handle, dwMillisecondsTimeout);
                if (res == NativeMethods.WAIT_OBJECT_0 || res == NativeMethods.WAIT_ABANDONED) {
                    ret = new UnmanagedMutex(handle);
                }
                else {
                    handle.Close();
                }
            }
            return ret;
        }

        /// <summary>
        /// Private, so instances come only from the factories; from here on the WaitHandle owns the
        /// handle and closes it on dispose.
        /// </summary>
        private UnmanagedMutex(SafeWaitHandle handle) {
            this.SafeWaitHandle = handle;
        }

        /// <summary>
        /// Erfragt ob dieses MutexObjekt den Mutex "besitzt" (d.h. erzeugt hat)
        /// </summary>
        public bool IsOwner {
            get {
                return _isOwner;
            }
        }

        /// <summary>
        /// Released den Mutex
        /// </summary>
        public void ReleaseMutex() {
            // Skipped once the handle is closed or invalid, so a second dispose makes no native
            // call. The native result is ignored, so releasing a mutex this thread does not own
            // fails silently.
            if (!this.SafeWaitHandle.IsInvalid && !this.SafeWaitHandle.IsClosed) {
                ReleaseMutex(this.SafeWaitHandle);
            }
        }

        /// <summary>
        /// exitContext is ignored; the result is true for WAIT_OBJECT_0 and for WAIT_ABANDONED, since
        /// an abandoned mutex is then owned by the calling thread.
        /// </summary>
        public override bool WaitOne(int millisecondsTimeout, bool exitContext) {
            uint res = WaitForSingleObject(this.SafeWaitHandle, millisecondsTimeout);
            return res == NativeMethods.WAIT_OBJECT_0 || res == NativeMethods.WAIT_ABANDONED;
        }

        public override bool WaitOne(TimeSpan timeout, bool exitContext) {
            // The TimeSpan is truncated to whole milliseconds, so 1.9 ms becomes 1. An infinite
            // TimeSpan of -1 ms maps to -1, which WaitForSingleObject reads as INFINITE.
            uint res = WaitForSingleObject(this.SafeWaitHandle, (int)timeout.TotalMilliseconds);
            return res == NativeMethods.WAIT_OBJECT_0 || res == NativeMethods.WAIT_ABANDONED;
        }

        protected override void Dispose(bool explicitDisposing) {
            // Beim Dispose immer Releasen
            this.ReleaseMutex();
            // The release must come first, because base.Dispose closes the handle and
            // ReleaseMutex's validity check would then skip the release.
            base.Dispose(explicitDisposing);
        }
    }
}
