/*
 * Platform-invoke declarations for the kernel32 calls LockedFile needs: opening and closing
 * processes, capturing and walking process snapshots, duplicating handles and resolving file
 * paths.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace LockedFiles.Native
{
    internal static class NativeMethods
    {
        /// <summary>
        /// ProcessHandle.ReleaseHandle uses this to close process handles.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool CloseHandle(IntPtr hHandle);

        /// <summary>
        /// Returns 0 on success, which PssWalkMarkerHandle.ReleaseHandle checks for.
        /// </summary>
        [DllImport("Kernel32")]
        public static extern uint PssWalkMarkerFree(IntPtr WalkMarkerHandle);

        /// <summary>
        /// Returning ProcessHandle makes the marshaler wrap the raw handle, and a zero result reads
        /// as invalid.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern ProcessHandle OpenProcess(int processAccess, bool bInheritHandle, int processId);

        /// <summary>
        /// Like the other Pss calls, this returns an error code directly instead of setting the
        /// last error, so 0 means success.
        /// </summary>
        [DllImport("Kernel32")]
        public static extern uint PssCaptureSnapshot(
            ProcessHandle ProcessHandle,
            PSS_CAPTURE_FLAGS CaptureFlags,
            uint ThreadContextFlags,
            out IntPtr SnapshotHandle);

        [DllImport("Kernel32")]
        public static extern uint PssFreeSnapshot(
            ProcessHandle ProcessHandle,
            IntPtr SnapshotHandle);

        [DllImport("Kernel32")]
        public static extern uint PssWalkMarkerCreate(
            IntPtr Allocator,
            out PssWalkMarkerHandle WalkMarkerHandle);

        /// <summary>
        /// BufferLength must cover one PSS_HANDLE_ENTRY; LockedFile passes Marshal.SizeOf of that
        /// struct.
        /// </summary>
        [DllImport("Kernel32")]
        public static extern uint PssWalkSnapshot(
            IntPtr SnapshotHandle,
            PSS_WALK_INFORMATION_CLASS InformationClass,
            PssWalkMarkerHandle WalkMarkerHandle,
            IntPtr Buffer,
            int BufferLength);

        /// <summary>
        /// The duplicate is marshaled as a SafeFileHandle so disposing it closes the copy, while
        /// the target process is passed as a raw handle.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool DuplicateHandle(
            ProcessHandle hSourceProcessHandle,
            IntPtr hSourceHandle,
            IntPtr hTargetProcessHandle,
            out SafeFileHandle lpTargetHandle,
            uint dwDesiredAccess,
            [MarshalAs(UnmanagedType.Bool)] bool bInheritHandle,
            DUPLICATE_HANDLE_FLAGS dwOptions);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern FILE_TYPE GetFileType(SafeFileHandle hFile);

        /// <summary>
        /// cchFilePath is the builder's capacity in characters.
        /// </summary>
        [DllImport("Kernel32")]
        public static extern int GetFinalPathNameByHandle(SafeFileHandle hFile, StringBuilder lpszFilePath, int cchFilePath, FILE_NAME dwFlags);
    }
}
