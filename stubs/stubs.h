/* Shared by the stand-ins in this folder for the Windows DLLs the program calls (cldapi, kernel32,
   ole32, shell32): strings as Mono hands them over (UTF-16), the extended attribute that holds a
   placeholder's state, and the COM layouts of the shell items that ole32's evict command reads. */
#ifndef STUBS_H
#define STUBS_H

#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef uint16_t WCHAR;
typedef int32_t HRESULT;
typedef struct { uint32_t a; uint16_t b, c; uint8_t d[8]; } GUID;

#define S_OK 0
#define E_NOTIMPL ((HRESULT)0x80004001)
#define E_NOINTERFACE ((HRESULT)0x80004002)
#define E_FAIL ((HRESULT)0x80004005)
#define E_INVALIDARG ((HRESULT)0x80070057)

/* A placeholder's state: "<pin state>,<in-sync state>"; a file without it is no placeholder. */
#define PLACEHOLDER_XATTR "user.cf.placeholder"
#define CF_PIN_STATE_UNPINNED 2

#define SIGDN_FILESYSPATH 0x80058000u

static const GUID IID_IUnknown = { 0x00000000, 0x0000, 0x0000, { 0xC0, 0, 0, 0, 0, 0, 0, 0x46 } };
static const GUID IID_IShellItem = { 0x43826d1e, 0xe718, 0x42ee, { 0xbc, 0x55, 0xa1, 0xe2, 0x61, 0xc3, 0x7b, 0xfe } };
static const GUID IID_IShellItemArray = { 0xb63ea76d, 0x1f85, 0x456f, { 0xa1, 0x9c, 0x48, 0x15, 0x9e, 0xfa, 0x85, 0x8b } };

/* Vtables in the order the shell declares them; slots nobody calls are left as plain pointers. */
typedef struct IShellItem IShellItem;
typedef struct {
    HRESULT (*QueryInterface)(IShellItem *self, const GUID *iid, void **out);
    uint32_t (*AddRef)(IShellItem *self);
    uint32_t (*Release)(IShellItem *self);
    void *BindToHandler;
    void *GetParent;
    HRESULT (*GetDisplayName)(IShellItem *self, uint32_t sigdn, WCHAR **name);
    void *GetAttributes;
    void *Compare;
} IShellItemVtbl;
struct IShellItem { const IShellItemVtbl *vtbl; };

typedef struct IShellItemArray IShellItemArray;
typedef struct {
    HRESULT (*QueryInterface)(IShellItemArray *self, const GUID *iid, void **out);
    uint32_t (*AddRef)(IShellItemArray *self);
    uint32_t (*Release)(IShellItemArray *self);
    void *BindToHandler;
    void *GetPropertyStore;
    void *GetPropertyDescriptionList;
    void *GetAttributes;
    HRESULT (*GetCount)(IShellItemArray *self, uint32_t *count);
    HRESULT (*GetItemAt)(IShellItemArray *self, uint32_t index, IShellItem **item);
    void *EnumItems;
} IShellItemArrayVtbl;
struct IShellItemArray { const IShellItemArrayVtbl *vtbl; };

static inline size_t wide_length(const WCHAR *w)
{
    size_t n = 0;
    while (w[n]) { n++; }
    return n;
}

/* A malloc'd UTF-8 copy of a UTF-16 string, surrogate pairs included. */
static inline char *utf16_to_utf8(const WCHAR *w)
{
    size_t n = wide_length(w);
    char *out = malloc(n * 3 + 1), *o = out;
    size_t i;
    if (!out) { return NULL; }
    for (i = 0; i < n; i++) {
        uint32_t c = w[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && w[i + 1] >= 0xDC00 && w[i + 1] < 0xE000) {
            c = 0x10000 + ((c - 0xD800) << 10) + (w[++i] - 0xDC00);
        }
        if (c < 0x80) { *o++ = (char)c; }
        else if (c < 0x800) { *o++ = (char)(0xC0 | c >> 6); *o++ = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { *o++ = (char)(0xE0 | c >> 12); *o++ = (char)(0x80 | (c >> 6 & 0x3F)); *o++ = (char)(0x80 | (c & 0x3F)); }
        else { *o++ = (char)(0xF0 | c >> 18); *o++ = (char)(0x80 | (c >> 12 & 0x3F)); *o++ = (char)(0x80 | (c >> 6 & 0x3F)); *o++ = (char)(0x80 | (c & 0x3F)); }
    }
    *o = 0;
    return out;
}

#endif
