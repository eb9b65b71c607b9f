/*
 * Managed mirrors of the process-snapshot and file constants, plus the handle entry layout that
 * PssWalkSnapshot writes into LockedFile's buffer.
 */
using System;
using System.Runtime.InteropServices;

namespace LockedFiles.Native
{
    internal enum PSS_OBJECT_TYPE
    {
        PSS_OBJECT_TYPE_UNKNOWN = 0,
        PSS_OBJECT_TYPE_PROCESS = 1,
        PSS_OBJECT_TYPE_THREAD = 2,
        PSS_OBJECT_TYPE_MUTANT = 3,
        PSS_OBJECT_TYPE_EVENT = 4,
        PSS_OBJECT_TYPE_SECTION = 5,
        PSS_OBJECT_TYPE_SEMAPHORE = 6,
    }

    /// <summary>
    /// Marks which fields of a handle entry were filled in; LockedFile tests TypeNameLength
    /// instead.
    /// </summary>
    internal enum PSS_HANDLE_FLAGS
    {
        PSS_HANDLE_NONE = 0,
        PSS_HANDLE_HAVE_TYPE = 1,
        PSS_HANDLE_HAVE_NAME = 2,
        PSS_HANDLE_HAVE_BASIC_INFORMATION = 4,
        PSS_HANDLE_HAVE_TYPE_SPECIFIC_INFORMATION = 8,
    }

    /// <summary>
    /// The values are single bits that are ORed together, and the uint base is needed because
    /// 0x80000000 does not fit in int.
    /// </summary>
    internal enum PSS_CAPTURE_FLAGS : uint
    {
        PSS_CAPTURE_NONE = 0,
        PSS_CAPTURE_VA_CLONE = 0x00000001,
        PSS_CAPTURE_RESERVED_00000002 = 0x00000002,
        PSS_CAPTURE_HANDLES = 0x00000004,
        PSS_CAPTURE_HANDLE_NAME_INFORMATION = 0x00000008,
        PSS_CAPTURE_HANDLE_BASIC_INFORMATION = 0x00000010,
        PSS_CAPTURE_HANDLE_TYPE_SPECIFIC_INFORMATION = 0x00000020,
        PSS_CAPTURE_HANDLE_TRACE = 0x00000040,
        PSS_CAPTURE_THREADS = 0x00000080,
        PSS_CAPTURE_THREAD_CONTEXT = 0x00000100,
        PSS_CAPTURE_THREAD_CONTEXT_EXTENDED = 0x00000200,
        PSS_CAPTURE_RESERVED_00000400 = 0x00000400,
        PSS_CAPTURE_VA_SPACE = 0x00000800,
        PSS_CAPTURE_VA_SPACE_SECTION_INFORMATION = 0x00001000,
        PSS_CAPTURE_IPT_TRACE = 0x00002000,
        PSS_CAPTURE_RESERVED_00004000 = 0x00004000,
        PSS_CREATE_BREAKAWAY_OPTIONAL = 0x04000000,
        PSS_CREATE_BREAKAWAY = 0x08000000,
        PSS_CREATE_FORCE_BREAKAWAY = 0x10000000,
        PSS_CREATE_USE_VM_ALLOCATIONS = 0x20000000,
        PSS_CREATE_MEASURE_PERFORMANCE = 0x40000000,
        PSS_CREATE_RELEASE_SECTION = 0x80000000,
    }

    /// <summary>
    /// LockedFile walks only PSS_WALK_HANDLES.
    /// </summary>
    internal enum PSS_WALK_INFORMATION_CLASS
    {
        PSS_WALK_AUXILIARY_PAGES = 0,
        PSS_WALK_VA_SPACE = 1,
        PSS_WALK_HANDLES = 2,
        PSS_WALK_THREADS = 3,
    }

    /// <summary>
    /// With DUPLICATE_SAME_ACCESS the desired-access argument is ignored, which is why LockedFile
    /// passes 0.
    /// </summary>
    [Flags]
    internal enum DUPLICATE_HANDLE_FLAGS : uint
    {
        DUPLICATE_CLOSE_SOURCE = 0x00000001,
        DUPLICATE_SAME_ACCESS = 0x00000002
    }

    /// <summary>
    /// These are the values GetFileType returns; TryGetFileNameFromHandle accepts only DISK.
    /// </summary>
    internal enum FILE_TYPE
    {
        UNKNOWN = 0x0000,
        DISK = 0x0001,
        CHAR = 0x0002,
        PIPE = 0x0003,
        REMOTE = 0x8000
    }

    /// <summary>
    /// FILE_NAME_NORMALIZED is the form TryGetFileNameFromHandle requests and then strips of its
    /// "\\?\" prefix.
    /// </summary>
    internal enum FILE_NAME
    {
        FILE_NAME_NORMALIZED = 0,
        FILE_NAME_OPENED = 0x8
    }

    /// <summary>
    /// Size fixes the unmanaged size at 136 bytes, which Marshal.SizeOf reports and LockedFile
    /// allocates; field order and default alignment set each offset.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 136)]
    internal struct PSS_HANDLE_ENTRY
    {
        public IntPtr Handle;
        public PSS_HANDLE_FLAGS Flags;
        public PSS_OBJECT_TYPE ObjectType;
        public long CaptureTime;
        public uint Attributes;
        public uint GrantedAccess;
        public uint HandleCount;
        public uint PointerCount;
        public uint PagedPoolCharge;
        public uint NonPagedPoolCharge;
        public long CreationTime;
        /// <summary>
        /// This length is in bytes, so halving it gives UTF-16 characters.
        /// </summary>
        public ushort TypeNameLength;
        /// <summary>
        /// The pointer refers to snapshot memory and is only readable until the snapshot is freed.
        /// </summary>
        public IntPtr TypeName; // PSS_NT_OBJECT_NAME_INFORMATION.Name.Buffer
        public ushort ObjectNameLength;
        public IntPtr ObjectName; // PSS_NT_OBJECT_NAME_INFORMATION.Name.Buffer
    }
}
