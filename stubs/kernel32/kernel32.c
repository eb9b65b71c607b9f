/* Linux stand-in for the kernel32 calls that LockedFiles makes (src/Native/NativeMethods.cs),
 * doing their work from /proc. A process handle is a descriptor of /proc/<pid>; a snapshot holds
 * the descriptor numbers listed in /proc/<pid>/fd when it was taken; every descriptor is a "File"
 * handle, and GetFileType tells them apart. Not Windows: only what LockedFiles calls is here. */
#define _GNU_SOURCE
#include <dirent.h>
#include <fcntl.h>
#include <limits.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

#define ERROR_ACCESS_DENIED 5
#define ERROR_INVALID_HANDLE 6
#define ERROR_NOT_ENOUGH_MEMORY 8
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_NO_MORE_ITEMS 259

#define PSS_CAPTURE_HANDLES 0x4
#define PSS_CAPTURE_HANDLE_NAME_INFORMATION 0x8
#define PSS_WALK_HANDLES 2
#define PSS_HANDLE_HAVE_TYPE 1

enum { FILE_TYPE_UNKNOWN, FILE_TYPE_DISK, FILE_TYPE_CHAR, FILE_TYPE_PIPE };

/* Laid out as PSS_HANDLE_ENTRY in src/Native/NativeTypeDefinitions.cs. */
typedef struct {
    intptr_t Handle;
    int32_t Flags;
    int32_t ObjectType;
    int64_t CaptureTime;
    uint32_t Attributes, GrantedAccess, HandleCount, PointerCount, PagedPoolCharge, NonPagedPoolCharge;
    int64_t CreationTime;
    uint16_t TypeNameLength;
    const uint16_t *TypeName;
    uint16_t ObjectNameLength;
    const uint16_t *ObjectName;
} PSS_HANDLE_ENTRY;

typedef struct {
    int with_type_name;
    int count;
    struct dirent **descriptors;
} snapshot;

static const uint16_t file_type_name[] = { 'F', 'i', 'l', 'e', 0 };

/* Zero is the invalid handle on the C# side, so a descriptor 0 is moved up; a failure gives zero. */
static intptr_t as_handle(int fd)
{
    if (fd == 0) {
        fd = fcntl(0, F_DUPFD_CLOEXEC, 1);
        close(0);
    }
    return fd < 0 ? 0 : fd;
}

static int is_descriptor(const struct dirent *entry)
{
    return entry->d_name[0] != '.';
}

intptr_t OpenProcess(int32_t access, int32_t inherit, int32_t process_id)
{
    char path[32];
    snprintf(path, sizeof path, "/proc/%d", process_id);
    return as_handle(open(path, O_PATH | O_DIRECTORY | O_CLOEXEC));
}

int32_t CloseHandle(intptr_t handle)
{
    return close((int)handle) == 0;
}

uint32_t PssCaptureSnapshot(intptr_t process, uint32_t flags, uint32_t thread_context_flags, snapshot **out)
{
    *out = NULL;
    if (process == 0)
        return ERROR_INVALID_HANDLE;
    snapshot *taken = calloc(1, sizeof *taken);
    if (taken == NULL)
        return ERROR_NOT_ENOUGH_MEMORY;
    taken->with_type_name = (flags & PSS_CAPTURE_HANDLE_NAME_INFORMATION) != 0;
    if (flags & PSS_CAPTURE_HANDLES) {
        taken->count = scandirat((int)process, "fd", &taken->descriptors, is_descriptor, versionsort);
        if (taken->count < 0) {
            free(taken);
            return ERROR_ACCESS_DENIED;
        }
    }
    *out = taken;
    return 0;
}

uint32_t PssFreeSnapshot(intptr_t process, snapshot *taken)
{
    for (int i = 0; i < taken->count; i++)
        free(taken->descriptors[i]);
    free(taken->descriptors);
    free(taken);
    return 0;
}

/* A walk marker is the index of the next entry to walk. */
uint32_t PssWalkMarkerCreate(void *allocator, size_t **marker)
{
    *marker = calloc(1, sizeof **marker);
    return *marker != NULL ? 0 : ERROR_NOT_ENOUGH_MEMORY;
}

uint32_t PssWalkMarkerFree(size_t *marker)
{
    free(marker);
    return 0;
}

uint32_t PssWalkSnapshot(snapshot *taken, int32_t information_class, size_t *marker, void *buffer, int32_t length)
{
    if (information_class != PSS_WALK_HANDLES)
        return ERROR_INVALID_PARAMETER;
    if (buffer == NULL || length < (int32_t)sizeof(PSS_HANDLE_ENTRY))
        return ERROR_INSUFFICIENT_BUFFER;
    if (*marker >= (size_t)taken->count)
        return ERROR_NO_MORE_ITEMS;
    PSS_HANDLE_ENTRY entry = { 0 };
    entry.Handle = atoi(taken->descriptors[(*marker)++]->d_name);
    if (taken->with_type_name) {
        entry.Flags = PSS_HANDLE_HAVE_TYPE;
        /* In bytes, without the terminator. */
        entry.TypeNameLength = sizeof file_type_name - sizeof *file_type_name;
        entry.TypeName = file_type_name;
    }
    memcpy(buffer, &entry, sizeof entry);
    return 0;
}

/* The copy is opened through /proc/<pid>/fd/<n> with O_PATH: it neither blocks on a FIFO nor
 * needs read access. The target process is always the caller. */
int32_t DuplicateHandle(intptr_t source_process, intptr_t source_handle, intptr_t target_process,
    intptr_t *target, uint32_t access, int32_t inherit, uint32_t options)
{
    char path[32];
    snprintf(path, sizeof path, "fd/%d", (int)source_handle);
    *target = as_handle(openat((int)source_process, path, O_PATH | (inherit ? 0 : O_CLOEXEC)));
    return *target != 0;
}

int32_t GetFileType(intptr_t file)
{
    struct stat status;
    if (fstat((int)file, &status) != 0)
        return FILE_TYPE_UNKNOWN;
    if (S_ISREG(status.st_mode) || S_ISDIR(status.st_mode) || S_ISBLK(status.st_mode))
        return FILE_TYPE_DISK;
    if (S_ISCHR(status.st_mode))
        return FILE_TYPE_CHAR;
    if (S_ISFIFO(status.st_mode) || S_ISSOCK(status.st_mode))
        return FILE_TYPE_PIPE;
    return FILE_TYPE_UNKNOWN;
}

/* Writes \\?\ and the path, narrow and null-terminated, and returns its length in UTF-16 units, as
 * the C# side counts characters. Gives 0 for a target that is no path (pipe:[...], socket:[...],
 * anon_inode:...), and the size needed, unwritten, for a path that doesn't fit. */
uint32_t GetFinalPathNameByHandle(intptr_t file, char *buffer, uint32_t chars, uint32_t flags)
{
    char link[32], path[PATH_MAX];
    snprintf(link, sizeof link, "/proc/self/fd/%d", (int)file);
    ssize_t size = readlink(link, path, sizeof path);
    if (size <= 0 || path[0] != '/')
        return 0;
    if ((size_t)size + 5 > chars)
        return size + 5;
    memcpy(buffer, "\\\\?\\", 4);
    memcpy(buffer + 4, path, size);
    buffer[size + 4] = '\0';
    uint32_t length = 0;
    for (const unsigned char *byte = (const unsigned char *)buffer; *byte; byte++)
        length += ((*byte & 0xC0) != 0x80) + (*byte >= 0xF0);
    return length;
}
