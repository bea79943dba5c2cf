/* Stand-in for ole32.dll's CoCreateInstance, which the program calls to create Dropbox's evict
   command. The one class it knows is that command (EVICT_COMMAND_CLSID, which provider.cs
   registers): an IExplorerCommand whose Invoke unpins each placeholder among the items, and so
   dehydrates it through the cldapi stand-in. */
#include <fcntl.h>
#include <unistd.h>
#include "stubs.h"

#define REGDB_E_CLASSNOTREG ((HRESULT)0x80040154)

/* 162fc8c4-fb14-48a9-ace3-597ceed6aa84 */
static const GUID EVICT_COMMAND_CLSID = { 0x162fc8c4, 0xfb14, 0x48a9, { 0xac, 0xe3, 0x59, 0x7c, 0xee, 0xd6, 0xaa, 0x84 } };
static const GUID IID_IExplorerCommand = { 0xa08ce4d0, 0xfa25, 0x44ab, { 0xb5, 0x7c, 0xc7, 0xb1, 0xc3, 0x23, 0xe0, 0xb9 } };

HRESULT CfSetPinState(intptr_t fileHandle, int pinState, int pinFlags, void *overlapped);

typedef struct Command Command;
typedef struct {
    HRESULT (*QueryInterface)(Command *self, const GUID *iid, void **out);
    uint32_t (*AddRef)(Command *self);
    uint32_t (*Release)(Command *self);
    HRESULT (*GetTitle)(Command *self, IShellItemArray *items, WCHAR **name);
    HRESULT (*GetIcon)(Command *self, IShellItemArray *items, WCHAR **icon);
    HRESULT (*GetToolTip)(Command *self, IShellItemArray *items, WCHAR **tip);
    HRESULT (*GetCanonicalName)(Command *self, GUID *name);
    HRESULT (*GetState)(Command *self, IShellItemArray *items, int okToBeSlow, uint32_t *state);
    HRESULT (*Invoke)(Command *self, IShellItemArray *items, void *bindContext);
    HRESULT (*GetFlags)(Command *self, uint32_t *flags);
    HRESULT (*EnumSubCommands)(Command *self, void **commands);
} CommandVtbl;
struct Command {
    const CommandVtbl *vtbl;
    uint32_t refs;
};

static HRESULT command_query(Command *self, const GUID *iid, void **out)
{
    if (memcmp(iid, &IID_IUnknown, sizeof(GUID)) != 0 && memcmp(iid, &IID_IExplorerCommand, sizeof(GUID)) != 0) {
        *out = NULL;
        return E_NOINTERFACE;
    }
    self->refs++;
    *out = self;
    return S_OK;
}

static uint32_t command_add_ref(Command *self)
{
    return ++self->refs;
}

static uint32_t command_release(Command *self)
{
    uint32_t left = --self->refs;
    if (left == 0) { free(self); }
    return left;
}

static HRESULT command_invoke(Command *self, IShellItemArray *items, void *bindContext)
{
    uint32_t count = 0, i;
    (void)self;
    (void)bindContext;
    if (!items || items->vtbl->GetCount(items, &count) != S_OK) { return E_INVALIDARG; }
    for (i = 0; i < count; i++) {
        IShellItem *item;
        WCHAR *name;
        if (items->vtbl->GetItemAt(items, i, &item) != S_OK) { continue; }
        if (item->vtbl->GetDisplayName(item, SIGDN_FILESYSPATH, &name) == S_OK) {
            char *path = utf16_to_utf8(name);
            int fd = path ? open(path, O_RDONLY) : -1;
            /* Files that are no placeholder are refused by CfSetPinState and left alone. */
            if (fd >= 0) { CfSetPinState(fd, CF_PIN_STATE_UNPINNED, 0, NULL); close(fd); }
            free(path);
            /* Allocated by the shell32 stand-in with malloc. */
            free(name);
        }
        item->vtbl->Release(item);
    }
    return S_OK;
}

static HRESULT not_implemented(void)
{
    return E_NOTIMPL;
}

static const CommandVtbl command_vtbl = {
    command_query, command_add_ref, command_release,
    (void *)not_implemented, (void *)not_implemented, (void *)not_implemented, (void *)not_implemented, (void *)not_implemented,
    command_invoke,
    (void *)not_implemented, (void *)not_implemented
};

HRESULT CoCreateInstance(const GUID *clsid, void *outer, uint32_t context, const GUID *iid, void **out)
{
    Command *command;
    HRESULT hr;
    (void)outer;
    (void)context;
    *out = NULL;
    if (memcmp(clsid, &EVICT_COMMAND_CLSID, sizeof(GUID)) != 0) { return REGDB_E_CLASSNOTREG; }
    command = calloc(1, sizeof(Command));
    if (!command) { return E_FAIL; }
    command->vtbl = &command_vtbl;
    command->refs = 1;
    hr = command_query(command, iid, out);
    command_release(command);
    return hr;
}
