/*
 * SafeHandle wrappers let native calls return a process handle or snapshot walk marker that
 * disposal or finalization releases. Zero counts as invalid for both, so a handle from a failed
 * call is never released.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace LockedFiles
{
    internal class ProcessHandle : SafeHandle
    {
        public ProcessHandle() : base(IntPtr.Zero, true)
        {
        }

        public override bool IsInvalid => handle == IntPtr.Zero;

        protected override bool ReleaseHandle()
        {
            return LockedFiles.Native.NativeMethods.CloseHandle(handle);
        }
    }

    internal class PssWalkMarkerHandle : SafeHandle
    {
        public PssWalkMarkerHandle() : base(IntPtr.Zero, true)
        {
        }

        public override bool IsInvalid => handle == IntPtr.Zero;

        protected override bool ReleaseHandle()
        {
            return LockedFiles.Native.NativeMethods.PssWalkMarkerFree(handle) == 0;
        }
    }
}
