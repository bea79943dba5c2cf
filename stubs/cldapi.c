/* Stand-in for cldapi.dll, the Cloud Files API, for the two calls the program makes. A file's
   placeholder state lives on the file in the extended attribute PLACEHOLDER_XATTR, which the
   provider stand-in (provider.cs) writes. Unpinning also does what the provider then does: it
   dehydrates the file, freeing its data blocks and keeping its size. Handles are file descriptors. */
#define _GNU_SOURCE
#include <fcntl.h>
#include <stdio.h>
#include <sys/stat.h>
#include <sys/xattr.h>
#include <unistd.h>
#include "stubs.h"

#define CF_PLACEHOLDER_INFO_BASIC 0
/* HRESULT_FROM_WIN32(ERROR_NOT_A_CLOUD_FILE) and HRESULT_FROM_WIN32(ERROR_MORE_DATA) */
#define HR_NOT_A_CLOUD_FILE ((HRESULT)0x80070178)
#define HR_MORE_DATA ((HRESULT)0x800700EA)

typedef struct {
    int32_t PinState;
    int32_t InSyncState;
    int64_t FileId;
    int64_t SyncRootFileId;
    uint32_t FileIdentityLength;
    uint8_t FileIdentity[1];
} CF_PLACEHOLDER_BASIC_INFO;

static int read_state(int fd, int *pin, int *inSync)
{
    char buf[32];
    ssize_t n = fgetxattr(fd, PLACEHOLDER_XATTR, buf, sizeof buf - 1);
    if (n <= 0) { return -1; }
    buf[n] = 0;
    return sscanf(buf, "%d,%d", pin, inSync) == 2 ? 0 : -1;
}

HRESULT CfGetPlaceholderInfo(intptr_t fileHandle, int infoClass, void *infoBuffer, uint32_t infoBufferLength, uint32_t *returnedLength)
{
    CF_PLACEHOLDER_BASIC_INFO info;
    struct stat st;
    int fd = (int)fileHandle;
    if (infoClass != CF_PLACEHOLDER_INFO_BASIC || infoBuffer == NULL) { return E_INVALIDARG; }
    memset(&info, 0, sizeof info);
    if (read_state(fd, &info.PinState, &info.InSyncState) != 0) { return HR_NOT_A_CLOUD_FILE; }
    if (infoBufferLength < sizeof info) { return HR_MORE_DATA; }
    if (fstat(fd, &st) == 0) { info.FileId = (int64_t)st.st_ino; }
    memcpy(infoBuffer, &info, sizeof info);
    if (returnedLength) { *returnedLength = sizeof info; }
    return S_OK;
}

HRESULT CfSetPinState(intptr_t fileHandle, int pinState, int pinFlags, void *overlapped)
{
    int fd = (int)fileHandle, pin, inSync, len;
    char buf[32];
    (void)pinFlags;
    (void)overlapped;
    if (read_state(fd, &pin, &inSync) != 0) { return HR_NOT_A_CLOUD_FILE; }
    if (pinState == CF_PIN_STATE_UNPINNED) {
        /* The handle may be read-only; freeing blocks takes a writable descriptor of the same file. */
        struct stat st;
        char self[64];
        int wfd, rc;
        snprintf(self, sizeof self, "/proc/self/fd/%d", fd);
        wfd = open(self, O_WRONLY);
        if (wfd < 0) { return E_FAIL; }
        rc = fstat(wfd, &st) == 0 && (st.st_size == 0 || fallocate(wfd, FALLOC_FL_PUNCH_HOLE | FALLOC_FL_KEEP_SIZE, 0, st.st_size) == 0);
        close(wfd);
        if (!rc) { return E_FAIL; }
    }
    len = snprintf(buf, sizeof buf, "%d,%d", pinState, inSync);
    return fsetxattr(fd, PLACEHOLDER_XATTR, buf, (size_t)len, 0) == 0 ? S_OK : E_FAIL;
}
