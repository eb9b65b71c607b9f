/*
 * Lists the files held open by running processes, each paired with a ProcessInfo for its owner.
 * GetAll opens a handle to each process and passes it to GetOpenFileNames. That method captures a
 * snapshot of the process's handles with their names and types.
 * GetOpenFileNamesFromProcessSnapshot then walks the handle entries and keeps those whose type
 * name is "File". It copies each such handle into this process so TryGetFileNameFromHandle can
 * turn it into a path. A process whose snapshot cannot be captured adds no names.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using LockedFiles.Native;
using Microsoft.Win32.SafeHandles;

namespace LockedFiles
{
    /// <summary>
    /// Pairs one open file path with the process that holds it; only code in this assembly can
    /// create instances.
    /// </summary>
    public class LockedFile
    {
        internal LockedFile(string filePath, ProcessInfo processInfo)
        {
            FilePath = filePath;
            ProcessInfo = processInfo;
        }

        public string FilePath { get; }

        public ProcessInfo ProcessInfo { get; }

        /// <summary>
        /// Prints the path alone, so entries for the same file held by different processes print
        /// identically.
        /// </summary>
        public override string ToString()
        {
            return FilePath;
        }

        /// <summary>
        /// The caller owns the returned handle, and disposing it closes the handle through
        /// ProcessHandle.ReleaseHandle.
        /// </summary>
        private static ProcessHandle OpenProcess(int processID)
        {
            return NativeMethods.OpenProcess(0x000F0440, false, processID);
        }

        public static IEnumerable<LockedFile> GetAll()
        {
            // Results are gathered eagerly into a list, so every process has been visited before
            // GetAll returns.
            List<LockedFile> result = new List<LockedFile>();
            Process[] processes = Process.GetProcesses();
            foreach (Process process in processes)
            {
                // The using block closes the process handle even if reading its file names throws.
                using (var processHandle = OpenProcess(process.Id))
                {
                    IEnumerable<string> fileNames = GetOpenFileNames(processHandle);
                    // Each name gets its own ProcessInfo, but these compare equal per process
                    // because ProcessInfo equality uses the process ID.
                    result.AddRange(fileNames.Select(name => new LockedFile(name, new ProcessInfo(process))));
                }
            }
            return result;
        }

        private static IEnumerable<string> GetOpenFileNames(ProcessHandle processHandle)
        {
            IntPtr snapshotHandle;
            // PssCaptureSnapshot returns a Win32 error code, where 0 means success; any other
            // value yields no names for this process.
            if (NativeMethods.PssCaptureSnapshot(processHandle, PSS_CAPTURE_FLAGS.PSS_CAPTURE_HANDLES
                | PSS_CAPTURE_FLAGS.PSS_CAPTURE_HANDLE_NAME_INFORMATION
                | PSS_CAPTURE_FLAGS.PSS_CAPTURE_HANDLE_TYPE_SPECIFIC_INFORMATION
                , 0, out snapshotHandle) != 0)
            {
                return Enumerable.Empty<string>();
            }
            // The callee returns a fully built list rather than a lazy sequence, so freeing the
            // snapshot in finally cannot cut short the names already read.
            try
            {
                return GetOpenFileNamesFromProcessSnapshot(processHandle, snapshotHandle);
            }
            finally
            {
                NativeMethods.PssFreeSnapshot(processHandle, snapshotHandle);
            }
        }

        private static IEnumerable<string> GetOpenFileNamesFromProcessSnapshot(ProcessHandle processHandle, IntPtr snapshotHandle)
        {
            // Create a walk marker to help walking the handles
            PssWalkMarkerHandle walkMarkerHandle;
            // If the walk marker cannot be created, this empty list is returned.
            List<string> result = new List<string>();
            if (NativeMethods.PssWalkMarkerCreate(IntPtr.Zero, out walkMarkerHandle) == 0)
            {
                using (walkMarkerHandle)
                {
                    // Get the PSS_HANDLE_ENTRY object prepared to receive native data
                    int sizeOfStructure = Marshal.SizeOf(typeof(PSS_HANDLE_ENTRY));

                    // Walk the handles in this snapshot
                    IntPtr entryPointer = Marshal.AllocHGlobal(sizeOfStructure);
                    // One native buffer, sized to PSS_HANDLE_ENTRY, is reused for every entry, and
                    // finally frees it even if a call throws.
                    try
                    {
                        // Each call returns 0 after filling the buffer with the next handle entry,
                        // and the marker advances the walk; any nonzero result, including running
                        // out of handles, ends the loop.
                        while (NativeMethods.PssWalkSnapshot(snapshotHandle, PSS_WALK_INFORMATION_CLASS.PSS_WALK_HANDLES, walkMarkerHandle, entryPointer, sizeOfStructure) == 0)
                        {
                            // The copied struct's TypeName still points into snapshot memory, so
                            // it must be read before the snapshot is freed.
                            PSS_HANDLE_ENTRY entry = (PSS_HANDLE_ENTRY)Marshal.PtrToStructure(entryPointer, typeof(PSS_HANDLE_ENTRY));
                            // TypeNameLength counts bytes without a terminator. For example, 8
                            // bytes is 4 UTF-16 units (4 chars), read and compared with "File".
                            if (entry.TypeNameLength != 0 && 
                                Marshal.PtrToStringUni(entry.TypeName, entry.TypeNameLength / 2) == "File")
                            {
                                SafeFileHandle currentProcessCopyHandle;
                                // The handle value only has meaning inside the other process, so
                                // it is duplicated into this process with the same access; a
                                // failed duplication skips the entry.
                                bool success = NativeMethods.DuplicateHandle(processHandle, entry.Handle, Process.GetCurrentProcess().Handle, out currentProcessCopyHandle, 0, false, DUPLICATE_HANDLE_FLAGS.DUPLICATE_SAME_ACCESS);
                                if (success)
                                {
                                    // Disposing closes only the duplicate; the other process keeps
                                    // its own handle open.
                                    using (currentProcessCopyHandle)
                                    {
                                        string name = TryGetFileNameFromHandle(currentProcessCopyHandle);
                                        if (name != null)
                                        {
                                            result.Add(name);
                                        }
                                    } // currentProcessCopyHandle
                                }
                            }
                        } // while handle entries
                    }
                    finally
                    {
                        // Free the allocated get next entry storage
                        Marshal.FreeHGlobal(entryPointer);
                    }
                } // walkMarkerHandle
            }
            return result;
        }

        private static string TryGetFileNameFromHandle(SafeFileHandle fileHandle)
        {
            // Pipes, character devices and unknown types return null before any path lookup is
            // attempted.
            if (NativeMethods.GetFileType(fileHandle) != FILE_TYPE.DISK)
            {
                return null;
            }

            StringBuilder name = new StringBuilder(0x1000); // 4096
            // The call returns the path length in characters without the terminator, or 0 on
            // failure.
            int name_length = NativeMethods.GetFinalPathNameByHandle(fileHandle, name, name.Capacity, FILE_NAME.FILE_NAME_NORMALIZED);
            if (name_length != 0)
            {
                // Trims the builder to the length the call reported.
                name.Length = name_length;
                string device_name_prefix = @"\\?\";
                // Example: "\\?\C:\data\a.txt" has 17 characters, so the substring starts at 4 and
                // takes 13, giving "C:\data\a.txt"; a name that lacks the prefix, or is no longer
                // than it, returns null.
                if (name.Length > device_name_prefix.Length)
                {
                    string name_prefix = name.ToString(0, device_name_prefix.Length);
                    if (name_prefix == device_name_prefix)
                    {
                        return name.ToString(device_name_prefix.Length, name.Length - device_name_prefix.Length);
                    }
                }
            }
            return null;
        }
    }
}
