/* Stand-in for the kernel32.dll calls the program makes that Mono does not map itself: a file's
   bytes on disk, and the reparse tag of a folder (a symbolic link here). */
#include <errno.h>
#include <stdint.h>
#include <sys/stat.h>
#include "stubs.h"

#define INVALID_FILE_SIZE 0xFFFFFFFFu
#define FILE_ATTRIBUTE_DIRECTORY 0x10u
#define FILE_ATTRIBUTE_REPARSE_POINT 0x400u
#define IO_REPARSE_TAG_SYMLINK 0xA000000Cu

typedef struct {
    uint32_t dwFileAttributes;
    uint32_t ftTimes[6];
    uint32_t nFileSizeHigh;
    uint32_t nFileSizeLow;
    uint32_t dwReserved0;
    uint32_t dwReserved1;
    WCHAR cFileName[260];
    WCHAR cAlternateFileName[14];
} WIN32_FIND_DATAW;

static int stat_wide(const WCHAR *path, struct stat *st, int follow)
{
    char *p = utf16_to_utf8(path);
    int rc;
    if (!p) { errno = ENOMEM; return -1; }
    rc = follow ? stat(p, st) : lstat(p, st);
    free(p);
    return rc;
}

/* The allocated bytes, never more than the file's size: 0 once a placeholder is dehydrated. */
uint32_t GetCompressedFileSizeW(const WCHAR *fileName, uint32_t *fileSizeHigh)
{
    struct stat st;
    uint64_t bytes;
    if (stat_wide(fileName, &st, 1) != 0) {
        if (fileSizeHigh) { *fileSizeHigh = 0; }
        return INVALID_FILE_SIZE;
    }
    bytes = (uint64_t)st.st_blocks * 512;
    if (bytes > (uint64_t)st.st_size) { bytes = (uint64_t)st.st_size; }
    if (fileSizeHigh) { *fileSizeHigh = (uint32_t)(bytes >> 32); }
    errno = 0;
    return (uint32_t)bytes;
}

/* The name is taken as one path, without wildcards; only the entry itself is found. */
void *FindFirstFileW(const WCHAR *fileName, WIN32_FIND_DATAW *data)
{
    struct stat st, target;
    if (stat_wide(fileName, &st, 0) != 0) { return (void *)(intptr_t)-1; }
    memset(data, 0, sizeof *data);
    if (S_ISLNK(st.st_mode)) {
        data->dwFileAttributes = FILE_ATTRIBUTE_REPARSE_POINT;
        data->dwReserved0 = IO_REPARSE_TAG_SYMLINK;
        if (stat_wide(fileName, &target, 1) == 0 && S_ISDIR(target.st_mode)) { data->dwFileAttributes |= FILE_ATTRIBUTE_DIRECTORY; }
    } else if (S_ISDIR(st.st_mode)) {
        data->dwFileAttributes = FILE_ATTRIBUTE_DIRECTORY;
    }
    data->nFileSizeHigh = (uint32_t)((uint64_t)st.st_size >> 32);
    data->nFileSizeLow = (uint32_t)st.st_size;
    return malloc(1);
}

int FindClose(void *findHandle)
{
    free(findHandle);
    return 1;
}
