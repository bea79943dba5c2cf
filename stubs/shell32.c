/* Stand-in for the shell32.dll calls the program makes to hand files to a shell command: item ids
   made from paths, and an IShellItemArray of shell items built from them. An item id here is a
   copy of the path in UTF-16. */
#include "stubs.h"

typedef struct {
    IShellItem com;
    uint32_t refs;
    WCHAR *path;
} Item;

typedef struct {
    IShellItemArray com;
    uint32_t refs;
    uint32_t count;
    Item **items;
} ItemArray;

static WCHAR *wide_copy(const WCHAR *w)
{
    size_t bytes = (wide_length(w) + 1) * sizeof(WCHAR);
    WCHAR *copy = malloc(bytes);
    if (copy) { memcpy(copy, w, bytes); }
    return copy;
}

static int same_iid(const GUID *a, const GUID *b)
{
    return memcmp(a, b, sizeof(GUID)) == 0;
}

static HRESULT item_query(IShellItem *self, const GUID *iid, void **out)
{
    if (!same_iid(iid, &IID_IUnknown) && !same_iid(iid, &IID_IShellItem)) { *out = NULL; return E_NOINTERFACE; }
    ((Item *)self)->refs++;
    *out = self;
    return S_OK;
}

static uint32_t item_add_ref(IShellItem *self)
{
    return ++((Item *)self)->refs;
}

static uint32_t item_release(IShellItem *self)
{
    Item *item = (Item *)self;
    uint32_t left = --item->refs;
    if (left == 0) { free(item->path); free(item); }
    return left;
}

/* Every name is the file system path; the caller frees it. */
static HRESULT item_display_name(IShellItem *self, uint32_t sigdn, WCHAR **name)
{
    (void)sigdn;
    *name = wide_copy(((Item *)self)->path);
    return *name ? S_OK : E_FAIL;
}

static const IShellItemVtbl item_vtbl = { item_query, item_add_ref, item_release, NULL, NULL, item_display_name, NULL, NULL };

static HRESULT array_query(IShellItemArray *self, const GUID *iid, void **out)
{
    if (!same_iid(iid, &IID_IUnknown) && !same_iid(iid, &IID_IShellItemArray)) { *out = NULL; return E_NOINTERFACE; }
    ((ItemArray *)self)->refs++;
    *out = self;
    return S_OK;
}

static uint32_t array_add_ref(IShellItemArray *self)
{
    return ++((ItemArray *)self)->refs;
}

static uint32_t array_release(IShellItemArray *self)
{
    ItemArray *array = (ItemArray *)self;
    uint32_t left = --array->refs, i;
    if (left == 0) {
        for (i = 0; i < array->count; i++) { item_release(&array->items[i]->com); }
        free(array->items);
        free(array);
    }
    return left;
}

static HRESULT array_count(IShellItemArray *self, uint32_t *count)
{
    *count = ((ItemArray *)self)->count;
    return S_OK;
}

static HRESULT array_item_at(IShellItemArray *self, uint32_t index, IShellItem **item)
{
    ItemArray *array = (ItemArray *)self;
    if (index >= array->count) { *item = NULL; return E_INVALIDARG; }
    *item = &array->items[index]->com;
    item_add_ref(*item);
    return S_OK;
}

static const IShellItemArrayVtbl array_vtbl = { array_query, array_add_ref, array_release, NULL, NULL, NULL, NULL, array_count, array_item_at, NULL };

void *ILCreateFromPathW(const WCHAR *path)
{
    return path ? wide_copy(path) : NULL;
}

void ILFree(void *pidl)
{
    free(pidl);
}

HRESULT SHCreateShellItemArrayFromIDLists(uint32_t cidl, void **rgpidl, IShellItemArray **result)
{
    ItemArray *array = calloc(1, sizeof(ItemArray));
    uint32_t i;
    *result = NULL;
    if (!array || !(array->items = calloc(cidl ? cidl : 1, sizeof(Item *)))) { free(array); return E_FAIL; }
    array->com.vtbl = &array_vtbl;
    array->refs = 1;
    for (i = 0; i < cidl; i++) {
        Item *item = calloc(1, sizeof(Item));
        if (!item || !(item->path = wide_copy(rgpidl[i]))) { free(item); array_release(&array->com); return E_FAIL; }
        item->com.vtbl = &item_vtbl;
        item->refs = 1;
        array->items[array->count++] = item;
    }
    *result = &array->com;
    return S_OK;
}
